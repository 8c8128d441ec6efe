using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>Reads of the human tasks that human-approval and human-choice nodes create.</summary>
internal sealed partial class WorkflowVNextStore
{
    /// <summary>The task a node of a run created, if any; one node of one run has at most one task.</summary>
    public async Task<WorkflowVNextHumanTaskRecord?> GetHumanTaskIdentityAsync(string accountId, string runId, string nodeId, CancellationToken cancellationToken)
    {
        // If more than one row matches, ordering by CreatedAt makes the earliest one the answer.
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await db.WorkflowVNextHumanTasks.AsNoTracking()
            .Where(item => item.AccountId == accountId && item.RunId == runId && item.NodeId == nodeId)
            .OrderBy(item => item.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);
        // Null means the node of this run never created a task.
        return row is null ? null : HumanTask(row.RecordJson);
    }

    /// <summary>The instance's human tasks, oldest first.</summary>
    public async Task<IReadOnlyList<WorkflowVNextHumanTaskRecord>> ListHumanTasksAsync(string accountId, string instanceId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var rows = await db.WorkflowVNextHumanTasks.AsNoTracking()
            .Where(item => item.AccountId == accountId && item.InstanceId == instanceId)
            .OrderBy(item => item.CreatedAt)
            .Select(item => item.RecordJson)
            .ToListAsync(cancellationToken);
        return rows.Select(HumanTask).ToArray();
    }

    /// <summary>
    /// A stored record whose JSON is the literal null is treated as corrupt data rather than as a
    /// missing task.
    /// </summary>
    private static WorkflowVNextHumanTaskRecord HumanTask(string json)
        => JsonSerializer.Deserialize<WorkflowVNextHumanTaskRecord>(json, RecordJson)
            ?? throw new InvalidDataException("workflow_human_task_record_empty");
}

/// <summary>Creation of a run's human tasks and delivery of their actionable notifications.</summary>
internal sealed partial class WorkflowVNextStore
{
    /// <summary>
    /// Creates the pending task of a human-approval or human-choice node for a run this owner still
    /// holds. A task already created for the same run and node is returned as it stands.
    /// </summary>
    public async Task<WorkflowVNextHumanTaskRecord> CreateOwnedHumanTaskAsync(string accountId, string runId, string executionOwner, WorkflowVNextHumanTaskWrite write, long now, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // The ownership check comes first, so an owner that no longer holds the run writes nothing
        // and gets the lease-lost exception instead.
        var run = await LiveOwnedRunAsync(db, accountId, runId, executionOwner, cancellationToken)
            ?? throw new WorkflowVNextExecutionLeaseLostException();
        var existing = await db.WorkflowVNextHumanTasks.AsNoTracking()
            .FirstOrDefaultAsync(row => row.AccountId == accountId && row.RunId == runId && row.NodeId == write.NodeId, cancellationToken);
        // A retried creation returns the stored record unchanged, with no second id, audit entry
        // or continuation row; the fields of this write are ignored.
        if (existing is not null) return HumanTask(existing.RecordJson);
        // A run without an instance cannot carry a task. This check follows the replay lookup, so
        // a replay returns before it.
        var instanceId = run.InstanceId ?? throw new InvalidOperationException("human_task_published_instance_required");
        // The node is re-parsed into a JsonElement. NormalizeNode reads this copy, while
        // RequireAuthorization and ResolveExpiresAt read the raw node, not the normalized one.
        using var nodeDocument = JsonDocument.Parse(write.Node.ToJsonString());
        var node = nodeDocument.RootElement;
        var normalized = WorkflowVNextHumanTasks.NormalizeNode(node);
        // taskKind, prompt, choices and timeoutRoute must exist on the normalized node;
        // GetProperty throws when one is absent. A null prompt becomes empty.
        var taskKind = normalized.GetProperty("taskKind").GetString()!;
        // A caller-supplied id is kept; otherwise the id is "whtask_" followed by 32 hex digits.
        var id = write.Id ?? "whtask_" + Guid.NewGuid().ToString("N");
        // Falls back to the default both when the property is absent and when it deserializes to
        // null.
        T Optional<T>(string name, T fallback) => normalized.TryGetProperty(name, out var value)
            ? value.Deserialize<T>(WorkflowVNextHumanTasks.JsonOptions) ?? fallback : fallback;
        // A new task starts "pending" at version 1 with one "created" audit entry. The resume
        // token and idempotency key depend only on run, node and kind, so re-creation yields the
        // same values.
        var record = new WorkflowVNextHumanTaskRecord(
            id, instanceId, runId, write.AttemptId, write.NodeId, taskKind,
            normalized.GetProperty("prompt").GetString() ?? string.Empty,
            normalized.GetProperty("choices").Deserialize<List<WorkflowVNextHumanChoice>>(WorkflowVNextHumanTasks.JsonOptions) ?? [],
            normalized.TryGetProperty("resultSchema", out var schema) ? schema.GetRawText() : "{}",
            WorkflowVNextHumanTasks.RequireAuthorization(node),
            Optional("assignment", new WorkflowVNextHumanAssignment(null, null, null, null)),
            "pending", run.State, "running", 1,
            WorkflowVNextHumanTasks.ResumeToken(runId, write.NodeId),
            normalized.GetProperty("timeoutRoute").GetString()!,
            WorkflowVNextHumanTasks.ResolveExpiresAt(node, now),
            string.Empty,
            WorkflowVNextHumanTasks.IdempotencyKey(runId, write.NodeId, taskKind),
            false, string.Empty, true, false, now, null, null, null,
            Optional("reminders", new WorkflowVNextHumanReminders(0, 0, null)),
            Optional("escalation", new WorkflowVNextHumanEscalation(0, [], [], [])),
            0, false,
            [new WorkflowVNextHumanTaskAudit(now, "created", id, 1)]);
        // Status, Version and ExpiresAt are copied from the record into columns so queries can
        // filter on them. A missing expiry is stored as 0, which the candidate listing reads as
        // "never expires". HasContinuationInput separates no input (column null) from an explicit
        // JSON null (text "null").
        db.WorkflowVNextHumanTasks.Add(new CellWorkflowVNextHumanTask
        {
            Id = id,
            AccountId = accountId,
            RunId = runId,
            InstanceId = instanceId,
            NodeId = write.NodeId,
            Status = record.Status,
            Version = record.Version,
            ExpiresAt = record.ExpiresAt ?? 0,
            RecordJson = JsonSerializer.Serialize(record, RecordJson),
            CreateKey = record.IdempotencyKey,
            ContinuationNodeId = write.ContinuationNodeId,
            ContinuationInputJson = write.HasContinuationInput ? write.ContinuationInput?.ToJsonString() ?? "null" : null,
            ContinuationRunRevision = (int)run.Revision,
            CreatedAt = now,
            UpdatedAt = now,
        });
        await db.SaveChangesAsync(cancellationToken);
        return record;
    }

    /// <summary>
    /// Issues the actionable notification of a pending task: one action per choice, each with its
    /// own one-time token, of which only the SHA-256 hash is stored. A repeated delivery with the
    /// same idempotency key returns the actions already issued (without their tokens).
    /// </summary>
    public async Task<WorkflowVNextNotificationDeliverResult> DeliverHumanTaskNotificationAsync(WorkflowVNextNotificationDeliverWrite write, long now, CancellationToken cancellationToken)
    {
        // The key is checked before any database access; null, empty, whitespace-only and
        // over-200-character keys are rejected.
        if (string.IsNullOrWhiteSpace(write.IdempotencyKey) || write.IdempotencyKey.Length > 200)
            throw new WorkflowVNextNotificationActionException("invalid_idempotency_key", "An idempotency key of at most 200 characters is required.");
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // The lookup is scoped by account, so another account's task reads as not found.
        var row = await db.WorkflowVNextHumanTasks.AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == write.AccountId && item.Id == write.TaskId, cancellationToken)
            ?? throw new WorkflowVNextNotificationActionException("human_task_not_found", "The human task does not exist.");
        var task = HumanTask(row.RecordJson);
        var issued = await db.WorkflowVNextNotificationActions.AsNoTracking()
            .Where(item => item.AccountId == write.AccountId && item.TaskId == write.TaskId && item.IdempotencyKey == write.IdempotencyKey)
            .ToListAsync(cancellationToken);
        // A replay returns before the status check, so it still succeeds after the task leaves
        // "pending". Tokens come back null because only their hashes are kept. The version
        // reported is the task's current one.
        if (issued.Count > 0)
            return new(issued[0].NotificationId, task.Id, task.Version,
                issued.Select(item => new WorkflowVNextNotificationActionToken(item.ChoiceId, null, item.ExpiresAt)).ToArray());
        if (task.Status != "pending")
            throw new WorkflowVNextNotificationActionException("human_task_not_actionable", "Only a pending human task can be notified.");
        var notificationId = write.Id ?? "ntf_" + Guid.NewGuid().ToString("N");
        // A task without its own expiry gets actions that expire MaxExpirationMs after now.
        var expiresAt = task.ExpiresAt ?? now + WorkflowVNextHumanTasks.MaxExpirationMs;
        var actions = new List<WorkflowVNextNotificationActionToken>();
        // A task with no choices saves no action rows. The returned notification id is then stored
        // nowhere, and a later call with the same key issues afresh.
        foreach (var choice in task.Choices)
        {
            // 32 random bytes encode to 44 base64 characters, one of them '='. Trimming it and
            // switching to the URL-safe alphabet gives a 43-character token.
            var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // Only the lowercase hex SHA-256 of the token's UTF-8 bytes (64 characters) is stored;
            // the plain token exists only in the returned result.
            db.WorkflowVNextNotificationActions.Add(new CellWorkflowVNextNotificationAction
            {
                Id = "ntact_" + Guid.NewGuid().ToString("N"),
                AccountId = write.AccountId,
                IdempotencyKey = write.IdempotencyKey,
                NotificationId = notificationId,
                TaskId = task.Id,
                DeepLink = write.DeepLink,
                State = "active",
                BindingVersion = 1,
                SourceApplicationId = write.SourceApplicationId,
                SourcePrincipalId = write.SourcePrincipalId,
                TaskVersion = task.Version,
                ExpiresAt = expiresAt,
                ChoiceId = choice.Id,
                TokenHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant(),
                CreatedAt = now,
                UpdatedAt = now,
            });
            actions.Add(new(choice.Id, token, expiresAt));
        }
        // All of one delivery's actions are saved together, sharing one notification id and one
        // expiry.
        await db.SaveChangesAsync(cancellationToken);
        return new(notificationId, task.Id, task.Version, actions);
    }
}

internal sealed partial class WorkflowVNextStore
{
    /// <summary>The account's task by id, or null.</summary>
    public async Task<WorkflowVNextHumanTaskRecord?> GetHumanTaskAsync(string accountId, string taskId, CancellationToken cancellationToken)
    {
        // Id and account select at most one row; SingleOrDefaultAsync throws if more match.
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var json = await db.WorkflowVNextHumanTasks.AsNoTracking()
            .Where(item => item.AccountId == accountId && item.Id == taskId)
            .Select(item => item.RecordJson)
            .SingleOrDefaultAsync(cancellationToken);
        return json is null ? null : HumanTask(json);
    }

    /// <summary>Pending, unexpired tasks that no notification action names yet, oldest first.</summary>
    public async Task<IReadOnlyList<WorkflowVNextHumanTaskNotificationCandidate>> ListHumanTaskNotificationCandidatesAsync(long now, int limit, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // ExpiresAt 0 means no expiry. An action in any state excludes the task, so a task that
        // has been delivered once never reappears here. This query spans all accounts.
        return await db.WorkflowVNextHumanTasks.AsNoTracking()
            .Where(task => task.Status == "pending" && (task.ExpiresAt == 0 || task.ExpiresAt > now)
                && !db.WorkflowVNextNotificationActions.Any(action => action.AccountId == task.AccountId && action.TaskId == task.Id))
            .OrderBy(task => task.CreatedAt)
            .Take(limit)
            .Select(task => new WorkflowVNextHumanTaskNotificationCandidate(task.AccountId, task.Id, task.CreatedAt))
            .ToListAsync(cancellationToken);
    }
}
