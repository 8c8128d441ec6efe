/*
 * Immutable snapshot of one release at a given revision, with an optional predecessor revision,
 * scope, evidence links and optional planned and release timestamps.
 */
namespace Dramenex.Contracts.ProjectIntelligence;

/// <summary>
/// Generated record equality compares Evidence by list reference, not by its items.
/// </summary>
public sealed record ProjectIntelligenceRelease(
    string ReleaseId,
    long Revision,
    long? PredecessorRevision,
    ProjectIntelligenceScope Scope,
    string Version,
    string Status,
    string EvidenceState,
    string Stream,
    string Platform,
    string Channel,
    string IntendedScope,
    string RepositoryId,
    string ArtifactReference,
    DateTimeOffset? PlannedAtUtc,
    DateTimeOffset? ReleasedAtUtc,
    IReadOnlyList<ProjectIntelligenceEvidenceLink> Evidence);
