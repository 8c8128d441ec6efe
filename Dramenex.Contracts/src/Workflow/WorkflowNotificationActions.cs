/*
 * Keeps actionable notifications for human tasks in memory, with every read and write of its two
 * dictionaries done under one lock. Deliver builds a notification row from a task record and
 * issues a command token for each choice that needs no input, recording each token in a lookup so
 * it can later be resolved back to the notification, task and choice. List, Render, Respond and
 * Apply bring rows up to date from the current task record through Reconcile, which changes the
 * stored row rather than a copy. List and Render use Visibility to decide whether a caller sees
 * the full record, the record with tokens removed, or nothing. Respond resolves a token under the
 * lock, calls the task store outside it, then reconciles under the lock again; the constructor
 * reloads earlier records through Restore and registers their tokens again.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

public sealed record WorkflowMappedError(JsonElement Error, string Outcome);

public sealed class WorkflowVNextNotificationActionStore
{
    /// <summary>
    /// Responder callers pass task authorization and receive command tokens; Producer callers
    /// belong to the source application and get the record with tokens removed; Hidden callers get
    /// nothing.
    /// </summary>
    private enum ViewKind { Hidden, Producer, Responder }
    /// <summary>
    /// Resolves a command token back to its notification, account, task and the choice that it
    /// submits.
    /// </summary>
    private sealed record TokenRow(string NotificationId, string AccountId, string TaskId, string ChoiceId);
    /// <summary>
    /// Mutable state behind each notification; Reconcile overwrites its task-derived fields, and
    /// MapFull turns it into a new public record for callers.
    /// </summary>
    private sealed class NotificationRow
    {
        public string Id { get; set; } = "";
        public string AccountId { get; set; } = "";
        public string SourceApplicationId { get; set; } = "";
        public string SourcePrincipalId { get; set; } = "";
        public string ResourceKind { get; set; } = "human-task";
        public string ResourceId { get; set; } = "";
        /// <summary>
        /// The state values written in this class are unread, resolved, expired and dismissed.
        /// </summary>
        public string State { get; set; } = "unread";
        public string? CorrelationId { get; set; }
        public string? DeepLink { get; set; }
        public string IdempotencyKey { get; set; } = "";
        public WorkflowVNextNotificationRecipient? Recipient { get; set; }
        public List<WorkflowVNextHostKnownAction> Actions { get; set; } = [];
        public long? ExpiresAt { get; set; }
        public string TaskId { get; set; } = "";
        public int TaskVersion { get; set; }
        public string? ResolvedChoiceId { get; set; }
        public long? ResolvedAt { get; set; }
        public long OccurredAt { get; set; }
        public bool DeviceIndependent { get; set; } = true;
        public WorkflowVNextHumanAuthorization Authorization { get; set; } =
            new("", Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());
        public WorkflowVNextHumanAssignment? Assignment { get; set; }
    }

    /// <summary>
    /// Guards both dictionaries, so a row and its tokens are added together under one lock.
    /// </summary>
    private readonly object gate = new();
    private readonly Dictionary<string, NotificationRow> notifications = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by command token; the code shown only adds entries, so tokens stay resolvable for as
    /// long as the store exists.
    /// </summary>
    private readonly Dictionary<string, TokenRow> tokens = new(StringComparer.Ordinal);

    public WorkflowVNextNotificationActionStore(IEnumerable<WorkflowVNextActionableNotification>? records = null)
    {
        // A null sequence leaves the store empty.
        if (records is null) return;
        // If two records share an Id, the later one replaces the row, but tokens registered from
        // the earlier record still point at that Id.
        foreach (var record in records) Restore(record);
    }

    public IReadOnlyList<WorkflowVNextActionableNotification> Snapshot()
    {
        // Returns every row with command tokens included and no reconciliation, sorted by
        // OccurredAt and then by ordinal Id so the order is stable.
        lock (gate)
            return notifications.Values.Select(MapFull).OrderBy(item => item.OccurredAt)
                .ThenBy(item => item.Id, StringComparer.Ordinal).ToArray();
    }

    public WorkflowVNextActionableNotification? Get(string id)
    {
        // Performs no account or visibility check and no reconciliation, and the result includes
        // command tokens.
        lock (gate) return notifications.TryGetValue(id, out var row) ? MapFull(row) : null;
    }

    public WorkflowVNextCommandBinding? Bind(string commandToken)
    {
        lock (gate)
        {
            // Unlike Respond, this does not check the token format; any string is simply looked
            // up.
            if (!tokens.TryGetValue(commandToken, out var token)) return null;
            return new WorkflowVNextCommandBinding(
                token.NotificationId, token.AccountId, token.TaskId, token.ChoiceId, commandToken);
        }
    }

    public WorkflowVNextActionableNotification Deliver(WorkflowVNextHumanTaskRecord task,
        WorkflowVNextNotificationProducer producer, string idempotencyKey, long now,
        string? deepLink = null, string? id = null)
    {
        // All validation runs before the lock is taken, so bad input throws without touching
        // stored state.
        if (!WorkflowVNextNotificationActions.IsProducerId(producer.ApplicationId) ||
            !WorkflowVNextNotificationActions.IsProducerId(producer.PrincipalId))
            throw new WorkflowVNextNotificationActionException(
                "invalid_producer",
                "Producer application and principal must be stable identifiers.");
        if (!WorkflowVNextHumanTasks.IsIdempotencyKey(idempotencyKey))
            throw new WorkflowVNextNotificationActionException(
                "invalid_idempotency_key", "Notification idempotency key is required.");
        if (deepLink is not null && !WorkflowVNextNotificationActions.IsAllowlistedDeepLink(deepLink))
            throw new WorkflowVNextNotificationActionException(
                "invalid_deep_link", "Deep links must be allowlisted and contain no credentials.");
        // Pending, resolved, expired and cancelled are the only task statuses accepted; any other
        // status is rejected.
        if (task.Status is not ("pending" or "resolved" or "expired" or "cancelled"))
            throw new WorkflowVNextNotificationActionException(
                "unknown_human_task_status", "Human-task status is unknown.");

        lock (gate)
        {
            // Idempotency is scoped by account, source application and key, found by a linear
            // scan; the same key from another application creates a separate notification.
            var existing = notifications.Values.FirstOrDefault(row =>
                row.AccountId == task.Authorization.AccountId &&
                row.SourceApplicationId == producer.ApplicationId &&
                string.Equals(row.IdempotencyKey, idempotencyKey, StringComparison.Ordinal));
            // A replay returns the stored row as it is: the task passed in is ignored, no tokens
            // are issued and no reconciliation happens.
            if (existing is not null) return MapFull(existing);
            // The explicit id is checked only after a replay is ruled out, so a repeated delivery
            // with the same key and id returns the existing row instead of throwing a conflict.
            if (!string.IsNullOrWhiteSpace(id) && notifications.ContainsKey(id!))
                throw new WorkflowVNextNotificationActionException(
                    "notification_id_conflict", "Notification id is already in use.");

            // A generated Id is "ntf_" plus the first 12 hex digits of a new GUID.
            var row = new NotificationRow
            {
                Id = string.IsNullOrWhiteSpace(id) ? "ntf_" + Guid.NewGuid().ToString("N")[..12] : id!,
                AccountId = task.Authorization.AccountId,
                SourceApplicationId = producer.ApplicationId,
                SourcePrincipalId = producer.PrincipalId,
                ResourceKind = "human-task",
                ResourceId = task.Id,
                State = task.Status == "pending"
                    ? "unread"
                    : MapTaskState(task.Status),
                CorrelationId = task.RunId,
                DeepLink = deepLink,
                IdempotencyKey = idempotencyKey,
                Recipient = RecipientOf(task),
                ExpiresAt = task.ExpiresAt,
                TaskId = task.Id,
                TaskVersion = task.Version,
                ResolvedChoiceId = WorkflowVNextNotificationActions.ChoiceIdOf(task),
                ResolvedAt = task.ResolvedAt,
                OccurredAt = now,
                DeviceIndependent = true,
                Authorization = task.Authorization,
                Assignment = task.Assignment
            };
            // Choices that carry an input schema get no action and no token; for example, approve,
            // reject and a comment choice with a schema give two actions.
            foreach (var choice in task.Choices.Where(choice => !choice.InputSchema.HasValue))
            {
                // Each token is "ntcmd_" plus 32 hex digits, so every choice in every delivery
                // gets its own token.
                var commandToken = "ntcmd_" + Guid.NewGuid().ToString("N");
                row.Actions.Add(new(
                    choice.Id, choice.Label, "human-task-respond", commandToken, choice.Id, choice.ValueKind));
                tokens[commandToken] = new(row.Id, row.AccountId, row.TaskId, choice.Id);
            }
            // Runs against now, so a pending task whose ExpiresAt is at or before now is stored as
            // expired rather than unread.
            Reconcile(row, task, now);
            notifications[row.Id] = row;
            return MapFull(row);
        }
    }

    public IReadOnlyList<WorkflowVNextActionableNotification> List(
        WorkflowVNextHumanPrincipal principal, WorkflowVNextHumanTaskStore tasks, long now,
        string? applicationId = null)
    {
        lock (gate)
        {
            List<WorkflowVNextActionableNotification> result = [];
            // Sorted by OccurredAt and then by ordinal Id, matching Snapshot, before filtering by
            // account and application.
            foreach (var row in notifications.Values.OrderBy(item => item.OccurredAt)
                         .ThenBy(item => item.Id, StringComparer.Ordinal))
            {
                if (!string.Equals(row.AccountId, principal.AccountId, StringComparison.Ordinal)) continue;
                if (applicationId is not null && row.SourceApplicationId != applicationId) continue;

                // If the task store has no record for the task, the row is shown as last stored.
                var task = tasks.Get(row.TaskId);
                // Listing changes stored rows as a side effect, because Reconcile writes to the
                // row itself.
                if (task is not null) Reconcile(row, task, now);
                var view = Visibility(row, principal);
                if (view == ViewKind.Hidden) continue;
                // Producer views pass through WithoutTokens, so only callers authorized on the
                // task receive usable command tokens.
                result.Add(view == ViewKind.Responder ? MapFull(row) : WorkflowVNextNotificationActions.WithoutTokens(MapFull(row)));
            }
            return result;
        }
    }

    public WorkflowVNextActionableNotification Render(
        string notificationId, WorkflowVNextHumanPrincipal principal,
        WorkflowVNextHumanTaskStore tasks, long now)
    {
        lock (gate)
        {
            if (!notifications.TryGetValue(notificationId, out var row))
                throw new WorkflowVNextNotificationActionException(
                    "notification_not_found", "Notification was not found.");
            // A notification from another account throws here, while Respond returns a failure
            // response for the same case.
            if (!string.Equals(row.AccountId, principal.AccountId, StringComparison.Ordinal))
                throw new WorkflowVNextNotificationActionException(
                    "wrong-account", "Notification belongs to another account.");

            var task = tasks.Get(row.TaskId);
            if (task is not null) Reconcile(row, task, now);
            var view = Visibility(row, principal);
            if (view == ViewKind.Hidden)
                throw new WorkflowVNextNotificationActionException(
                    "wrong-user", "Caller is not authorized to render this notification.");
            return view == ViewKind.Responder ? MapFull(row) : WorkflowVNextNotificationActions.WithoutTokens(MapFull(row));
        }
    }

    public WorkflowVNextNotificationActionResponse Respond(
        WorkflowVNextHumanTaskStore tasks, WorkflowVNextHumanPrincipal principal,
        string commandToken, int expectedVersion, string idempotencyKey, long now)
    {
        WorkflowVNextCommandBinding binding;
        NotificationRow row;
        lock (gate)
        {
            // The format check runs first, so a malformed string fails as unknown_command without
            // a dictionary lookup.
            if (!WorkflowVNextNotificationActions.IsCommandToken(commandToken) ||
                !tokens.TryGetValue(commandToken, out var token))
                throw new WorkflowVNextNotificationActionException(
                    "unknown_command", "Notification action command was not found.");
            if (!notifications.TryGetValue(token.NotificationId, out row!))
                throw new WorkflowVNextNotificationActionException(
                    "notification_not_found", "Notification was not found.");
            binding = new(token.NotificationId, token.AccountId, token.TaskId, token.ChoiceId, commandToken);
            // Returns a failed response with reason wrong-account and the current task, without
            // calling the task store.
            if (!string.Equals(row.AccountId, principal.AccountId, StringComparison.Ordinal))
                return Fail(row, "wrong-account", tasks.Get(row.TaskId));
        }

        // Called outside the gate so this store's lock is not held while the task store works; the
        // outcome comes back in human.Ok, Reused and Reason.
        var human = tasks.Respond(binding.TaskId, principal, binding.ChoiceId,
            expectedVersion, idempotencyKey, now);
        lock (gate)
        {
            // If the row is found, it is reconciled with the task record returned by the task
            // store; otherwise the row captured in the first lock is mapped without reconciling.
            if (notifications.TryGetValue(binding.NotificationId, out var current))
            {
                Reconcile(current, human.Task, now);
                return new(human.Ok, human.Reused, human.Reason, MapFull(current), human.Task);
            }
        }
        return new(human.Ok, human.Reused, human.Reason, MapFull(row), human.Task);
    }

    /// <summary>
    /// Brings a notification in line with a task response obtained elsewhere; the response fields
    /// are passed through unchanged.
    /// </summary>
    public WorkflowVNextNotificationActionResponse Apply(
        string notificationId, WorkflowVNextHumanTaskResponse human, long now)
    {
        lock (gate)
        {
            if (!notifications.TryGetValue(notificationId, out var row))
                throw new WorkflowVNextNotificationActionException(
                    "notification_not_found", "Notification was not found.");
            Reconcile(row, human.Task, now);
            return new(human.Ok, human.Reused, human.Reason, MapFull(row), human.Task);
        }
    }

    /// <summary>
    /// A null result from Authorize is taken as permission to act. Example: same account, not
    /// authorized on the task, and AppId equal to the source application gives Producer.
    /// </summary>
    private static ViewKind Visibility(NotificationRow row, WorkflowVNextHumanPrincipal principal)
    {
        if (!string.Equals(row.AccountId, principal.AccountId, StringComparison.Ordinal))
            return ViewKind.Hidden;
        if (WorkflowVNextHumanTasks.Authorize(row.Authorization, row.Assignment, principal) is null)
            return ViewKind.Responder;
        if (principal.AppId is not null &&
            string.Equals(principal.AppId, row.SourceApplicationId, StringComparison.Ordinal))
            return ViewKind.Producer;
        return ViewKind.Hidden;
    }

    /// <summary>
    /// Copies version, expiry, assignment and authorization from the task. Resolved takes priority,
    /// then expired, then cancelled; a pending, unexpired task leaves State unchanged, and
    /// Recipient is never updated here.
    /// </summary>
    private static void Reconcile(NotificationRow row, WorkflowVNextHumanTaskRecord task, long now)
    {
        row.TaskVersion = task.Version;
        row.ExpiresAt = task.ExpiresAt;
        row.Assignment = task.Assignment;
        row.Authorization = task.Authorization;
        if (task.Status == "resolved")
        {
            row.State = "resolved";
            row.ResolvedChoiceId = WorkflowVNextNotificationActions.ChoiceIdOf(task);
            // Falls back to now when the task is resolved but reports no ResolvedAt.
            row.ResolvedAt = task.ResolvedAt ?? now;
        }
        else if (task.Status == "expired" || (row.ExpiresAt is { } expiresAt && expiresAt <= now && task.Status == "pending"))
        {
            // Example: ExpiresAt 1000 with now 1000 and a pending task gives expired, because the
            // comparison uses <=.
            row.State = "expired";
        }
        else if (task.Status == "cancelled")
        {
            row.State = "dismissed";
        }
    }

    /// <summary>
    /// Used only at delivery for tasks that are not pending; cancelled maps to dismissed, and any
    /// other status maps to unread.
    /// </summary>
    private static string MapTaskState(string status) => status switch
    {
        "resolved" => "resolved",
        "expired" => "expired",
        "cancelled" => "dismissed",
        _ => "unread"
    };

    /// <summary>
    /// An assignment takes priority; otherwise the first user, role and app from the authorization
    /// lists are used, and if all three are absent there is no recipient.
    /// </summary>
    private static WorkflowVNextNotificationRecipient? RecipientOf(WorkflowVNextHumanTaskRecord task)
    {
        if (task.Assignment is not null)
            return new(task.Assignment.UserId, task.Assignment.RoleId, task.Assignment.AppId);
        var userId = task.Authorization.UserIds.FirstOrDefault();
        var roleId = task.Authorization.RoleIds.FirstOrDefault();
        var appId = task.Authorization.AppIds.FirstOrDefault();
        return userId is null && roleId is null && appId is null ? null : new(userId, roleId, appId);
    }

    /// <summary>
    /// Builds a failed, non-reused response that includes command tokens.
    /// </summary>
    private static WorkflowVNextNotificationActionResponse Fail(
        NotificationRow row, string reason, WorkflowVNextHumanTaskRecord? task)
    {
        return new(false, false, reason, MapFull(row), task);
    }

    /// <summary>
    /// Actions are copied into a new array, so changing the returned record does not change the
    /// row's action list; command tokens are included.
    /// </summary>
    private static WorkflowVNextActionableNotification MapFull(NotificationRow row) => new(
        row.Id, row.AccountId, row.SourceApplicationId, row.SourcePrincipalId, row.ResourceKind,
        row.ResourceId, row.State, row.CorrelationId, row.DeepLink, row.IdempotencyKey,
        row.Recipient, row.ExpiresAt, row.TaskId, row.TaskVersion, row.Actions.ToArray(),
        row.ResolvedChoiceId, row.ResolvedAt, row.OccurredAt, row.DeviceIndependent,
        row.Authorization, row.Assignment);

    /// <summary>
    /// Restores a record without validating it and registers its tokens again; actions with a blank
    /// token are kept but cannot be submitted, for example records saved after WithoutTokens.
    /// </summary>
    private void Restore(WorkflowVNextActionableNotification record)
    {
        var row = new NotificationRow
        {
            Id = record.Id,
            AccountId = record.AccountId,
            SourceApplicationId = record.SourceApplicationId,
            SourcePrincipalId = record.SourcePrincipalId,
            ResourceKind = record.ResourceKind,
            ResourceId = record.ResourceId,
            State = record.State,
            CorrelationId = record.CorrelationId,
            DeepLink = record.DeepLink,
            IdempotencyKey = record.IdempotencyKey,
            Recipient = record.Recipient,
            ExpiresAt = record.ExpiresAt,
            TaskId = record.TaskId,
            TaskVersion = record.TaskVersion,
            ResolvedChoiceId = record.ResolvedChoiceId,
            ResolvedAt = record.ResolvedAt,
            OccurredAt = record.OccurredAt,
            DeviceIndependent = record.DeviceIndependent,
            Authorization = record.Authorization,
            Assignment = record.Assignment
        };
        foreach (var action in record.Actions)
        {
            row.Actions.Add(action);
            if (!string.IsNullOrWhiteSpace(action.CommandToken))
                tokens[action.CommandToken!] = new(row.Id, row.AccountId, row.TaskId, action.ChoiceId);
        }
        notifications[row.Id] = row;
    }
}
