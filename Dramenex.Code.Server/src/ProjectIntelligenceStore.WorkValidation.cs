/*
 * Checks a candidate work-item revision against the other current work items of its account and
 * project, and reconciles estimate freshness against the revision being replaced. Both graph
 * checks load a bounded set of current rows and verify each stored payload against its row. They
 * then overlay the candidate by id, check its references, and run a count-down topological pass to
 * find cycles: along the single parent link for the hierarchy, and along DependsOn links for
 * prerequisites. Problems go into the shared issues collection instead of being thrown, and most
 * checks stop at the first problem. NormalizeEstimateFreshness feeds ReconcileEstimate a
 * plan-change flag, which comes from comparing canonical JSON snapshots of the planning fields.
 */
using System.Text.Json;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class ProjectIntelligenceStore
{
    private async Task ValidateWorkHierarchyAsync(CellDbContext context, string accountId, string projectId, ProjectIntelligenceWorkItemRevision candidate, ICollection<ProjectIntelligenceValidationIssue> issues, CancellationToken cancellationToken)
    {
        // Ordering by RecordId keeps the selected rows deterministic. Taking one row past the
        // limit shows the limit was exceeded without loading the rest: with a limit of N, getting
        // N+1 rows back means the project is too large.
        var currentRows = await context.ProjectIntelligenceRevisions.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.ProjectId == projectId && row.RecordKind == "work_item" && row.IsCurrent)
            .OrderBy(row => row.RecordId)
            .Take(MaxWorkDependencyGraphNodes + 1)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        if (currentRows.Count > MaxWorkDependencyGraphNodes)
        {
            issues.Add(new ProjectIntelligenceValidationIssue("work_hierarchy_too_large", "primaryParent", $"Hierarchy validation is limited to {MaxWorkDependencyGraphNodes} current work items per project."));
            return;
        }
        var items = new Dictionary<string, ProjectIntelligenceWorkItemRevision>(StringComparer.Ordinal);
        foreach (var row in currentRows)
        {
            ProjectIntelligenceWorkItemRevision? current;
            ProjectIntelligenceScope? currentScope;
            // If either stored payload fails to parse, the whole check stops with one state issue,
            // because a graph with an unreadable node cannot be judged.
            try
            {
                current = Deserialize<ProjectIntelligenceWorkItemRevision>(row.PayloadJson);
                currentScope = JsonSerializer.Deserialize<ProjectIntelligenceScope>(row.ScopeJson, JsonOptions);
            }
            catch (Exception exception) when (exception is JsonException or InvalidDataException)
            {
                issues.Add(new ProjectIntelligenceValidationIssue("invalid_work_hierarchy_state", "primaryParent", "A current work item in the hierarchy is invalid."));
                return;
            }
            // The row's id, revision and scope must agree with its deserialized payload, and the
            // payload must pass validation. TryAdd returns false for a second row with the same
            // WorkItemId, which is reported as duplication.
            if (currentScope is null || current.WorkItemId != row.RecordId || current.Revision != row.Revision || current.Scope != currentScope || !ProjectIntelligenceValidation.Validate(current).IsValid || !items.TryAdd(current.WorkItemId, current))
            {
                issues.Add(new ProjectIntelligenceValidationIssue("invalid_work_hierarchy_state", "primaryParent", "A current work item in the hierarchy is invalid or duplicated."));
                return;
            }
        }
        // The indexer overwrites the stored current revision that has the candidate's id, so the
        // candidate is judged in its place. A new id is simply added.
        items[candidate.WorkItemId] = candidate;

        // Every id starts at zero, including leaves with no children. This is needed so that
        // leaves seed the ready queue below.
        var childCounts = items.Keys.ToDictionary(id => id, _ => 0, StringComparer.Ordinal);
        foreach (var item in items.Values)
        {
            var parent = item.PrimaryParent;
            if (parent is null) { continue; }
            // The issue code depends on which item is at fault. A bad reference on the candidate
            // gets a specific code, while one on a stored item is reported as
            // invalid_work_hierarchy_state.
            if (!ProjectIntelligenceValidation.IsAllowedWorkParent(item.Kind, parent.Kind))
            {
                issues.Add(item.WorkItemId == candidate.WorkItemId
                    ? new ProjectIntelligenceValidationIssue("work_parent_kind_mismatch", "primaryParent/kind", "The parent must be a supported goal, milestone, feature or task for this work kind.")
                    : new ProjectIntelligenceValidationIssue("invalid_work_hierarchy_state", "primaryParent/kind", "A stored work-item parent kind is invalid."));
                return;
            }
            if (!items.TryGetValue(parent.Id, out var parentItem))
            {
                issues.Add(item.WorkItemId == candidate.WorkItemId
                    ? new ProjectIntelligenceValidationIssue("work_parent_missing", "primaryParent/id", "A work item's parent must resolve to a current record in this project.")
                    : new ProjectIntelligenceValidationIssue("invalid_work_hierarchy_state", "primaryParent/id", "A stored work-item parent does not resolve to a current project record."));
                return;
            }
            // The kind declared in the reference must equal the parent's stored kind.
            // ScopeSupports is called with the parent's scope first and the child's scope second.
            if (parentItem.Kind != parent.Kind || !ScopeSupports(parentItem.Scope, item.Scope))
            {
                issues.Add(item.WorkItemId == candidate.WorkItemId
                    ? new ProjectIntelligenceValidationIssue("work_parent_scope_or_kind_mismatch", "primaryParent", "A work item's parent must have the declared kind and a scope that covers the child.")
                    : new ProjectIntelligenceValidationIssue("invalid_work_hierarchy_state", "primaryParent", "A stored work-item parent has a mismatched scope or kind."));
                return;
            }
            // A parent is counted only after every check above passes for the child. A parent
            // named by two children reaches 2.
            childCounts[parent.Id]++;
        }
        // Leaves are peeled upward. Given A (parent B), B (parent A) and C (parent A), the counts
        // are A:2, B:1, C:0. Only C is ready. Visiting C drops A to 1, and the queue then empties
        // after one visit.
        var ready = new Queue<string>(childCounts.Where(pair => pair.Value == 0).Select(pair => pair.Key));
        var remainingChildren = new Dictionary<string, int>(childCounts, StringComparer.Ordinal);
        var visited = 0;
        while (ready.TryDequeue(out var id))
        {
            visited++;
            var item = items[id];
            var parent = item.PrimaryParent;
            if (parent is null) { continue; }
            // parent.Id is always present here, because the loop above returns on any parent that
            // does not resolve.
            remainingChildren[parent.Id]--;
            if (remainingChildren[parent.Id] == 0) { ready.Enqueue(parent.Id); }
        }
        // Items on a parent cycle never reach zero remaining children, so they are never visited.
        // In the example above, 1 visit against 3 items reports a cycle, and so would an item that
        // names itself as parent.
        if (visited != items.Count) { issues.Add(new ProjectIntelligenceValidationIssue("work_parent_cycle", "primaryParent", "Work-item parent hierarchy must be acyclic.")); }
    }

    /// <summary>
    /// Checks the candidate's prerequisite references and the acyclicity of the whole DependsOn
    /// graph, using the same bounded load and payload checks as the hierarchy validation but
    /// reporting under dependsOn.
    /// </summary>
    private async Task ValidateWorkDependencyGraphAsync(CellDbContext context, string accountId, string projectId, ProjectIntelligenceWorkItemRevision candidate, ICollection<ProjectIntelligenceValidationIssue> issues, CancellationToken cancellationToken)
    {
        var currentRows = await context.ProjectIntelligenceRevisions.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.ProjectId == projectId && row.RecordKind == "work_item" && row.IsCurrent)
            .OrderBy(row => row.RecordId)
            .Take(MaxWorkDependencyGraphNodes + 1)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        if (currentRows.Count > MaxWorkDependencyGraphNodes)
        {
            issues.Add(new ProjectIntelligenceValidationIssue("work_dependency_graph_too_large", "dependsOn", $"Dependency validation is limited to {MaxWorkDependencyGraphNodes} current work items per project."));
            return;
        }

        var items = new Dictionary<string, ProjectIntelligenceWorkItemRevision>(StringComparer.Ordinal);
        foreach (var row in currentRows)
        {
            ProjectIntelligenceWorkItemRevision? current;
            ProjectIntelligenceScope? currentScope;
            try
            {
                current = Deserialize<ProjectIntelligenceWorkItemRevision>(row.PayloadJson);
                currentScope = JsonSerializer.Deserialize<ProjectIntelligenceScope>(row.ScopeJson, JsonOptions);
            }
            catch (Exception exception) when (exception is JsonException or InvalidDataException)
            {
                issues.Add(new ProjectIntelligenceValidationIssue("invalid_dependency_graph_state", "dependsOn", "A current work item in the dependency graph is invalid."));
                return;
            }
            if (currentScope is null || current.WorkItemId != row.RecordId || current.Revision != row.Revision || current.Scope != currentScope || !ProjectIntelligenceValidation.Validate(current).IsValid || !items.TryAdd(current.WorkItemId, current))
            {
                issues.Add(new ProjectIntelligenceValidationIssue("invalid_dependency_graph_state", "dependsOn", "A current work item in the dependency graph is invalid or duplicated."));
                return;
            }
        }
        // As in the hierarchy check, the candidate replaces the stored revision with its id or is
        // added as a new node.
        items[candidate.WorkItemId] = candidate;

        foreach (var item in items.Values)
        {
            // A null DependsOn counts as having no prerequisites, both here and in the counts
            // below.
            foreach (var dependency in item.DependsOn ?? Array.Empty<ProjectIntelligenceWorkDependencyReference>())
            {
                if (!items.TryGetValue(dependency.WorkItemId, out var prerequisiteItem))
                {
                    issues.Add(item.WorkItemId == candidate.WorkItemId
                        ? new ProjectIntelligenceValidationIssue("work_dependency_missing", "dependsOn", "Every prerequisite must resolve to a current work item in this account and project.")
                        : new ProjectIntelligenceValidationIssue("invalid_dependency_graph_state", "dependsOn", "A stored prerequisite does not resolve to a current work item."));
                    return;
                }
                // A reference carries its own scope, which must exactly equal the prerequisite's
                // current scope. A prerequisite whose scope has changed therefore invalidates
                // references to it. SupportsDependencyScope also receives the dependent's kind.
                if (dependency.Scope != prerequisiteItem.Scope || !SupportsDependencyScope(prerequisiteItem.Scope, item.Scope, item.Kind))
                {
                    issues.Add(item.WorkItemId == candidate.WorkItemId
                        ? new ProjectIntelligenceValidationIssue("work_dependency_scope_mismatch", "dependsOn", "A prerequisite reference must match the current target scope, and its scope must cover the dependent item.")
                        : new ProjectIntelligenceValidationIssue("invalid_dependency_graph_state", "dependsOn", "A stored prerequisite has a mismatched scope."));
                    return;
                }
            }
        }

        // Each item's incoming count is its number of DependsOn entries. A repeated entry counts
        // twice, but it is also listed twice in dependents, so the decrements still balance.
        var incomingCounts = items.ToDictionary(pair => pair.Key, pair => (pair.Value.DependsOn ?? Array.Empty<ProjectIntelligenceWorkDependencyReference>()).Count, StringComparer.Ordinal);
        var dependents = items.Keys.ToDictionary(id => id, _ => new List<string>(), StringComparer.Ordinal);
        foreach (var item in items.Values)
        {
            foreach (var dependency in item.DependsOn ?? Array.Empty<ProjectIntelligenceWorkDependencyReference>())
            {
                // The indexer cannot miss, because the loop above returned on any prerequisite
                // that does not resolve.
                dependents[dependency.WorkItemId].Add(item.WorkItemId);
            }
        }
        // Kahn's algorithm starts from items with no prerequisites. If A depends on B and B on
        // nothing, B is dequeued first and drops A's count to 0, so A is visited too.
        var ready = new Queue<string>(incomingCounts.Where(pair => pair.Value == 0).Select(pair => pair.Key));
        var visited = 0;
        while (ready.TryDequeue(out var id))
        {
            visited++;
            foreach (var dependentId in dependents[id])
            {
                incomingCounts[dependentId]--;
                if (incomingCounts[dependentId] == 0) { ready.Enqueue(dependentId); }
            }
        }
        // If A depends on B and B depends on A, both start with count 1. Nothing is ever ready,
        // and 0 visits against 2 items reports a cycle.
        if (visited != items.Count)
        {
            issues.Add(new ProjectIntelligenceValidationIssue("work_dependency_cycle", "dependsOn", "Prerequisite dependencies must form an acyclic graph."));
        }
    }

    /// <summary>
    /// Returns the candidate itself or a copy with an adjusted estimate. Only work-item and feature
    /// candidates are reconciled; any other type passes through unchanged. Problems with the stored
    /// row are reported as issues and leave the candidate unchanged.
    /// </summary>
    private static object NormalizeEstimateFreshness(CellProjectIntelligenceRecordRevision? currentRow, object candidate, ICollection<ProjectIntelligenceValidationIssue> issues)
    {
        // With no current row there is no previous estimate to compare against, so nothing is
        // reconciled.
        if (currentRow is null) { return candidate; }
        try
        {
            if (candidate is ProjectIntelligenceWorkItemRevision workItem)
            {
                var previous = Deserialize<ProjectIntelligenceWorkItemRevision>(currentRow.PayloadJson);
                var previousScope = JsonSerializer.Deserialize<ProjectIntelligenceScope>(currentRow.ScopeJson, JsonOptions);
                // The stored row must be a work item whose payload matches the row's id, revision
                // and scope and passes validation. Otherwise its estimate cannot serve as the
                // baseline.
                if (currentRow.RecordKind != "work_item" || previousScope is null || previous.WorkItemId != currentRow.RecordId || previous.Revision != currentRow.Revision || previous.Scope != previousScope || !ProjectIntelligenceValidation.Validate(previous).IsValid)
                {
                    issues.Add(new ProjectIntelligenceValidationIssue("invalid_previous_record", "previousRevision", "The current work-item revision is invalid."));
                    return candidate;
                }
                var estimate = ReconcileEstimate(previous.Estimate, workItem.Estimate, WorkPlanChanged(previous, workItem), "estimate", issues);
                // A copy is made only when reconciliation changed the estimate, for example by
                // marking it stale.
                return Equals(estimate, workItem.Estimate) ? candidate : workItem with { Estimate = estimate };
            }
            if (candidate is ProjectIntelligenceFeatureRevision feature)
            {
                var previous = Deserialize<ProjectIntelligenceFeatureRevision>(currentRow.PayloadJson);
                var previousScope = JsonSerializer.Deserialize<ProjectIntelligenceScope>(currentRow.ScopeJson, JsonOptions);
                // The feature branch checks the stored row's kind, id, revision and scope the same
                // way before using its estimate.
                if (currentRow.RecordKind != "feature" || previousScope is null || previous.FeatureId != currentRow.RecordId || previous.Revision != currentRow.Revision || previous.Scope != previousScope)
                {
                    issues.Add(new ProjectIntelligenceValidationIssue("invalid_previous_record", "previousRevision", "The current feature revision is invalid."));
                    return candidate;
                }
                var estimate = ReconcileEstimate(previous.Estimate, feature.Estimate, FeaturePlanChanged(previous, feature), "estimate", issues);
                return Equals(estimate, feature.Estimate) ? candidate : feature with { Estimate = estimate };
            }
        }
        catch (Exception exception) when (exception is JsonException or InvalidDataException or NullReferenceException)
        {
            // Any of these three exceptions while reading the previous revision is reported as a
            // single issue, and the candidate falls through unchanged.
            issues.Add(new ProjectIntelligenceValidationIssue("invalid_previous_record", "previousRevision", "The current revision cannot be read safely."));
        }
        return candidate;
    }

    /// <summary>
    /// Decides whether a newly recorded estimate is still fresh after a plan change. It may return
    /// next marked stale, and it adds an issue when a reassessment does not move the as-of time
    /// forward.
    /// </summary>
    private static ProjectIntelligenceEstimate? ReconcileEstimate(
        ProjectIntelligenceEstimate? prior,
        ProjectIntelligenceEstimate? next,
        bool planningContextChanged,
        string path,
        ICollection<ProjectIntelligenceValidationIssue> issues)
    {
        // Only a "recorded" estimate replacing a known prior estimate is reconciled. A null next,
        // any other status, a null prior or a prior with "unknown" status returns next as given.
        if (next is null || next.Status is "unknown" or "stale" || next.Status != "recorded" || prior is null || prior.Status == "unknown") { return next; }
        var sameInputs = EstimateInputEquals(prior, next);
        // If the plan changed but the estimate inputs were carried over untouched, the estimate no
        // longer reflects the plan. For example, a title edit with an identical estimate yields
        // Status "stale".
        if (planningContextChanged && sameInputs) { return next with { Status = "stale" }; }
        // This applies when the plan changed with new inputs, or when the prior estimate was
        // already stale. If the prior is stale with as-of T, resubmitting an estimate with as-of
        // T, or any earlier time, adds the issue. The check is skipped when either as-of time is
        // missing.
        if ((planningContextChanged || prior.Status == "stale") && prior.AsOfUtc.HasValue && next.AsOfUtc.HasValue && next.AsOfUtc.Value <= prior.AsOfUtc.Value)
        {
            issues.Add(new ProjectIntelligenceValidationIssue("estimate_reassessment_as_of_required", path, "Reassessing an estimate after a plan change requires a later as-of time than the previous estimate."));
        }
        return next;
    }

    /// <summary>
    /// Status is not compared, so a stale prior and a recorded next can count as equal inputs.
    /// AsOfUtc is compared, so changing only the as-of time makes the inputs differ.
    /// </summary>
    private static bool EstimateInputEquals(ProjectIntelligenceEstimate left, ProjectIntelligenceEstimate right) =>
        left.RemainingDurationMilliseconds == right.RemainingDurationMilliseconds &&
        left.RemainingCostUsd == right.RemainingCostUsd &&
        left.Provenance == right.Provenance &&
        left.AsOfUtc == right.AsOfUtc &&
        left.Confidence == right.Confidence &&
        left.Uncertainty == right.Uncertainty;

    /// <summary>
    /// Compares snapshots of the planning fields only. Estimate and Revision are not among them, so
    /// an edit that touches just the estimate never counts as a plan change.
    /// </summary>
    private static bool WorkPlanChanged(ProjectIntelligenceWorkItemRevision prior, ProjectIntelligenceWorkItemRevision next) =>
        PlanningContext(prior.Scope, prior.Title, prior.Kind, prior.DeliveryStyle, prior.PrimaryParent, prior.Steps, prior.AcceptanceCriteria, prior.OwnerId, prior.Objective, prior.WorkspaceId, prior.Target, prior.RequiredVerification, prior.Blocker, prior.DecisionNeeded, prior.ArtifactLinks, prior.DependsOn) !=
        PlanningContext(next.Scope, next.Title, next.Kind, next.DeliveryStyle, next.PrimaryParent, next.Steps, next.AcceptanceCriteria, next.OwnerId, next.Objective, next.WorkspaceId, next.Target, next.RequiredVerification, next.Blocker, next.DecisionNeeded, next.ArtifactLinks, next.DependsOn);

    /// <summary>
    /// Serializes the listed fields as one anonymous object with JsonOptions and passes the element
    /// through CanonicalJson. Two contexts count as equal when the resulting strings match.
    /// </summary>
    private static string PlanningContext(
        ProjectIntelligenceScope scope, string title, string kind, string deliveryStyle, ProjectIntelligencePlanningParent? primaryParent, IReadOnlyList<ProjectIntelligenceStepIdentity>? steps, IReadOnlyList<ProjectIntelligenceAcceptanceCriterion>? acceptanceCriteria, string? ownerId, string? objective,
        string? workspaceId, string? target, string? requiredVerification, string? blocker, string? decisionNeeded, IReadOnlyList<string>? artifactLinks, IReadOnlyList<ProjectIntelligenceWorkDependencyReference>? dependsOn) =>
        CanonicalJson(JsonSerializer.SerializeToElement(new { scope, title, kind, deliveryStyle, primaryParent, steps, acceptanceCriteria, ownerId, objective, workspaceId, target, requiredVerification, blocker, decisionNeeded, artifactLinks, dependsOn }, JsonOptions));

    /// <summary>
    /// Feature plan changes are detected the same way, by comparing the strings FeaturePlanContext
    /// returns for the prior and next revisions.
    /// </summary>
    private static bool FeaturePlanChanged(ProjectIntelligenceFeatureRevision prior, ProjectIntelligenceFeatureRevision next) => FeaturePlanContext(prior) != FeaturePlanContext(next);
}
