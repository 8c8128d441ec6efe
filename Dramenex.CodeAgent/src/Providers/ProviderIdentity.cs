/*
 * Validates and carries a provider route made of provider, implementation, account and model ids,
 * plus an optional contribution id. Create rejects blank provider or implementation ids and ids
 * that match a fixed set of runtime tokens. It also rejects an account or model id that repeats
 * another part of the route. RequireContributionId then supplies the key that a resolve step
 * needs.
 */
namespace Dramenex.CodeAgent.Providers;

/// <summary>Explicit provider route. Runtime names are not valid identities.</summary>
public readonly record struct ProviderIdentity(
    string ProviderId,
    string ImplementationId,
    string AccountId,
    string ModelId,
    string? ContributionId = null)
{
    /// <summary>
    /// The set ignores case, so "Node" or "PYTHON" match as well as "node".
    /// </summary>
    private static readonly HashSet<string> ForbiddenRuntimeTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "wasm", "wasmtime", "node", "nodejs", "python", "sidecar", "echo", "cliproxy",
    };

    /// <summary>
    /// Trims the value before matching, so " wasm " counts as a runtime name; null or whitespace
    /// returns false.
    /// </summary>
    public static bool IsRuntimeName(string? value) =>
        !string.IsNullOrWhiteSpace(value) && ForbiddenRuntimeTokens.Contains(value.Trim());

    public static ProviderIdentity Create(
        string providerId,
        string implementationId,
        string? accountId = null,
        string? modelId = null,
        string? contributionId = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(providerId);
        ArgumentException.ThrowIfNullOrWhiteSpace(implementationId);
        // These ids are matched without trimming, so only exact spellings (in any case) are
        // rejected here.
        if (ForbiddenRuntimeTokens.Contains(providerId) || ForbiddenRuntimeTokens.Contains(implementationId))
        {
            throw new ArgumentException("Provider routing cannot use a language or runtime name as an identity.");
        }

        // The == comparisons are ordinal and case-sensitive: accountId "x" with modelId "x"
        // throws, but "x" with "X" passes, and a null model id never matches.
        if (accountId is not null && (accountId == providerId || accountId == implementationId || accountId == modelId))
        {
            throw new ArgumentException("Account id must not be overloaded as provider, implementation, or model.");
        }

        if (modelId is not null && (modelId == providerId || modelId == implementationId))
        {
            throw new ArgumentException("Model id must not be overloaded as provider or implementation.");
        }

        return new ProviderIdentity(providerId, implementationId, accountId!, modelId!, contributionId);
    }

    public string? IntegrationAccountId { get; init; }

    /// <summary>
    /// Throws when the contribution id is null, empty or whitespace; otherwise returns it
    /// unchanged.
    /// </summary>
    public string RequireContributionId() => string.IsNullOrWhiteSpace(ContributionId)
        ? throw new ArgumentException("ContributionId is required for resolve. ImplementationId is not a routing key.")
        : ContributionId;
}
