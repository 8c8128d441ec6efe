using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

/// <summary>
/// Describes a handler component to bind. The export defaults to the plain handler, and the launch
/// and install fields are optional.
/// </summary>
internal sealed record ExtensionEventComponentBinding(
    string ComponentPath,
    string ComponentDigest,
    string CacheDirectory,
    string PackageVersion,
    string World,
    string ExportIdentity = ExtensionEventExports.Handler,
    string? LaunchComponentPath = null,
    string? LaunchComponentDigest = null,
    ModuleInstallState? InstalledState = null,
    string? InstallDirectory = null);
