/*
 * Stores and queries per-account entitlements that tie an application and package to a capability,
 * optionally narrowed to a package digest or a contribution. UpsertAsync writes or updates an
 * entry and returns it, IsEntitledAsync gives a yes-or-no answer over the same key fields, and
 * ListAsync returns an account's entries, optionally filtered to one application.
 */
namespace Dramenex.Auth;

public interface IAppEntitlementStore
{
    Task<AppEntitlement> UpsertAsync(
        string accountId,
        string applicationId,
        string packageId,
        string capability,
        string packageDigest = null,
        string contributionId = null,
        bool enabled = true,
        long? expiresAt = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The optional digest and contribution mirror UpsertAsync's parameters; now has no default
    /// time in the signature, so a null value leaves the choice of clock to the implementation.
    /// </summary>
    Task<bool> IsEntitledAsync(
        string accountId,
        string applicationId,
        string packageId,
        string capability,
        string packageDigest = null,
        string contributionId = null,
        long? now = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<AppEntitlement>> ListAsync(
        string accountId,
        string applicationId = null,
        CancellationToken cancellationToken = default);
}
