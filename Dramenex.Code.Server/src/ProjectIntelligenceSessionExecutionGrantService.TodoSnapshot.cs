using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;
using Dramenex.Code;
using Dramenex.Contracts.ProjectIntelligence;

namespace Dramenex.Code.Server;

/// <summary>Persists a session's canonical Todo tree as ordinary project-intelligence work items.</summary>
internal sealed partial class ProjectIntelligenceSessionExecutionGrantService
{
    private const int MaximumTodos = 200;

    public async Task<ProjectIntelligenceSessionExecutionStatusResponse> PersistTodoSnapshotAsync(
        Dramenex.Auth.DeviceAuthClaims machine,
        string grantToken,
        string sessionId,
        ProjectIntelligenceTodoSnapshotRequest request,
        CancellationToken cancellationToken)
    {
        // Scope is independent of the snapshot so invalid todos cannot forge session, workspace, or operation scope.
        var scope = await ValidateAsync(machine, grantToken, sessionId, cancellationToken).ConfigureAwait(false);
        // The plan id is only an input to the operation id derived further down; it is not stored
        // on the records.
        var planId = BoundedId(request.PlanId, "plan_id_required");
        // A null list is rejected, but an empty list passes and later cancels every non-terminal
        // record this operation owns.
        if (request.Todos == null || request.Todos.Count > MaximumTodos)
        {
            throw Error("invalid_todo_snapshot", "A TodoWrite snapshot must contain at most 200 items.");
        }

        var deliveryStyle = NormalizeDeliveryStyle(request.DeliveryStyle);
        var identities = new HashSet<string>(StringComparer.Ordinal);
        var snapshot = new List<TodoSnapshotNode>(request.Todos.Count);
        for (var order = 0; order < request.Todos.Count; order++)
        {
            var todo = request.Todos[order] ?? throw Error("invalid_todo", "Every TodoWrite item must be an object.");
            var todoId = BoundedId(todo.Id, "todo_id_required");
            if (!identities.Add(todoId)) throw Error("duplicate_todo_id", "TodoWrite item IDs must be unique.");
            var content = NormalizeRedacted(todo.Content, 2000, "todo_content_required");
            // Trimming and lowercasing accept " Completed ", while a null status fails the pattern
            // check.
            var status = todo.Status?.Trim().ToLowerInvariant();
            if (status is not ("pending" or "in_progress" or "completed")) throw Error("invalid_todo_status", "TodoWrite status must be pending, in_progress, or completed.");
            var parent = string.IsNullOrWhiteSpace(todo.ParentId) ? null : BoundedId(todo.ParentId, "invalid_todo_parent");
            // Without an explicit order the request position is used, so the third item gets 2.
            var displayOrder = todo.DisplayOrder ?? order;
            if (displayOrder < 0) throw Error("invalid_todo_order", "TodoWrite sibling order must be a non-negative integer.");
            if (todo.ExpectedRevision is { } expectedRevision && expectedRevision < 1)
                throw Error("invalid_todo_revision", "A TodoWrite expected step revision must be a positive integer.");
            snapshot.Add(new TodoSnapshotNode(todoId, content, status, parent, displayOrder, order, todo.ExpectedRevision));
        }

        // Cannot hit a duplicate key because the identity set already rejected repeats.
        var todoById = snapshot.ToDictionary(todo => todo.Id, StringComparer.Ordinal);
        foreach (var todo in snapshot)
        {
            if (todo.ParentId != null && !todoById.ContainsKey(todo.ParentId)) throw Error("missing_todo_parent", "Every TodoWrite parent must appear in the complete snapshot.");
        }

        var depths = new Dictionary<string, int>(StringComparer.Ordinal);
        var visiting = new HashSet<string>(StringComparer.Ordinal);
        // Memoized walk up the parent chain: a root has depth 1 and each child is its parent's
        // depth plus one, e.g. a (root), b under a, c under b give 1, 2, 3.
        bool TryDepth(string todoId, out int depth)
        {
            if (depths.TryGetValue(todoId, out depth)) return true;
            // Reaching an id already on the current chain means a loop such as a to b to a;
            // recursion is bounded by the 200-item cap.
            if (!visiting.Add(todoId)) return false;
            var parentId = todoById[todoId].ParentId;
            depth = 1;
            if (parentId != null)
            {
                if (!TryDepth(parentId, out var parentDepth)) return false;
                depth = parentDepth + 1;
            }
            // Leaving the chain before memoizing lets siblings that share an ancestor reuse its
            // depth instead of being reported as a cycle.
            visiting.Remove(todoId);
            depths[todoId] = depth;
            return true;
        }
        foreach (var todo in snapshot)
        {
            if (!TryDepth(todo.Id, out _)) throw Error("todo_parent_cycle", "TodoWrite parent hierarchy must be acyclic.");
        }

        // Depth first, then request position, so the write loop handles every parent before its
        // children; input [c under b, a, b under a] becomes a, b, c.
        var ordered = snapshot.Select(todo => todo with { Depth = depths[todo.Id] }).OrderBy(todo => todo.Depth).ThenBy(todo => todo.SourceOrder).ToArray();
        if (!string.IsNullOrWhiteSpace(scope.WorkItemId))
        {
            // A selected-step execution plan owns a closed projection. Preserve its inspectable completion evidence and
            // verification identity instead of replacing them with TodoWrite's generic proposed/running/achieved mapping.
            return await PersistSelectedWorkItemTodoSnapshotAsync(scope, ordered, cancellationToken).ConfigureAwait(false);
        }
        // Operation scope is independent of the current plan. A changed plan, advanced active step, or otherwise stale
        // host revision must not stop progress on Todos that the same signed session already authored.
        var operationId = StableHashId("todo_op", scope.AccountId, scope.ProjectId, scope.SessionId, planId);
        var localToServer = ordered.ToDictionary(todo => todo.Id, todo => StableHashId("todo", operationId, todo.Id), StringComparer.Ordinal);
        var submitted = localToServer.Values.ToHashSet(StringComparer.Ordinal);
        var existing = new Dictionary<string, (CellProjectIntelligenceRecordRevision Row, ProjectIntelligenceWorkItemRevision Record)>(StringComparer.Ordinal);
        var owned = new List<(CellProjectIntelligenceRecordRevision Row, ProjectIntelligenceWorkItemRevision Record)>();
        var operationRecordIds = new HashSet<string>(StringComparer.Ordinal);
        // Declared outside the try so the context is disposed before any captured exception is
        // rethrown with its original stack trace.
        CellDbContext? db = null;
        Exception? failure = null;
        try
        {
            db = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            // Reading 2001 rows detects an oversized set without loading more than one row past
            // the limit.
            var rows = await db.ProjectIntelligenceRevisions.AsNoTracking()
                .Where(row => row.AccountId == scope.AccountId && row.ProjectId == scope.ProjectId && row.RecordKind == "work_item" && row.IsCurrent)
                .OrderBy(row => row.RecordId).Take(2001).ToListAsync(cancellationToken).ConfigureAwait(false);
            if (rows.Count > 2000) throw Error("todo_candidate_set_too_large", "Current work items exceed the bounded Todo scan.");
            foreach (var row in rows)
            {
                var item = TryDeserializeWork(row.PayloadJson);
                var submittedRecord = submitted.Contains(row.RecordId);
                // A malformed irrelevant row must not prevent unrelated discovery under this operation scope.
                if (!submittedRecord && item?.OperationId != operationId) continue;
                // A null item reaches here only when its row id is one of the submitted ids.
                if (item == null) throw Error("invalid_current_work_item", "A current Todo work-item record is invalid.");
                ProjectIntelligenceScope rowScope;
                try { rowScope = Deserialize<ProjectIntelligenceScope>(row.ScopeJson); } catch (JsonException) { throw Error("invalid_current_work_item", "A current Todo work-item scope is invalid."); }
                // The payload must agree with its row's id, revision and scope columns and with
                // the caller's account and project.
                if (item.WorkItemId != row.RecordId || item.Revision != row.Revision || item.Scope != rowScope ||
                    item.Scope.AccountId != scope.AccountId || item.Scope.ProjectId != scope.ProjectId ||
                    !ProjectIntelligenceValidation.Validate(item).IsValid) throw Error("invalid_current_work_item", "A current Todo work-item record is invalid.");
                if (item.OperationId == operationId)
                {
                    // The caller-supplied plan_id scopes the operation but is not itself a stored revision identity.
                    // Match the bounded Todo operation and signed owner/workspace. This lets a retry of the same original
                    // plan snapshot continue after the session's selected-step plan has been superseded.
                    if (item.OwnerId != scope.AccountId || item.OwnerSessionId != scope.SessionId || item.WorkspaceId != scope.WorkspaceId || !item.WorkItemId.StartsWith("todo_", StringComparison.Ordinal)) throw Error("todo_owner_mismatch", "A current Todo operation record has a different owner or scope.");
                    // Collects every record of this operation, including ones missing from the
                    // snapshot, to tell internal task parents from external ones.
                    operationRecordIds.Add(item.WorkItemId);
                    owned.Add((row, item));
                }
                if (submittedRecord)
                {
                    // A submitted id held by another operation or session is rejected rather than
                    // overwritten.
                    if (item.OperationId != operationId || item.OwnerSessionId != scope.SessionId || item.OwnerId != scope.AccountId || item.WorkspaceId != scope.WorkspaceId) throw Error("todo_owner_mismatch", "The current Todo record is not owned by this session and snapshot.");
                    existing.Add(item.WorkItemId, (row, item));
                }
            }
        }
        catch (Exception exception) { failure = exception; }
        if (db != null) await db.DisposeAsync().ConfigureAwait(false);
        if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();

        foreach (var todo in snapshot)
        {
            var workItemId = localToServer[todo.Id];
            // A retained identity proves continuity only within the same operation. Never attach it under another
            // preflight's internal hierarchy or change its status across that boundary.
            if (!existing.TryGetValue(workItemId, out var previous)) continue;
            var executionStatus = todo.Status switch { "pending" => "proposed", "in_progress" => "running", "completed" => "achieved", _ => throw Error("invalid_todo_status", "TodoWrite cannot author canonical blocked lifecycle status.") };
            // The stored status is ExecutionStatus, falling back to Status; a terminal record may
            // be resubmitted only when the mapped status equals it.
            if (IsTerminal(previous.Record.ExecutionStatus ?? previous.Record.Status) && ((previous.Record.ExecutionStatus ?? previous.Record.Status) != executionStatus))
                throw Error("terminal_todo", "A terminal Todo record cannot be reopened by a later snapshot.");
            var desiredParent = todo.ParentId == null ? null : new ProjectIntelligencePlanningParent("task", localToServer[todo.ParentId]);
            var currentParent = previous.Record.PrimaryParent;
            var externalParentPreserved = currentParent != null && !(currentParent.Kind == "task" && operationRecordIds.Contains(currentParent.Id));
            if (externalParentPreserved && desiredParent != null && !Equals(currentParent, desiredParent)) throw Error("todo_parent_conflict", "TodoWrite cannot replace a parent authored outside this session and plan.");
        }
        // Counts revisions actually written; it is returned in the response.
        var mutationCount = 0;
        foreach (var todo in ordered)
        {
            var workItemId = localToServer[todo.Id];
            existing.TryGetValue(workItemId, out var previous);
            var desiredParent = todo.ParentId == null ? null : new ProjectIntelligencePlanningParent("task", localToServer[todo.ParentId]);
            var executionStatus = todo.Status switch { "pending" => "proposed", "in_progress" => "running", "completed" => "achieved", _ => throw Error("invalid_todo_status", "TodoWrite cannot author canonical blocked lifecycle status.") };
            if (previous.Record != null && IsTerminal(previous.Record.ExecutionStatus ?? previous.Record.Status))
            {
                if ((previous.Record.ExecutionStatus ?? previous.Record.Status) != executionStatus)
                    throw Error("terminal_todo", "A terminal Todo record cannot be reopened by a later snapshot.");
            }
            // The title is capped at 500 characters while the full content, up to 2000, is passed
            // separately below; an existing record keeps its title.
            var content = todo.Content.Length <= 500 ? todo.Content : todo.Content[..500];
            var title = previous.Record?.Title ?? content;
            var blocker = previous.Record?.Blocker;
            // New records start at revision 1 with no predecessor; existing ones advance by one.
            // The parent is replaced only when absent or internal, and most other fields carry
            // forward from the previous record.
            var work = new ProjectIntelligenceWorkItemRevision(
                workItemId, (previous.Row?.Revision ?? 0) + 1, previous.Row?.Revision,
                previous.Record?.Scope ?? new ProjectIntelligenceScope(scope.AccountId, scope.ProjectId),
                title, "task", executionStatus, deliveryStyle,
                previous.Record?.PrimaryParent == null || previous.Record.PrimaryParent.Kind == "task" && operationRecordIds.Contains(previous.Record.PrimaryParent.Id) ? desiredParent : previous.Record.PrimaryParent, previous.Record?.Steps ?? Array.Empty<ProjectIntelligenceStepIdentity>(),
                executionStatus, previous.Record?.VerificationStatus ?? "unverified", previous.Record?.AcceptanceCriteria,
                scope.AccountId, blocker, previous.Record?.DecisionNeeded, previous.Record?.ArtifactLinks, todo.Content, scope.WorkspaceId,
                previous.Record?.Target, scope.SessionId, previous.Record?.RequiredVerification ?? "Verify the completed task with proportionate evidence.",
                operationId, PreserveEstimate(previous.Record, title, todo.Content, blocker), previous.Record?.DependsOn,
                previous.Record?.OperationId == operationId || previous.Record == null ? todo.DisplayOrder : previous.Record.DisplayOrder);
            // Unchanged replay produces no append-only revision, whereas a real state transition still writes exactly one new revision.
            if (previous.Record != null && SameTodoProjection(previous.Record, work)) continue;
            // The key passed embeds the operation id, work item id and new revision number.
            var write = await WriteWorkItemAsync(scope, previous.Row, work, $"todo:{operationId}:{workItemId}:revision:{work.Revision}", cancellationToken).ConfigureAwait(false);
            // The write's own error code is surfaced to the caller.
            if (!write.Ok) throw Error(write.Code, "A bounded Todo progress revision did not save.");
            mutationCount++;
        }

        // Absence from a required full snapshot is an explicit compaction/replacement: close only prior owned records.
        foreach (var (row, record) in owned)
        {
            if (submitted.Contains(record.WorkItemId) || IsTerminal(record.ExecutionStatus ?? record.Status)) continue;
            // Only revision, predecessor and both statuses change; every other field is copied
            // from the current record.
            var closed = record with { Revision = row.Revision + 1, PredecessorRevision = row.Revision, Status = "cancelled", ExecutionStatus = "cancelled" };
            var removed = await WriteWorkItemAsync(scope, row, closed, $"todo:{operationId}:{row.RecordId}:revision:{closed.Revision}", cancellationToken).ConfigureAwait(false);
            if (!removed.Ok) throw Error(removed.Code, "An omitted Todo record could not be marked cancelled.");
            mutationCount++;
        }
        // A replay that changes nothing returns accepted with a count of zero.
        return new(true, "accepted", mutationCount, null, null);
    }
}
