/*
 * Immutable record linking a work item to a release under a named relation, with scope and
 * evidence.
 */
namespace Dramenex.Contracts.ProjectIntelligence;

/// <summary>
/// Both linked sides are fixed to exact revisions, separate from this relation's own Revision.
/// </summary>
public sealed record ProjectIntelligenceReleaseRelation(
    string RelationId,
    long Revision,
    long? PredecessorRevision,
    ProjectIntelligenceScope Scope,
    string WorkItemId,
    long WorkItemRevision,
    string ReleaseId,
    long ReleaseRevision,
    string Relation,
    IReadOnlyList<ProjectIntelligenceEvidenceLink> Evidence);
