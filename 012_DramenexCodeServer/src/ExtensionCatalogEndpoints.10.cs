using System.Text.Json;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

internal static partial class ExtensionCatalogEndpoints
{
/// <summary>
/// Branch, Subfolder, Kind and Enabled are nullable, so a request may leave them out; only Name and
/// Url are always required.
/// </summary>
private sealed record ExtensionSourceRequest(
    string Name,
    string Url,
    string? Branch,
    string? Subfolder,
    string? Kind,
    bool? Enabled);

/// <summary>
/// Carries only the flag; the source being switched is not named in this body.
/// </summary>
private sealed record ExtensionSourceEnabledRequest(bool Enabled);

/// <summary>
/// Contributes is kept as raw JSON rather than a typed shape, and may be null.
/// </summary>
private sealed record ExtensionInstalledItem(
    string Id,
    string Name,
    string Description,
    string Version,
    string Status,
    string Runtime,
    string RuntimeStatus,
    int? ProcessId,
    string? RuntimeMessage,
    string HealthStatus,
    DateTimeOffset? LastHealthCheckAt,
    string LogPath,
    string StatePath,
    string InstallDirectory,
    IReadOnlyList<string> Capabilities,
    IReadOnlyList<string> Permissions,
    ModuleRuntimePolicy RuntimePolicy,
    ModuleConfigDeclaration ConfigSchema,
    ModuleConfigState Config,
    IReadOnlyList<ExtensionInstalledComponent> Components,
    ExtensionInstallPlan InstallPlan,
    DateTimeOffset InstalledAt,
    string PublisherTrustStatus,
    string SourceKind,
    bool Removable,
    JsonElement? Contributes,
    ManifestAuthorityStatus ManifestAuthority,
    ExtensionAccountGrantAuthority AccountGrantAuthority);
}
