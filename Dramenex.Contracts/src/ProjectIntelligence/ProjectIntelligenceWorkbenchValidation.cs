using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dramenex.Contracts.ProjectIntelligence;

/// <summary>
/// Checks workbench plan and spend revisions on their own, before the store compares them with the
/// stored inventory.
/// </summary>
public static class ProjectIntelligenceWorkbenchValidation
{
    /// <summary>
    /// Collects every issue instead of stopping at the first one. Only a null plan returns early,
    /// with that single issue.
    /// </summary>
    public static ProjectIntelligenceValidationResult Validate(ProjectIntelligenceWorkbenchPlanRevision plan)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        if (plan is null) return Result(issues, "workbench_plan_required", "workbench", "A workbench plan revision is required.");
        if (plan.WorkbenchId != "workbench") Add(issues, "workbench_id_invalid", "workbenchId", "The project workbench id is \"workbench\".");
        Common(plan.Revision, plan.PredecessorRevision, plan.Scope, issues);
        if (plan.Strategy is null || plan.Strategy.MaxAgents < 1 || plan.Strategy.MaxTasks < 1)
            Add(issues, "workbench_strategy_invalid", "strategy", "The strategy needs at least one agent and one task.");
        if (plan.Versions is null || string.IsNullOrWhiteSpace(plan.Versions.MainBranch) || string.IsNullOrWhiteSpace(plan.Versions.NextBranch))
            Add(issues, "workbench_versions_invalid", "versions", "The main and next branches are required.");
        // The valid range is (0, 24]. So 0 is rejected and 24 is accepted.
        if (plan.HoursPerDay <= 0 || plan.HoursPerDay > 24)
            Add(issues, "workbench_hours_invalid", "hoursPerDay", "Hours per day must be above 0 and at most 24.");
        // The deadline is optional. When it is given, it must match the pattern exactly, so a
        // one-digit month or day fails.
        if (plan.Deadline is not null && !DateOnly.TryParseExact(plan.Deadline, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            Add(issues, "workbench_deadline_invalid", "deadline", "The deadline is a yyyy-MM-dd date.");
        // The duplicate check runs only when every entry is a valid reference, so a null entry
        // never reaches Distinct.
        if (plan.Queue is null || plan.Queue.Any(reference => !IsReference(reference)))
            Add(issues, "workbench_queue_invalid", "queue", "Queue entries name a work item or feature.");
        else if (plan.Queue.Distinct().Count() != plan.Queue.Count)
            Add(issues, "workbench_queue_duplicate", "queue", "A record may be queued once.");
        // This mirrors the queue rule. Duplicates are counted by the item's reference, not by the
        // whole item plan.
        if (plan.Items is null || plan.Items.Any(item => item is null || !IsReference(item.Item)))
            Add(issues, "workbench_items_invalid", "items", "Item plans name a work item or feature.");
        else if (plan.Items.Select(item => item.Item).Distinct().Count() != plan.Items.Count)
            Add(issues, "workbench_items_duplicate", "items", "A record may have one item plan.");
        return Result(issues);
    }

    /// <summary>
    /// Checks a normalized plan and that normalization kept the requested plan's identity and scope.
    /// </summary>
    public static ProjectIntelligenceValidationResult Validate(ProjectIntelligenceWorkbenchPlanRevision normalized, ProjectIntelligenceWorkbenchPlanRevision requested)
    {
        // A null normalized plan is reported by the single-plan check. The identity comparison
        // runs only when both plans are present.
        var issues = Validate(normalized).Issues.ToList();
        if (normalized is not null && requested is not null
            && (normalized.WorkbenchId != requested.WorkbenchId || normalized.Revision != requested.Revision || !Equals(normalized.Scope, requested.Scope)))
            Add(issues, "workbench_scope_changed", "workbench", "The normalized plan must keep the requested identity and scope.");
        return Result(issues);
    }

    public static ProjectIntelligenceValidationResult Validate(ProjectIntelligenceWorkbenchSpendRevision spend)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        if (spend is null) return Result(issues, "workbench_spend_required", "spend", "A workbench spend revision is required.");
        if (string.IsNullOrWhiteSpace(spend.SpendId)) Add(issues, "value_required", "spendId", "A non-empty value is required.");
        Common(spend.Revision, spend.PredecessorRevision, spend.Scope, issues);
        // Zero is accepted. Only negative amounts are rejected.
        if (spend.AmountUsd < 0) Add(issues, "workbench_spend_amount_invalid", "amountUsd", "A spend amount cannot be negative.");
        // Unlike the plan deadline, the spend date is required. A null value fails TryParseExact.
        if (!DateOnly.TryParseExact(spend.SpentOn, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            Add(issues, "workbench_spend_date_invalid", "spentOn", "The spend date is a yyyy-MM-dd date.");
        if (string.IsNullOrWhiteSpace(spend.Description)) Add(issues, "value_required", "description", "A non-empty value is required.");
        if (string.IsNullOrWhiteSpace(spend.SourceReference)) Add(issues, "value_required", "sourceReference", "A non-empty value is required.");
        return Result(issues);
    }

    private static bool IsReference(ProjectIntelligenceWorkbenchReference? reference) =>
        reference is not null && reference.RecordKind is "work_item" or "feature" && !string.IsNullOrWhiteSpace(reference.RecordId);

    /// <summary>
    /// Revision 1 needs a null predecessor, and revision 5 needs 4. A revision below 1 reports only
    /// invalid_revision and skips the predecessor rule.
    /// </summary>
    private static void Common(long revision, long? predecessor, ProjectIntelligenceScope? scope, List<ProjectIntelligenceValidationIssue> issues)
    {
        if (revision < 1L) Add(issues, "invalid_revision", "revision", "Stored record revisions start at one.");
        else if (predecessor != (revision == 1L ? null : revision - 1L))
            Add(issues, "invalid_predecessor", "predecessorRevision", "Revision history must be a single sequential chain with no cycles or forks.");
        if (scope is null) Add(issues, "scope_required", "scope", "Account and project scope are required.");
        else issues.AddRange(ProjectIntelligenceValidation.ValidateScope(scope).Issues);
    }

    private static void Add(List<ProjectIntelligenceValidationIssue> issues, string code, string path, string message) => issues.Add(new(code, path, message));

    /// <summary>
    /// When a code is given, it is appended last. The null-input paths use this with an empty list.
    /// </summary>
    private static ProjectIntelligenceValidationResult Result(List<ProjectIntelligenceValidationIssue> issues, string? code = null, string? path = null, string? message = null)
    {
        if (code is not null) Add(issues, code, path!, message!);
        return issues.Count == 0 ? ProjectIntelligenceValidationResult.Success : new(issues);
    }
}
