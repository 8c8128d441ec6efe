/*
 * A numbered work-step revision with an optional predecessor revision, its work item, scope,
 * title, statuses and evidence, plus optional operation, maintenance source and action type.
 */
using System.Collections.Generic;

namespace Dramenex.Contracts.ProjectIntelligence;

public sealed record ProjectIntelligenceWorkStepRevision(
    string StepId,
    long Revision,
    long? PredecessorRevision,
    string WorkItemId,
    ProjectIntelligenceScope Scope,
    string Title,
    string ExecutionStatus,
    string VerificationStatus,
    IReadOnlyList<ProjectIntelligenceEvidenceLink> Evidence,
    string? OperationId = null,
    ProjectIntelligenceMaintenanceSource? Source = null,
    string? MaintenanceActionType = null);
