using System.Text.Json.Serialization;

namespace Dramenex.Contracts.Extensions;

/// <summary>The part of a v2 extension manifest (dramenex.extension.json) that is read as a typed document: its event declarations.</summary>
public sealed record ExtensionManifestV2
{
    /// <summary>
    /// Only id, version and events are bound here. Any other manifest keys are not read by this
    /// type.
    /// </summary>
    [JsonPropertyName("id")] public string? Id { get; init; }
    [JsonPropertyName("version")] public string? Version { get; init; }
    [JsonPropertyName("events")] public ExtensionManifestV2Events? Events { get; init; }
}

public sealed record ExtensionManifestV2Events
{
    [JsonPropertyName("subscribe")] public IReadOnlyList<ExtensionManifestV2EventSubscription>? Subscribe { get; init; }
}

public sealed record ExtensionManifestV2EventSubscription
{
    /// <summary>
    /// An entry without a type reads as the empty string, not null.
    /// </summary>
    [JsonPropertyName("type")] public string Type { get; init; } = "";
    [JsonPropertyName("handler")] public string? Handler { get; init; }
    [JsonPropertyName("component")] public string? Component { get; init; }
    /// <summary>
    /// An entry that omits schemaVersions accepts schema version 1 only.
    /// </summary>
    [JsonPropertyName("schemaVersions")] public IReadOnlyList<int> SchemaVersions { get; init; } = [1];
    [JsonPropertyName("publisherPackageId")] public string? PublisherPackageId { get; init; }
    [JsonPropertyName("publisherKinds")] public IReadOnlyList<string>? PublisherKinds { get; init; }
}
