/*
 * Declares the request, response and result record shapes used by the extension catalog endpoints.
 * It also adds positional deconstruction to the recovery operation response, so a caller can
 * unpack its success flag, message, recovery result and installed item in one statement.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Daemon;
using Dramenex.Cell.Db;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

internal static partial class ExtensionCatalogEndpoints
{
    private sealed partial record ExtensionRecoveryOperationResponse
    {
        /// <summary>
        /// The out parameters follow the order Ok, Message, Recovery, Installed, so `var (ok, msg,
        /// recovery, installed) = response;` binds them in that order.
        /// </summary>
        public void Deconstruct(
            out bool Ok,
            out string? Message,
            out ModuleInstallRecoveryResult Recovery,
            out ExtensionInstalledItem? Installed)
        {
            Ok = this.Ok;
            Message = this.Message;
            Recovery = this.Recovery;
            Installed = this.Installed;
        }
    }

    private sealed record ExtensionConfigurationRequest(
        IReadOnlyDictionary<string, string> Values);

    /// <summary>
    /// Every field is nullable and defaults to null, so a field left out of the JSON body stays
    /// null rather than false or 0. The JsonPropertyName attributes fix the wire names whatever
    /// naming policy the serializer uses.
    /// </summary>
    private sealed record ExtensionUninstallRequest(
        [property: System.Text.Json.Serialization.JsonPropertyName("schemaVersion")] int? SchemaVersion = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("removePackageFiles")] bool? RemovePackageFiles = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("scopedDataDisposition")] string? ScopedDataDisposition = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("deleteFiles")] bool? DeleteFiles = null);

    /// <summary>
    /// Every member is nullable, so one value can carry a resolved target and transport, or an HTTP
    /// error result with its code.
    /// </summary>
    private sealed record ExtensionTargetDeploymentResolution(
        ModuleTargetMachineDeploymentTarget? Target,
        IModuleTargetDeploymentTransport? Transport,
        IResult? Error,
        string? ErrorCode);

    /// <summary>
    /// Returns the catalog location settings together with the extension items and source list in a
    /// single payload.
    /// </summary>
    private sealed record ExtensionCatalogResponse(
        string CatalogBaseUrl,
        string LocalCatalogRoot,
        string ManifestName,
        string CommunityRepository,
        string CommunityRepositoryUrl,
        IReadOnlyList<ExtensionCatalogItem> Extensions,
        IReadOnlyList<ExtensionSourceItem> Sources);

    internal sealed partial record ExtensionCatalogItem(
        string Id,
        string Name,
        string Description,
        string Icon,
        IReadOnlyList<ModuleImageAsset> Images,
        ModuleChangelog? Changelog,
        string Version,
        string Kind,
        string Publisher,
        string Runtime,
        string ManifestPath,
        IReadOnlyList<string> Capabilities,
        IReadOnlyList<string> Requires,
        IReadOnlyList<string> Permissions,
        IReadOnlyList<string> UpdateChannels,
        IReadOnlyList<ExtensionComponentItem> Components,
        JsonElement? Contributes,
        ExtensionInstallMetadata Install,
        ExtensionSourceMetadata Source,
        string PublisherTrustStatus);
}
