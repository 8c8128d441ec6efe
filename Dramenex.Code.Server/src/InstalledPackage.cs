/*
 * Models an installed package: its identity, digest, contributions, optional permission,
 * capability and configuration data, and a verified authority set at init. It also models the
 * outcome of looking a package up, which holds a package or, through Refused, a null package with
 * reason codes. A directory interface resolves packages by id and supplies defaults for its
 * optional members.
 */
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

internal sealed record InstalledPackage(
    string PackageId,
    string Version,
    string PackageDigest,
    IReadOnlySet<string> ContributionIds,
    IReadOnlyList<DeclaredPermission>? DeclaredPermissions = null,
    IReadOnlySet<string>? InstallAccepted = null,
    IReadOnlyList<InstalledConfigurationAsset>? ConfigurationAssets = null,
    string? ManifestJson = null)
{
    /// <summary>
    /// A null list reads as empty, so callers can enumerate without null checks.
    /// </summary>
    public IReadOnlyList<DeclaredPermission> Permissions => DeclaredPermissions ?? [];

    /// <summary>
    /// When InstallAccepted is null, each read builds a new empty case-insensitive set; a supplied
    /// set keeps its own comparer.
    /// </summary>
    public IReadOnlySet<string> AcceptedCapabilities =>
        InstallAccepted ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public VerifiedPackageAuthority? VerifiedAuthority { get; init; }
}

internal sealed record InstalledPackageResolution(
    InstalledPackage? Package,
    string? Code = null,
    string? AuthorityCode = null,
    string? Message = null)
{
    /// <summary>
    /// A refusal always carries a null package. The reason is the result's Code; code is the
    /// authority's own, finer code.
    /// </summary>
    public static InstalledPackageResolution Refused(
        string reason,
        string? code = null,
        string? message = null) =>
        new(null, reason, code, message);
}

internal interface IInstalledPackageDirectory
{
    Task<string> GetHostInstanceIdAsync(CancellationToken cancellationToken = default);
    InstalledPackageResolution Resolve(string packageId);

    /// <summary>
    /// By default no host home directory is reported.
    /// </summary>
    string? HostHomeDirectory => null;
    /// <summary>
    /// By default every predecessor lookup is refused with source_digest_not_predecessor, whatever
    /// the arguments.
    /// </summary>
    InstalledPackageResolution ResolveDirectPredecessor(string packageId, string activeDigest, string sourceDigest) =>
        InstalledPackageResolution.Refused("source_digest_not_predecessor");
    /// <summary>
    /// By default no active package ids are listed.
    /// </summary>
    IReadOnlyList<string> ListActivePackageIds() => [];
}
