using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.Contracts;

/// <summary>Immutable logical-area revision exchanged with slices 2-3.</summary>
/// <remarks>Canon source: `LogicalArea Revision` including normalized aliases and ordered path patterns.</remarks>
/// <example asset="area-revision.valid">
/// {
///   "areaId": "area://identity",
///   "revision": 2,
///   "scope": { "projectId": "repo://dramenex", "organizationId": "org://sellalio" },
///   "name": "Identity",
///   "description": "Authentication and session identity capabilities across platforms.",
///   "lifecycle": "active",
///   "aliases": ["login", "sign-in"],
///   "pathPatterns": ["apps/sellalio/src/**/identity/**"]
/// }
/// </example>
public sealed class PublicProjectIntelligenceAreaRevisionDto
{
    /// <summary>Identifies the stable area across revisions.</summary>
    /// <remarks>Canon source: `areaId`.</remarks>
    [JsonPropertyName("areaId")]
    public required string AreaId { get; set; }

    /// <summary>Records this exact immutable area revision.</summary>
    /// <remarks>Canon source: `revision`.</remarks>
    [JsonPropertyName("revision")]
    public required long Revision { get; set; }

    /// <summary>Links to the predecessor when this revision advances history.</summary>
    /// <remarks>Canon source: `predecessorRevision`.</remarks>
    [JsonPropertyName("predecessorRevision")]
    public long? PredecessorRevision { get; set; }

    /// <summary>Fixes the project and optional organization envelope.</summary>
    /// <remarks>Canon source: `scope`.</remarks>
    [JsonPropertyName("scope")]
    public required PublicProjectIntelligenceScopeDto Scope { get; set; }

    /// <summary>Names the logical area.</summary>
    /// <remarks>Canon source: `name`.</remarks>
    [JsonPropertyName("name")]
    public required string Name { get; set; }

    /// <summary>Describes area responsibility without path inference.</summary>
    /// <remarks>Canon source: `description`.</remarks>
    [JsonPropertyName("description")]
    public required string Description { get; set; }

    /// <summary>Declares whether the area is active or retired.</summary>
    /// <remarks>Canon source: `lifecycle`.</remarks>
    [JsonPropertyName("lifecycle")]
    public required string Lifecycle { get; set; }

    /// <summary>Carries sorted unique normalized alias terms.</summary>
    /// <remarks>Canon source: `aliases`.</remarks>
    [JsonPropertyName("aliases")]
    public required IReadOnlyList<string> Aliases { get; set; }

    /// <summary>Carries ordered repository-relative include patterns.</summary>
    /// <remarks>Canon source: `pathPatterns`.</remarks>
    [JsonPropertyName("pathPatterns")]
    public required IReadOnlyList<string> PathPatterns { get; set; }

    /// <summary>Preserves unknown future fields verbatim.</summary>
    /// <remarks>Canon source: extension field.</remarks>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}
