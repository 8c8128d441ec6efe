/*
 * Manages grants that let an application act for a provider account within an account. UpsertAsync
 * creates or updates one grant and returns it, ListAsync reads grants with an optional provider
 * filter, RevokeAsync and DisableAsync each return an int, and HasGrantAsync gives a boolean
 * answer for one application at an optional time.
 */
namespace Dramenex.Auth;

public interface IProviderApplicationGrantStore
{
    Task<ProviderApplicationGrant> UpsertAsync(
        string accountId,
        string providerAccountId,
        string applicationId,
        string createdByApplicationId = null,
        bool enabled = true,
        long? expiresAt = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ProviderApplicationGrant>> ListAsync(
        string accountId,
        string providerAccountId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns an int, and applicationId is optional here, unlike in UpsertAsync and HasGrantAsync;
    /// DisableAsync below has the same shape.
    /// </summary>
    Task<int> RevokeAsync(
        string accountId,
        string providerAccountId,
        string applicationId = null,
        CancellationToken cancellationToken = default);

    Task<int> DisableAsync(
        string accountId,
        string providerAccountId,
        string applicationId = null,
        CancellationToken cancellationToken = default);

    Task<bool> HasGrantAsync(
        string accountId,
        string providerAccountId,
        string applicationId,
        long? now = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a plain Task with no result, so the outcome of this check can surface only through
    /// completion or an exception.
    /// </summary>
    Task EnsureApplicationMayLeaseAsync(
        string accountId,
        string providerAccountId,
        string applicationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Not keyed by account: takes only an optional home directory and returns an int.
    /// </summary>
    Task<int> SeedLegacyCompatibilityGrantsAsync(
        string homeDirectory = null,
        CancellationToken cancellationToken = default);
}
