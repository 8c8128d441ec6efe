/*
 * Validates an incoming workbench plan revision against the project's current work items, features
 * and spend records, and returns it with a server-assigned baseline. The method loads the current
 * inventory once, records problems in the caller's shared issue list, and returns the plan
 * unchanged as soon as any issue exists. It compares the plan with the previous plan revision, if
 * one exists, to protect queue entries and the baseline. If no issues exist and no baseline is
 * kept, it prices the queued work and captures a fresh baseline.
 */
using System.Text.Json;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class ProjectIntelligenceStore
{
    private static async Task<ProjectIntelligenceWorkbenchPlanRevision> NormalizeWorkbenchPlanAsync(
        CellDbContext context, ProjectIntelligenceWorkbenchPlanRevision plan,
        CellProjectIntelligenceRecordRevision? previousRow, string? maintenanceActionType,
        List<ProjectIntelligenceValidationIssue> issues,
        CancellationToken cancellationToken)
    {
        // Fetches at most 5001 rows, so an oversized inventory is detected without loading all of
        // it.
        var rows = await context.ProjectIntelligenceRevisions.AsNoTracking()
            .Where(row =>
                row.AccountId == plan.Scope.AccountId &&
                row.ProjectId == plan.Scope.ProjectId &&
                row.IsCurrent &&
                (row.RecordKind == "work_item" || row.RecordKind == "feature" ||
                 row.RecordKind == "workbench_spend"))
            .Take(5001).ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        if (rows.Count > MaxWorkDependencyGraphNodes)
        {
            issues.Add(new ProjectIntelligenceValidationIssue("workbench_inventory_too_large", "queue",
                "The planning inventory exceeds the supported bound."));
            // Stops before deserializing anything, so none of the queue checks run for an
            // oversized inventory.
            return plan;
        }

        var works = rows.Where(row => row.RecordKind == "work_item")
            .ToDictionary(
                row => row.RecordId,
                row => Deserialize<ProjectIntelligenceWorkItemRevision>(row.PayloadJson),
                StringComparer.Ordinal);
        var features = rows.Where(row => row.RecordKind == "feature")
            .ToDictionary(
                row => row.RecordId,
                row => Deserialize<ProjectIntelligenceFeatureRevision>(row.PayloadJson),
                StringComparer.Ordinal);
        var previous = previousRow is null
            ? null
            : Deserialize<ProjectIntelligenceWorkbenchPlanRevision>(previousRow.PayloadJson);
        // True only when a previous plan has a next version that differs from the incoming one and
        // every previously queued reference satisfies AutomationQueueEligible. When true, the
        // removal and reorder checks are skipped and the old baseline is discarded.
        var automationPreviousSatisfied = previous is not null &&
            previous.Versions.NextVersion is { } automationNextVersion &&
            !string.Equals(
                automationNextVersion,
                plan.Versions.NextVersion,
                StringComparison.Ordinal) &&
            previous.Queue.All(AutomationQueueEligible);
        foreach (var reference in plan.Queue.Concat(plan.Items.Select(item => item.Item)))
        {
            if (!InventoryReferenceAvailable(works, features, reference))
                issues.Add(new ProjectIntelligenceValidationIssue("workbench_reference_not_found", "queue",
                    "A referenced work item or feature is unavailable in this account/project."));
        }
        foreach (var reference in plan.Queue)
        {
            if (reference.RecordKind == "work_item" &&
                works.TryGetValue(reference.RecordId, out var queuedWork) &&
                (queuedWork.Kind == "goal" || queuedWork.Kind == "milestone"))
                issues.Add(new ProjectIntelligenceValidationIssue("workbench_queue_container", "queue",
                    "Choose the feature or task inside this goal or milestone."));
            // An eligible reference is accepted only when it was already in the previous queue and
            // automationPreviousSatisfied is false. Otherwise it counts as a new addition and is
            // flagged.
            if (AutomationQueueEligible(reference) &&
                (automationPreviousSatisfied || previous is null ||
                 !previous.Queue.Contains(reference)))
                issues.Add(new ProjectIntelligenceValidationIssue("workbench_completed_work", "queue",
                    "Completed or archived work cannot be added to the queue."));
        }
        if (previous is not null)
        {
            foreach (var reference in previous.Queue.Except(plan.Queue))
            {
                if (!automationPreviousSatisfied &&
                    (AutomationQueueEligible(reference) ||
                     AutomationQueueExecuting(reference)))
                    issues.Add(new ProjectIntelligenceValidationIssue("workbench_work_cannot_remove", "queue",
                        "Pause running work first. Completed work remains recorded in the queue."));
            }
            // Compares only the eligible entries, in order. For example, previous [A, X, B] and
            // new [B, A] with A and B eligible gives [A, B] against [B, A], which is flagged.
            if (!automationPreviousSatisfied &&
                !previous.Queue.Where(AutomationQueueEligible).SequenceEqual(
                    plan.Queue.Where(AutomationQueueEligible)))
                issues.Add(new ProjectIntelligenceValidationIssue("workbench_completed_order", "queue",
                    "Completed work cannot be reordered."));
            // Compares the serialized JSON forms. A supplied baseline therefore differs from a
            // previous null baseline, and that case is flagged too.
            if (plan.Baseline is not null &&
                JsonSerializer.Serialize(plan.Baseline, JsonOptions) !=
                JsonSerializer.Serialize(previous.Baseline, JsonOptions))
                issues.Add(new ProjectIntelligenceValidationIssue("workbench_baseline_immutable", "baseline",
                    "The original scope and estimate are immutable."));
        }
        else if (plan.Baseline is not null)
        {
            issues.Add(new ProjectIntelligenceValidationIssue("workbench_baseline_server_assigned", "baseline",
                "The server captures the original scope on the first planning write."));
        }
        // Counts every issue in the list, including any the caller added before this call.
        if (issues.Count > 0) return plan;
        var baseline = automationPreviousSatisfied ? null : previous?.Baseline;
        // A kept baseline is reused. A new one is captured only for a non-empty queue and when the
        // maintenance action is not "workbench.queue_top".
        if (baseline is null && plan.Queue.Count > 0 &&
            !string.Equals(maintenanceActionType,
                "workbench.queue_top", StringComparison.Ordinal))
        {
            var capturedAt = DateTimeOffset.UtcNow;
            var uniqueWork = new HashSet<string>(StringComparer.Ordinal);
            var automationPrices = new List<ProjectIntelligenceEstimate>();
            foreach (var reference in plan.Queue)
            {
                var immediateWork = automationQueueWork(reference);
                // A feature with no immediate work is priced by its own estimate.
                if (immediateWork.Count == 0 &&
                    reference.RecordKind == "feature")
                    automationPrices.Add(features[reference.RecordId].Estimate);
                foreach (var work in immediateWork)
                {
                    // Work reached through several queue entries is priced once. Status uses
                    // ExecutionStatus when it is non-null and falls back to Status otherwise.
                    if (!uniqueWork.Add(work) ||
                        works[work].Archived ||
                        (works[work].ExecutionStatus ?? works[work].Status) is "achieved" or "cancelled" or "superseded")
                        continue;
                    automationPrices.Add(works[work].Estimate);
                }
            }
            var capturedAt2 = capturedAt;
            var queued = plan.Queue.ToArray();
            // The total is all or nothing. Remaining costs of 2.5 and 1.5 give 4.0, but one
            // estimate with no remaining cost makes the whole total null.
            decimal? remainingCost = automationPrices.All(HasRemainingCost)
                ? automationPrices.Sum(estimate => estimate.RemainingCostUsd!.Value)
                : null;
            long? remainingDuration = automationPrices.All(HasRemainingDuration)
                ? automationPrices.Sum(estimate => estimate.RemainingDurationMilliseconds!.Value)
                : null;
            // Each estimate falls into exactly one of the two counts, so highConfidence plus
            // lowConfidence always equals the number of priced estimates.
            var highConfidence = automationPrices.Count(estimate =>
                HasRemainingCost(estimate) && HasRemainingDuration(estimate));
            var lowConfidence = automationPrices.Count(estimate =>
                !HasRemainingCost(estimate) || !HasRemainingDuration(estimate));
            var dailyHours = plan.HoursPerDay;
            // The spend is null only when no spend rows exist. If every spend row is voided, the
            // sum is 0.
            decimal? durableSpend = rows.Any(row => row.RecordKind == "workbench_spend")
                ? rows.Where(row => row.RecordKind == "workbench_spend")
                    .Select(row => Deserialize<ProjectIntelligenceWorkbenchSpendRevision>(row.PayloadJson))
                    .Where(spend => !spend.Voided)
                    .Sum(spend => spend.AmountUsd)
                : null;
            baseline = new ProjectIntelligenceWorkbenchBaseline(
                capturedAt2, queued, remainingCost, remainingDuration,
                highConfidence, lowConfidence, dailyHours, durableSpend,
                plan.Deadline,
                AutomationProjectionEquivalent(plan.Queue, capturedAt,
                    plan.HoursPerDay, plan.Strategy.MaxTasks));
        }
        // Returns a copy with the baseline set. It is null when the old baseline was discarded and
        // nothing was captured, for example with an empty queue.
        return plan with { Baseline = baseline };
    }
}
