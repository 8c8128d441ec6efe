using System.Text.Json.Nodes;

namespace Dramenex.Code.Server;

/// <summary>Deliberately minimal request recorded at authorization start; tokens/PKCE verifiers are never stored here.</summary>
internal sealed record ContributionOAuthStartRequest(
    string AccountId,
    string PackageId,
    string PackageDigest,
    string ContributionId,
    string ConfigurationId,
    string Scope,
    string Slot,
    string AuthorizationUrl,
    string TokenUrl,
    string? ClientId,
    IReadOnlyList<string> Scopes,
    string RedirectUri,
    string? ConfigurationRowId);

/// <summary>Contains the one-time state returned to the user agent along with the provider URL to open.</summary>
internal sealed record ContributionOAuthStartResult(string State, string AuthorizationUrl, long ExpiresAt);

internal sealed record ContributionOAuthTokenSet(string AccessToken, string? RefreshToken, long? ExpiresAt, JsonObject Extra);

/// <summary>
/// This derives from InvalidOperationException, so handlers catching that type also catch it.
/// ErrorCode gives a fixed code that does not depend on the message.
/// </summary>
internal sealed class ContributionOAuthUnavailableException : InvalidOperationException
{
    internal const string ErrorCode = "oauth_unavailable";
    public ContributionOAuthUnavailableException() : base("The legacy contribution OAuth authorization protocol is unavailable on this host.") { }
}

/// <summary>Fail-closed broker: every operation reports that contribution OAuth is unavailable.</summary>
internal sealed class UnavailableContributionOAuthBroker : IContributionOAuthBroker
{
    public ContributionOAuthStartResult Start(ContributionOAuthStartRequest request)
    {
        // The null check runs first, so a null request gets ArgumentNullException rather than the
        // unavailable error.
        ArgumentNullException.ThrowIfNull(request);
        throw new ContributionOAuthUnavailableException();
    }

    public ContributionOAuthTokenSet Exchange(string state, string code, string accountId)
        => throw new ContributionOAuthUnavailableException();

    public ContributionOAuthTokenSet Refresh(string refreshToken, ContributionOAuthStartRequest request)
        => throw new ContributionOAuthUnavailableException();

    public bool TryGetPending(string state, string accountId, out ContributionOAuthStartRequest request)
    {
        // C# requires the out parameter to be assigned before the throw. Callers never read it
        // because this method always throws.
        request = null!;
        throw new ContributionOAuthUnavailableException();
    }
}
