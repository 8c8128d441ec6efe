using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.Contracts;

/// <summary>Stable public packet identity carried by every generated record.</summary>
/// <remarks>Canon source: `Public Publication Manifest.records[]`,
/// `Behavior-Only Route Alias Assignment Set.records[]`, and a rendered packet reference.</remarks>
/// <example asset="rendered-packet.valid">
/// { "recordKind": "logical_area", "recordId": "area://identity", "recordRevision": 2, "scope": { "projectId": "repo://dramenex", "organizationId": "org://sellalio" } }
/// </example>
public sealed class PublicProjectIntelligencePublicationRecordReferenceDto
{
    /// <summary>Names the exact public record kind.</summary>
    /// <remarks>Canon source: `records[].recordKind`.</remarks>
    [JsonPropertyName("recordKind")]
    public required string RecordKind { get; set; }

    /// <summary>Identifies the exact public record.</summary>
    /// <remarks>Canon source: `records[].recordId`.</remarks>
    [JsonPropertyName("recordId")]
    public required string RecordId { get; set; }

    /// <summary>Records the exact public-record revision.</summary>
    /// <remarks>Canon source: `records[].recordRevision`.</remarks>
    [JsonPropertyName("recordRevision")]
    public required long RecordRevision { get; set; }

    /// <summary>Fixes this member record's self-contained project, optional organization, and optional operator-grant project envelope.</summary>
    /// <remarks>Canon source: `records[].scope`.</remarks>
    [JsonPropertyName("scope")]
    public required PublicProjectIntelligenceScopeDto Scope { get; set; }

    /// <summary>Preserves unknown nested future fields verbatim.</summary>
    /// <remarks>Canon source: extension field.</remarks>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

/// <summary>One physical public artifact committed by the manifest boundary.</summary>
/// <remarks>Canon source: `Public Publication Manifest.artifacts[]`.</remarks>
/// <example asset="public-publication-manifest.valid">
/// { "relativePath": "INDEX.md", "contentDigest": "sha256:e61adedcb39580f72c9d7974dfcd7ad8", "manifestRevision": 1, "knowledgeRevision": 5 }
/// </example>
public sealed class PublicProjectIntelligencePublicationArtifactDto
{
    /// <summary>Locates the artifact below the selected public root.</summary>
    /// <remarks>Canon source: `artifacts[].relativePath`.</remarks>
    [JsonPropertyName("relativePath")]
    public required string RelativePath { get; set; }

    /// <summary>Names the exact decoded bytes committed at that path.</summary>
    /// <remarks>Canon source: `artifacts[].contentDigest`.</remarks>
    [JsonPropertyName("contentDigest")]
    public required string ContentDigest { get; set; }

    /// <summary>Records the manifest byte revision corresponding to this artifact version.</summary>
    /// <remarks>Canon source: `artifacts[].manifestRevision`.</remarks>
    [JsonPropertyName("manifestRevision")]
    public required long ManifestRevision { get; set; }

    /// <summary>Records the knowledge revision that produced the artifact bytes.</summary>
    /// <remarks>Canon source: `artifacts[].knowledgeRevision`.</remarks>
    [JsonPropertyName("knowledgeRevision")]
    public required long KnowledgeRevision { get; set; }

    /// <summary>Preserves unknown nested future fields verbatim.</summary>
    /// <remarks>Canon source: extension field.</remarks>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

/// <summary>Complete reproducible public publication manifest.</summary>
/// <remarks>Canon source: `Public Publication Manifest`.</remarks>
/// <example asset="public-publication-manifest.valid">
/// { "manifestId": "publication-identity-v1", "revision": 1, "predecessorRevision": 0, "scope": { "projectId": "repo://dramenex", "organizationId": "org://sellalio" }, "knowledgeRevision": 5, "records": [{ "recordKind": "logical_area", "recordId": "area://identity", "recordRevision": 2, "scope": { "projectId": "repo://dramenex", "organizationId": "org://sellalio" } }], "artifacts": [{ "relativePath": "INDEX.md", "contentDigest": "sha256:e61adedcb39580f72c9d7974dfcd7ad8", "manifestRevision": 1, "knowledgeRevision": 5 }], "publishedAtUtc": "2026-09-16T10:00:00Z" }
/// </example>
public sealed class PublicProjectIntelligencePublicationManifestDto
{
    /// <summary>Names the manifest publication identity.</summary>
    /// <remarks>Canon source: `manifestId`.</remarks>
    [JsonPropertyName("manifestId")]
    public required string ManifestId { get; set; }

    /// <summary>Records the exact manifest byte revision.</summary>
    /// <remarks>Canon source: `revision`.</remarks>
    [JsonPropertyName("revision")]
    public required long Revision { get; set; }

    /// <summary>Links to the predecessor when this byte revision advances history.</summary>
    /// <remarks>Canon source: `predecessorRevision`.</remarks>
    [JsonPropertyName("predecessorRevision")]
    public long? PredecessorRevision { get; set; }

    /// <summary>Fixes the manifest self-containment scope.</summary>
    /// <remarks>Canon source: `scope`.</remarks>
    [JsonPropertyName("scope")]
    public required PublicProjectIntelligenceScopeDto Scope { get; set; }

    /// <summary>Records the accepted knowledge revision represented by the manifest.</summary>
    /// <remarks>Canon source: `knowledgeRevision`.</remarks>
    [JsonPropertyName("knowledgeRevision")]
    public required long KnowledgeRevision { get; set; }

    /// <summary>Carries every public record included in the manifest.</summary>
    /// <remarks>Canon source: `records[]`.</remarks>
    [JsonPropertyName("records")]
    public required IReadOnlyList<PublicProjectIntelligencePublicationRecordReferenceDto> Records { get; set; }

    /// <summary>Carries every physical artifact represented by the manifest.</summary>
    /// <remarks>Canon source: `artifacts[]`.</remarks>
    [JsonPropertyName("artifacts")]
    public required IReadOnlyList<PublicProjectIntelligencePublicationArtifactDto> Artifacts { get; set; }

    /// <summary>Records the accepted publication instant.</summary>
    /// <remarks>Canon source: `publishedAtUtc`.</remarks>
    [JsonPropertyName("publishedAtUtc")]
    public required string PublishedAtUtc { get; set; }

    /// <summary>Preserves unknown future fields verbatim.</summary>
    /// <remarks>Canon source: extension field.</remarks>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

/// <summary>One immutable accepted public record revision retained by the accepted-record inventory.</summary>
/// <remarks>Canon source: `Accepted Public Record Inventory.revisions[]`.</remarks>
/// <example asset="accepted-record-inventory.valid">
/// { "recordKind": "logical_area", "recordId": "area://identity", "revision": 1, "currentRevision": 2, "scope": { "projectId": "repo://dramenex", "organizationId": "org://sellalio" }, "acceptanceStatus": "superseded" }
/// </example>
public sealed class PublicProjectIntelligenceAcceptedRecordRevisionDto
{
    /// <summary>Names the exact public record kind.</summary>
    /// <remarks>Canon source: `revisions[].recordKind`.</remarks>
    [JsonPropertyName("recordKind")]
    public required string RecordKind { get; set; }

    /// <summary>Identifies the stable public record.</summary>
    /// <remarks>Canon source: `revisions[].recordId`.</remarks>
    [JsonPropertyName("recordId")]
    public required string RecordId { get; set; }

    /// <summary>Records this exact inventoried revision.</summary>
    /// <remarks>Canon source: `revisions[].revision`.</remarks>
    [JsonPropertyName("revision")]
    public required long Revision { get; set; }

    /// <summary>Records the record's current accepted revision.</summary>
    /// <remarks>Canon source: `revisions[].currentRevision`.</remarks>
    [JsonPropertyName("currentRevision")]
    public required long CurrentRevision { get; set; }

    /// <summary>Fixes the self-contained project and optional organization retained for this accepted revision.</summary>
    /// <remarks>Canon source: `revisions[].scope`.</remarks>
    [JsonPropertyName("scope")]
    public required PublicProjectIntelligenceScopeDto Scope { get; set; }

    /// <summary>Distinguishes the current revision from historical accepted revisions.</summary>
    /// <remarks>Canon source: `revisions[].acceptanceStatus`.</remarks>
    [JsonPropertyName("acceptanceStatus")]
    public required string AcceptanceStatus { get; set; }

    /// <summary>Preserves unknown nested future fields verbatim.</summary>
    /// <remarks>Canon source: extension field.</remarks>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

/// <summary>Complete accepted-record history required for historical rendering retention.</summary>
/// <remarks>Canon source: `Accepted Public Record Inventory`.</remarks>
/// <example asset="accepted-record-inventory.valid">
/// { "knowledgeRevision": 5, "revisions": [{ "recordKind": "logical_area", "recordId": "area://identity", "revision": 1, "currentRevision": 2, "scope": { "projectId": "repo://dramenex", "organizationId": "org://sellalio" }, "acceptanceStatus": "superseded" }] }
/// </example>
public sealed class PublicProjectIntelligenceAcceptedRecordInventoryDto
{
    /// <summary>Records the accepted-knowledge revision described by this inventory.</summary>
    /// <remarks>Canon source: `knowledgeRevision`.</remarks>
    [JsonPropertyName("knowledgeRevision")]
    public required long KnowledgeRevision { get; set; }

    /// <summary>Carries every retained accepted public record revision.</summary>
    /// <remarks>Canon source: `revisions[]`.</remarks>
    [JsonPropertyName("revisions")]
    public required IReadOnlyList<PublicProjectIntelligenceAcceptedRecordRevisionDto> Revisions { get; set; }

    /// <summary>Preserves unknown future fields verbatim.</summary>
    /// <remarks>Canon source: extension field.</remarks>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}
