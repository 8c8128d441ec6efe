using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// The selected work item as its session sees it: read, step progress from TodoWrite, and completion.
/// </summary>
internal sealed partial class ProjectIntelligenceSessionExecutionGrantService
{
    public async Task<ProjectIntelligenceSelectedWorkItemReadResponse> ReadSelectedWorkItemAsync(
        DeviceAuthClaims machine,
        string grantToken,
        string sessionId,
        CancellationToken cancellationToken)
    {
        var scope = await ValidateAsync(machine, grantToken, sessionId, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(scope.WorkItemId))
            throw Error("selected_work_item_required", "The grant is not scoped to a selected work item.");
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var (_, work, steps) = await ReadSelectedAsync(context, scope, cancellationToken).ConfigureAwait(false);
        // ExecutionStatus falls back to Status, verification to "unverified", and a missing owner
        // reads as an empty string.
        return new(true, work.WorkItemId, work.Revision, work.Title, work.Status, work.ExecutionStatus ?? work.Status,
            work.VerificationStatus ?? "unverified", steps.Select(step => Receipt(step.Step)).ToArray(),
            work.OwnerSessionId ?? string.Empty, work.WorkspaceId);
    }

    /// <summary>
    /// Records every canonical step as achieved with its evidence, then achieves the work item
    /// through the trusted session-completion write. Verification stays as recorded.
    /// </summary>
    public async Task<ProjectIntelligenceSessionExecutionStatusResponse> CompleteSelectedWorkItemAsync(
        DeviceAuthClaims machine,
        string grantToken,
        string sessionId,
        ProjectIntelligenceCompleteWorkItemRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var scope = await ValidateAsync(machine, grantToken, sessionId, cancellationToken).ConfigureAwait(false);
        // The request must name the grant's own work item by ordinal comparison.
        if (string.IsNullOrWhiteSpace(scope.WorkItemId) || !string.Equals(scope.WorkItemId, request.WorkItemId, StringComparison.Ordinal))
            throw Error("selected_work_item_mismatch", "The grant is not scoped to this selected work item.");
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var (row, work, steps) = await ReadSelectedAsync(context, scope, cancellationToken).ConfigureAwait(false);
        // A stale work revision is refused before any step is written.
        if (row.Revision != request.ExpectedWorkRevision)
            throw Error("work_revision_conflict", "The selected work item changed; read it again before completing.");
        if (work.OwnerSessionId != scope.SessionId)
            throw Error("session_not_owner", "Only the current owning session may complete this work item.");
        if ((work.ExecutionStatus ?? work.Status) is not ("running" or "verifying"))
            throw Error("work_item_not_running", "Only running or verifying work can be completed.");
        var requested = new Dictionary<string, ProjectIntelligenceCompletedWorkStepRequest>(StringComparer.Ordinal);
        // A null step list counts as empty. A null entry, a null id or a repeated id is refused.
        foreach (var step in request.Steps ?? [])
        {
            if (step?.StepId is null || !requested.TryAdd(step.StepId, step))
                throw Error("canonical_steps_required", "Completion must name each canonical step once.");
        }
        // Equal counts with no duplicates plus every canonical id present make the two sets
        // identical, so an unknown id cannot slip through.
        if (requested.Count != steps.Count || steps.Any(step => !requested.ContainsKey(step.Step.StepId)))
            throw Error("canonical_steps_required", "Completion must name every canonical step of the selected work item.");
        var receipts = new List<ProjectIntelligenceSessionWorkStepReceipt>(steps.Count);
        foreach (var (stepRow, step) in steps)
        {
            var completed = requested[step.StepId];
            // Revisions are checked step by step inside the loop, so steps written earlier in it
            // stay written when a later one conflicts.
            if (completed.ExpectedRevision != stepRow.Revision)
                throw Error("step_revision_conflict", "A canonical step changed; read the selected work item again.");
            // Non-empty request evidence replaces the recorded evidence, and empty request
            // evidence keeps it. With neither, the step is refused.
            if (completed.Evidence is not { Count: > 0 } && step.Evidence.Count == 0)
                throw Error("step_evidence_required", "Every completed step needs evidence.");
            var evidence = completed.Evidence is { Count: > 0 } ? completed.Evidence : step.Evidence;
            // An already achieved step with unchanged evidence is not rewritten. Its current
            // receipt is returned.
            if (step.ExecutionStatus == "achieved" && evidence.SequenceEqual(step.Evidence))
            {
                receipts.Add(Receipt(step));
                continue;
            }
            // Each write advances the step by one, e.g. revision 4 becomes 5 with predecessor 4.
            var next = step with { Revision = stepRow.Revision + 1, PredecessorRevision = stepRow.Revision, ExecutionStatus = "achieved", Evidence = evidence };
            // The key hashes session, work item, step and new revision, so a retry at the same
            // revision yields the same key.
            var written = await WriteTypedAsync(scope.IssuingClient, stepRow, next,
                StableHashId("pi_exec_step_complete", scope.SessionId, work.WorkItemId, step.StepId, next.Revision.ToString()),
                cancellationToken).ConfigureAwait(false);
            // A failed step write returns a failure instead of throwing.
            if (!written.Ok) return new(false, written.Code, written.Revision);
            receipts.Add(Receipt(next));
        }
        // The blocker is cleared, but VerificationStatus is carried over unchanged.
        var achieved = work with { Revision = row.Revision + 1, PredecessorRevision = row.Revision, Status = "achieved", ExecutionStatus = "achieved", Blocker = null };
        var result = await store.WriteSessionCompletionAsync(scope.IssuingClient,
            new("work_item", work.WorkItemId, work.Scope, row.Revision, achieved.Revision),
            JsonSerializer.SerializeToElement(achieved, JsonOptions),
            CompletionRequestIdempotencyKey(scope, request), cancellationToken).ConfigureAwait(false);
        // The last value is the new work revision on success and the revision read here otherwise.
        return new(result.Ok, result.Code, result.Revision, receipts, result.Ok ? result.Revision : row.Revision);
    }

    /// <summary>
    /// TodoWrite on a selected work item moves its canonical steps only: each todo names a step by
    /// id, its status maps onto the step's execution status, and evidence and verification stay.
    /// </summary>
    private async Task<ProjectIntelligenceSessionExecutionStatusResponse> PersistSelectedWorkItemTodoSnapshotAsync(
        ProjectIntelligenceSessionExecutionGrantScope scope,
        IReadOnlyList<TodoSnapshotNode> todos,
        CancellationToken cancellationToken)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var (row, work, steps) = await ReadSelectedAsync(context, scope, cancellationToken).ConfigureAwait(false);
        if (work.OwnerSessionId != scope.SessionId)
            throw Error("session_not_owner", "Only the current owning session may record progress on this work item.");
        // Terminal state is judged on ExecutionStatus, falling back to Status.
        if (IsTerminal(work.ExecutionStatus ?? work.Status))
            throw Error("terminal_work_item", "A terminal work item cannot record progress.");
        var byId = steps.ToDictionary(step => step.Step.StepId, StringComparer.Ordinal);
        var receipts = new List<ProjectIntelligenceSessionWorkStepReceipt>(todos.Count);
        var mutations = 0;
        foreach (var todo in todos)
        {
            if (!byId.TryGetValue(todo.Id, out var current))
                throw Error("canonical_step_required", "Every todo must name a canonical step of the selected work item.");
            // ExpectedRevision is optional. When present, it must equal the current step revision.
            if (todo.ExpectedRevision is { } expected && expected != current.Row.Revision)
                throw Error("step_revision_conflict", "A canonical step changed; read the selected work item again.");
            var status = todo.Status switch
            {
                "completed" => "achieved",
                "in_progress" => "running",
                _ => current.Step.ExecutionStatus is "ready" or "paused" ? current.Step.ExecutionStatus : "proposed",
            };
            if (current.Step.ExecutionStatus == "achieved" && status != "achieved")
                throw Error("terminal_step", "An achieved canonical step cannot be reopened by TodoWrite.");
            if (status == current.Step.ExecutionStatus)
            {
                receipts.Add(Receipt(current.Step));
                continue;
            }
            var next = current.Step with { Revision = current.Row.Revision + 1, PredecessorRevision = current.Row.Revision, ExecutionStatus = status };
            var written = await WriteTypedAsync(scope.IssuingClient, current.Row, next,
                StableHashId("pi_exec_todo_step", scope.SessionId, work.WorkItemId, next.StepId, next.Revision.ToString()),
                cancellationToken).ConfigureAwait(false);
            // Unlike completion, a failed write here throws. Steps written earlier in the loop
            // stay written.
            if (!written.Ok) throw Error(written.Code, "A canonical step progress revision did not save.");
            receipts.Add(Receipt(next));
            mutations++;
        }
        return new(true, "accepted", mutations, receipts, row.Revision);
    }

    private async Task<(CellProjectIntelligenceRecordRevision Row, ProjectIntelligenceWorkItemRevision Work,
        List<(CellProjectIntelligenceRecordRevision Row, ProjectIntelligenceWorkStepRevision Step)> Steps)> ReadSelectedAsync(
        CellDbContext context, ProjectIntelligenceSessionExecutionGrantScope scope, CancellationToken cancellationToken)
    {
        var row = await CurrentRowAsync(context, scope, "work_item", scope.WorkItemId, cancellationToken).ConfigureAwait(false);
        var work = Deserialize<ProjectIntelligenceWorkItemRevision>(row.PayloadJson);
        // The payload must agree with its row's id and revision and lie inside the grant's account
        // and project.
        if (work.WorkItemId != row.RecordId || work.Revision != row.Revision
            || work.Scope.AccountId != scope.AccountId || work.Scope.ProjectId != scope.ProjectId)
            throw Error("invalid_current_work_item", "The selected work item is not a valid current revision.");
        EnsureWorkspaceMatches(work, scope.WorkspaceId);
        // Steps are returned in the work item's own order, not in query order.
        var ids = work.Steps.Select(step => step.StepId).ToArray();
        var rows = await context.ProjectIntelligenceRevisions.AsNoTracking()
            .Where(step => step.AccountId == scope.AccountId && step.ProjectId == scope.ProjectId
                && step.RecordKind == "work_step" && step.IsCurrent && ids.Contains(step.RecordId))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var steps = new List<(CellProjectIntelligenceRecordRevision, ProjectIntelligenceWorkStepRevision)>(ids.Length);
        foreach (var id in ids)
        {
            // A missing current step fails the whole read. Two current rows for one id make
            // SingleOrDefault throw.
            var stepRow = rows.SingleOrDefault(candidate => candidate.RecordId == id)
                ?? throw Error("invalid_current_checkpoint", "A canonical work step is missing or no longer current.");
            var step = Deserialize<ProjectIntelligenceWorkStepRevision>(stepRow.PayloadJson);
            if (step.WorkItemId != work.WorkItemId || step.StepId != id || step.Revision != stepRow.Revision)
                throw Error("invalid_current_checkpoint", "The current checkpoint identity or scope is invalid.");
            steps.Add((stepRow, step));
        }
        return (row, work, steps);
    }

    private static ProjectIntelligenceSessionWorkStepReceipt Receipt(ProjectIntelligenceWorkStepRevision step) =>
        new(step.StepId, step.Revision, step.Title, step.ExecutionStatus, step.VerificationStatus, step.Evidence);

    /// <summary>
    /// A blank candidate value accepts any selected value; otherwise both must match exactly.
    /// </summary>
    private static bool ScopeValuesMatch(string? candidate, string? selected) =>
        string.IsNullOrWhiteSpace(candidate) || string.Equals(candidate, selected, StringComparison.Ordinal);

    /// <summary>
    /// Quick roots filed before operation ids match by scope and whitespace-normalized objective.
    /// </summary>
    private static string LegacyObjectiveEquivalenceKey(ProjectIntelligenceScope scope, string? objective) =>
        JsonSerializer.Serialize(scope, JsonOptions) + "\0" + NormalizeText(objective ?? string.Empty);
}
