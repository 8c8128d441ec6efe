using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.Contracts;

/// <summary>Exact prior claim identity carried by a public superseding claim revision.</summary>
/// <remarks>Canon source: `supersedes`.</remarks>
/// <example asset="claim-revision.valid">
/// { "claimId": "claim://mobile-login", "revision": 8 }
/// </example>
public sealed class PublicProjectIntelligenceClaimSupersessionReferenceDto
{
    /// <summary>Identifies the superseded claim.</summary>
    /// <remarks>Canon source: `claimId`.</remarks>
    [JsonPropertyName("claimId")]
    public required string ClaimId { get; set; }

    /// <summary>Records the exact superseded claim revision.</summary>
    /// <remarks>Canon source: `revision`.</remarks>
    [JsonPropertyName("revision")]
    public required long Revision { get; set; }

    /// <summary>Preserves unknown nested future fields verbatim.</summary>
    /// <remarks>Canon source: extension field.</remarks>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

/// <summary>Complete immutable claim revision.</summary>
/// <remarks>Canon source: `Claim Revision`.</remarks>
/// <example asset="claim-revision.valid">
/// {
///   "claimId": "claim://mobile-login",
///   "revision": 2,
///   "scope": { "projectId": "repo://dramenex", "organizationId": "org://sellalio" },
///   "predicate": "owns_area",
///   "assertionKind": "human_accepted",
///   "lifecycle": "active",
///   "evidenceClass": "human_decision",
///   "evidence": [{ "evidenceId": "decision://area-owner", "locator": "https://dramenex.example/evidence/decisions/area-owner", "digest": "sha256:0dc8cc0a41f6c6b6fdf4b7064f060df7" }]
/// }
/// </example>
public sealed class PublicProjectIntelligenceClaimRevisionDto
{
    /// <summary>Identifies the claim family across revisions.</summary>
    /// <remarks>Canon source: `claimId`.</remarks>
    [JsonPropertyName("claimId")]
    public required string ClaimId { get; set; }

    /// <summary>Records this exact revision.</summary>
    /// <remarks>Canon source: `revision`.</remarks>
    [JsonPropertyName("revision")]
    public required long Revision { get; set; }

    /// <summary>Links to the predecessor when this revision advances history.</summary>
    /// <remarks>Canon source: `predecessorRevision`.</remarks>
    [JsonPropertyName("predecessorRevision")]
    public long? PredecessorRevision { get; set; }

    /// <summary>Fixes the claim's project, area, stream, work, and product envelope.</summary>
    /// <remarks>Canon source: `scope`.</remarks>
    [JsonPropertyName("scope")]
    public required PublicProjectIntelligenceScopeDto Scope { get; set; }

    /// <summary>Declares the typed claim predicate.</summary>
    /// <remarks>Canon source: `predicate`.</remarks>
    [JsonPropertyName("predicate")]
    public required string Predicate { get; set; }

    /// <summary>Carries the typed claim value; absence is explicit in canon.</summary>
    /// <remarks>Canon source: conditional `value`.</remarks>
    [JsonPropertyName("value")]
    public string? Value { get; set; }

    /// <summary>Distinguishes observed, inferred, manual, or accepted claims.</summary>
    /// <remarks>Canon source: `assertionKind`.</remarks>
    [JsonPropertyName("assertionKind")]
    public required string AssertionKind { get; set; }

    /// <summary>Declares whether this revision remains active or is historical.</summary>
    /// <remarks>Canon source: `lifecycle`.</remarks>
    [JsonPropertyName("lifecycle")]
    public required string Lifecycle { get; set; }

    /// <summary>Classifies the strongest evidence type supporting the claim.</summary>
    /// <remarks>Canon source: `evidenceClass`.</remarks>
    [JsonPropertyName("evidenceClass")]
    public required string EvidenceClass { get; set; }

    /// <summary>Carries one or more resolvable evidence descriptors.</summary>
    /// <remarks>Canon source: `evidence`.</remarks>
    [JsonPropertyName("evidence")]
    public required IReadOnlyList<PublicProjectIntelligenceEvidenceLinkDto> Evidence { get; set; }

    /// <summary>Names the prior claim revision this revision supersedes.</summary>
    /// <remarks>Canon source: optional `supersedes`.</remarks>
    [JsonPropertyName("supersedes")]
    public PublicProjectIntelligenceClaimSupersessionReferenceDto? Supersedes { get; set; }

    /// <summary>Preserves unknown future fields verbatim.</summary>
    /// <remarks>Canon source: extension field.</remarks>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}
