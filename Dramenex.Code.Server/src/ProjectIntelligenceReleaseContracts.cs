/*
 * Declares two immutable record shapes for the server: one carries changes to a release, the other
 * links a work item to a release. Both carry revision numbers and an idempotency key, and may
 * attach evidence links.
 */
using Dramenex.Contracts.ProjectIntelligence;

namespace Dramenex.Code.Server;

/// <summary>
/// Apart from the expected revision and the idempotency key, every field is nullable, so any of
/// them can be left unset.
/// </summary>
internal sealed record ProjectIntelligenceReleaseUpdate(
    long ExpectedRevision,
    string? Version,
    string? Status,
    string? EvidenceState,
    string? Stream,
    string? Platform,
    string? Channel,
    string? IntendedScope,
    string? RepositoryId,
    string? ArtifactReference,
    DateTimeOffset? PlannedAtUtc,
    DateTimeOffset? ReleasedAtUtc,
    IReadOnlyList<ProjectIntelligenceEvidenceLink>? Evidence,
    string IdempotencyKey);

/// <summary>
/// Unlike the update, this carries a revision for both sides: the work item and the release.
/// </summary>
internal sealed record ProjectIntelligenceReleaseRelationWrite(
    string WorkItemId,
    long WorkItemRevision,
    string ReleaseId,
    long ReleaseRevision,
    string Relation,
    IReadOnlyList<ProjectIntelligenceEvidenceLink>? Evidence,
    string IdempotencyKey);
