using System;
using System.Collections.Generic;

namespace Dramenex.Contracts.ProjectIntelligence;

/// <summary>
/// The project's one workbench plan (record kind "workbench_plan", id "workbench"): the queue of
/// work, per-item launch plans, strategy, versions and the automation switches. The server fills
/// Baseline and the automation state when it normalizes a write.
/// </summary>
public sealed record ProjectIntelligenceWorkbenchPlanRevision(
    string WorkbenchId,
    long Revision,
    long? PredecessorRevision,
    ProjectIntelligenceScope Scope,
    IReadOnlyList<ProjectIntelligenceWorkbenchReference> Queue,
    ProjectIntelligenceWorkbenchStrategy Strategy,
    ProjectIntelligenceWorkbenchVersions Versions,
    IReadOnlyList<ProjectIntelligenceWorkbenchItemPlan> Items,
    ProjectIntelligenceWorkbenchBaseline? Baseline,
    decimal HoursPerDay,
    string? Deadline,
    string? OperationId = null,
    ProjectIntelligenceMaintenanceSource? Source = null,
    string? RepositoryMode = null,
    string? AggressivenessMode = null,
    string? TaskAdmissionState = null,
    bool OffModeInitialized = false,
    string? AutomationStatus = null,
    string? AutomationStatusReason = null,
    DateTimeOffset? NextScheduledAt = null,
    ProjectIntelligenceWorkbenchLaunchSnapshot? WorkbenchLaunchSnapshot = null);
