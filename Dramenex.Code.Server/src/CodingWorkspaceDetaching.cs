/*
 * Declares two immutable positional records that carry project-intelligence write requests, one
 * for project metadata tied to an expected revision and one for a release entry, each requiring an
 * idempotency key while leaving other values nullable.
 */
namespace Dramenex.Code.Server;

/// <summary>
/// Record equality compares list members by reference, not content; Products defaults to null when
/// omitted.
/// </summary>
internal sealed record ProjectIntelligenceProjectMetadataWrite(
    long ExpectedRevision,
    string? Description,
    IReadOnlyList<Dramenex.Contracts.ProjectIntelligence.ProjectIntelligenceEvidenceLink>? DescriptionEvidence,
    IReadOnlyList<Dramenex.Contracts.ProjectIntelligence.ProjectIntelligenceTechnology>? Technologies,
    string? Phase,
    string? PhaseChangeReason,
    string IdempotencyKey,
    IReadOnlyList<Dramenex.Contracts.ProjectIntelligence.ProjectIntelligenceProduct>? Products = null);

/// <summary>
/// Unlike the metadata write, this carries no expected revision.
/// </summary>
internal sealed record ProjectIntelligenceReleaseWrite(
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
    IReadOnlyList<Dramenex.Contracts.ProjectIntelligence.ProjectIntelligenceEvidenceLink>? Evidence,
    string IdempotencyKey);
