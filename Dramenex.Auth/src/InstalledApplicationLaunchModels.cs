/*
 * Records describe an installed application and a verified launch target, and a lookup reports
 * whether a package digest is installed and its lifecycle. Implementations only need the installed
 * check, since the lifecycle defaults to one derived from it.
 */
namespace Dramenex.Auth;

public sealed record VerifiedInstalledLaunchTarget(
    string ApplicationId,
    string Origin,
    string PackageId,
    string ArtifactDigest,
    string ProductVersion,
    long LifecycleGeneration,
    string LaunchEntryPointId,
    string HandoffProtocol,
    string IdentityDigest);

public sealed record InstalledApplication(
    string Id,
    string HostInstanceId,
    string ApplicationId,
    string Origin,
    string PackageId,
    string PackageDigest,
    string ProductVersion,
    string Lifecycle,
    long CreatedAt,
    long UpdatedAt,
    string? ShellProtocol = null,
    string? PlatformProtocol = null);

public interface IInstalledPackageDigestLookup
{
    Task<bool> IsDigestInstalledAsync(string packageId, string packageDigest, CancellationToken cancellationToken = default);

    /// <summary>
    /// Maps true to "active" and false to "missing". The default never yields null. A fault in the
    /// check resurfaces here through task.Result, wrapped in an AggregateException.
    /// </summary>
    Task<string?> GetLifecycleAsync(string packageId, string packageDigest, CancellationToken cancellationToken = default)
        => IsDigestInstalledAsync(packageId, packageDigest, cancellationToken)
            .ContinueWith(
                task => task.Result ? "active" : "missing",
                cancellationToken,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
}

public sealed class AlwaysMissingPackageDigestLookup : IInstalledPackageDigestLookup
{
    public static AlwaysMissingPackageDigestLookup Instance { get; } = new();

    /// <summary>
    /// Always false, so the default lifecycle for any digest is "missing".
    /// </summary>
    public Task<bool> IsDigestInstalledAsync(string packageId, string packageDigest, CancellationToken cancellationToken = default)
        => Task.FromResult(false);
}
