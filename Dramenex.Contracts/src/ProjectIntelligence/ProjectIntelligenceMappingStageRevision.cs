namespace Dramenex.Contracts.ProjectIntelligence;

/// <summary>Immutable status revision for one revisioned workflow-stage node.</summary>
/// <remarks>Stage nodes are always correlated with a run revision. The canonical workflow
/// lineage belongs in that aggregate; stages do not duplicate the same workflow fields.</remarks>
public sealed record ProjectIntelligenceMappingStageRevision(
    string RunId,
    string StageId,
    long Revision,
    long? PredecessorRevision,
    ProjectIntelligenceScope Scope,
    int Sequence,
    string Kind,
    string Status,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset? CompletedAtUtc = null);
