using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.Contracts;

/// <summary>Immutable public receipt for a claim-memory operation.</summary>
/// <remarks>Canon source: `Claim Memory Write Receipt Revision`.</remarks>
/// <example asset="memory-write-receipt-revision.valid">
/// { "operationId": "memory-write://claim-login-v9", "revision": 4, "predecessorRevision": 3, "scope": { "projectId": "repo://dramenex", "organizationId": "org://sellalio" }, "writeStatus": "committed", "canonicalRecordId": "claim://mobile-login", "canonicalRecordRevision": 9, "indexStatus": "current", "providerId": "bridge://memory", "providerOperationId": "provider-operation://claim-login-v9", "createdAtUtc": "2026-09-16T08:00:00Z", "updatedAtUtc": "2026-09-16T08:10:15Z" }
/// </example>
public sealed class PublicProjectIntelligenceMemoryWriteReceiptRevisionDto
{
    /// <summary>Identifies the receipt across revisions.</summary>
    /// <remarks>Canon source: `operationId`.</remarks>
    [JsonPropertyName("operationId")]
    public required string OperationId { get; set; }

    /// <summary>Records this exact receipt revision.</summary>
    /// <remarks>Canon source: `revision`.</remarks>
    [JsonPropertyName("revision")]
    public required long Revision { get; set; }

    /// <summary>Links to the predecessor when this revision advances history.</summary>
    /// <remarks>Canon source: `predecessorRevision`.</remarks>
    [JsonPropertyName("predecessorRevision")]
    public long? PredecessorRevision { get; set; }

    /// <summary>Fixes the receipt scope.</summary>
    /// <remarks>Canon source: `scope`.</remarks>
    [JsonPropertyName("scope")]
    public required PublicProjectIntelligenceScopeDto Scope { get; set; }

    /// <summary>Distinguishes pending, committed, and failed canonical write states.</summary>
    /// <remarks>Canon source: `writeStatus`.</remarks>
    [JsonPropertyName("writeStatus")]
    public required string WriteStatus { get; set; }

    /// <summary>Identifies the committed canonical claim family when write status is committed.</summary>
    /// <remarks>Canon source: conditional `canonicalRecordId`.</remarks>
    [JsonPropertyName("canonicalRecordId")]
    public string? CanonicalRecordId { get; set; }

    /// <summary>Records the exact committed claim revision when write status is committed.</summary>
    /// <remarks>Canon source: conditional `canonicalRecordRevision`.</remarks>
    [JsonPropertyName("canonicalRecordRevision")]
    public long? CanonicalRecordRevision { get; set; }

    /// <summary>Distinguishes queued, current, and stale derived-index state.</summary>
    /// <remarks>Canon source: `indexStatus`.</remarks>
    [JsonPropertyName("indexStatus")]
    public required string IndexStatus { get; set; }

    /// <summary>Identifies the provider family when at least one provider operation was requested.</summary>
    /// <remarks>Canon source: conditional `providerId`.</remarks>
    [JsonPropertyName("providerId")]
    public string? ProviderId { get; set; }

    /// <summary>Links the exact provider-operation receipt when one was requested.</summary>
    /// <remarks>Canon source: conditional `providerOperationId`.</remarks>
    [JsonPropertyName("providerOperationId")]
    public string? ProviderOperationId { get; set; }

    /// <summary>Records receipt creation instant.</summary>
    /// <remarks>Canon source: `createdAtUtc`.</remarks>
    [JsonPropertyName("createdAtUtc")]
    public required string CreatedAtUtc { get; set; }

    /// <summary>Records receipt state change instant.</summary>
    /// <remarks>Canon source: `updatedAtUtc`.</remarks>
    [JsonPropertyName("updatedAtUtc")]
    public required string UpdatedAtUtc { get; set; }

    /// <summary>Preserves unknown nested future fields verbatim.</summary>
    /// <remarks>Canon source: extension field.</remarks>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

/// <summary>Immutable canonical-record to provider-record mapping revision.</summary>
/// <remarks>Canon source: `Provider Record Mapping Revision`, including the allowed missing provider identifier for unindexed or unavailable states.</remarks>
/// <example asset="provider-record-mapping-revision.valid">
/// { "mappingId": "provider-record://claim-login-bridge", "revision": 6, "predecessorRevision": 5, "scope": { "projectId": "repo://dramenex", "organizationId": "org://sellalio" }, "canonicalRecordId": "claim://mobile-login", "canonicalRecordRevision": 9, "providerId": "bridge://memory", "providerRecordId": "bridge-record://claim-login-v9", "indexStatus": "current", "lastOperationId": "provider-operation://claim-login-v9", "updatedAtUtc": "2026-09-16T08:10:15Z" }
/// </example>
public sealed class PublicProjectIntelligenceProviderRecordMappingRevisionDto
{
    /// <summary>Identifies the provider mapping across revisions.</summary>
    /// <remarks>Canon source: `mappingId`.</remarks>
    [JsonPropertyName("mappingId")]
    public required string MappingId { get; set; }

    /// <summary>Records this exact mapping revision.</summary>
    /// <remarks>Canon source: `revision`.</remarks>
    [JsonPropertyName("revision")]
    public required long Revision { get; set; }

    /// <summary>Links to the predecessor when this revision advances history.</summary>
    /// <remarks>Canon source: `predecessorRevision`.</remarks>
    [JsonPropertyName("predecessorRevision")]
    public long? PredecessorRevision { get; set; }

    /// <summary>Fixes the mapping scope.</summary>
    /// <remarks>Canon source: `scope`.</remarks>
    [JsonPropertyName("scope")]
    public required PublicProjectIntelligenceScopeDto Scope { get; set; }

    /// <summary>Identifies the canonical claim family in the mapping.</summary>
    /// <remarks>Canon source: `canonicalRecordId`.</remarks>
    [JsonPropertyName("canonicalRecordId")]
    public required string CanonicalRecordId { get; set; }

    /// <summary>Records the exact canonical claim revision described by the mapping.</summary>
    /// <remarks>Canon source: `canonicalRecordRevision`.</remarks>
    [JsonPropertyName("canonicalRecordRevision")]
    public required long CanonicalRecordRevision { get; set; }

    /// <summary>Identifies the provider selected by the sole configured family.</summary>
    /// <remarks>Canon source: `providerId`.</remarks>
    [JsonPropertyName("providerId")]
    public required string ProviderId { get; set; }

    /// <summary>Carries provider identifier only when a provider record is reported current.</summary>
    /// <remarks>Canon source: conditional `providerRecordId`.</remarks>
    [JsonPropertyName("providerRecordId")]
    public string? ProviderRecordId { get; set; }

    /// <summary>Distinguishes current, stale, unavailable, and not-indexed provider state.</summary>
    /// <remarks>Canon source: `indexStatus`.</remarks>
    [JsonPropertyName("indexStatus")]
    public required string IndexStatus { get; set; }

    /// <summary>Links the operation that last changed provider state.</summary>
    /// <remarks>Canon source: conditional `lastOperationId`.</remarks>
    [JsonPropertyName("lastOperationId")]
    public string? LastOperationId { get; set; }

    /// <summary>Records provider mapping state instant.</summary>
    /// <remarks>Canon source: `updatedAtUtc`.</remarks>
    [JsonPropertyName("updatedAtUtc")]
    public required string UpdatedAtUtc { get; set; }

    /// <summary>Preserves unknown nested future fields verbatim.</summary>
    /// <remarks>Canon source: extension field.</remarks>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}
