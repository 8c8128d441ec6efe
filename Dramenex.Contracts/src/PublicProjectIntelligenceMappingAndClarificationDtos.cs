using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.Contracts;

/// <summary>One immutable source revision finalized by a mapping run.</summary>
/// <remarks>Canon source: `Mapping Run Revision.sources[]`.</remarks>
/// <example asset="mapping-run-revision.valid">
/// { "sourceId": "source://repo-identity-docs", "revision": 6 }
/// </example>
public sealed class PublicProjectIntelligenceSourceRevisionReferenceDto
{
    /// <summary>Identifies one finalized source.</summary>
    /// <remarks>Canon source: `sources[].sourceId`.</remarks>
    [JsonPropertyName("sourceId")]
    public required string SourceId { get; set; }

    /// <summary>Records the exact finalized source revision.</summary>
    /// <remarks>Canon source: `sources[].revision`.</remarks>
    [JsonPropertyName("revision")]
    public required long Revision { get; set; }

    /// <summary>Preserves unknown nested future fields verbatim.</summary>
    /// <remarks>Canon source: extension field.</remarks>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

/// <summary>Immutable mapping run revision.</summary>
/// <remarks>Canon source: `Mapping Run Revision`.</remarks>
/// <example asset="mapping-run-revision.valid">
/// { "runId": "run://repo-20260916-0100", "revision": 2, "predecessorRevision": 1, "scope": { "projectId": "repo://dramenex", "organizationId": "org://sellalio" }, "mappingProfileVersion": "ka-professional-v1", "status": "completed", "sources": [{ "sourceId": "source://repo-identity-docs", "revision": 6 }], "startedAtUtc": "2026-09-16T08:00:00Z", "updatedAtUtc": "2026-09-16T10:00:00Z" }
/// </example>
public sealed class PublicProjectIntelligenceMappingRunRevisionDto
{
    /// <summary>Identifies the mapping run across revisions.</summary>
    /// <remarks>Canon source: `runId`.</remarks>
    [JsonPropertyName("runId")]
    public required string RunId { get; set; }

    /// <summary>Records this exact mapping-run revision.</summary>
    /// <remarks>Canon source: `revision`.</remarks>
    [JsonPropertyName("revision")]
    public required long Revision { get; set; }

    /// <summary>Links to the predecessor when this revision advances history.</summary>
    /// <remarks>Canon source: `predecessorRevision`.</remarks>
    [JsonPropertyName("predecessorRevision")]
    public long? PredecessorRevision { get; set; }

    /// <summary>Fixes the mapping run scope.</summary>
    /// <remarks>Canon source: `scope`.</remarks>
    [JsonPropertyName("scope")]
    public required PublicProjectIntelligenceScopeDto Scope { get; set; }

    /// <summary>Identifies the normative mapping-profile version used.</summary>
    /// <remarks>Canon source: `mappingProfileVersion`.</remarks>
    [JsonPropertyName("mappingProfileVersion")]
    public required string MappingProfileVersion { get; set; }

    /// <summary>Declares aggregate run status.</summary>
    /// <remarks>Canon source: `status`.</remarks>
    [JsonPropertyName("status")]
    public required string Status { get; set; }

    /// <summary>Finalizes one immutable revision of every admitted source.</summary>
    /// <remarks>Canon source: `sources[]`.</remarks>
    [JsonPropertyName("sources")]
    public required IReadOnlyList<PublicProjectIntelligenceSourceRevisionReferenceDto> Sources { get; set; }

    /// <summary>Records run acquisition start instant.</summary>
    /// <remarks>Canon source: `startedAtUtc`.</remarks>
    [JsonPropertyName("startedAtUtc")]
    public required string StartedAtUtc { get; set; }

    /// <summary>Records run staging-state instant.</summary>
    /// <remarks>Canon source: `updatedAtUtc`.</remarks>
    [JsonPropertyName("updatedAtUtc")]
    public required string UpdatedAtUtc { get; set; }

    /// <summary>Preserves unknown future fields verbatim.</summary>
    /// <remarks>Canon source: extension field.</remarks>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

/// <summary>Immutable mapping stage revision.</summary>
/// <remarks>Canon source: `Mapping Stage Revision`.</remarks>
/// <example asset="mapping-stage-revision.valid">
/// { "runId": "run://repo-20260916-0100", "stageId": "stage://claims", "revision": 2, "predecessorRevision": 1, "scope": { "projectId": "repo://dramenex", "organizationId": "org://sellalio" }, "sequence": 2, "kind": "claims", "status": "completed", "startedAtUtc": "2026-09-16T08:05:00Z", "completedAtUtc": "2026-09-16T08:30:00Z" }
/// </example>
public sealed class PublicProjectIntelligenceMappingStageRevisionDto
{
    /// <summary>Links back to the exact mapping run revision family.</summary>
    /// <remarks>Canon source: `runId`.</remarks>
    [JsonPropertyName("runId")]
    public required string RunId { get; set; }

    /// <summary>Identifies the stage within its run.</summary>
    /// <remarks>Canon source: `stageId`.</remarks>
    [JsonPropertyName("stageId")]
    public required string StageId { get; set; }

    /// <summary>Records this exact stage revision.</summary>
    /// <remarks>Canon source: `revision`.</remarks>
    [JsonPropertyName("revision")]
    public required long Revision { get; set; }

    /// <summary>Links to the predecessor when this stage revision advances history.</summary>
    /// <remarks>Canon source: `predecessorRevision`.</remarks>
    [JsonPropertyName("predecessorRevision")]
    public long? PredecessorRevision { get; set; }

    /// <summary>Fixes the stage scope.</summary>
    /// <remarks>Canon source: `scope`.</remarks>
    [JsonPropertyName("scope")]
    public required PublicProjectIntelligenceScopeDto Scope { get; set; }

    /// <summary>Records deterministic stage order.</summary>
    /// <remarks>Canon source: `sequence`.</remarks>
    [JsonPropertyName("sequence")]
    public required long Sequence { get; set; }

    /// <summary>Names the canonical stage kind.</summary>
    /// <remarks>Canon source: `kind`.</remarks>
    [JsonPropertyName("kind")]
    public required string Kind { get; set; }

    /// <summary>Distinguishes pending, blocked, completed, and superseded stages.</summary>
    /// <remarks>Canon source: `status`.</remarks>
    [JsonPropertyName("status")]
    public required string Status { get; set; }

    /// <summary>Records stage start instant.</summary>
    /// <remarks>Canon source: `startedAtUtc`.</remarks>
    [JsonPropertyName("startedAtUtc")]
    public required string StartedAtUtc { get; set; }

    /// <summary>Records stage completion instant for completed stages.</summary>
    /// <remarks>Canon source: `completedAtUtc`.</remarks>
    [JsonPropertyName("completedAtUtc")]
    public string? CompletedAtUtc { get; set; }

    /// <summary>Preserves unknown nested future fields verbatim.</summary>
    /// <remarks>Canon source: extension field.</remarks>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

/// <summary>Immutable coverage revision for one run and source.</summary>
/// <remarks>Canon source: `Mapping Coverage Revision`.</remarks>
/// <example asset="mapping-coverage-revision.valid">
/// { "coverageId": "coverage://repo-source", "revision": 2, "predecessorRevision": 1, "runId": "run://repo-20260916-0100", "sourceId": "source://repo-identity-docs", "sourceRevision": 6, "scope": { "projectId": "repo://dramenex", "organizationId": "org://sellalio" }, "status": "complete", "coveredThroughLocator": "refs/heads/main@3333333333333333333333333333333334bbbbbb", "updatedAtUtc": "2026-09-16T10:00:00Z" }
/// </example>
public sealed class PublicProjectIntelligenceMappingCoverageRevisionDto
{
    /// <summary>Identifies the coverage evidence family across revisions.</summary>
    /// <remarks>Canon source: `coverageId`.</remarks>
    [JsonPropertyName("coverageId")]
    public required string CoverageId { get; set; }

    /// <summary>Records this exact coverage revision.</summary>
    /// <remarks>Canon source: `revision`.</remarks>
    [JsonPropertyName("revision")]
    public required long Revision { get; set; }

    /// <summary>Links to the predecessor when this revision advances history.</summary>
    /// <remarks>Canon source: `predecessorRevision`.</remarks>
    [JsonPropertyName("predecessorRevision")]
    public long? PredecessorRevision { get; set; }

    /// <summary>Identifies the run that measured coverage.</summary>
    /// <remarks>Canon source: `runId`.</remarks>
    [JsonPropertyName("runId")]
    public required string RunId { get; set; }

    /// <summary>Identifies the measured source.</summary>
    /// <remarks>Canon source: `sourceId`.</remarks>
    [JsonPropertyName("sourceId")]
    public required string SourceId { get; set; }

    /// <summary>Records the exact source revision measured.</summary>
    /// <remarks>Canon source: `sourceRevision`.</remarks>
    [JsonPropertyName("sourceRevision")]
    public required long SourceRevision { get; set; }

    /// <summary>Fixes the coverage scope.</summary>
    /// <remarks>Canon source: `scope`.</remarks>
    [JsonPropertyName("scope")]
    public required PublicProjectIntelligenceScopeDto Scope { get; set; }

    /// <summary>Distinguishes complete from explicitly incomplete coverage.</summary>
    /// <remarks>Canon source: `status`.</remarks>
    [JsonPropertyName("status")]
    public required string Status { get; set; }

    /// <summary>Names the incomplete coverage gap when status is incomplete.</summary>
    /// <remarks>Canon source: conditional `gapReason`.</remarks>
    [JsonPropertyName("gapReason")]
    public string? GapReason { get; set; }

    /// <summary>Carries the typed frontier for complete sources or the last verified frontier for incomplete sources.</summary>
    /// <remarks>Canon source: conditional `coveredThroughLocator`.</remarks>
    [JsonPropertyName("coveredThroughLocator")]
    public string? CoveredThroughLocator { get; set; }

    /// <summary>Records coverage state instant.</summary>
    /// <remarks>Canon source: `updatedAtUtc`.</remarks>
    [JsonPropertyName("updatedAtUtc")]
    public required string UpdatedAtUtc { get; set; }

    /// <summary>Preserves unknown nested future fields verbatim.</summary>
    /// <remarks>Canon source: extension field.</remarks>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

/// <summary>One deterministic visible clarification option.</summary>
/// <remarks>Canon source: `Clarification Revision.choices[]`.</remarks>
/// <example asset="clarification-revision.valid">
/// { "choiceId": "ownership", "label": "Single owning area" }
/// </example>
public sealed class PublicProjectIntelligenceClarificationChoiceDto
{
    /// <summary>Identifies one deterministic visible option.</summary>
    /// <remarks>Canon source: `choices[].choiceId`.</remarks>
    [JsonPropertyName("choiceId")]
    public required string ChoiceId { get; set; }

    /// <summary>Names the visible deterministic option.</summary>
    /// <remarks>Canon source: `choices[].label`.</remarks>
    [JsonPropertyName("label")]
    public required string Label { get; set; }

    /// <summary>Preserves unknown nested future fields verbatim.</summary>
    /// <remarks>Canon source: extension field.</remarks>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

/// <summary>Immutable clarification revision; omitted answer fields are distinct from a null answer.</summary>
/// <remarks>Canon source: `Clarification Revision`.</remarks>
/// <example asset="clarification-revision.valid">
/// { "clarificationId": "clarification://3b9f8d72-pending", "revision": 1, "runId": "run://repo-20260916-0100", "stageId": "stage://clarify", "scope": { "projectId": "repo://dramenex", "organizationId": "org://sellalio" }, "kind": "missing_value", "question": "Choose the missing value.", "choices": [{ "choiceId": "value", "label": "Use accepted value" }], "status": "pending", "askedAtUtc": "2026-09-16T10:00:00Z" }
/// </example>
public sealed class PublicProjectIntelligenceClarificationRevisionDto
{
    /// <summary>Identifies the clarification across revisions.</summary>
    /// <remarks>Canon source: `clarificationId`.</remarks>
    [JsonPropertyName("clarificationId")]
    public required string ClarificationId { get; set; }

    /// <summary>Records this exact clarification revision.</summary>
    /// <remarks>Canon source: `revision`.</remarks>
    [JsonPropertyName("revision")]
    public required long Revision { get; set; }

    /// <summary>Links to the predecessor when this revision advances history.</summary>
    /// <remarks>Canon source: `predecessorRevision`.</remarks>
    [JsonPropertyName("predecessorRevision")]
    public long? PredecessorRevision { get; set; }

    /// <summary>Identifies the run that asked the clarification.</summary>
    /// <remarks>Canon source: `runId`.</remarks>
    [JsonPropertyName("runId")]
    public required string RunId { get; set; }

    /// <summary>Identifies the current missing-value or ambiguity stage.</summary>
    /// <remarks>Canon source: `stageId`.</remarks>
    [JsonPropertyName("stageId")]
    public required string StageId { get; set; }

    /// <summary>Fixes the clarification scope.</summary>
    /// <remarks>Canon source: `scope`.</remarks>
    [JsonPropertyName("scope")]
    public required PublicProjectIntelligenceScopeDto Scope { get; set; }

    /// <summary>Distinguishes missing-value requests from ambiguity choices.</summary>
    /// <remarks>Canon source: `kind`.</remarks>
    [JsonPropertyName("kind")]
    public required string Kind { get; set; }

    /// <summary>Carries the exact visible question.</summary>
    /// <remarks>Canon source: `question`.</remarks>
    [JsonPropertyName("question")]
    public required string Question { get; set; }

    /// <summary>Carries deterministic visible choices; missing-value clarifications use one submit-value choice.</summary>
    /// <remarks>Canon source: `choices[]`.</remarks>
    [JsonPropertyName("choices")]
    public required IReadOnlyList<PublicProjectIntelligenceClarificationChoiceDto> Choices { get; set; }

    /// <summary>Distinguishes pending, answered, and superseded clarifications.</summary>
    /// <remarks>Canon source: `status`.</remarks>
    [JsonPropertyName("status")]
    public required string Status { get; set; }

    /// <summary>Records clarification emission instant.</summary>
    /// <remarks>Canon source: `askedAtUtc`.</remarks>
    [JsonPropertyName("askedAtUtc")]
    public required string AskedAtUtc { get; set; }

    /// <summary>Links the immutable answer revision when answered.</summary>
    /// <remarks>Canon source: conditional `answerId`.</remarks>
    [JsonPropertyName("answerId")]
    public string? AnswerId { get; set; }

    /// <summary>Records answer state instant for answered or superseded revisions.</summary>
    /// <remarks>Canon source: conditional `answeredAtUtc`.</remarks>
    [JsonPropertyName("answeredAtUtc")]
    public string? AnsweredAtUtc { get; set; }

    /// <summary>Preserves unknown nested future fields verbatim.</summary>
    /// <remarks>Canon source: extension field.</remarks>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

/// <summary>Immutable user clarification answer.</summary>
/// <remarks>Canon source: `Clarification Answer Revision`.</remarks>
/// <example asset="clarification-answer-revision.valid">
/// { "answerId": "clarification-answer://3b9f8d72-answer", "revision": 1, "clarificationId": "clarification://3b9f8d72-pending", "expectedClarificationRevision": 1, "scope": { "projectId": "repo://dramenex", "organizationId": "org://sellalio" }, "kind": "choice", "value": "ownership", "submittedBy": "user://operator", "submittedAtUtc": "2026-09-16T10:00:00Z" }
/// </example>
public sealed class PublicProjectIntelligenceClarificationAnswerRevisionDto
{
    /// <summary>Identifies the answer across replayable revisions.</summary>
    /// <remarks>Canon source: `answerId`.</remarks>
    [JsonPropertyName("answerId")]
    public required string AnswerId { get; set; }

    /// <summary>Records this exact answer revision.</summary>
    /// <remarks>Canon source: `revision`.</remarks>
    [JsonPropertyName("revision")]
    public required long Revision { get; set; }

    /// <summary>Links to the predecessor when this revision advances history.</summary>
    /// <remarks>Canon source: `predecessorRevision`.</remarks>
    [JsonPropertyName("predecessorRevision")]
    public long? PredecessorRevision { get; set; }

    /// <summary>Identifies the exact clarification family answered.</summary>
    /// <remarks>Canon source: `clarificationId`.</remarks>
    [JsonPropertyName("clarificationId")]
    public required string ClarificationId { get; set; }

    /// <summary>Guards execution against stale pending clarification state.</summary>
    /// <remarks>Canon source: `expectedClarificationRevision`.</remarks>
    [JsonPropertyName("expectedClarificationRevision")]
    public required long ExpectedClarificationRevision { get; set; }

    /// <summary>Fixes the answer scope.</summary>
    /// <remarks>Canon source: `scope`.</remarks>
    [JsonPropertyName("scope")]
    public required PublicProjectIntelligenceScopeDto Scope { get; set; }

    /// <summary>Distinguishes a missing-value submission from a selected choice.</summary>
    /// <remarks>Canon source: `kind`.</remarks>
    [JsonPropertyName("kind")]
    public required string Kind { get; set; }

    /// <summary>Carries the authenticated submitted answer value.</summary>
    /// <remarks>Canon source: `value`.</remarks>
    [JsonPropertyName("value")]
    public required string Value { get; set; }

    /// <summary>Names the authenticated submitting user.</summary>
    /// <remarks>Canon source: `submittedBy`.</remarks>
    [JsonPropertyName("submittedBy")]
    public required string SubmittedBy { get; set; }

    /// <summary>Records answer submission instant.</summary>
    /// <remarks>Canon source: `submittedAtUtc`.</remarks>
    [JsonPropertyName("submittedAtUtc")]
    public required string SubmittedAtUtc { get; set; }

    /// <summary>Preserves unknown future fields verbatim.</summary>
    /// <remarks>Canon source: extension field.</remarks>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}
