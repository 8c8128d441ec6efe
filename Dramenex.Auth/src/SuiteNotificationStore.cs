/*
 * Checks incoming notification JSON and stores each notification as a domain event in the shared
 * outbox, not in a table of its own. Current state is rebuilt by replaying those events in cursor
 * order. PutAsync opens its own context, stages the event through StageAsync and saves it.
 * StageAsync only stages, so a caller passing its own context must save it. SetStateAsync appends
 * a state event that carries the whole updated record. Reads replay both event types and keep the
 * last record for each source application and id, and purging removes both types once the outbox
 * retention has passed.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Dramenex.Auth;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Auth;

/// <summary>
/// Checks a notification document and its actions array, throwing AccountAuthorizationException at
/// the first rule broken.
/// </summary>
public static class SuiteNotificationActions
{
    /// <summary>
    /// A missing kind is allowed. Any other kind value fails RejectUnsafe.
    /// </summary>
    public const string HostKnownKind = "human-task-respond";
    public const string ResolvedState = "resolved";

    /// <summary>
    /// Ordinal comparison makes states case-sensitive, so "Read" is not a valid state.
    /// </summary>
    public static readonly IReadOnlySet<string> States =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "unread", "read", "dismissed", ResolvedState
        };
    /// <summary>
    /// Checked by exact, case-sensitive key on each action object's own properties only. Nested
    /// objects inside an action are not searched.
    /// </summary>
    public static readonly IReadOnlySet<string> ForbiddenActionFields =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "callbackUrl", "callback", "url", "href", "script", "javascript", "code",
            "credentials", "password", "secret", "accessToken", "authorization",
            "authorizationTicket", "authorized", "connectionId", "deviceId",
            "socketId", "clientConnection", "sessionConnection"
        };

    public static bool IsState(string? state)
        => state is not null && States.Contains(state);

    /// <summary>
    /// Top-level checks run first, then per-action checks. A document without an actions array
    /// passes once its top-level keys are clear.
    /// </summary>
    public static void RejectUnsafe(JsonObject document)
    {
        // The top level uses a shorter list than ForbiddenActionFields. For example, a document
        // with a top-level "password" key passes this loop.
        foreach (var name in new[] { "callbackUrl", "script", "javascript", "connectionId",
            "deviceId", "socketId" })
            if (document.ContainsKey(name))
                throw new AccountAuthorizationException("unsafe_notification_action",
                    "Notification documents cannot carry callback URLs, scripts, or device authority.");
        if (document["actions"] is not JsonArray actions) return;
        foreach (var entry in actions)
        {
            // Null entries and bare strings or numbers in the array are rejected, not skipped.
            if (entry is not JsonObject action)
                throw new AccountAuthorizationException("unsafe_notification_action",
                    "Each notification action must be an object.");
            foreach (var name in ForbiddenActionFields)
                if (action.ContainsKey(name))
                    throw new AccountAuthorizationException("unsafe_notification_action",
                        "Notification actions cannot carry callback URLs, scripts, credentials, or client authority.");
            var kind = action["kind"]?.GetValue<string>();
            if (kind is not null and not HostKnownKind)
                throw new AccountAuthorizationException("unknown_notification_action",
                    "Notification actions must be host-known.");
            // commandToken takes precedence. When it is present, a "token" field on the same
            // action is never inspected.
            var token = action["commandToken"]?.GetValue<string>() ?? action["token"]?.GetValue<string>();
            if (token is not null && LooksLikeUrl(token))
                throw new AccountAuthorizationException("unsafe_notification_action",
                    "Action command tokens cannot be URLs.");
        }
    }

    private static bool LooksLikeUrl(string value)
        => value.Contains("://", StringComparison.Ordinal) ||
           value.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase) ||
           value.StartsWith("data:", StringComparison.OrdinalIgnoreCase);
}
/// <summary>
/// Serialized whole as each event payload and read back in ProjectAsync, so its property names form
/// the stored JSON shape.
/// </summary>
public sealed record SuiteNotificationRecord(
    string Id,
    string AccountId,
    string SourceApplicationId,
    string SourcePrincipalId,
    string ResourceKind,
    string ResourceId,
    string State,
    string? CorrelationId,
    string? DeepLink,
    long OccurredAt,
    string? IdempotencyKey = null);

public sealed class SuiteNotificationStore
{
    public const string EventType = "suite.notification";
    public const string StateEventType = "suite.notification.state";
    /// <summary>
    /// Reuses the outbox retention, so notifications expire on the same schedule as other domain
    /// events.
    /// </summary>
    public static readonly TimeSpan Retention = Dramenex.Cell.Db.DomainEventOutbox.Retention;

    private readonly Dramenex.Cell.Db.CellDatabaseOptions options;

    public SuiteNotificationStore(Dramenex.Cell.Db.CellDatabaseOptions options)
    {
        this.options = options;
    }

    /// <summary>
    /// Stages and saves in one context. A duplicate idempotency key that loses a concurrent insert
    /// returns the record already stored.
    /// </summary>
    public async Task<SuiteNotificationRecord> PutAsync(
        JsonObject document,
        SuiteCallerContext context,
        CancellationToken cancellationToken = default)
    {
        await using var db = NewContext();
        var record = await StageAsync(db, document, context, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            cancellationToken).ConfigureAwait(false);
        try
        {
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return record;
        }
        catch (Microsoft.EntityFrameworkCore.DbUpdateException ex) when
            (record.IdempotencyKey is not null && IsUniqueConstraint(ex))
        {
            // A fresh context reads committed rows without the failed pending entries still
            // tracked by db.
            await using var retry = NewContext();
            // Looks the key up under the caller's account and application, the same scope
            // StageAsync used.
            return await FindByIdempotencyAsync(retry, context.AccountId, context.ApplicationId,
                record.IdempotencyKey, cancellationToken).ConfigureAwait(false) ??
                    throw new AccountAuthorizationException("notification_conflict",
                        "Notification idempotency conflict could not be resolved.");
        }
    }

    /// <summary>
    /// Check order: client authority, unsafe actions, contract kind, deep link, account existence,
    /// idempotency replay, then state. Nothing is saved here.
    /// </summary>
    public async Task<SuiteNotificationRecord> StageAsync(
        Dramenex.Cell.Db.CellDbContext db,
        JsonObject document,
        SuiteCallerContext context,
        long occurredAt,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(db);
        ArgumentNullException.ThrowIfNull(context);
        RejectClientAuthority(document);
        SuiteNotificationActions.RejectUnsafe(document);
        if (document["contractKind"]?.GetValue<string>() != "suite-notification")
            throw new AccountAuthorizationException("wrong_contract", "Expected suite-notification.");
        var deepLink = document["deepLink"]?.GetValue<string>();
        if (deepLink is not null && !SuiteDeepLink.IsAllowlisted(deepLink))
            throw new AccountAuthorizationException("invalid_deep_link",
                "Deep links must be allowlisted and contain no credentials.");
        if (!await db.Accounts.AnyAsync(row => row.Id == context.AccountId, cancellationToken).ConfigureAwait(false))
            throw new AccountAuthorizationException("account_not_found", "The authenticated account does not exist.");
        var idempotency = document["idempotencyKey"]?.GetValue<string>();
        // Blank or whitespace keys count as no key. A replay returns the stored record unchanged,
        // even if this document differs.
        if (!string.IsNullOrWhiteSpace(idempotency))
        {
            var existing = await FindByIdempotencyAsync(db, context.AccountId, context.ApplicationId,
                idempotency, cancellationToken).ConfigureAwait(false);
            if (existing is not null) return existing;
        }

        // A client-supplied id is kept as given. Otherwise the id is "ntf_" plus the first 12 hex
        // digits of a new GUID, 16 characters in all.
        var record = new SuiteNotificationRecord(
            document["id"]?.GetValue<string>() ?? "ntf_" + Guid.NewGuid().ToString("N")[..12],
            context.AccountId,
            context.ApplicationId,
            context.PrincipalId,
            Require(document, "resourceKind"),
            Require(document, "resourceId"),
            document["state"]?.GetValue<string>() ?? "unread",
            document["correlationId"]?.GetValue<string>(),
            deepLink,
            occurredAt,
            string.IsNullOrWhiteSpace(idempotency) ? null : idempotency);
        // Checked after defaulting, so an absent state becomes "unread" and passes. An explicit
        // unknown state fails.
        if (!SuiteNotificationActions.IsState(record.State))
            throw new AccountAuthorizationException("invalid_state", "notification state is required");
        // The idempotency key also goes to the outbox, where a unique clash surfaces at save time
        // for PutAsync to catch.
        await Dramenex.Cell.Db.DomainEventOutbox.StageAsync(db, new Dramenex.Cell.Db.DomainEventStageRequest(
            record.AccountId,
            EventType,
            "notification",
            record.Id,
            record.SourceApplicationId,
            System.Text.Json.JsonSerializer.Serialize(record),
            record.CorrelationId,
            idempotencyKey: record.IdempotencyKey,
            occurredAt: record.OccurredAt), cancellationToken).ConfigureAwait(false);
        return record;
    }

    /// <summary>
    /// Purges expired events before projecting. A null applicationId lists notifications from every
    /// source application of the account.
    /// </summary>
    public async Task<IReadOnlyList<SuiteNotificationRecord>> ListAsync(
        string accountId,
        string? applicationId = null,
        DateTimeOffset? now = null,
        CancellationToken cancellationToken = default)
    {
        await PurgeExpiredAsync(now, cancellationToken).ConfigureAwait(false);
        await using var db = NewContext();
        return await ProjectAsync(db, accountId, applicationId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Limits the list to notifications produced by the caller's own application.
    /// </summary>
    public Task<IReadOnlyList<SuiteNotificationRecord>> ListAsync(
        SuiteCallerContext context,
        DateTimeOffset? now = null,
        CancellationToken cancellationToken = default)
    {
        Authorize(context, "account.read");
        return ListAsync(context.AccountId, context.ApplicationId, now, cancellationToken);
    }

    public Task<SuiteNotificationRecord> ReadAsync(SuiteCallerContext context, string id,
        CancellationToken cancellationToken = default)
        => ReadAsync(context, id, context.ApplicationId, cancellationToken);

    /// <summary>
    /// Passing a null applicationId reads across all of the account's source applications.
    /// </summary>
    public async Task<SuiteNotificationRecord> ReadAsync(
        SuiteCallerContext context,
        string id,
        string? applicationId,
        CancellationToken cancellationToken = default)
    {
        Authorize(context, "account.read");
        await using var db = NewContext();
        var all = await ProjectAsync(db, context.AccountId, applicationId, cancellationToken)
            .ConfigureAwait(false);
        // Matching by id alone: if two applications share an id, the one with the earliest
        // OccurredAt wins.
        return all.FirstOrDefault(item => item.Id == id) ??
            throw new AccountAuthorizationException("notification_not_found", "Notification was not found.");
    }

    public Task<SuiteNotificationRecord> AckAsync(SuiteCallerContext context, string id,
        CancellationToken cancellationToken = default) =>
        SetStateAsync(context, id, "read", cancellationToken);

    public Task<SuiteNotificationRecord> DismissAsync(SuiteCallerContext context, string id,
        CancellationToken cancellationToken = default) =>
        SetStateAsync(context, id, "dismissed", cancellationToken);

    /// <summary>
    /// Only notifications from the caller's application can be changed. Any of the four states may
    /// be set, including going back to "unread".
    /// </summary>
    public async Task<SuiteNotificationRecord> SetStateAsync(
        SuiteCallerContext context,
        string id,
        string state,
        CancellationToken cancellationToken = default)
    {
        Authorize(context, "notifications.manage");
        if (!SuiteNotificationActions.IsState(state))
            throw new AccountAuthorizationException("invalid_state", "notification state is required");
        await using var db = NewContext();
        var all = await ProjectAsync(db, context.AccountId, context.ApplicationId, cancellationToken)
            .ConfigureAwait(false);
        var current = all.FirstOrDefault(item => item.Id == id) ??
            throw new AccountAuthorizationException("notification_not_found", "Notification was not found.");
        // OccurredAt is reset to now, which moves the record later in projected ordering.
        var updated = current with { State = state, OccurredAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
        // No idempotency key is passed, so repeating the same state change appends another event.
        await Dramenex.Cell.Db.DomainEventOutbox.StageAsync(db, new Dramenex.Cell.Db.DomainEventStageRequest(
            updated.AccountId,
            StateEventType,
            "notification",
            updated.Id,
            context.ApplicationId,
            System.Text.Json.JsonSerializer.Serialize(updated),
            updated.CorrelationId,
            occurredAt: updated.OccurredAt), cancellationToken).ConfigureAwait(false);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return updated;
    }

    /// <summary>
    /// Returns the count reported by the outbox purge for the two notification event types.
    /// </summary>
    public async Task<int> PurgeExpiredAsync(
        DateTimeOffset? now = null,
        CancellationToken cancellationToken = default)
    {
        await using var db = NewContext();
        return await Dramenex.Cell.Db.DomainEventOutbox.PurgeExpiredAsync(
            db,
            now,
            Retention,
            [EventType, StateEventType],
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Requires a non-blank account id and application id. The action argument is not consulted
    /// here.
    /// </summary>
    private static void Authorize(SuiteCallerContext context, string action)
    {
        if (string.IsNullOrWhiteSpace(context.AccountId) || string.IsNullOrWhiteSpace(context.ApplicationId))
            throw new AccountAuthorizationException("missing_caller",
                "Notification access requires an authenticated caller.");
    }

    /// <summary>
    /// Searches projected current records, so the key matches the latest record for that
    /// notification. Comparison is ordinal.
    /// </summary>
    private static async Task<SuiteNotificationRecord?> FindByIdempotencyAsync(
        Dramenex.Cell.Db.CellDbContext context,
        string accountId,
        string producer,
        string idempotencyKey,
        CancellationToken cancellationToken)
    {
        var all = await ProjectAsync(context, accountId, producer, cancellationToken).ConfigureAwait(false);
        return all.FirstOrDefault(item => string.Equals(item.IdempotencyKey, idempotencyKey, StringComparison.Ordinal));
    }

    /// <summary>
    /// Treats the SQLite error code tested here as the duplicate-key clash PutAsync recovers from.
    /// Other database errors propagate.
    /// </summary>
    private static bool IsUniqueConstraint(Microsoft.EntityFrameworkCore.DbUpdateException exception) =>
        exception.InnerException is Microsoft.Data.Sqlite.SqliteException { SqliteErrorCode: 19 };

    /// <summary>
    /// Replays events oldest first so later events overwrite earlier ones. For example, a create at
    /// cursor 5 and a "read" state at cursor 9 for the same id yield the record with state "read".
    /// </summary>
    private static async Task<IReadOnlyList<SuiteNotificationRecord>> ProjectAsync(
        Dramenex.Cell.Db.CellDbContext context,
        string accountId,
        string? applicationId,
        CancellationToken cancellationToken)
    {
        var rows = await context.DomainEvents.AsNoTracking()
            .Where(row => row.AccountId == accountId &&
                (row.Type == EventType || row.Type == StateEventType))
            .OrderBy(row => row.Cursor)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Keyed by source application and id, so equal ids from different applications stay
        // separate.
        var byId = new Dictionary<(string, string), SuiteNotificationRecord>();
        foreach (var row in rows)
        {
            var record = System.Text.Json.JsonSerializer.Deserialize<SuiteNotificationRecord>(row.DataJson);
            // Payloads that deserialize to null are skipped without error.
            if (record is not null) byId[(record.SourceApplicationId, record.Id)] = record;
        }
        // The application filter runs after replay, and results are ordered by OccurredAt, not by
        // cursor.
        return byId.Values.Where(item =>
                applicationId is null || item.SourceApplicationId == applicationId)
            .OrderBy(item => item.OccurredAt).ToArray();
    }

    /// <summary>
    /// Each call builds a new context that the caller must dispose.
    /// </summary>
    private Dramenex.Cell.Db.CellDbContext NewContext()
    {
        return new Dramenex.Cell.Db.CellDbContext(Dramenex.Cell.Db.CellDbContextFactory.CreateOptions(options));
    }

    /// <summary>
    /// Only the top level is checked here. Action objects are covered by ForbiddenActionFields.
    /// </summary>
    private static void RejectClientAuthority(JsonObject document)
    {
        if (document.ContainsKey("authorized") || document.ContainsKey("authorizationTicket"))
            throw new AccountAuthorizationException("client_claimed_authority",
                "Notification documents are not launch authority.");
    }

    /// <summary>
    /// Requires a present string. An empty string is accepted.
    /// </summary>
    private static string Require(JsonObject document, string name)
    {
        var value = document[name]?.GetValue<string>();
        if (value is null)
            throw new AccountAuthorizationException("missing_" + name, name + " is required");
        return value;
    }
}
