using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// In-memory human task records and their answers. A response names a choice, must come from a
/// party the task authorizes, carry the current version, and is idempotent by its key: the same
/// key returns the first response again with Reused set.
/// </summary>
public sealed class WorkflowVNextHumanTaskStore
{
    private readonly object _gate = new();
    private readonly Dictionary<string, WorkflowVNextHumanTaskRecord> _tasks = new(StringComparer.Ordinal);
    private readonly Dictionary<string, WorkflowVNextHumanTaskResponse> _responses = new(StringComparer.Ordinal);

    public WorkflowVNextHumanTaskStore(IEnumerable<WorkflowVNextHumanTaskRecord>? records = null)
    {
        // A later record with the same Id replaces an earlier one.
        foreach (var record in records ?? []) Upsert(record);
    }

    public void Upsert(WorkflowVNextHumanTaskRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        lock (_gate) _tasks[record.Id] = record;
    }

    public WorkflowVNextHumanTaskRecord? Get(string id)
    {
        lock (_gate) return _tasks.TryGetValue(id, out var task) ? task : null;
    }

    public WorkflowVNextHumanTaskResponse Respond(
        string taskId, WorkflowVNextHumanPrincipal principal, string choiceId,
        int expectedVersion, string idempotencyKey, long now, JsonElement? value = null)
    {
        ArgumentNullException.ThrowIfNull(principal);
        lock (_gate)
        {
            if (!_tasks.TryGetValue(taskId, out var task))
                throw new WorkflowVNextHumanTaskException("human_task_not_found", "Human task was not found.");
            if (string.IsNullOrEmpty(idempotencyKey) || !WorkflowVNextHumanTasks.IsIdempotencyKey(idempotencyKey))
                return Refuse(task, "invalid_idempotency_key");
            // The key is scoped per task, so the same idempotency key on two tasks is stored
            // separately.
            var responseKey = taskId + "\n" + idempotencyKey;
            // A replay returns the stored answer but with the task's current record.
            if (_responses.TryGetValue(responseKey, out var earlier))
                return earlier with { Reused = true, Task = _tasks[taskId] };
            // Authorization comes before state, so a stranger learns nothing about the task.
            if (WorkflowVNextHumanTasks.Authorize(task.Authorization, task.Assignment, principal) is { } refusal)
                return Refuse(task, refusal);
            // Expiry is applied lazily, here. It bumps the version and audits the change. An
            // ExpiresAt equal to now already counts as expired.
            if (task.Status == "pending" && task.ExpiresAt is { } expiresAt && expiresAt <= now)
            {
                task = _tasks[taskId] = task with { Status = "expired", ExpiredAt = now, Version = task.Version + 1, Audit = [.. task.Audit, new(now, "expired", task.Id, task.Version + 1)] };
                return Refuse(task, "expired");
            }
            if (task.Status != "pending") return Refuse(task, task.Status);
            if (task.Version != expectedVersion) return Refuse(task, "version");
            var choice = task.Choices.FirstOrDefault(item => string.Equals(item.Id, choiceId, StringComparison.Ordinal));
            if (choice is null) return Refuse(task, "invalid_choice_id");
            // With no submitted value, the choice's own value is used without input validation.
            var answer = value ?? choice.Value;
            if (value is not null && WorkflowVNextHumanTasks.ValidateSubmittedInput(choice, answer) is { } invalid)
                return Refuse(task, invalid);
            // Clone detaches the answer from the caller's JsonDocument, so the stored result
            // survives that document's disposal.
            var result = new WorkflowVNextHumanTaskResult(choice.Id, answer.Clone(), choice.ValueKind, principal.UserId, principal.AppId, now);
            var version = task.Version + 1;
            task = _tasks[taskId] = task with
            {
                Status = "resolved", Version = version, ResolvedAt = now, Resumed = true, ResumePort = choice.Id,
                ResultJson = JsonSerializer.Serialize(result, WorkflowVNextHumanTasks.JsonOptions),
                Audit = [.. task.Audit, new(now, "resolved", task.Id, version, choice.Id)]
            };
            var response = new WorkflowVNextHumanTaskResponse(true, false, true, null, task);
            // Only accepted responses are stored. A refused request can be retried with the same
            // key.
            _responses[responseKey] = response;
            return response;
        }
    }

    private static WorkflowVNextHumanTaskResponse Refuse(WorkflowVNextHumanTaskRecord task, string reason) => new(false, false, false, reason, task);
}
