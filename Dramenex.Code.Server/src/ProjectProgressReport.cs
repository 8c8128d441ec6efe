/*
 * Immutable records hold a project progress snapshot (work items, goals, milestones, active work,
 * current steps, features and unblocked work item IDs), wrapped in a result that pairs a status
 * code with an optional snapshot.
 */
using System;
using System.Collections.Generic;

namespace Dramenex.Code.Server;

internal sealed record ProjectProgressStep(
    string StepId,
    string WorkItemId,
    long Revision,
    Dramenex.Contracts.ProjectIntelligence.ProjectIntelligenceScope Scope,
    string Title,
    string ExecutionStatus,
    string VerificationStatus);

internal sealed record ProjectProgressFeature(
    string FeatureId,
    long Revision,
    string Name,
    string Lifecycle,
    Dramenex.Contracts.ProjectIntelligence.ProjectIntelligenceEstimate Estimate,
    IReadOnlyList<Dramenex.Contracts.ProjectIntelligence.ProjectIntelligenceFeatureWorkReference> WorkItems);

/// <summary>
/// Record equality compares the list members by reference, so two snapshots with equal contents in
/// separate lists are not equal.
/// </summary>
internal sealed record ProjectProgressSnapshot(
    string AccountId,
    string ProjectId,
    long ProjectionRevision,
    DateTimeOffset SnapshotAtUtc,
    DateTimeOffset? LastSuccessfulUpdateUtc,
    IReadOnlyList<ProjectProgressItem> WorkItems,
    IReadOnlyList<ProjectProgressItem> Goals,
    IReadOnlyList<ProjectProgressItem> Milestones,
    IReadOnlyList<ProjectProgressItem> ActiveWork,
    IReadOnlyList<ProjectProgressStep> CurrentSteps,
    IReadOnlyList<ProjectProgressFeature> Features,
    IReadOnlyList<string> UnblockedWorkItemIds,
    bool Truncated);

/// <summary>
/// Snapshot defaults to null, so a result built from a code alone carries no data.
/// </summary>
internal sealed record ProjectProgressResult(string Code, ProjectProgressSnapshot? Snapshot = null)
{
    /// <summary>
    /// String equality here is ordinal and case-sensitive; an "accepted" code with no snapshot
    /// still gives false.
    /// </summary>
    public bool Ok => Code == "accepted" && Snapshot is not null;
}
