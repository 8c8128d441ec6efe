using System.Text.Json.Serialization;

namespace Dramenex.ServiceCatalog;

/// <summary>Record written beside a staged native dependency: which artifact produced which content.</summary>
public sealed record NativeDependencyStagedSidecar
{
    [JsonPropertyName("artifactDigest")] public string ArtifactDigest { get; init; } = "";
    [JsonPropertyName("contentDigest")] public string ContentDigest { get; init; } = "";
    [JsonPropertyName("rid")] public string Rid { get; init; } = "";
    [JsonPropertyName("stagedAtUtc")] public DateTimeOffset StagedAtUtc { get; init; }
}
