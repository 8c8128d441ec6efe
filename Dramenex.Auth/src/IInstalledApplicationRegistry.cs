/*
 * Tracks the applications installed on each host instance, keyed by host and application id.
 * Entries come in either as products through UpsertProductAsync or as extension packages carrying
 * a package id and digest through UpsertExtensionPackageAsync. SetLifecycleAsync then changes an
 * entry's state, RemoveAsync drops it, and GetAsync and ListAsync read entries back.
 */
namespace Dramenex.Auth;

public interface IInstalledApplicationRegistry
{
    Task<IReadOnlyList<InstalledApplication>> ListAsync(
        string hostInstanceId,
        CancellationToken cancellationToken = default);

    Task<InstalledApplication> GetAsync(
        string hostInstanceId,
        string applicationId,
        CancellationToken cancellationToken = default);

    Task<InstalledApplication> UpsertProductAsync(
        string hostInstanceId,
        string applicationId,
        string productVersion = null,
        CancellationToken cancellationToken = default);

    Task<InstalledApplication> UpsertExtensionPackageAsync(
        string hostInstanceId,
        string applicationId,
        string packageId,
        string packageDigest,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// lifecycle is a plain string, so nothing in the signature limits it to the
    /// InstalledApplicationLifecycles constants.
    /// </summary>
    Task<InstalledApplication> SetLifecycleAsync(
        string hostInstanceId,
        string applicationId,
        string lifecycle,
        CancellationToken cancellationToken = default);

    Task RemoveAsync(
        string hostInstanceId,
        string applicationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a whole collection of application ids present on the host, with a single optional
    /// productVersion shared by every id in the call.
    /// </summary>
    Task SeedPresentProductsAsync(
        string hostInstanceId,
        IReadOnlyCollection<string> presentApplicationIds,
        string productVersion = null,
        CancellationToken cancellationToken = default);
}
