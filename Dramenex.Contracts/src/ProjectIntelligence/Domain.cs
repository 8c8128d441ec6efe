/*
 * Immutable records describing one revision of a review finding, one revision of a baseline draft,
 * and a pin naming a record at a fixed revision.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Dramenex.Contracts.ProjectIntelligence;

/// <summary>
/// Record equality compares Evidence by list reference, not by its items, so two revisions with the
/// same evidence contents are unequal unless they share one list.
/// </summary>
public sealed record ProjectIntelligenceReviewFindingRevision(
    string FindingId,
    long   Revision,
    long?  PredecessorRevision,
    ProjectIntelligenceScope Scope,
    string RunId,
    string Fingerprint,
    string Category,
    string Title,
    string Component,
    string Trigger,
    string ExpectedBehavior,
    string ActualBehavior,
    string Impact,
    string EvidenceStrength,
    string Status,
    string Verification,
    IReadOnlyList<ProjectIntelligenceEvidenceLink> Evidence,
    string? WorkItemId = null,
    string? Resolution = null
);

/// <summary>
/// Areas stays an untyped JsonElement, so nothing here checks its structure.
/// </summary>
public sealed record ProjectIntelligenceBaselineDraftRevision(
    string   DraftId,
    long     Revision,
    long?    PredecessorRevision,
    ProjectIntelligenceScope Scope,
    string   RunId,
    string   Summary,
    IReadOnlyList<string> ClaimIds,
    IReadOnlyList<string> RuleIds,
    JsonElement Areas,
    string   Status = "candidate",
    string?  ManifestId = null,
    IReadOnlyList<ProjectIntelligenceBaselineRecordPin>? Records = null
);

/// <summary>
/// Kind and Id together name the record; Revision fixes which revision is meant.
/// </summary>
public sealed record ProjectIntelligenceBaselineRecordPin(
    string Kind,
    string Id,
    long   Revision
);
