using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// The actionable notifications of human tasks, read from their stored action rows (one per
/// choice) and reconciled with the task. Command tokens are stored only as hashes, so a rendered
/// notification carries its actions without tokens; a token answers through
/// RespondNotificationActionAsync.
/// </summary>
internal sealed partial class WorkflowVNextStore
{
    /// <summary>The account's human-task notifications the principal may see, oldest first.</summary>
    public async Task<IReadOnlyList<WorkflowVNextActionableNotification>> ListHumanTaskNotificationsAsync(
        WorkflowVNextHumanPrincipal principal, long now, string? applicationId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var rows = await NotificationActionRows(db, principal.AccountId, applicationId).ToListAsync(cancellationToken);
        var result = new List<WorkflowVNextActionableNotification>();
        foreach (var group in rows.GroupBy(row => row.NotificationId, StringComparer.Ordinal))
        {
            var view = await NotificationViewAsync(db, group.ToArray(), principal, now, cancellationToken);
            if (view is not null) result.Add(view);
        }
        return result.OrderBy(item => item.OccurredAt).ThenBy(item => item.Id, StringComparer.Ordinal).ToArray();
    }

    /// <summary>Ids of all the account's human-task notifications, visible to the caller or not.</summary>
    public async Task<IReadOnlySet<string>> ListHumanTaskNotificationIdsAsync(
        string accountId, string? applicationId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var ids = await NotificationActionRows(db, accountId, applicationId)
            .Select(row => row.NotificationId).Distinct().ToListAsync(cancellationToken);
        return ids.ToHashSet(StringComparer.Ordinal);
    }

    public async Task<WorkflowVNextActionableNotification> RenderHumanTaskNotificationAsync(
        string notificationId, WorkflowVNextHumanPrincipal principal, long now, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var rows = await db.WorkflowVNextNotificationActions.AsNoTracking()
            .Where(row => row.AccountId == principal.AccountId && row.NotificationId == notificationId)
            .ToArrayAsync(cancellationToken);
        if (rows.Length == 0)
            throw new WorkflowVNextNotificationActionException("notification_not_found", "Notification was not found.");
        return await NotificationViewAsync(db, rows, principal, now, cancellationToken)
            ?? throw new WorkflowVNextNotificationActionException("notification_forbidden", "Caller is not authorized to render this notification.");
    }

    /// <summary>
    /// Answers the human task with the choice the command token was issued for. The task's own
    /// rules decide (authorization, expiry, expected version, choice); a changed task is saved.
    /// </summary>
    public async Task<WorkflowVNextNotificationActionResponse> RespondNotificationActionAsync(
        string accountId, WorkflowVNextHumanPrincipal principal, string commandToken, int expectedVersion,
        string idempotencyKey, long now, CancellationToken cancellationToken)
    {
        var tokenHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(commandToken))).ToLowerInvariant();
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var action = await db.WorkflowVNextNotificationActions.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.TokenHash == tokenHash, cancellationToken)
            ?? throw new WorkflowVNextNotificationActionException("unknown_command", "Notification action command was not found.");
        WorkflowVNextHumanTaskResponse human;
        try
        {
            human = await RespondHumanTaskAsync(accountId, action.TaskId, principal, action.ChoiceId, expectedVersion,
                idempotencyKey, now, null, cancellationToken);
        }
        catch (WorkflowVNextHumanTaskException exception) when (exception.Code == "human_task_not_found")
        {
            throw new WorkflowVNextNotificationActionException("human_task_not_found", "The human task does not exist.");
        }
        var rows = await db.WorkflowVNextNotificationActions.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.NotificationId == action.NotificationId)
            .ToArrayAsync(cancellationToken);
        var view = NotificationView(rows, human.Task, principal, now);
        return new WorkflowVNextNotificationActionResponse(human.Ok, human.Reused, human.Reason ?? string.Empty, view, human.Task);
    }

    /// <summary>
    /// Answers a human task by the task's own rules (authorization, expiry, expected version,
    /// choice and submitted value); a task the answer changed is saved.
    /// </summary>
    public async Task<WorkflowVNextHumanTaskResponse> RespondHumanTaskAsync(string accountId, string taskId,
        WorkflowVNextHumanPrincipal principal, string choiceId, int expectedVersion, string idempotencyKey, long now,
        JsonElement? value, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var taskRow = await db.WorkflowVNextHumanTasks
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == taskId, cancellationToken)
            ?? throw new WorkflowVNextHumanTaskException("human_task_not_found", "Human task was not found.");
        var task = HumanTask(taskRow.RecordJson);
        var human = WorkflowVNextHumanTasks.CreateStore([task])
            .Respond(task.Id, principal, choiceId, expectedVersion, idempotencyKey, now, value);
        if (human.Task.Version != task.Version)
        {
            taskRow.RecordJson = JsonSerializer.Serialize(human.Task, RecordJson);
            taskRow.Status = human.Task.Status;
            taskRow.Version = human.Task.Version;
            taskRow.UpdatedAt = now;
            await db.SaveChangesAsync(cancellationToken);
            // The answer puts the run that waits on it back in the queue; its next dispatch
            // replays the graph and the human node returns this answer.
            if (human.Task.Resumed)
                await db.WorkflowVNextRuns
                    .Where(row => row.AccountId == accountId && row.Id == taskRow.RunId && row.State == "waiting" && row.FinishedAt == null)
                    .ExecuteUpdateAsync(setters => setters
                        .SetProperty(row => row.State, "queued")
                        .SetProperty(row => row.Revision, row => row.Revision + 1)
                        .SetProperty(row => row.UpdatedAt, now), cancellationToken);
        }
        return human;
    }

    private static IQueryable<CellWorkflowVNextNotificationAction> NotificationActionRows(CellDbContext db, string accountId, string? applicationId) =>
        db.WorkflowVNextNotificationActions.AsNoTracking()
            .Where(row => row.AccountId == accountId && (applicationId == null || row.SourceApplicationId == applicationId));

    private static async Task<WorkflowVNextActionableNotification?> NotificationViewAsync(CellDbContext db,
        IReadOnlyList<CellWorkflowVNextNotificationAction> rows, WorkflowVNextHumanPrincipal principal, long now,
        CancellationToken cancellationToken)
    {
        var json = await db.WorkflowVNextHumanTasks.AsNoTracking()
            .Where(row => row.AccountId == rows[0].AccountId && row.Id == rows[0].TaskId)
            .Select(row => row.RecordJson).SingleOrDefaultAsync(cancellationToken);
        return json is null ? null : NotificationView(rows, HumanTask(json), principal, now);
    }

    /// <summary>
    /// Null when the principal is neither a responder the task admits nor the producing app. The
    /// state follows the task: resolved, expired (also a pending task past its expiry), dismissed
    /// for a cancelled task, else unread.
    /// </summary>
    private static WorkflowVNextActionableNotification? NotificationView(IReadOnlyList<CellWorkflowVNextNotificationAction> rows,
        WorkflowVNextHumanTaskRecord task, WorkflowVNextHumanPrincipal principal, long now)
    {
        var first = rows[0];
        if (first.AccountId != principal.AccountId
            || WorkflowVNextHumanTasks.Authorize(task.Authorization, task.Assignment, principal) is not null
            && principal.AppId != first.SourceApplicationId)
            return null;
        var state = task.Status switch
        {
            "resolved" => "resolved",
            "expired" => "expired",
            "pending" when task.ExpiresAt is { } expiresAt && expiresAt <= now => "expired",
            "cancelled" => "dismissed",
            _ => "unread"
        };
        var actions = rows.Select(row => (row, choice: task.Choices.FirstOrDefault(choice => choice.Id == row.ChoiceId)))
            .Where(item => item.choice is not null)
            .Select(item => new WorkflowVNextHostKnownAction(item.row.ChoiceId, item.choice!.Label, "human-task-respond",
                string.Empty, item.row.ChoiceId, item.choice.ValueKind))
            .ToArray();
        var recipient = task.Assignment is { } assignment && (assignment.UserId ?? assignment.RoleId ?? assignment.AppId) is not null
            ? new WorkflowVNextNotificationRecipient(assignment.UserId!, assignment.RoleId!, assignment.AppId!)
            : new WorkflowVNextNotificationRecipient(task.Authorization.UserIds.FirstOrDefault()!,
                task.Authorization.RoleIds.FirstOrDefault()!, task.Authorization.AppIds.FirstOrDefault()!);
        return new WorkflowVNextActionableNotification(first.NotificationId, first.AccountId, first.SourceApplicationId,
            first.SourcePrincipalId, "human-task", task.Id, state, task.RunId, first.DeepLink ?? string.Empty,
            first.IdempotencyKey, recipient, task.ExpiresAt, task.Id, task.Version, actions,
            WorkflowVNextNotificationActions.ChoiceIdOf(task), task.ResolvedAt, rows.Min(row => row.CreatedAt), true,
            task.Authorization, task.Assignment);
    }
}
