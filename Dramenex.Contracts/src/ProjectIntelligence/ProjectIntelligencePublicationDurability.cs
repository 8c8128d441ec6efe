/*
 * Immutable publication contracts: artifacts pinned to manifest and knowledge revisions, a
 * manifest listing its records and artifacts, and the result of a knowledge-revision check.
 */
namespace Dramenex.Contracts.ProjectIntelligence;

/// <summary>
/// Immutable artifact identity with revisions and digest.
/// </summary>
public sealed record ProjectIntelligencePublicationArtifact(
    string RelativePath,
    string ContentDigest,
    long ManifestRevision,
    long KnowledgeRevision);

/// <summary>
/// Canonical publication manifest.
/// </summary>
public sealed record ProjectIntelligencePublicationManifest(
    string ManifestId,
    long Revision,
    long? PredecessorRevision,
    ProjectIntelligenceScope Scope,
    long KnowledgeRevision,
    IReadOnlyList<ProjectIntelligencePublicationRecordReference> Records,
    IReadOnlyList<ProjectIntelligencePublicationArtifact> Artifacts,
    DateTimeOffset PublishedAtUtc);

/// <summary>
/// Expected and actual revisions are only carried here and are not compared with each other.
/// </summary>
public sealed record ProjectIntelligencePublicationRevisionCheck(
    string Status,
    long ExpectedKnowledgeRevision,
    long ActualKnowledgeRevision)
{
    /// <summary>
    /// True only for the exact lowercase "accepted"; "Accepted" or any other status reads false.
    /// </summary>
    public bool Accepted => Status == "accepted";
}
