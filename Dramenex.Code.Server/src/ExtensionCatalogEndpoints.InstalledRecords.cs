/*
 * Defines the immutable positional records that describe one installed extension: its metadata,
 * runtime and health state, configuration, and an account-grant authority. ExtensionInstalledItem
 * is the top-level record and holds the others. It keeps a list of ExtensionInstalledComponent
 * values, one ExtensionInstallPlan and one ExtensionAccountGrantAuthority. Their synthesized
 * equality compares list fields by reference, so two records built with equal but separate lists
 * are not equal.
 */
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

internal static partial class ExtensionCatalogEndpoints
{
    private sealed partial record ExtensionInstalledItem(
        string Id,
        string Name,
        string Description,
        string Version,
        string Status,
        string Runtime,
        string RuntimeStatus,
        int? ProcessId,
        string RuntimeMessage,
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

    /// <summary>
    /// Pairs a package digest string with the contribution ids and permission entries.
    /// ExtensionInstalledItem carries it as AccountGrantAuthority.
    /// </summary>
    private sealed record ExtensionAccountGrantAuthority(
        string PackageDigest,
        IReadOnlyList<string> ContributionIds,
        IReadOnlyList<ExtensionAccountGrantPermission> Permissions);

    /// <summary>
    /// Describes one requested account permission with its JSON scope, its stated reason, and
    /// whether it was accepted at install time.
    /// </summary>
    private sealed record ExtensionAccountGrantPermission(
        string Id,
        JsonObject Scope,
        string Reason,
        bool AcceptedAtInstall);

    /// <summary>
    /// Holds the per-component launch details and runtime state. Enabled is a separate field from
    /// DefaultEnabled, and ProcessId is null when no process is recorded.
    /// </summary>
    private sealed record ExtensionInstalledComponent(
        string ComponentId,
        string Cell,
        string Scope,
        string Runtime,
        string LaunchMode,
        string Command,
        IReadOnlyList<string> Args,
        IReadOnlyList<string> Requires,
        IReadOnlyList<string> Capabilities,
        ModuleComponentPlacementDeclaration Placement,
        bool DefaultEnabled,
        bool Enabled,
        IReadOnlyList<ModuleComponentTargetMachineState> TargetMachines,
        string RuntimeStatus,
        int? ProcessId,
        string RuntimeMessage,
        string LogPath);

    private sealed partial record ExtensionInstallPlan(
        string ExtensionId,
        bool Enabled,
        IReadOnlyList<ExtensionInstalledComponentPlacement> Components);
}
