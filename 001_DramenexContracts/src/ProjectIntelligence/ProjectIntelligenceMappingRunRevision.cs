namespace Dramenex.Contracts.ProjectIntelligence;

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
