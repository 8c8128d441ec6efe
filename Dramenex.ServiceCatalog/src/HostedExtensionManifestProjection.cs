using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.ServiceCatalog;

/// <summary>One contribution of a v2 manifest as far as the hosted projection reads it: its id and owning component.</summary>
public sealed record ExtensionContributionRef
{
    [JsonPropertyName("id")] public string? Id { get; init; }
    [JsonPropertyName("component")] public string? Component { get; init; }
}

/// <summary>The "contributions" object of a v2 extension manifest, by kind.</summary>
public sealed record ExtensionContributions
{
    [JsonPropertyName("llmProviders")] public IReadOnlyList<ExtensionContributionRef>? LlmProviders { get; init; }
    [JsonPropertyName("storageProviders")] public IReadOnlyList<ExtensionContributionRef>? StorageProviders { get; init; }
    [JsonPropertyName("skills")] public IReadOnlyList<ExtensionContributionRef>? Skills { get; init; }
    [JsonPropertyName("themes")] public IReadOnlyList<ExtensionContributionRef>? Themes { get; init; }
    [JsonPropertyName("a2ui")] public IReadOnlyList<ExtensionContributionRef>? A2ui { get; init; }
    [JsonPropertyName("sandboxedWebUi")] public IReadOnlyList<ExtensionContributionRef>? SandboxedWebUi { get; init; }
    [JsonPropertyName("actions")] public IReadOnlyList<ExtensionContributionRef>? Actions { get; init; }
    [JsonPropertyName("surfaces")] public IReadOnlyList<ExtensionContributionRef>? Surfaces { get; init; }
    [JsonPropertyName("tools")] public IReadOnlyList<ExtensionContributionRef>? Tools { get; init; }
    [JsonPropertyName("mcp")] public IReadOnlyList<ExtensionContributionRef>? Mcp { get; init; }
    [JsonPropertyName("dataSources")] public IReadOnlyList<ExtensionContributionRef>? DataSources { get; init; }
    [JsonPropertyName("backgroundServices")] public IReadOnlyList<ExtensionContributionRef>? BackgroundServices { get; init; }
    [JsonPropertyName("messageMiddleware")] public IReadOnlyList<ExtensionContributionRef>? MessageMiddleware { get; init; }
}

public static partial class HostedExtensionManifestProjection
{
    /// <summary>
    /// A hosted package's outer (catalog) manifest must be the projection of the signed v2 manifest it
    /// ships: same identity, components (runtime, cell, entry, default placement), permissions and
    /// contribution capabilities.
    /// </summary>
    public static async Task<HostedExtensionAuthorityDecision> CheckAsync(ModuleManifest manifest, string installRoot, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var innerPath = Path.Combine(installRoot, InstalledManifestOfRecord.FileName);
        if (!File.Exists(innerPath)) return Denied("hosted-inner-manifest-missing");
        if (new FileInfo(innerPath).Length > MaximumManifestBytes) return Denied("hosted-inner-manifest-too-large");
        JsonDocument document;
        try { document = JsonDocument.Parse(await File.ReadAllBytesAsync(innerPath, cancellationToken).ConfigureAwait(false)); }
        catch (JsonException) { return Denied("hosted-inner-manifest-invalid"); }
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || Text(root, "id") != manifest.Id || Text(root, "version") != manifest.Version)
                return Denied("hosted-projection-identity-mismatch");

            var innerComponentIds = new HashSet<string>(StringComparer.Ordinal);
            if (root.TryGetProperty("components", out var components) && components.ValueKind == JsonValueKind.Array)
            {
                foreach (var inner in components.EnumerateArray())
                {
                    var id = Text(inner, "id");
                    if (string.IsNullOrWhiteSpace(id) || !innerComponentIds.Add(id)) return Denied("hosted-projection-component-invalid");
                    var outer = manifest.Components.SingleOrDefault(item => string.Equals(item.Id, id, StringComparison.Ordinal));
                    var cell = Text(inner, "cell") ?? "server";
                    if (outer is null
                        || !string.Equals(outer.Runtime, Text(inner, "runtime"), StringComparison.Ordinal)
                        || !string.Equals(outer.Cell, cell, StringComparison.Ordinal)
                        || !IsDefaultPlacement(outer, cell)
                        || Text(inner, "artifact") is not { } artifact
                        || !string.Equals(outer.Entry.Command, ProjectedEntryPath(id, artifact), StringComparison.Ordinal))
                        return Denied("hosted-projection-component-mismatch:" + id);
                }
            }
            if (manifest.Components.Count != innerComponentIds.Count) return Denied("hosted-projection-component-mismatch");

            var permissions = new List<string>();
            if (root.TryGetProperty("permissions", out var permissionSection) && permissionSection.ValueKind == JsonValueKind.Object
                && permissionSection.TryGetProperty("requested", out var requested) && requested.ValueKind == JsonValueKind.Array)
                permissions.AddRange(requested.EnumerateArray().Select(item => Text(item, "id")).OfType<string>());
            if (!SameSet(manifest.Permissions, permissions)) return Denied("hosted-projection-permissions-mismatch");

            ExtensionContributions? contributions = null;
            if (root.TryGetProperty("contributions", out var contributionSection))
            {
                try { contributions = contributionSection.Deserialize<ExtensionContributions>(); }
                catch (JsonException) { return Denied("hosted-inner-manifest-invalid"); }
            }
            var capabilities = new HashSet<string>(StringComparer.Ordinal);
            AddContributionCapabilities(manifest.Id, contributions, innerComponentIds, capabilities);
            if (!SameSet(manifest.Capabilities, capabilities)) return Denied("hosted-projection-capabilities-mismatch");
        }
        return HostedExtensionAuthorityDecision.Granted();
    }

    private static string? Text(JsonElement element, string name)
        => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
