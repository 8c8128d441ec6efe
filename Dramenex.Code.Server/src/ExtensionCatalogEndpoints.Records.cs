/*
 * Declares the nested data shapes of the partial ExtensionCatalogEndpoints class: a
 * capability-preview result, a catalog lookup result, list response wrappers, request bodies and a
 * source entry. It also declares one private exception type that carries module install details.
 */
using Dramenex.CodeAgent;
using Dramenex.ExtensionHost;
using Dramenex.Extensions.Broker;
using Dramenex.Extensions.Abstractions;
using Dramenex.NativeProcessIsolation;
using Dramenex.ServiceCatalog;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace Dramenex.Code.Server;

internal static partial class ExtensionCatalogEndpoints
{
    /// <summary>
    /// Holds preview rows next to an optional error string; the record does not require either one
    /// to be empty when the other is set.
    /// </summary>
    internal sealed record CapabilityPreviewBuild(
        IReadOnlyList<ExtensionInstallCapabilityPreview> Rows,
        string? Error);

    /// <summary>
    /// Calls the base Exception with no message, so a catch site reads the failure from Details
    /// instead.
    /// </summary>
    private sealed class LocalRuntimeUpdateRestoreException : Exception
    {
        public LocalRuntimeUpdateRestoreException(ModuleInstallDetails details)
        {
            Details = details;
        }

        public ModuleInstallDetails Details { get; }
    }

    /// <summary>
    /// A readonly value type, so it is copied on assignment; every field except Item may be null.
    /// </summary>
    private readonly record struct CatalogItemResolution(
        ExtensionCatalogItem Item,
        string? ManifestPath,
        string? SourceName,
        string? SourceUrl,
        string? SourceKind);

    /// <summary>
    /// Wraps the list in an object, so the JSON has a named Sources property instead of a bare
    /// array.
    /// </summary>
    private sealed record ExtensionSourceListResponse(IReadOnlyList<ExtensionSourceItem> Sources);

    private sealed record ExtensionInstalledListResponse(IReadOnlyList<ExtensionInstalledItem> Extensions);

    private sealed partial record NativeDependencyGraphRollbackRequest(
        [property: JsonPropertyName("targetGenerationId")] string? TargetGenerationId,
        [property: JsonPropertyName("consent")] NativeDependencyGraphConsentRequest? Consent);

    private sealed partial record ExtensionSourceRequest(
        string? Name,
        string? Url,
        string? Branch,
        string? Subfolder,
        string? Kind,
        bool? Enabled);

    /// <summary>
    /// Message and LastChecked may be null, while every string identity field here is non-nullable.
    /// </summary>
    private sealed record ExtensionSourceItem(
        string Id,
        string Name,
        string Url,
        string Branch,
        string Subfolder,
        string Kind,
        bool Enabled,
        bool Removable,
        string Status,
        string? Message,
        DateTimeOffset? LastChecked,
        int PackageCount);
}
