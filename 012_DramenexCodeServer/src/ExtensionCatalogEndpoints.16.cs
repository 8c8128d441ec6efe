using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.ExtensionHost;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

internal static partial class ExtensionCatalogEndpoints
{
    /// <summary>
    /// Record equality compares the list members by reference, so two items with equal contents
    /// held in separate lists are not equal.
    /// </summary>
    internal sealed record ExtensionCatalogItem(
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

    /// <summary>
    /// Placement, like Contributes on the catalog item, is a JsonElement, readable only while the
    /// JsonDocument it came from remains undisposed.
    /// </summary>
    internal sealed record ExtensionComponentItem(
        string Id,
        string Cell,
        string Scope,
        string Runtime,
        string Command,
        IReadOnlyList<string> Args,
        IReadOnlyList<string> Requires,
        IReadOnlyList<string> Capabilities,
        JsonElement? Placement);

    internal sealed record ExtensionInstallMetadata(bool Installable, bool HasDiagnostics, IReadOnlyList<string> Diagnostics);

    internal sealed record ExtensionSourceMetadata(string Id, string LocalRoot, string PublicCatalogBaseUrl);
}
