/*
 * Declares immutable positional records for project-intelligence area revisions and for feature
 * availability by version and platform.
 */
namespace Dramenex.Contracts.ProjectIntelligence;

/// <summary>
/// Record equality compares the list members by reference, so equal aliases held in separate list
/// instances make two revisions unequal.
/// </summary>
public sealed record ProjectIntelligenceAreaRevision(
    string AreaId,
    long Revision,
    long? PredecessorRevision,
    ProjectIntelligenceScope Scope,
    string Name,
    string Description,
    string Lifecycle,
    IReadOnlyList<string> Aliases,
    IReadOnlyList<string> PathPatterns,
    string? OperationId = null,
    ProjectIntelligenceMaintenanceSource? Source = null,
    string? MaintenanceActionType = null
);

public sealed record ProjectIntelligenceFeatureAvailability(
    string Version,
    string Platform,
    string Status,
    IReadOnlyList<ProjectIntelligenceEvidenceLink> Evidence
);
