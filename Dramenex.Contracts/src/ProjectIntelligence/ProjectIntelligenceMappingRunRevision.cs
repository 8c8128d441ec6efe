namespace Dramenex.Contracts.ProjectIntelligence;

/// <summary>One finalized source revision pinned by a mapping run (wire form: PublicProjectIntelligenceSourceRevisionReferenceDto).</summary>
public sealed record ProjectIntelligenceSourceRevisionReference(string SourceId, long Revision);

/// <summary>One immutable revision of a bounded project-intelligence mapping run.</summary>
public sealed record ProjectIntelligenceMappingRunRevision(
    string RunId,
    long Revision,
    long? PredecessorRevision,
    ProjectIntelligenceScope Scope,
    string MappingProfileVersion,
    string Status,
    IReadOnlyList<ProjectIntelligenceSourceRevisionReference> Sources,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    ProjectIntelligenceWorkflowReference? Workflow = null,
    ProjectIntelligenceDiscoveryBudget? Budget = null,
    string? Cursor = null);
