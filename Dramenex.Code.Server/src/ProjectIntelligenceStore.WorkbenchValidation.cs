/*
 * Validation and normalization helpers for the project-intelligence store, covering work
 * hierarchies, evidence support, workbench plans and explicit work launches. Each async method
 * receives the caller's CellDbContext and reads stored revision rows, decoding their JSON
 * payloads. Inventories of current work items are loaded only up to MaxWorkDependencyGraphNodes
 * plus one row, so an oversized project is detected without reading all of it. Problems are
 * reported by appending ProjectIntelligenceValidationIssue entries or by returning a plan marked
 * blocked, while LoadEvidenceClassesAsync throws InvalidDataException for inconsistent evidence.
 * LoadEvidenceClassesAsync builds the map that HasValidVerifiedSupport checks links against, and
 * the scope helpers treat unset evidence dimensions as wildcards.
 */
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class ProjectIntelligenceStore
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching on read; here they
    /// decode the ScopeJson columns of plan, work-item and step rows.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly JsonSerializerOptions ActivityJsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly string[] CurrentContextRecordKinds = ["source", "evidence", "claim", "decision", "rule"];

    /// <summary>
    /// Returns true when following each item's PrimaryParent never loops back. childCountByParent
    /// must count, for each item, how many items name it as primary parent. An item absent from it
    /// is never queued and so makes the result false, while a dequeued id missing from revisions or
    /// a parent id missing from the counts throws KeyNotFoundException.
    /// </summary>
    private static bool IsAcyclicWorkHierarchy(
        IReadOnlyList<ProjectProgressItem> items,
        IReadOnlyDictionary<string, ProjectIntelligenceWorkItemRevision> revisions,
        IDictionary<string, int> childCountByParent)
    {
        // Working copy, so the decrements below do not change the caller's counts.
        var remainingChildren = new Dictionary<string, int>(childCountByParent, StringComparer.Ordinal);
        // Leaves, items that no other item names as parent, start the walk.
        var queue = new Queue<string>(remainingChildren.Where(pair => pair.Value == 0).Select(pair => pair.Key));
        var visited = 0;

        // Kahn's algorithm identifies unreachable cycles because their nodes
        // always retain child counts above zero.
        while (queue.TryDequeue(out var itemId))
        {
            visited++;
            var revision = revisions[itemId];
            var parent = revision.PrimaryParent;
            if (parent is null)
            {
                continue;
            }

            // Example: A is parent of B and B is parent of C, so the counts are A=1, B=1, C=0.
            // Visiting C drops B to 0, visiting B drops A to 0, and A has no parent, so visited
            // reaches 3.
            remainingChildren[parent.Id]--;
            if (remainingChildren[parent.Id] == 0)
            {
                queue.Enqueue(parent.Id);
            }
        }

        // If A and B name each other as parent, both counts stay at 1 and nothing is queued.
        // Visited stays 0, which is not 2, so the result is false.
        return visited == items.Count;
    }

    /// <summary>
    /// True only when at least one link has relation "supports" and every such link names an
    /// (evidence id, revision) pair found in evidenceClasses whose class is not
    /// CorrectionEvidenceClass. Links with other relations are ignored, and a null or support-free
    /// list gives false. A support pointing at a pair absent from the dictionary fails rather than
    /// throws.
    /// </summary>
    private static bool HasValidVerifiedSupport(
        IReadOnlyList<ProjectIntelligenceEvidenceLink> links,
        IReadOnlyDictionary<(string ReferenceId, long ReferenceRevision), string> evidenceClasses)
    {
        var supports = (links ?? Array.Empty<ProjectIntelligenceEvidenceLink>())
            .Where(link => link.Relation == "supports")
            .ToArray();
        return supports.Length > 0
            && supports.All(link =>
                evidenceClasses.TryGetValue(
                    (link.EvidenceId, link.EvidenceRevision),
                    out var evidenceClass)
                && evidenceClass != CorrectionEvidenceClass);
    }

    /// <summary>
    /// Maps each requested (record id, revision) evidence pair to its EvidenceClass, for
    /// HasValidVerifiedSupport. Bad data is reported by throwing InvalidDataException when a stored
    /// payload names a different id or revision than its row, or when any requested pair has no
    /// evidence row in the account and project.
    /// </summary>
    private static async Task<Dictionary<(string ReferenceId, long ReferenceRevision), string>>
        LoadEvidenceClassesAsync(
            CellDbContext context,
            string accountId,
            string projectId,
            IReadOnlySet<(string RecordId, long Revision)> references,
            CancellationToken cancellationToken)
    {
        // An empty set returns an empty map without querying.
        if (references.Count == 0)
        {
            return [];
        }

        // The query filters only by record id, so it returns every stored revision of those ids,
        // current or not; the exact revision pairs are picked out in memory below.
        var recordIds = references.Select(reference => reference.RecordId).Distinct(StringComparer.Ordinal).ToArray();
        var rows = await context.ProjectIntelligenceRevisions.AsNoTracking()
            .Where(row => row.AccountId == accountId
                && row.ProjectId == projectId
                && row.RecordKind == "evidence"
                && recordIds.Contains(row.RecordId))
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
        var evidenceClasses =
            new Dictionary<(string ReferenceId, long ReferenceRevision), string>();
        foreach (var row in rows)
        {
            // Skips revisions of a requested id that were not themselves requested, e.g. revision
            // 1 when only (id, 2) was asked for.
            if (!references.Contains((row.RecordId, row.Revision)))
            {
                continue;
            }

            var evidence = Deserialize<ProjectIntelligenceEvidenceRevision>(row.PayloadJson);
            if (evidence.EvidenceId != row.RecordId
                || evidence.Revision != row.Revision)
            {
                throw new InvalidDataException("A verified evidence record changed identity.");
            }

            evidenceClasses[(row.RecordId, row.Revision)] = evidence.EvidenceClass;
        }

        // Each kept row adds one distinct key, so a smaller count means some pair was never found;
        // for example, three references with only two matching rows throws here.
        if (evidenceClasses.Count != references.Count)
        {
            throw new InvalidDataException("Project Intelligence references missing evidence.");
        }

        return evidenceClasses;
    }

    /// <summary>
    /// Adds a workbench_parallel_limit issue when moving this work item into an active state would
    /// go past the plan's MaxTasks. Only an effective status (ExecutionStatus, else Status) of
    /// running or verifying on a non-container kind is checked. Goal, milestone, feature and
    /// release items pass without an issue, as does a project with no current workbench plan or an
    /// item whose current revision is already active.
    /// </summary>
    private async Task ValidateWorkbenchAdmissionAsync(
        CellDbContext context, ProjectIntelligenceWorkItemRevision work,
        List<ProjectIntelligenceValidationIssue> issues, CancellationToken cancellationToken)
    {
        if ((work.ExecutionStatus ?? work.Status) is not ("running" or "verifying")
            || work.Kind is "goal" or "milestone" or "feature" or "release")
        {
            return;
        }

        var workbenchRow = await CurrentRowAsync(context, work.Scope.AccountId, work.Scope.ProjectId, "workbench_plan", "workbench", cancellationToken).ConfigureAwait(false);
        if (workbenchRow is null)
        {
            return;
        }

        var plan = Deserialize<ProjectIntelligenceWorkbenchPlanRevision>(workbenchRow.PayloadJson);
        // Reads at most one row past the bound, enough to tell an oversized inventory from a full
        // one.
        var workRows = await context.ProjectIntelligenceRevisions.AsNoTracking().Where(row => row.AccountId == work.Scope.AccountId && row.ProjectId == work.Scope.ProjectId && row.RecordKind == "work_item" && row.IsCurrent).Take(MaxWorkDependencyGraphNodes + 1).ToListAsync(cancellationToken).ConfigureAwait(false);
        if (workRows.Count > MaxWorkDependencyGraphNodes)
        {
            issues.Add(new ProjectIntelligenceValidationIssue("workbench_admission_too_large", "executionStatus", "The current work inventory exceeds the supported bound."));
            return;
        }

        var current = workRows.Select(row => Deserialize<ProjectIntelligenceWorkItemRevision>(row.PayloadJson)).ToArray();
        // Switching between running and verifying, or saving an item again while it is active,
        // does not count as a new admission.
        var alreadyActive = current.Any(item => item.WorkItemId == work.WorkItemId && (item.ExecutionStatus ?? item.Status) is "running" or "verifying");
        if (alreadyActive)
        {
            return;
        }

        // Counts the other items that are active, not archived and not containers. Example: with
        // MaxTasks 2, two other running tasks yield the issue, while one does not.
        var activeWorkCount = current.Count(item => item.WorkItemId != work.WorkItemId && !item.Archived && item.Kind is not ("goal" or "milestone" or "feature" or "release") && (item.ExecutionStatus ?? item.Status) is "running" or "verifying");
        if (activeWorkCount >= plan.Strategy.MaxTasks)
        {
            issues.Add(new ProjectIntelligenceValidationIssue("workbench_parallel_limit", "executionStatus", "The parallel work limit is full. Pause or finish another task before starting this one."));
        }
    }

    /// <summary>
    /// Returns the workbench plan as it should be stored, forcing its automation settings into a
    /// consistent state and recording problems in issues. The pause_all path also writes: it marks
    /// active work-item rows non-current, saves, and stages replacement revisions on the context.
    /// Problems with active work mark the returned plan blocked and clear NextScheduledAt rather
    /// than throwing.
    /// </summary>
    private async Task<ProjectIntelligenceWorkbenchPlanRevision> NormalizeWorkbenchAsync(
        CellDbContext context, CellProjectIntelligenceRecordRevision previousRow,
        ProjectIntelligenceWorkbenchPlanRevision plan, List<ProjectIntelligenceValidationIssue> issues,
        string? maintenanceActionType, CancellationToken cancellationToken)
    {
        // pause_all, or all three automation switches being off, forces the fully off state.
        // Running and verifying work items get a new revision with ExecutionStatus cleared, or set to
        // paused when their Status is itself running or verifying; the old revision stops being
        // current first. When the inventory exceeds the bound they are left as they are, but the
        // plan is still paused.
        if (string.Equals(maintenanceActionType, "pause_all", StringComparison.Ordinal)
            || (string.Equals(plan.RepositoryMode, "manual", StringComparison.Ordinal)
                && string.Equals(plan.AggressivenessMode, "off", StringComparison.Ordinal)
                && plan.Strategy.AutomaticModelSelection == false))
        {
            // Tracked, unlike the other loads here, because IsCurrent is changed on these rows.
            var rows = await context.ProjectIntelligenceRevisions.Where(row => row.AccountId == plan.Scope.AccountId && row.ProjectId == plan.Scope.ProjectId && row.RecordKind == "work_item" && row.IsCurrent).Take(MaxWorkDependencyGraphNodes + 1).ToListAsync(cancellationToken).ConfigureAwait(false);
            if (rows.Count <= MaxWorkDependencyGraphNodes)
            {
                foreach (var row in rows)
                {
                    var work = Deserialize<ProjectIntelligenceWorkItemRevision>(row.PayloadJson);
                    if ((work.ExecutionStatus ?? work.Status) is "running" or "verifying")
                    {
                        work = work with { Revision = work.Revision + 1, PredecessorRevision = work.Revision, ExecutionStatus = work.Status is "running" or "verifying" ? "paused" : null };
                        row.IsCurrent = false;
                        // The cleared flag is persisted for each item before its successor is
                        // added. The added rows are not saved here; a later SaveChangesAsync on
                        // this context writes them.
                        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                        context.ProjectIntelligenceRevisions.Add(BuildRecordRow("work_item", work.WorkItemId, work.Revision, work.PredecessorRevision, work.Scope, work));
                    }
                }
            }
            return plan with
            {
                RepositoryMode = "manual",
                AggressivenessMode = "off",
                TaskAdmissionState = "off",
                OffModeInitialized = true,
                AutomationStatus = "paused",
                AutomationStatusReason = "All automated repository work is paused.",
                Strategy = plan.Strategy with { EnableAutonomousExecution = false, AutomaticModelSelection = false }
            };
        }

        var normalized = plan;
        // Reached when one or two of the three switches are off, but not all three. The stored
        // modes are kept, yet autonomous execution and task admission are turned off.
        if (string.Equals(plan.RepositoryMode, "manual", StringComparison.Ordinal)
            || string.Equals(plan.AggressivenessMode, "off", StringComparison.Ordinal)
            || plan.Strategy.AutomaticModelSelection == false)
        {
            normalized = normalized with
            {
                Strategy = normalized.Strategy with { EnableAutonomousExecution = false },
                AutomationStatus = "paused",
                AutomationStatusReason = "Repository automation is off.",
                TaskAdmissionState = "off"
            };
        }

        // Only a plan that is paused with admission not off goes on to the active-work check.
        // Plans that are not paused, and every plan changed by the previous step, return here.
        if (!string.Equals(normalized.AutomationStatus, "paused", StringComparison.Ordinal)
            || string.Equals(normalized.TaskAdmissionState, "off", StringComparison.Ordinal))
        {
            return normalized;
        }

        var workRows = await context.ProjectIntelligenceRevisions.AsNoTracking().Where(row => row.AccountId == plan.Scope.AccountId && row.ProjectId == plan.Scope.ProjectId && row.RecordKind == "work_item" && row.IsCurrent).Take(MaxWorkDependencyGraphNodes + 1).ToListAsync(cancellationToken).ConfigureAwait(false);
        if (workRows.Count > MaxWorkDependencyGraphNodes)
        {
            // Over the bound, the plan is blocked and no scheduled run is kept.
            normalized = normalized with { AutomationStatus = "blocked", AutomationStatusReason = "Automation is blocked until work identity limits are reconciled.", NextScheduledAt = null };
            issues.Add(new ProjectIntelligenceValidationIssue("workbench_admission_too_large", "workbench", "The current work inventory exceeds the supported bound."));
            return normalized;
        }
        // Active means an effective status of running or verifying on a kind other than goal,
        // milestone, feature or release.
        var activeWork = workRows.Select(row => Deserialize<ProjectIntelligenceWorkItemRevision>(row.PayloadJson)).Where(item => item.Kind is not ("goal" or "milestone" or "feature" or "release") && (item.ExecutionStatus ?? item.Status) is "running" or "verifying").ToArray();
        var launchSnapshot = normalized.WorkbenchLaunchSnapshot;
        // More active work than the limit is accepted only when an explicit launch snapshot
        // accounts for the extra item.
        if (activeWork.Length > normalized.Strategy.MaxTasks)
        {
            if (launchSnapshot is null)
            {
                normalized = normalized with
                {
                    AutomationStatus = "blocked",
                    AutomationStatusReason = "Automation configuration lowered the parallel work limit below the current work already running.",
                    NextScheduledAt = null
                };
                issues.Add(new ProjectIntelligenceValidationIssue("workbench_parallel_limit", "executionStatus", "The configured parallel work limit is below the current active work."));
                return normalized;
            }

            // The launched item must be active at a revision newer than the one the snapshot
            // reviewed, e.g. snapshot revision 3 and active revision 4.
            var original = activeWork.FirstOrDefault(item => item.WorkItemId == launchSnapshot.WorkItemId
                && item.Revision > launchSnapshot.WorkItemRevision);
            var admissionRow = original is null
                ? null
                : await CurrentRowAsync(
                    context,
                    previousRow.AccountId,
                    previousRow.ProjectId,
                    "work_item",
                    original.WorkItemId,
                    cancellationToken).ConfigureAwait(false);
            // The reloaded current row must be the exact revision found active above. If the item
            // has moved on, or no matching item was active, admissionRevision stays null.
            var admissionRevision = admissionRow is not null
                && admissionRow.AccountId == previousRow.AccountId
                && admissionRow.ProjectId == previousRow.ProjectId
                && admissionRow.RecordKind == "work_item"
                && admissionRow.RecordId == original!.WorkItemId
                && admissionRow.Revision == original.Revision
                    ? Deserialize<ProjectIntelligenceWorkItemRevision>(
                        admissionRow.PayloadJson)
                    : null;
            if (admissionRevision is null)
            {
                normalized = normalized with
                {
                    AutomationStatus = "blocked",
                    AutomationStatusReason = "Automation blocked because the reviewed work snapshot is no longer current.",
                    NextScheduledAt = null
                };
                issues.Add(new ProjectIntelligenceValidationIssue("workbench_active_revision_changed", "executionStatus", "The original reviewed work record is no longer current."));
                return normalized;
            }
            var scopeValidation = ProjectIntelligenceWorkbenchValidation.Validate(normalized, plan);
            // Reconciles only when the other active items exactly fill the limit, so the launched
            // item is the single one over it. Example: MaxTasks 2 with three active items, one of
            // them the launched item, gives 2 and passes, while four active items give 3 and
            // block. The two-argument validation must also pass without reporting an incomplete
            // generation.
            if (+activeWork.Count(item => item.WorkItemId != launchSnapshot.WorkItemId) != plan.Strategy.MaxTasks
                || !scopeValidation.IsValid
                || scopeValidation.Issues.Any(issue => issue.Code == "workbench_generation_incomplete"))
            {
                normalized = normalized with { AutomationStatus = "blocked", AutomationStatusReason = "Automation blocked because the explicit launch cannot be reconciled.", NextScheduledAt = null };
                issues.Add(new ProjectIntelligenceValidationIssue("workbench_launch_snapshot_mismatch", "workbenchLaunchSnapshot", "The explicit launch evidence does not identify the reviewed active work."));
            }
            // In this branch the snapshot stays on the plan whether or not it reconciled.
            return normalized;
        }
        // Once active work fits the limit, the snapshot is dropped.
        if (launchSnapshot is not null)
        {
            normalized = normalized with { WorkbenchLaunchSnapshot = null };
        }

        return normalized;
    }

    /// <summary>
    /// Checks that an explicit launch of a work item still matches what was reviewed: the workbench
    /// plan revision, the work item's current revision and the revision head of each of its steps.
    /// Returns an empty list when everything matches. Otherwise it stops at the first mismatch and
    /// returns only that issue, so later checks never run on data an earlier check rejected.
    /// </summary>
    private static async Task<List<ProjectIntelligenceValidationIssue>> ValidateWorkbenchLaunchSnapshotAsync(
        CellDbContext context,
        CellProjectIntelligenceRecordRevision? currentRow,
        object candidate,
        ProjectIntelligenceRevisionTransition transition,
        string accountId,
        WorkbenchLaunchSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        // Only a work-item transition whose candidate is that same item, with effective status
        // exactly running, may carry a snapshot; verifying does not qualify.
        if (transition.RecordKind != "work_item" ||
            candidate is not ProjectIntelligenceWorkItemRevision work ||
            (work.ExecutionStatus ?? work.Status) != "running" ||
            work.WorkItemId != transition.RecordId)
        {
            issues.Add(new ProjectIntelligenceValidationIssue("workbench_launch_snapshot_not_allowed", "workbenchLaunchSnapshot", "A launch snapshot can be used only with a running work-item revision."));
            return issues;
        }

        // Revisions start at 1, so a lower value cannot name a plan and is rejected before any
        // query.
        if (snapshot.PlanRevision < 1)
        {
            issues.Add(new ProjectIntelligenceValidationIssue("workbench_plan_revision_changed", "workbenchLaunchSnapshot/planRevision", "The reviewed workbench plan is unavailable."));
            return issues;
        }

        var planRow = await CurrentRowAsync(
            context, accountId, transition.Scope.ProjectId,
            "workbench_plan", "workbench", cancellationToken)
            .ConfigureAwait(false);
        if (planRow is null || planRow.Revision != snapshot.PlanRevision)
        {
            issues.Add(new ProjectIntelligenceValidationIssue("workbench_plan_revision_changed", "workbenchLaunchSnapshot/planRevision", "The workbench plan changed after this launch was reviewed."));
            return issues;
        }

        ProjectIntelligenceWorkbenchPlanRevision plan;
        try
        {
            plan = Deserialize<ProjectIntelligenceWorkbenchPlanRevision>(
                planRow.PayloadJson);
            var planScope = JsonSerializer.Deserialize<ProjectIntelligenceScope>(
                planRow.ScopeJson, JsonOptions);
            // Beyond the revision number, the stored row, its payload and its separately stored
            // scope JSON must agree on identity and scope, and the plan must pass validation. Any
            // disagreement is reported as the same revision-changed issue.
            if (planRow.AccountId != accountId
                || planRow.ProjectId != transition.Scope.ProjectId
                || planRow.RecordKind != "workbench_plan"
                || planRow.RecordId != "workbench"
                || plan.WorkbenchId != "workbench"
                || plan.Revision != planRow.Revision
                || plan.Scope is null
                || plan.Scope.AccountId != accountId
                || plan.Scope.ProjectId != transition.Scope.ProjectId
                || planScope is null
                || planScope != plan.Scope
                || !ProjectIntelligenceWorkbenchValidation.Validate(plan).IsValid)
            {
                issues.Add(new ProjectIntelligenceValidationIssue("workbench_plan_revision_changed", "workbenchLaunchSnapshot/planRevision", "The current workbench plan cannot be validated."));
                return issues;
            }
        }
        catch (Exception exception) when (
            exception is JsonException or InvalidDataException or NullReferenceException)
        {
            issues.Add(new ProjectIntelligenceValidationIssue("workbench_plan_revision_changed", "workbenchLaunchSnapshot/planRevision", "The current workbench plan cannot be validated."));
            return issues;
        }

        // currentRow is the work item's current row before this transition and must be at the
        // revision the transition expects, so a launch based on an older revision fails.
        if (currentRow is null
            || currentRow.AccountId != accountId
            || currentRow.ProjectId != transition.Scope.ProjectId
            || currentRow.RecordKind != "work_item"
            || currentRow.RecordId != work.WorkItemId
            || currentRow.Revision != transition.ExpectedRevision
            || snapshot.Steps is null)
        {
            issues.Add(new ProjectIntelligenceValidationIssue("workbench_step_revision_changed", "workbenchLaunchSnapshot/steps", "The reviewed work-item step heads cannot be validated."));
            return issues;
        }

        ProjectIntelligenceWorkItemRevision original;
        try
        {
            original = Deserialize<ProjectIntelligenceWorkItemRevision>(currentRow.PayloadJson);
            var originalScope = JsonSerializer.Deserialize<ProjectIntelligenceScope>(currentRow.ScopeJson, JsonOptions);
            // The stored revision and the candidate must both validate, and the candidate may not
            // change scope.
            if (original.WorkItemId != currentRow.RecordId
                || original.Revision != currentRow.Revision
                || original.Scope is null
                || originalScope is null
                || original.Scope != originalScope
                || original.Scope.AccountId != accountId
                || original.Scope.ProjectId != transition.Scope.ProjectId
                || work.Scope != original.Scope
                || !ProjectIntelligenceValidation.Validate(original).IsValid
                || !ProjectIntelligenceValidation.Validate(work).IsValid)
            {
                issues.Add(new ProjectIntelligenceValidationIssue("workbench_step_revision_changed", "workbenchLaunchSnapshot/steps", "The reviewed work-item step heads cannot be validated."));
                return issues;
            }
        }
        catch (Exception exception) when (
            exception is JsonException or InvalidDataException or NullReferenceException)
        {
            issues.Add(new ProjectIntelligenceValidationIssue("workbench_step_revision_changed", "workbenchLaunchSnapshot/steps", "The reviewed work-item step heads cannot be validated."));
            return issues;
        }

        var workSteps = original.Steps ?? [];
        // The candidate's step list must equal the stored one element by element and in order.
        // Each stored step identity must also belong to this item, with a scope compatible with
        // the item's. A null stored list counts as empty, while a null candidate list fails.
        if (work.Steps is null || !work.Steps.SequenceEqual(workSteps)
            || workSteps.Any(identity => identity.WorkItemId != original.WorkItemId
                || !ProjectIntelligenceValidation.StepScopeMatchesWorkItem(original.Scope, identity.Scope)))
        {
            issues.Add(new ProjectIntelligenceValidationIssue(
                "workbench_step_revision_changed", "workbenchLaunchSnapshot/steps",
                "The running work item must retain the reviewed step identities and scope."));
            return issues;
        }

        // Requires one head per step: the same count, no null head, no blank id, revisions from 1
        // up and no repeated id. The null check comes first inside Any, and the || stops there, so
        // the later Select never dereferences a null head.
        if (snapshot.Steps.Count != workSteps.Count
            || snapshot.Steps.Any(head => head is null
                || string.IsNullOrWhiteSpace(head.StepId)
                || head.Revision < 1)
            || snapshot.Steps.Select(head => head.StepId).Distinct(StringComparer.Ordinal).Count()
                != snapshot.Steps.Count)
        {
            issues.Add(new ProjectIntelligenceValidationIssue("workbench_step_revision_changed", "workbenchLaunchSnapshot/steps", "The reviewed step-head set does not match the current work item."));
            return issues;
        }
        // ToDictionary cannot hit a duplicate key, because the ids were checked to be distinct
        // above.
        var expectedHeads = snapshot.Steps.ToDictionary(
            head => head.StepId,
            head => head.Revision,
            StringComparer.Ordinal);
        // Every stored step must have a head, so the expectedHeads lookups in the loop below
        // cannot miss.
        if (workSteps.Any(identity => !expectedHeads.ContainsKey(identity.StepId)))
        {
            issues.Add(new ProjectIntelligenceValidationIssue("workbench_step_revision_changed", "workbenchLaunchSnapshot/steps", "The reviewed step-head set does not match the current work item."));
            return issues;
        }

        // Each step's current row must be exactly at the reviewed head, so one newer edit to any
        // step fails the whole launch. With no steps the loop does nothing, and an empty snapshot
        // passes.
        foreach (var identity in workSteps)
        {
            var stepRow = await CurrentRowAsync(
                context, accountId, transition.Scope.ProjectId,
                "work_step", identity.StepId, cancellationToken)
                .ConfigureAwait(false);
            if (stepRow is null
                || stepRow.AccountId != accountId
                || stepRow.ProjectId != transition.Scope.ProjectId
                || stepRow.RecordKind != "work_step"
                || stepRow.RecordId != identity.StepId
                || stepRow.Revision != expectedHeads[identity.StepId])
            {
                issues.Add(new ProjectIntelligenceValidationIssue("workbench_step_revision_changed", "workbenchLaunchSnapshot/steps", "A work-item step changed after this launch was reviewed."));
                return issues;
            }
            try
            {
                var step = Deserialize<ProjectIntelligenceWorkStepRevision>(
                    stepRow.PayloadJson);
                var stepScope = JsonSerializer.Deserialize<ProjectIntelligenceScope>(
                    stepRow.ScopeJson, JsonOptions);
                // The step payload must agree with its row and still belong to this work item. Its
                // scope must be compatible with the item's, both as stored on the step and as
                // listed in the item.
                if (step.StepId != identity.StepId
                    || step.Revision != stepRow.Revision
                    || step.WorkItemId != original.WorkItemId
                    || step.Scope is null
                    || stepScope is null
                    || step.Scope != stepScope
                    || !ProjectIntelligenceValidation.StepScopeMatchesWorkItem(
                        original.Scope, step.Scope)
                    || !ProjectIntelligenceValidation.StepScopeMatchesWorkItem(
                        original.Scope, identity.Scope)
                    || !ProjectIntelligenceValidation.Validate(step).IsValid)
                {
                    issues.Add(new ProjectIntelligenceValidationIssue("workbench_step_revision_changed", "workbenchLaunchSnapshot/steps", "A work-item step no longer has the reviewed owner and scope."));
                    return issues;
                }
            }
            catch (Exception exception) when (
                exception is JsonException or InvalidDataException
                or NullReferenceException)
            {
                issues.Add(new ProjectIntelligenceValidationIssue("workbench_step_revision_changed", "workbenchLaunchSnapshot/steps", "A work-item step can no longer be validated."));
                return issues;
            }
        }

        return issues;
    }

    /// <summary>
    /// A null evidence value acts as a wildcard, and a non-null one must equal the record value
    /// ordinally. The rule is one-sided: evidence "main" against a record value of null is false,
    /// while null against "main" is true.
    /// </summary>
    internal static bool SameNullableScalar(string? evidenceValue, string? recordValue) =>
        evidenceValue is null || string.Equals(evidenceValue, recordValue, StringComparison.Ordinal);

    /// <summary>
    /// True when an evidence scope applies to a record scope. Account and project must match
    /// exactly, while each optional dimension matches when the evidence leaves it null; CommitRange
    /// is compared with its == operator.
    /// </summary>
    internal static bool SameScopeDimensions(
        ProjectIntelligenceScope evidenceScope,
        ProjectIntelligenceScope recordScope) =>
        string.Equals(
            evidenceScope.AccountId,
            recordScope.AccountId,
            StringComparison.Ordinal)
        && string.Equals(
            evidenceScope.ProjectId,
            recordScope.ProjectId,
            StringComparison.Ordinal)
        && SameNullableScalar(evidenceScope.RepositoryId, recordScope.RepositoryId)
        && SameNullableScalar(evidenceScope.SubprojectId, recordScope.SubprojectId)
        && SameNullableScalar(evidenceScope.Branch, recordScope.Branch)
        && SameNullableScalar(evidenceScope.Environment, recordScope.Environment)
        && SameNullableScalar(evidenceScope.Platform, recordScope.Platform)
        && SameNullableScalar(evidenceScope.WorkspaceId, recordScope.WorkspaceId)
        && (evidenceScope.CommitRange is null
            || evidenceScope.CommitRange == recordScope.CommitRange);

    /// <summary>
    /// Only a recorded estimate with a remaining cost counts. A null estimate, or any other status,
    /// gives false even if a cost is present.
    /// </summary>
    internal static bool EstimateHasCost(ProjectIntelligenceEstimate? estimate) =>
        estimate is { Status: "recorded" } && estimate.RemainingCostUsd is not null;

    /// <summary>
    /// Same rule as EstimateHasCost, applied to the remaining duration.
    /// </summary>
    internal static bool EstimateHasDuration(ProjectIntelligenceEstimate? estimate) =>
        estimate is { Status: "recorded" } && estimate.RemainingDurationMilliseconds is not null;

    /// <summary>
    /// Positional record pairing a creation time with an activity id; as a record, it compares by
    /// both values.
    /// </summary>
    private sealed record ActivityCursor(long CreatedAt, string ActivityId);
}
