/*
 * Declares nested records that give the JSON shapes for extension install previews, capability
 * grant acceptance, account grants and package install bodies.
 */
using System.Security;
using System.Text.Json;
using Dramenex.ControlPlane;
using Dramenex.ServiceCatalog;
using Microsoft.Extensions.Configuration;

namespace Dramenex.Code.Server;

internal static partial class ExtensionCatalogEndpoints
{
    /// <summary>
    /// NativeDependencyGraph is typed as object?, so any serializable value, or null, can be
    /// carried without a fixed schema.
    /// </summary>
    private sealed record ExtensionInstallPreviewResponse(
        ExtensionCatalogItem Extension,
        PackageInstallPreview Preview,
        IReadOnlyList<ExtensionInstallCapabilityPreview> Capabilities,
        object? NativeDependencyGraph);

    /// <summary>
    /// Internal rather than private, so code elsewhere in the assembly can build or read these
    /// entries.
    /// </summary>
    internal sealed record ExtensionInstallCapabilityPreview(
        string Capability,
        string? RequiresToken,
        bool RequiresExplicitGrant,
        string? MachineCapability);

    /// <summary>
    /// The attribute fixes the wire name as "capabilityGrants"; when the property is absent, the
    /// list deserializes as null.
    /// </summary>
    private sealed record AcceptPolicyRequest(
        [property: System.Text.Json.Serialization.JsonPropertyName("capabilityGrants")]
        IReadOnlyList<CapabilityGrant>? CapabilityGrants);

    /// <summary>
    /// Every parameter defaults to null, so a request body may carry any subset of these fields.
    /// </summary>
    private sealed record AccountGrantRequest(
        string? AccountId = null,
        string? Capability = null,
        string? ContributionId = null,
        string? EventType = null,
        string? ComponentId = null,
        string? ExportIdentity = null,
        int[]? SchemaVersions = null,
        bool? Temporary = null,
        long? ExpiresAt = null);

    /// <summary>
    /// Because AcceptCapabilityGrants is nullable, an omitted flag stays distinct from an explicit
    /// false.
    /// </summary>
    internal sealed record McpRegistryInstallBody(
        [property: System.Text.Json.Serialization.JsonPropertyName("name")] string? Name,
        [property: System.Text.Json.Serialization.JsonPropertyName("version")] string? Version,
        [property: System.Text.Json.Serialization.JsonPropertyName("acceptCapabilityGrants")]
        bool? AcceptCapabilityGrants);

    private sealed record ApmPackageBody(
        [property: System.Text.Json.Serialization.JsonPropertyName("package")] string? Package,
        [property: System.Text.Json.Serialization.JsonPropertyName("acceptCapabilityGrants")]
        bool? AcceptCapabilityGrants);
}
