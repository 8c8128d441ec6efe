namespace Dramenex.Contracts.ProjectIntelligence;

/// <summary>Immutable coverage state for one source revision, including failure and unknown-gap reasons.</summary>
public sealed record ProjectIntelligenceMappingCoverageRevision(
    string CoverageId,
    long Revision,
    long? PredecessorRevision,
    string RunId,
    string SourceId,
    long SourceRevision,
    ProjectIntelligenceScope Scope,
    string Status,
    string? GapReason,
    string? CoveredThroughLocator,
    DateTimeOffset UpdatedAtUtc);
