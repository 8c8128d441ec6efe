/*
 * Holds one revision of a work item as an immutable positional record. It carries identity,
 * revision numbers, scope, planning parent and steps as required values, plus many optional
 * execution, ownership, planning, display and maintenance fields that default to null, false or
 * zero.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dramenex.Contracts.ProjectIntelligence;

/// <summary>
/// Record equality compares each member, but the list members are compared by reference. Two
/// revisions whose lists hold the same items in different instances are therefore unequal. The
/// property target places JsonIgnore on the generated property, so System.Text.Json leaves out
/// MaintenanceLaunchPreferences when it is null, while other null members are still written under
/// default options.
/// </summary>
public sealed record ProjectIntelligenceWorkItemRevision(
    string WorkItemId,
    long Revision,
    long? PredecessorRevision,
    ProjectIntelligenceScope Scope,
    string Title,
    string Kind,
    string Status,
    string DeliveryStyle,
    ProjectIntelligencePlanningParent PrimaryParent,
    IReadOnlyList<ProjectIntelligenceStepIdentity> Steps,
    string? ExecutionStatus = null,
    string? VerificationStatus = null,
    IReadOnlyList<ProjectIntelligenceAcceptanceCriterion>? AcceptanceCriteria = null,
    string? OwnerId = null,
    string? Blocker = null,
    string? DecisionNeeded = null,
    IReadOnlyList<string>? ArtifactLinks = null,
    string? Objective = null,
    string? WorkspaceId = null,
    string? Target = null,
    string? OwnerSessionId = null,
    string? RequiredVerification = null,
    string? OperationId = null,
    ProjectIntelligenceEstimate? Estimate = null,
    IReadOnlyList<ProjectIntelligenceWorkDependencyReference>? DependsOn = null,
    int? DisplayOrder = null,
    string? Description = null,
    int? Priority = null,
    IReadOnlyList<string>? Tags = null,
    string? DisplayCode = null,
    bool Archived = false,
    ProjectIntelligenceMaintenanceSource? Source = null,
    string? MaintenanceActionType = null,
    string? UndoOfOperationId = null,
    int MaintenanceStepCount = 0,
    bool MaintenanceQueueAtTop = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    ProjectIntelligenceMaintenanceLaunchPreferences? MaintenanceLaunchPreferences = null);
