/*
 * Holds one immutable revision of a feature, tied to an area revision and to lists of
 * availability, implementation, test, initiative and work references.
 */
namespace Dramenex.Contracts.ProjectIntelligence;

/// <summary>
/// Generated record equality compares the list members by reference, not by contents; the last five
/// parameters default to null or false.
/// </summary>
public sealed record ProjectIntelligenceFeatureRevision(string FeatureId, long Revision, long? PredecessorRevision, ProjectIntelligenceScope Scope, string AreaId, long AreaRevision, string Name, string Description, string Lifecycle, IReadOnlyList<ProjectIntelligenceFeatureAvailability> Availability, IReadOnlyList<ProjectIntelligenceFeatureImplementationReference> Implementations, IReadOnlyList<ProjectIntelligenceFeatureTestReference> Tests, IReadOnlyList<ProjectIntelligenceFeatureInitiativeReference> Initiatives, IReadOnlyList<ProjectIntelligenceFeatureWorkReference> WorkItems, ProjectIntelligenceEstimate? Estimate = null, string? OperationId = null, ProjectIntelligenceMaintenanceSource? Source = null, string? MaintenanceActionType = null, bool MaintenanceQueueAtTop = false) { }
