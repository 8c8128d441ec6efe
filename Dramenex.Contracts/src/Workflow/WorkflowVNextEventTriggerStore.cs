/*
 * Keeps event-trigger subscriptions, their deliveries, dead letters and audit entries in memory,
 * scoped to the account given at construction, and turns routed resource events into workflow
 * runs. Each public call stamps a verb and identity defaults onto its input through WithIdentity,
 * then goes through Apply, which takes the lock and hands the document to Dispatch. Dispatch
 * checks shape, fields, authorization, account and clock before routing the verb to one handler.
 * Subscribe and update write a draft filter and version range; publishPin freezes a copy that
 * delivery matching prefers, and rollback copies that pin back. Deliver routes a batch to one
 * subscription, parks it on cursor expiry, oversize, backpressure or a version mismatch, and
 * otherwise records one inflight delivery and run per new delivery key. Ack and nack settle those
 * rows, repeated nacks move them to dead letters, and cursor recovery needs an actor and a reason,
 * refuses replay from zero and writes an audit entry.
 */
namespace Dramenex.Contracts.Workflow;

using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>Stateful brokered host store for MCP resource-update event triggers.</summary>
public sealed class WorkflowVNextEventTriggerStore
{
    /// <summary>
    /// Live subscription state. The top-level filter and version bounds hold what a request last
    /// wrote or what rollback restored, but delivery matching reads the pin when one exists and the
    /// draft otherwise (see ActiveRange). Status and ParkedReason carry the parking state that
    /// Ingest checks before each batch.
    /// </summary>
    private sealed class SubscriptionRow
    {
        public string SubscriptionId { get; set; } = "";
        public string InstanceId { get; set; } = "";
        public string AccountId { get; set; } = "";
        public string SourceId { get; set; } = "mcp.mail";
        public string CollectionId { get; set; } = "inbox";
        public string EventType { get; set; } = "mail.message-received";
        public string Observation { get; set; } = "native_event";
        /// <summary>
        /// The default comes from CreateDemoFilter, so a row built without a request still has a
        /// filter element that can be cloned and digested.
        /// </summary>
        public JsonElement Filter { get; set; } = WorkflowVNextEventTriggers.CreateDemoFilter();
        public int SchemaVersionMin { get; set; } = 1;
        public int SchemaVersionMax { get; set; } = 1;
        public int ContractVersionMin { get; set; } = 1;
        public int ContractVersionMax { get; set; } = 1;
        public int PoisonMaxNacks { get; set; } = 3;
        public int BatchMaxItems { get; set; } = 8;
        public int BatchMaxBytes { get; set; } = 65536;
        public int MaxInFlight { get; set; } = 4;
        public int MaxPending { get; set; } = 16;
        public int CursorTtlMs { get; set; } = 86_400_000;
        /// <summary>
        /// Holds the request's raw replayStart element, or the string "latest" when absent; Recover
        /// reads replayStart from its own request, not from this field.
        /// </summary>
        public JsonElement ReplayStart { get; set; }
        /// <summary>
        /// Replaced on every subscribe or update, including when a pin exists; it drives delivery
        /// matching only while Pin is null.
        /// </summary>
        public RangeSnapshot Draft { get; set; } = new();
        /// <summary>
        /// Once publishPin sets it, subscribe and update carry it over unchanged, and while present
        /// it overrides the draft for matching.
        /// </summary>
        public RangeSnapshot? Pin { get; set; }
        /// <summary>
        /// Overwritten on each new delivery, on recovery, and on subscribe or update when the
        /// request carries a cursor; its UpdatedAt is what CursorExpired measures the TTL from.
        /// </summary>
        public CursorState Cursor { get; set; } = new();
        /// <summary>
        /// Values set in this class are "active", "parked" and "cursor_expired"; CopySubscription
        /// carries an existing status over on re-subscribe.
        /// </summary>
        public string Status { get; set; } = "active";
        public string? ParkedReason { get; set; }
        public int RunCount { get; set; }
        public int Deliveries { get; set; }
        public long CreatedAt { get; set; }
        public long UpdatedAt { get; set; }
    }

    /// <summary>
    /// Detached copy of a filter plus schema and contract bounds. Every SnapshotRange call
    /// recomputes Digest, and PublishedAt is nonzero only on a published pin.
    /// </summary>
    private sealed class RangeSnapshot
    {
        public JsonElement Filter { get; set; } = WorkflowVNextEventTriggers.CreateDemoFilter();
        public int SchemaVersionMin { get; set; } = 1;
        public int SchemaVersionMax { get; set; } = 1;
        public int ContractVersionMin { get; set; } = 1;
        public int ContractVersionMax { get; set; } = 1;
        public string? Digest { get; set; }
        public long PublishedAt { get; set; }
    }

    /// <summary>
    /// Established gates expiry: an unestablished cursor never expires, however old UpdatedAt is.
    /// </summary>
    private sealed class CursorState
    {
        public string? Value { get; set; }
        public bool Established { get; set; }
        public long UpdatedAt { get; set; }
    }

    /// <summary>
    /// One row per delivery key in _deliveries. Status goes from inflight to acked, or through
    /// nacked to dead_lettered once enough nacks arrive; rows made by RememberParked start as
    /// "parked" and have no run id.
    /// </summary>
    private sealed class DeliveryRow
    {
        public string DeliveryId { get; set; } = "";
        /// <summary>
        /// Instance-scoped key from InstanceDeliveryKey, used both as the dictionary key and as the
        /// key clients ack or nack with; McpDeliveryKey below is built from the same event fields
        /// without the instance.
        /// </summary>
        public string DeliveryKey { get; set; } = "";
        public string? McpDeliveryKey { get; set; }
        public string SubscriptionId { get; set; } = "";
        public string InstanceId { get; set; } = "";
        public string AccountId { get; set; } = "";
        public string RunId { get; set; } = "";
        public string Status { get; set; } = "inflight";
        public string? Reason { get; set; }
        public int NackCount { get; set; }
        /// <summary>
        /// Set when the same key arrives again while the row is still inflight or nacked; the
        /// original run id is kept.
        /// </summary>
        public bool Redelivered { get; set; }
        public JsonElement Payload { get; set; }
        public int SchemaVersion { get; set; }
        public int ContractVersion { get; set; }
        public long CreatedAt { get; set; }
        public long UpdatedAt { get; set; }
        public long? AckedAt { get; set; }
    }

    /// <summary>
    /// One normalized incoming event. A null AccountId or InstanceId means neither the event nor
    /// its request named one, and DeliverOne compares only the values that are set.
    /// </summary>
    private sealed class EventRow
    {
        public string? AccountId { get; set; }
        public string? InstanceId { get; set; }
        public string SourceId { get; set; } = "mcp.mail";
        public string CollectionId { get; set; } = "inbox";
        public string EventType { get; set; } = "mail.message-received";
        public string Identity { get; set; } = "";
        public string ChangeKind { get; set; } = "item_added";
        public string? Cursor { get; set; }
        public int SchemaVersion { get; set; } = 1;
        public int ContractVersion { get; set; } = 1;
        public JsonElement Payload { get; set; }
    }

    /// <summary>
    /// Appended by a nack that reaches the subscription's limit; its id reuses the counter suffix
    /// of the delivery id.
    /// </summary>
    private sealed class DeadLetterRow
    {
        public string DeadLetterId { get; set; } = "";
        public string DeliveryKey { get; set; } = "";
        public string SubscriptionId { get; set; } = "";
        public string InstanceId { get; set; } = "";
        public int NackCount { get; set; }
        public string Reason { get; set; } = "poison";
        public JsonElement Payload { get; set; }
        public long CreatedAt { get; set; }
    }

    /// <summary>
    /// Written by rollback (actor "pin") and by cursor recovery, and shown in the guest view of the
    /// subscription it names.
    /// </summary>
    private sealed class AuditRow
    {
        public long At { get; set; }
        public string Actor { get; set; } = "";
        public string? Profile { get; set; }
        public string? ApplicationId { get; set; }
        public string Reason { get; set; } = "";
        public string Command { get; set; } = "";
        public string SubscriptionId { get; set; } = "";
        public string? From { get; set; }
        public string? To { get; set; }
    }

    /// <summary>
    /// Instance ids are "winst_" followed by one or more ASCII letters or digits, and nothing else.
    /// </summary>
    private static readonly Regex InstanceIdPattern = new("^winst_[A-Za-z0-9]+$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Subscription ids are "wesub_" followed by at least one letter, digit, dot, underscore or
    /// hyphen; ReadSubscription refuses any other id before touching state.
    /// </summary>
    private static readonly Regex SubscriptionIdPattern = new("^wesub_[A-Za-z0-9._-]+$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Account ids are 2 to 128 characters: one lowercase letter or digit, then 1 to 127 more from
    /// the wider class.
    /// </summary>
    private static readonly Regex AccountIdPattern = new("^[a-z0-9][a-z0-9._-]{1,127}$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Actor ids for cursor recovery have the same 2 to 128 length but also allow uppercase letters
    /// and colons.
    /// </summary>
    private static readonly Regex ActorIdPattern = new("^[A-Za-z0-9][A-Za-z0-9._:-]{1,127}$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Values refused as replay-from-zero, compared case-insensitively, so "Start" and "ORIGIN" are
    /// refused as well as "start" and "origin".
    /// </summary>
    private static readonly HashSet<string> FromZero = new(StringComparer.OrdinalIgnoreCase)
    {
        "0", "from-zero", "from_zero", "replay-from-zero", "start", "beginning", "origin"
    };

    private readonly string _accountId;
    private readonly string _applicationId;
    private readonly string _profile;
    /// <summary>
    /// Fallback clock for any command without an integer "now", so every such call on one store
    /// sees the same time.
    /// </summary>
    private readonly long _now;
    /// <summary>
    /// Apply takes this lock for every public command, so two commands never interleave their
    /// changes to the collections, _primaryId or _seq.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Keyed by ordinal subscription id; FindSubscription and FindByRoute scan the values in
    /// enumeration order and take the first match.
    /// </summary>
    private readonly Dictionary<string, SubscriptionRow> _subscriptions = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the instance-scoped delivery key; a new delivery or parked record with an equal key
    /// replaces the earlier row.
    /// </summary>
    private readonly Dictionary<string, DeliveryRow> _deliveries = new(StringComparer.Ordinal);
    private readonly List<DeadLetterRow> _deadLetters = [];
    private readonly List<AuditRow> _audits = [];
    /// <summary>
    /// Side store written through Remember for each new delivery key and through PersistCursor for
    /// each cursor change.
    /// </summary>
    private readonly WorkflowVNextMcpObservationStore _mcp = new();
    /// <summary>
    /// Subscription used when a request names none (RequireSubscription); moved by each subscribe,
    /// update and pin-preserving re-subscribe. Its starting value equals ReadSubscription's default
    /// id.
    /// </summary>
    private string _primaryId = "wesub_mail";
    /// <summary>
    /// One counter shared by delivery ids, run ids and synthetic parked keys, so numbers skip:
    /// wrun_evt1, then a parked record takes 2, then the next run is wrun_evt3.
    /// </summary>
    private int _seq;

    /// <summary>
    /// Captures the caller's account, application and profile as defaults for later commands. With
    /// seed, installs the demo subscription as a subscribe command carrying a fixed profile and
    /// application id and the given time.
    /// </summary>
    public WorkflowVNextEventTriggerStore(string accountId, string applicationId, string profile, bool seed, long now)
    {
        _accountId = accountId;
        _applicationId = applicationId;
        _profile = profile;
        _now = now;

        if (seed)
        {
            var installer = WorkflowVNextEventTriggers.CreateDemoSubscription(new JsonObject { ["accountId"] = accountId });
            // Goes through Dispatch, so the seed must pass the same field, authorization and
            // instance checks as any caller's subscribe; the result is discarded, and a denied
            // seed leaves the store empty.
            Dispatch(WithIdentity("subscribe", installer, "workflow-designer", "app.dramenex-workflow-designer", accountId, now));
        }
    }

    /// <summary>
    /// Raw documents go through the same Dispatch checks as the typed wrappers below, so a
    /// hand-built command needs its own "command" or "operation" field.
    /// </summary>
    public EventTriggerDecision Apply(JsonElement document)
    {
        lock (_gate)
        {
            return Dispatch(document);
        }
    }

    /// <summary>
    /// Non-object input, including the default JsonElement, is replaced by the demo subscription
    /// before identity fields are added.
    /// </summary>
    public EventTriggerDecision Subscribe(JsonElement input = default) =>
        Apply(WithIdentity("subscribe", input.ValueKind == JsonValueKind.Object ? input : WorkflowVNextEventTriggers.CreateDemoSubscription()));

    /// <summary>
    /// Each wrapper only stamps its verb and the identity defaults; the stamped verb replaces any
    /// "command" already in the input.
    /// </summary>
    public EventTriggerDecision Update(JsonElement input) =>
        Apply(WithIdentity("update", input));

    public EventTriggerDecision PublishPin(JsonElement input = default) =>
        Apply(WithIdentity("publishPin", input));

    public EventTriggerDecision Rollback(JsonElement input = default) =>
        Apply(WithIdentity("rollback", input));

    public EventTriggerDecision Deliver(JsonElement input) =>
        Apply(WithIdentity("deliver", input));

    public EventTriggerDecision Ack(JsonElement input) =>
        Apply(WithIdentity("ack", input));

    public EventTriggerDecision Nack(JsonElement input) =>
        Apply(WithIdentity("nack", input));

    public EventTriggerDecision RecoverCursor(JsonElement input) =>
        Apply(WithIdentity("recoverCursor", input));

    public EventTriggerDecision Inspect(JsonElement input = default) =>
        Apply(WithIdentity("inspect", input));

    public EventTriggerDecision ListDeadLetters(JsonElement input = default) =>
        Apply(WithIdentity("listDeadLetters", input));

    // ------------------------------------------------------------------
    // Internals
    // ------------------------------------------------------------------

    private JsonElement WithIdentity(string command, JsonElement request, string? profile = null, string? applicationId = null, string? accountId = null, long? now = null)
    {
        // Copies the request into a mutable node through its raw text; anything that is not an
        // object, including an absent element, becomes an empty object.
        var value = request.ValueKind == JsonValueKind.Object
            ? JsonNode.Parse(request.GetRawText())!.AsObject()
            : new JsonObject();

        // The verb always replaces the input's "command", while ??= below fills profile,
        // applicationId and accountId only when absent or null, so caller-supplied identity values
        // win and are judged later in Dispatch.
        value["command"] = command;
        value["profile"] ??= profile ?? _profile;
        value["applicationId"] ??= applicationId ?? _applicationId;
        value["accountId"] ??= accountId ?? _accountId;
        // Only the constructor passes a time; other calls leave it to the input or to _now in
        // Dispatch.
        if (now.HasValue) value["now"] ??= now.Value;

        return WorkflowVNextEventTriggers.El(value);
    }

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure: shape, unknown fields, verb, leak
    /// scan, authorization for the verb's privilege, client boundary, account format, same account,
    /// clock. No state changes before the handler switch, so a command refused here leaves the
    /// store as it was.
    /// </summary>
    private EventTriggerDecision Dispatch(JsonElement document)
    {
        if (document.ValueKind != JsonValueKind.Object)
        {
            return WorkflowVNextEventTriggers.Denied("not_object", "Event trigger command must be an object.", "/");
        }

        // Every later check and handler reads the StripVector result, not the original document.
        var command = WorkflowVNextEventTriggers.StripVector(document);
        if (WorkflowVNextEventTriggers.UnknownField(command, out var unknown))
        {
            return WorkflowVNextEventTriggers.Denied("unknown_field", $"Unknown field {unknown}.", "/" + unknown);
        }

        // "command" wins over "operation" when both are present.
        var verb = WorkflowVNextEventTriggers.Str(command, "command")
            ?? WorkflowVNextEventTriggers.Str(command, "operation");
        if (string.IsNullOrWhiteSpace(verb)
            || !WorkflowVNextEventTriggers.Commands.Contains(verb))
        {
            return WorkflowVNextEventTriggers.Denied("unknown_command", $"Unknown event trigger command {verb}.".Trim(), "/command");
        }

        if (WorkflowVNextEventTriggers.TryScanLeak(command, verb, "/", out var leak))
        {
            return leak;
        }

        // Absent identity fields fall back to the store's own values, so a hand-built command
        // without them acts as the store's caller.
        var profile = WorkflowVNextEventTriggers.Str(command, "profile") ?? _profile;
        var applicationId = WorkflowVNextEventTriggers.Str(command, "applicationId") ?? _applicationId;
        var accountId = WorkflowVNextEventTriggers.Str(command, "accountId") ?? _accountId;

        if (WorkflowVNextEventTriggers.Authorize(profile, applicationId, WorkflowVNextEventTriggers.PrivilegeFor(verb)) is { } authorization)
        {
            return WorkflowVNextEventTriggers.Problem(authorization);
        }

        if (WorkflowVNextClient.InspectClientBoundary(command) is { } clientBoundary)
        {
            return WorkflowVNextEventTriggers.Denied(clientBoundary.Code, clientBoundary.Message, clientBoundary.Path);
        }

        // A blank accountId skips both account checks and is passed on as it is; a non-blank one
        // must match the pattern and then equal the store's account exactly, e.g. "team-a" passes
        // only on a store built for "team-a".
        if (!string.IsNullOrWhiteSpace(accountId) && !AccountOk(accountId))
        {
            return WorkflowVNextEventTriggers.Denied("invalid_account_id", "accountId is invalid.", "/accountId");
        }

        if (!string.IsNullOrWhiteSpace(accountId) && accountId != _accountId)
        {
            return WorkflowVNextEventTriggers.Denied("foreign_account", "Cross-account event trigger access fails closed.", "/accountId");
        }

        // Only a JSON number that fits a long is taken; strings, fractions and out-of-range
        // numbers fall back to _now, and a negative value is refused.
        var now = command.TryGetProperty("now", out var nowElement) && nowElement.ValueKind == JsonValueKind.Number && nowElement.TryGetInt64(out var candidate)
            ? candidate
            : _now;
        if (now < 0)
        {
            return WorkflowVNextEventTriggers.Denied("unknown_field", "now must be a non-negative integer.", "/now");
        }

        // "inspect" and any other accepted verb not named here fall to InspectSubscription.
        return verb switch
        {
            "subscribe" or "update" => Upsert(verb, command, profile, applicationId, accountId, now),
            "publishPin" => Pin(command, now, profile),
            "rollback" => RestorePin(command, now, profile),
            "deliver" => Ingest(command, profile, applicationId, accountId, now),
            "ack" => Acknowledge(command, now, positive: true, profile),
            "nack" => Acknowledge(command, now, positive: false, profile),
            "recoverCursor" => Recover(command, profile, applicationId, now),
            "listDeadLetters" => DeadLetterView(profile),
            "list" => ListSubscriptions(profile),
            _ => InspectSubscription(command, profile),
        };
    }

    private EventTriggerDecision Upsert(string command, JsonElement request, string? profile, string? applicationId, string? accountId, long now)
    {
        // ReadSubscription validates and builds a detached row; nothing is stored yet, so an error
        // here leaves state untouched.
        var (incoming, error) = ReadSubscription(request, accountId!);
        if (error is not null)
        {
            return error;
        }

        // The instance must both look like a winst_ id and be visible through a workflow client
        // store for this account, application and profile.
        var (instanceOk, instanceReason, instanceMessage, instancePath) = ResolveInstance(accountId!, applicationId!, profile!, incoming!.InstanceId);
        if (!instanceOk)
        {
            return WorkflowVNextEventTriggers.Denied(instanceReason, instanceMessage, instancePath);
        }

        // Lookup is by id first and then by route, so subscribing the same instance, source,
        // collection and event type under a new id updates the existing row and keeps its old id.
        _subscriptions.TryGetValue(incoming.SubscriptionId, out var existing);
        if (existing is null && FindByRoute(incoming) is { } routeMatch)
        {
            existing = routeMatch;
        }

        if (command == "update" && existing is null)
        {
            return WorkflowVNextEventTriggers.Denied("missing_subscription", "Update requires an existing subscription.", "/subscriptionId");
        }

        // Re-subscribing with a mutated draft must not change the in-flight fire.
        if (existing is not null && existing.Pin is not null && command is "subscribe" or "update")
        {
            // Only the draft is replaced; the live fields, cursor, status and pin stay as they
            // were, and any cursor in the request is ignored on this path.
            existing.Draft = SnapshotRange(incoming);
            existing.UpdatedAt = now;
            _primaryId = existing.SubscriptionId;
            return Allowed("pin_preserved", existing, profile, pinnedUnchanged: true);
        }

        // A new row gets only its identity here; CopySubscription fills the rest, so one copy path
        // serves both create and update.
        var row = existing ?? new SubscriptionRow
        {
            SubscriptionId = incoming.SubscriptionId,
            InstanceId = incoming.InstanceId,
            AccountId = accountId!,
            Status = "active",
            CreatedAt = now,
        };

        CopySubscription(row, incoming, accountId!, now, existing);
        // A new row starts from the fresh unestablished cursor CopySubscription made, an existing
        // row from its current cursor; a cursor in the request replaces either.
        row.Cursor = ReadCursor(request, now, existing?.Cursor ?? row.Cursor);

        _subscriptions[row.SubscriptionId] = row;
        _primaryId = row.SubscriptionId;
        // The cursor record is written on every subscribe or update, even when the cursor did not
        // change.
        PersistCursor(row);

        return Allowed(command == "update" ? "updated" : "subscribed", row, profile);
    }

    private EventTriggerDecision Pin(JsonElement request, long now, string? profile)
    {
        var (row, error) = RequireSubscription(request);
        if (error is not null)
        {
            return error;
        }

        // Publishing again replaces the previous pin with the current draft, and the double copy
        // leaves the pin sharing no object with the draft, so later draft edits cannot reach it.
        var range = SnapshotRange(row!.Draft);
        range.PublishedAt = now;
        row.Pin = SnapshotRange(range);
        row.UpdatedAt = now;
        return Allowed("pinned", row, profile, pinnedUnchanged: true);
    }

    private EventTriggerDecision RestorePin(JsonElement request, long now, string? profile)
    {
        var (row, error) = RequireSubscription(request);
        if (error is not null)
        {
            return error;
        }

        if (row!.Pin is null)
        {
            return WorkflowVNextEventTriggers.Denied("missing_pin", "Rollback requires a published pin.", "/pin");
        }

        // The pin is written back to the live fields and becomes the draft again, discarding any
        // draft edits made since publishing; the pin itself stays as it was.
        ApplyRange(row, row.Pin);
        row.Draft = SnapshotRange(row.Pin);
        row.UpdatedAt = now;
        _audits.Add(new AuditRow { At = now, Actor = "pin", Command = "rollback", SubscriptionId = row.SubscriptionId, Reason = "inherit-published-pin" });
        return Allowed("rolled_back", row, profile, pinnedUnchanged: true);
    }

    private EventTriggerDecision Ingest(JsonElement request, string? profile, string? applicationId, string? accountId, long now)
    {
        // One invalid event fails the whole batch before routing, so no event from it is
        // delivered.
        var (batch, error) = ReadEvents(request);
        if (error is not null)
        {
            return error;
        }

        var batchEvents = batch!;
        // An empty list also comes back when the request has none of "events", "event",
        // "identity", "payload" or "cursor".
        if (batchEvents.Count == 0)
        {
            return WorkflowVNextEventTriggers.Denied("missing_event", "A delivery requires at least one event.", "/event");
        }

        var first = batchEvents[0];
        // Routing uses only the first event; the whole batch goes to that subscription, and
        // DeliverOne refuses any event naming another instance or account.
        var sub = FindSubscription(request, first);
        if (sub is null)
        {
            // An unrouted batch is a success with runStarted false, not a denial, and records
            // nothing.
            return WorkflowVNextEventTriggers.Ok("no_route", new JsonObject
            {
                ["status"] = "filtered",
                ["runStarted"] = false,
                ["instanceId"] = first.InstanceId,
                ["guest"] = new JsonObject { ["storage"] = "brokered-memory", ["routed"] = new JsonArray() },
            });
        }

        var (instanceOk, instanceReason, instanceMessage, instancePath) = ResolveInstance(accountId!, applicationId!, profile!, sub.InstanceId);
        if (!instanceOk)
        {
            return WorkflowVNextEventTriggers.Denied(instanceReason, instanceMessage, instancePath);
        }

        // A request instanceId that differs from the routed row's is refused; this matters when
        // subscriptionId picked the row, since route lookup already filters by instance.
        if (!string.IsNullOrWhiteSpace(Str(request, "instanceId")) && Str(request, "instanceId") != sub.InstanceId)
        {
            return WorkflowVNextEventTriggers.Denied("invalid_instance_id", "Events route only to the exact authorized instance.", "/instanceId");
        }

        // Expiry is checked only when a batch arrives, and once marked the status stays
        // "cursor_expired" until Recover resets it. Example: a cursor updated at 1,000 with the
        // default TTL of 86,400,000 is expired at now 86,401,001 but not at 86,401,000.
        if (sub.Status == "cursor_expired" || CursorExpired(sub, now))
        {
            sub.Status = "cursor_expired";
            sub.ParkedReason = "cursor_expired";
            return Parked(sub, "cursor_expired", profile, "Cursor expiry requires audited recovery. Silent replay from zero is forbidden.", "/cursor");
        }

        // A row parked for oversize, backpressure or schema mismatch refuses every later batch
        // here; Recover clears only cursor expiry and re-subscribing keeps the status, so none of
        // the commands in this class lift these parks.
        if (sub.Status == "parked" && sub.ParkedReason is not null and not "cursor_expired")
        {
            return Parked(sub, sub.ParkedReason, profile, $"Event trigger parked: {sub.ParkedReason}.", "/event");
        }

        // Oversize parks visibly; nothing is silently dropped.
        if (batchEvents.Count > sub.BatchMaxItems || EncodedBytes(batchEvents) > sub.BatchMaxBytes)
        {
            sub.Status = "parked";
            sub.ParkedReason = "oversize_batch";
            return Parked(sub, "oversize_batch", profile, "Oversize batches park visibly rather than dropping events.", "/event");
        }

        // Backpressure parks visibly.
        var inflight = CountInFlight(sub.SubscriptionId);
        if (inflight >= sub.MaxInFlight || inflight >= sub.MaxPending)
        {
            sub.Status = "parked";
            sub.ParkedReason = "backpressure";
            // Only the first event is recorded as a parked delivery, giving the client one key to
            // refer to.
            var parkedDelivery = RememberParked(sub, first, now, "backpressure");
            return Parked(sub, "backpressure", profile, "Backpressure parks visibly rather than dropping events.", "/event", parkedDelivery.DeliveryKey);
        }

        EventTriggerDecision? last = null;
        // The backpressure count is taken once before this loop, so a batch can carry it past the
        // limit: 3 unsettled plus a batch of 5 new events leaves 8.
        foreach (var evt in batchEvents)
        {
            var decision = DeliverOne(sub, evt, accountId!, now, profile);
            last = decision;
            // Filtered events do not stop the batch, but a parked or denied outcome does. Events
            // delivered before it keep their deliveries and runs, and only the last decision is returned.
            if ((decision.Parked && decision.Reason != "filtered") || !decision.Ok)
            {
                return decision;
            }
        }

        return last ?? WorkflowVNextEventTriggers.Denied("missing_event", "A delivery requires at least one event.", "/event");
    }

    private EventTriggerDecision DeliverOne(SubscriptionRow sub, EventRow evt, string accountId, long now, string? profile)
    {
        // A detached copy of the pin, or of the draft when there is no pin; the row's live
        // top-level fields are not consulted here.
        var range = ActiveRange(sub);

        // ReadEvent already fills missing event values from the request; only a value that is
        // present has to match the subscription.
        if (!string.IsNullOrWhiteSpace(evt.InstanceId) && evt.InstanceId != sub.InstanceId)
        {
            return WorkflowVNextEventTriggers.Denied("invalid_instance_id", "Events route only to the exact authorized instance.", "/instanceId");
        }

        if (!string.IsNullOrWhiteSpace(evt.AccountId) && evt.AccountId != sub.AccountId)
        {
            return WorkflowVNextEventTriggers.Denied("foreign_account", "Cross-account event trigger access fails closed.", "/accountId");
        }

        // Code evolves faster than state: a version outside the active code
        // range parks visibly instead of silently dropping the event.
        if (!WorkflowVNextEventTriggers.SchemaRangeContains(
            range.SchemaVersionMin, range.SchemaVersionMax,
            range.ContractVersionMin, range.ContractVersionMax,
            evt.SchemaVersion, evt.ContractVersion))
        {
            // Parking the whole subscription makes later batches stop at the parked check in
            // Ingest, even those whose versions fit.
            sub.Status = "parked";
            sub.ParkedReason = "schema_incompatible";
            var parkedDelivery = RememberParked(sub, evt, now, "schema_incompatible");
            return Parked(sub, "schema_incompatible", profile, "Event trigger parked: schema_incompatible.", "/event", parkedDelivery.DeliveryKey);
        }

        var payload = evt.Payload;
        // Matching uses the active range's filter only; an unmatched event gets a decision
        // carrying its key but no delivery row, run or cursor move.
        var matched = WorkflowVNextMcpSources.MatchesFilter(range.Filter, payload);

        // The key is computed before the filter result so filtered decisions can report it too.
        var deliveryKey = WorkflowVNextEventTriggers.InstanceDeliveryKey(
            sub.InstanceId, evt.SourceId, evt.CollectionId, evt.Identity, evt.ChangeKind, evt.Cursor);
        if (!matched)
        {
            return Attach(sub, profile, new EventTriggerDecision(
                true, "allowed", "filtered", "filtered",
                sub.SubscriptionId, sub.InstanceId, deliveryKey, null,
                false, false, false, false, false, false, 0, sub.RunCount));
        }

        // Per-instance identity: the same event on two instances yields two
        // distinct keys, and the exact pair redelivers as one key.
        if (_deliveries.TryGetValue(deliveryKey, out var existing) && existing.Status == "acked")
        {
            // An acked key is never run again; the response repeats the original run id.
            return Attach(sub, profile, new EventTriggerDecision(true, "allowed", "already_acked", "acked", sub.SubscriptionId, sub.InstanceId, deliveryKey, existing.RunId, false, true, true, true, false, false, 0, sub.RunCount));
        }

        // Inflight and nacked rows are marked redelivered and keep their run. A row that is
        // dead-lettered or parked falls through and is replaced in _deliveries by a fresh row and
        // run, while its dead-letter entry stays in that list.
        if (existing is not null and { Status: not ("dead_lettered" or "parked") })
        {
            existing.Redelivered = true;
            existing.UpdatedAt = now;
            return Attach(sub, profile, new EventTriggerDecision(true, "allowed", "redelivered", existing.Status, sub.SubscriptionId, sub.InstanceId, deliveryKey, existing.RunId, false, true, true, existing.Status == "acked", false, false, existing.NackCount, sub.RunCount));
        }

        // Both ids take the same counter value, e.g. counter 4 gives "wedel_5" and "wrun_evt5".
        _seq++;
        var runId = $"wrun_evt{_seq}";
        var row = new DeliveryRow
        {
            DeliveryId = $"wedel_{_seq}",
            DeliveryKey = deliveryKey,
            McpDeliveryKey = WorkflowVNextMcpSources.DeliveryKey(evt.SourceId, evt.CollectionId, evt.Identity, evt.ChangeKind, evt.Cursor),
            SubscriptionId = sub.SubscriptionId,
            InstanceId = sub.InstanceId,
            AccountId = accountId,
            RunId = runId,
            Status = "inflight",
            Payload = RedactPayload(evt.Payload),
            SchemaVersion = evt.SchemaVersion,
            ContractVersion = evt.ContractVersion,
            CreatedAt = now,
            UpdatedAt = now,
        };
        _deliveries[deliveryKey] = row;
        _mcp.Remember(deliveryKey);

        // RunCount and Deliveries rise together here and nowhere else.
        sub.RunCount++;
        sub.Deliveries++;
        // Advance the durable cursor on every normalized delivery.
        sub.Cursor = new CursorState { Value = evt.Cursor ?? "", Established = true, UpdatedAt = now };
        // The cursor just set follows arrival order, not a comparison of values; ReadEvent's
        // fallback makes it the event identity when no cursor was sent, and its UpdatedAt restarts
        // the expiry clock.
        PersistCursor(sub);

        return Attach(sub, profile, new EventTriggerDecision(true, "allowed", "delivered", "inflight", sub.SubscriptionId, sub.InstanceId, deliveryKey, runId, true, false, false, false, false, false, 0, sub.RunCount, null, null, null, true));
    }

    private EventTriggerDecision Acknowledge(JsonElement request, long now, bool positive, string? profile)
    {
        // Keys are trimmed before an exact ordinal lookup, so whitespace around the key in the
        // request does not matter.
        var key = (Str(request, "deliveryKey") ?? "").Trim();
        if (key.Length == 0)
        {
            return WorkflowVNextEventTriggers.Denied("missing_delivery_key", "Acknowledgement requires a delivery key.", "/deliveryKey");
        }

        if (!_deliveries.TryGetValue(key, out var row))
        {
            return WorkflowVNextEventTriggers.Denied("unknown_delivery", "Delivery key is not in the brokered store.", "/deliveryKey");
        }

        // When no subscription matches, the response has no guest view and the nack limit falls
        // back to 3.
        _subscriptions.TryGetValue(row.SubscriptionId, out var sub);

        // A positive ack sets "acked" whatever the row's current status, including nacked or
        // dead-lettered rows, and leaves any dead-letter entry in place.
        if (positive)
        {
            row.Status = "acked";
            row.AckedAt = now;
            row.UpdatedAt = now;
            return WorkflowVNextEventTriggers.Ok("acked", DecisionFields(sub, profile, new JsonObject
            {
                ["status"] = "acked",
                ["acked"] = true,
                ["runStarted"] = false,
                ["runId"] = row.RunId,
                ["runCount"] = sub?.RunCount ?? 0,
                ["instanceId"] = row.InstanceId,
                ["subscriptionId"] = row.SubscriptionId,
                ["deliveryKey"] = key,
                ["persisted"] = true,
            }));
        }

        // With the default limit of 3, the first and second nacks leave the row "nacked" and still
        // counted by backpressure; the third dead-letters it. The test is >=, so each further nack
        // on the same key appends another dead-letter entry.
        row.NackCount++;
        row.Status = "nacked";
        row.UpdatedAt = now;
        var limit = sub?.PoisonMaxNacks ?? 3;
        if (row.NackCount >= limit)
        {
            row.Status = "dead_lettered";
            _deadLetters.Add(new DeadLetterRow
            {
                DeadLetterId = $"wedl_{row.DeliveryId["wedel_".Length..]}",
                DeliveryKey = key,
                SubscriptionId = row.SubscriptionId,
                InstanceId = row.InstanceId,
                NackCount = row.NackCount,
                Reason = "poison",
                Payload = RedactPayload(row.Payload),
                CreatedAt = now,
            });
            // This outcome carries the dead-letter view of all subscriptions as its guest instead
            // of the subscription view used by the other outcomes.
            return WorkflowVNextEventTriggers.Ok("dead_lettered", new JsonObject
            {
                ["status"] = "dead_lettered",
                ["acked"] = false,
                ["runStarted"] = false,
                ["runId"] = row.RunId,
                ["nackCount"] = row.NackCount,
                ["instanceId"] = row.InstanceId,
                ["subscriptionId"] = row.SubscriptionId,
                ["deliveryKey"] = key,
                ["persisted"] = true,
                ["guest"] = JsonNode.Parse(GuestDeadLetters(profile).GetRawText())!
            });
        }

        return WorkflowVNextEventTriggers.Ok("nacked", DecisionFields(sub, profile, new JsonObject
        {
            ["status"] = "nacked",
            ["acked"] = false,
            ["runStarted"] = false,
            ["runId"] = row.RunId,
            ["nackCount"] = row.NackCount,
            ["instanceId"] = row.InstanceId,
            ["subscriptionId"] = row.SubscriptionId,
            ["deliveryKey"] = key,
            ["persisted"] = true,
        }));
    }

    private EventTriggerDecision Recover(JsonElement request, string? profile, string? applicationId, long now)
    {
        var actor = (Str(request, "actor") ?? "").Trim();
        var reason = (Str(request, "reason") ?? "").Trim();
        // The actor must be present and match ActorIdPattern, so a single character is refused;
        // both this and the reason check report "missing_actor".
        if (actor.Length == 0 || !ActorIdPattern.IsMatch(actor))
        {
            return WorkflowVNextEventTriggers.Denied("missing_actor", "Cursor recovery requires an explicit actor.", "/actor");
        }

        if (reason.Length == 0)
        {
            return WorkflowVNextEventTriggers.Denied("missing_actor", "Cursor recovery requires an explicit actor reason.", "/reason");
        }

        // From-zero is refused before the subscription is looked up, so the refusal is the same
        // whether or not the id exists.
        if (WorkflowVNextEventTriggers.IsFromZero(request, "replayStart"))
        {
            return WorkflowVNextEventTriggers.Denied("silent_replay_forbidden", "Silent replay from zero is forbidden. Recover with latest or an explicit cursor.", "/replayStart");
        }

        var (row, error) = RequireSubscription(request);
        if (error is not null)
        {
            return error;
        }

        // ReadReplayStart resolves the target from the request and the current cursor and never
        // yields a blank target.
        var (target, targetError) = ReadReplayStart(request, row!.Cursor);
        if (targetError is not null)
        {
            return targetError;
        }

        var from = row.Cursor.Value;
        // The new cursor is established and fresh, so CursorExpired cannot fire again until the
        // TTL passes from now.
        row.Cursor = new CursorState { Value = target!, Established = true, UpdatedAt = now };
        // Only cursor expiry is cleared; a row parked for another reason keeps that status after
        // recovery.
        if (row.ParkedReason == "cursor_expired" || row.Status == "cursor_expired")
        {
            row.Status = "active";
            row.ParkedReason = null;
        }
        row.UpdatedAt = now;

        // The same audit fields are returned to the caller and kept as an AuditRow, so the
        // subscription's guest view shows them on later reads.
        var audit = new JsonObject
        {
            ["at"] = now,
            ["actor"] = actor,
            ["profile"] = profile,
            ["applicationId"] = applicationId,
            ["reason"] = reason,
            ["command"] = "recover-cursor",
            ["subscriptionId"] = row.SubscriptionId,
            ["from"] = from,
            ["to"] = row.Cursor.Value,
        };
        _audits.Add(new AuditRow { At = now, Actor = actor, Profile = profile, ApplicationId = applicationId, Reason = reason, Command = "recover-cursor", SubscriptionId = row.SubscriptionId, From = from, To = row.Cursor.Value });
        PersistCursor(row);

        var decisionFields = DecisionFields(row, profile, new JsonObject
        {
            ["status"] = row.Status,
            ["persisted"] = true,
            ["audit"] = audit,
        });
        return WorkflowVNextEventTriggers.Ok("recovered", decisionFields);
    }

    private EventTriggerDecision ListSubscriptions(string? profile)
    {
        var entries = new JsonArray();
        // Every stored subscription is listed whatever its status, in dictionary enumeration
        // order, while the list response itself always reports status "active".
        foreach (var sub in _subscriptions.Values)
        {
            entries.Add(JsonNode.Parse(GuestSubscription(sub, profile).GetRawText())!);
        }

        return WorkflowVNextEventTriggers.Ok("listed", new JsonObject
        {
            ["status"] = "active",
            ["guest"] = new JsonObject
            {
                ["storage"] = "brokered-memory",
                ["recordKind"] = "workflow-event-subscription-list",
                ["entries"] = entries,
            }
        });
    }

    /// <summary>
    /// Lists dead letters for all subscriptions, not only the primary one.
    /// </summary>
    private EventTriggerDecision DeadLetterView(string? profile) =>
        WorkflowVNextEventTriggers.Ok("listed", new JsonObject
        {
            ["status"] = "dead_lettered",
            ["guest"] = JsonNode.Parse(GuestDeadLetters(profile).GetRawText())!
        });

    /// <summary>
    /// Without a subscriptionId this shows the primary subscription, the one last subscribed or
    /// updated.
    /// </summary>
    private EventTriggerDecision InspectSubscription(JsonElement request, string? profile)
    {
        var (row, error) = RequireSubscription(request);
        if (error is not null)
        {
            return error;
        }

        return Allowed("inspected", row!, profile);
    }

    /// <summary>
    /// Success response for subscription-level commands; persisted is always true, and
    /// DecisionFields adds the ids and the full guest view.
    /// </summary>
    private EventTriggerDecision Allowed(string reason, SubscriptionRow sub, string? profile, bool pinnedUnchanged = false) =>
        WorkflowVNextEventTriggers.Ok(reason, DecisionFields(sub, profile, new JsonObject
        {
            ["status"] = sub.Status,
            ["pinnedUnchanged"] = pinnedUnchanged,
            ["persisted"] = true,
        }));

    /// <summary>
    /// A parked outcome is a denial with status "parked". The JSON object is built first so its
    /// guest and error parts can be cloned into the decision, whose run count is 0 rather than the
    /// subscription's.
    /// </summary>
    private EventTriggerDecision Parked(SubscriptionRow sub, string reason, string? profile, string message, string path, string? deliveryKey = null)
    {
        var parked = new JsonObject
        {
            ["ok"] = false,
            ["decision"] = "denied",
            ["reason"] = reason,
            ["status"] = "parked",
            ["parked"] = true,
            ["persisted"] = true,
            ["runStarted"] = false,
            ["subscriptionId"] = sub.SubscriptionId,
            ["instanceId"] = sub.InstanceId,
            ["error"] = new JsonObject
            {
                ["code"] = reason,
                ["message"] = message,
                ["path"] = path,
                ["category"] = WorkflowVNextEventTriggers.CategoryFor(reason),
            },
            ["guest"] = JsonNode.Parse(GuestSubscription(sub, profile).GetRawText())!,
        };

        // Only backpressure and schema parks pass a key; cursor-expiry, oversize and repeat parks
        // record no delivery.
        if (deliveryKey is not null)
        {
            parked["deliveryKey"] = deliveryKey;
        }

        var element = WorkflowVNextEventTriggers.El(parked);
        return WorkflowVNextEventTriggers.Strip(new EventTriggerDecision(
            false, "denied", reason, "parked",
            sub.SubscriptionId, sub.InstanceId, deliveryKey, null,
            false, false, false, false, true, false, 0, 0,
            element.GetProperty("guest").Clone(), element.GetProperty("error").Clone(), null, true));
    }

    // ------------------------------------------------------------------
    // Reads / guest views
    // ------------------------------------------------------------------

    private EventTriggerDecision Attach(SubscriptionRow sub, string? profile, EventTriggerDecision decision) =>
        WorkflowVNextEventTriggers.Strip(decision with { Guest = GuestSubscription(sub, profile) });

    /// <summary>
    /// Fills ids only when the caller left them unset but always replaces guest with the
    /// subscription's current view; with a null subscription the extras are returned unchanged.
    /// </summary>
    private JsonObject DecisionFields(SubscriptionRow? sub, string? profile, JsonObject extras)
    {
        if (sub is not null)
        {
            extras["subscriptionId"] ??= sub.SubscriptionId;
            extras["instanceId"] ??= sub.InstanceId;
            extras["guest"] = JsonNode.Parse(GuestSubscription(sub, profile).GetRawText())!;
        }

        return extras;
    }

    private JsonElement GuestSubscription(SubscriptionRow sub, string? profile)
    {
        // The top-level filter and bounds reported are the active ones (pin first), while pin and
        // draft are also listed separately below.
        var range = ActiveRange(sub);
        var deliveries = new JsonArray();
        // Each view scans every delivery, dead letter and audit in the store, so its cost grows
        // with the whole store, not with this subscription alone.
        foreach (var row in _deliveries.Values.Where(row => row.SubscriptionId == sub.SubscriptionId))
        {
            deliveries.Add(new JsonObject
            {
                ["deliveryKey"] = row.DeliveryKey,
                ["status"] = row.Status,
                ["runId"] = row.RunId,
                ["redelivered"] = row.Redelivered,
                ["acked"] = row.Status == "acked",
                ["nackCount"] = row.NackCount,
                ["reason"] = row.Reason,
            });
        }

        var dead = new JsonArray();
        foreach (var row in _deadLetters.Where(row => row.SubscriptionId == sub.SubscriptionId))
        {
            dead.Add(new JsonObject
            {
                ["deadLetterId"] = row.DeadLetterId,
                ["deliveryKey"] = row.DeliveryKey,
                ["nackCount"] = row.NackCount,
                ["reason"] = row.Reason,
            });
        }

        var audit = new JsonArray();
        foreach (var row in _audits.Where(row => row.SubscriptionId == sub.SubscriptionId))
        {
            audit.Add(new JsonObject
            {
                ["at"] = row.At,
                ["actor"] = row.Actor,
                ["command"] = row.Command,
                ["reason"] = row.Reason,
                ["from"] = row.From,
                ["to"] = row.To,
            });
        }

        // The cursor's "expired" flag reflects only the stored status; an elapsed TTL does not
        // show until Ingest has checked it.
        return WorkflowVNextEventTriggers.El(new JsonObject
        {
            ["storage"] = "brokered-memory",
            ["recordKind"] = "workflow-event-subscription",
            ["contract"] = "dramenex.workflow.vnext.event-triggers",
            ["contractVersion"] = 1,
            ["subscriptionId"] = sub.SubscriptionId,
            ["instanceId"] = sub.InstanceId,
            ["sourceId"] = sub.SourceId,
            ["collectionId"] = sub.CollectionId,
            ["eventType"] = sub.EventType,
            ["filter"] = JsonNode.Parse(range.Filter.GetRawText())!,
            ["schemaVersionMin"] = range.SchemaVersionMin,
            ["schemaVersionMax"] = range.SchemaVersionMax,
            ["contractVersionMin"] = range.ContractVersionMin,
            ["contractVersionMax"] = range.ContractVersionMax,
            ["status"] = sub.Status,
            ["parkedReason"] = sub.ParkedReason,
            ["pin"] = sub.Pin is null ? null : RangeNode(sub.Pin),
            ["draft"] = RangeNode(sub.Draft),
            ["cursor"] = new JsonObject { ["established"] = sub.Cursor.Established, ["value"] = sub.Cursor.Value, ["expired"] = sub.Status == "cursor_expired" },
            ["deliveries"] = deliveries,
            ["deadLetters"] = dead,
            ["audit"] = audit,
            ["profile"] = profile,
        });
    }

    /// <summary>
    /// Unlike the subscription view, includes each payload, which went through RedactPayload when
    /// the dead letter was created.
    /// </summary>
    private JsonElement GuestDeadLetters(string? profile)
    {
        var entries = new JsonArray();
        foreach (var row in _deadLetters)
        {
            entries.Add(new JsonObject
            {
                ["deadLetterId"] = row.DeadLetterId,
                ["deliveryKey"] = row.DeliveryKey,
                ["subscriptionId"] = row.SubscriptionId,
                ["instanceId"] = row.InstanceId,
                ["nackCount"] = row.NackCount,
                ["reason"] = row.Reason,
                ["payload"] = row.Payload.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? null : JsonNode.Parse(row.Payload.GetRawText()),
            });
        }

        return WorkflowVNextEventTriggers.El(new JsonObject
        {
            ["storage"] = "brokered-memory",
            ["recordKind"] = "workflow-event-dead-letter",
            ["profile"] = profile,
            ["entries"] = entries,
        });
    }

    private DeliveryRow RememberParked(SubscriptionRow sub, EventRow evt, long now, string reason)
    {
        // A blank identity or cursor is replaced by "parked-" plus the counter, so such events
        // still get distinct keys.
        _seq++;
        var key = WorkflowVNextEventTriggers.InstanceDeliveryKey(
            sub.InstanceId, evt.SourceId, evt.CollectionId,
            string.IsNullOrWhiteSpace(evt.Identity) ? $"parked-{_seq}" : evt.Identity,
            evt.ChangeKind, string.IsNullOrWhiteSpace(evt.Cursor) ? $"parked-{_seq}" : evt.Cursor!);
        // No run id and status "parked", so CountInFlight ignores the row and a later delivery of
        // the same key replaces it with a fresh inflight row.
        var row = new DeliveryRow
        {
            DeliveryId = $"wedel_{_seq}",
            DeliveryKey = key,
            SubscriptionId = sub.SubscriptionId,
            InstanceId = sub.InstanceId,
            AccountId = sub.AccountId,
            Status = "parked",
            Reason = reason,
            Payload = RedactPayload(evt.Payload),
            CreatedAt = now,
            UpdatedAt = now,
        };
        _deliveries[key] = row;
        return row;
    }

    private (SubscriptionRow? Row, EventTriggerDecision? Error) RequireSubscription(JsonElement request)
    {
        // Falls back to _primaryId only when no id is given; an unknown explicit id is refused.
        var id = Str(request, "subscriptionId") ?? _primaryId;
        if (!_subscriptions.TryGetValue(id, out var row))
        {
            return (null, WorkflowVNextEventTriggers.Denied("missing_subscription", "Subscription is not in the brokered store.", "/subscriptionId"));
        }

        return (row, null);
    }

    private SubscriptionRow? FindSubscription(JsonElement request, EventRow evt)
    {
        // An explicit subscriptionId wins outright and is not checked against the event's source,
        // collection or type; an unknown id falls through to route matching instead of failing.
        var id = Str(request, "subscriptionId");
        if (!string.IsNullOrWhiteSpace(id) && _subscriptions.TryGetValue(id, out var byId))
        {
            return byId;
        }

        // Request route fields override the first event's. A blank instance id matches any
        // instance, and the string comparisons below are ordinal and case-sensitive.
        var instanceId = Str(request, "instanceId") ?? evt.InstanceId;
        var sourceId = Str(request, "sourceId") ?? evt.SourceId;
        var collectionId = Str(request, "collectionId") ?? evt.CollectionId;
        var eventType = Str(request, "eventType") ?? evt.EventType;
        foreach (var sub in _subscriptions.Values)
        {
            // Rows recorded for another account are skipped.
            if (sub.AccountId != _accountId)
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(instanceId) && sub.InstanceId != instanceId)
            {
                continue;
            }

            if (sub.SourceId == sourceId && sub.CollectionId == collectionId && sub.EventType == eventType)
            {
                return sub;
            }
        }

        return null;
    }

    /// <summary>
    /// Matches on instance, source, collection and event type only; account and subscription id are
    /// not compared.
    /// </summary>
    private SubscriptionRow? FindByRoute(SubscriptionRow value) =>
        _subscriptions.Values.FirstOrDefault(sub =>
            sub.InstanceId == value.InstanceId
            && sub.SourceId == value.SourceId
            && sub.CollectionId == value.CollectionId
            && sub.EventType == value.EventType);

    private static (bool Ok, string? Reason, string? Message, string? Path) ResolveInstance(string accountId, string applicationId, string profile, string? instanceId)
    {
        // An empty, wildcard or malformed id is refused before any store lookup.
        if (string.IsNullOrWhiteSpace(instanceId)
            || instanceId.Contains('*')
            || !InstanceIdPattern.IsMatch(instanceId)
            || !instanceId.StartsWith("winst_", StringComparison.Ordinal))
        {
            return (false, "invalid_instance_id", "Events route only to an exact authorized winst_ instance.", "/instanceId");
        }

        // Each call builds a fresh workflow client store for the given identity and asks it for
        // the instance; a non-ok answer refuses, reusing the client's reason or "foreign_account"
        // when it gives none.
        var runtime = WorkflowVNextClient.CreateStore(accountId, applicationId, profile, null, null, 2020000L);
        var inspect = runtime.Invoke("getWorkflowInstance", new JsonObject { ["instanceId"] = instanceId });
        if (!inspect.Ok)
        {
            return (false, inspect.Reason ?? "foreign_account", "Workflow instance is not visible to this account.", "/instanceId");
        }

        return (true, null, null, null);
    }

    private (SubscriptionRow? Row, EventTriggerDecision? Error) ReadSubscription(JsonElement request, string accountId)
    {
        // A missing id defaults to "wesub_mail"; an invalid one is refused before any other field
        // is read.
        var id = Str(request, "subscriptionId") ?? "wesub_mail";
        if (!SubscriptionIdPattern.IsMatch(id))
        {
            return (null, WorkflowVNextEventTriggers.Denied("invalid_subscription_id", "subscriptionId must use the wesub_ prefix.", "/subscriptionId"));
        }

        var instanceId = Str(request, "instanceId");
        if (string.IsNullOrWhiteSpace(instanceId))
        {
            return (null, WorkflowVNextEventTriggers.Denied("invalid_instance_id", "instanceId is required.", "/instanceId"));
        }

        var observation = Str(request, "observation") ?? "native_event";
        if (!WorkflowVNextMcpSources.Observations.Contains(observation))
        {
            return (null, WorkflowVNextEventTriggers.Denied("unknown_observation", $"Unknown source observation '{observation}'.", "/observation"));
        }

        if (WorkflowVNextEventTriggers.IsFromZero(request, "replayStart"))
        {
            return (null, WorkflowVNextEventTriggers.Denied("silent_replay_forbidden", "Subscriptions cannot silently replay from zero.", "/replayStart"));
        }

        // A missing max defaults to the min just read, so schemaVersionMin 2 alone gives the range
        // 2..2; a max below its min is refused.
        var schemaMin = WorkflowVNextEventTriggers.Int(request, "schemaVersionMin", 1);
        var schemaMax = WorkflowVNextEventTriggers.Int(request, "schemaVersionMax", schemaMin);
        var contractMin = WorkflowVNextEventTriggers.Int(request, "contractVersionMin", 1);
        var contractMax = WorkflowVNextEventTriggers.Int(request, "contractVersionMax", contractMin);
        if (schemaMax < schemaMin || contractMax < contractMin)
        {
            return (null, WorkflowVNextEventTriggers.Denied("invalid_schema_range", "Schema and contract version ranges must be ordered.", "/schemaVersionMax"));
        }

        // A non-object filter is replaced by the demo filter rather than refused.
        var filter = request.TryGetProperty("filter", out var filterElement) && filterElement.ValueKind == JsonValueKind.Object
            ? filterElement.Clone()
            : WorkflowVNextEventTriggers.CreateDemoFilter();
        // Each limit group reads from its nested object when that is an object and from the top
        // level otherwise, never both: with {"batch":{"maxItems":2},"maxBytes":100}, maxItems is 2
        // but maxBytes stays 65536 because the batch object lacks it.
        var poison = request.TryGetProperty("poison", out var poisonElement) && poisonElement.ValueKind == JsonValueKind.Object ? poisonElement : default;
        var batch = request.TryGetProperty("batch", out var batchElement) && batchElement.ValueKind == JsonValueKind.Object ? batchElement : default;
        var backpressure = request.TryGetProperty("backpressure", out var backpressureElement) && backpressureElement.ValueKind == JsonValueKind.Object ? backpressureElement : default;

        return (new SubscriptionRow
        {
            SubscriptionId = id,
            InstanceId = instanceId,
            AccountId = accountId,
            SourceId = Str(request, "sourceId") ?? "mcp.mail",
            CollectionId = Str(request, "collectionId") ?? "inbox",
            EventType = Str(request, "eventType") ?? "mail.message-received",
            Observation = observation,
            Filter = filter,
            SchemaVersionMin = schemaMin,
            SchemaVersionMax = schemaMax,
            ContractVersionMin = contractMin,
            ContractVersionMax = contractMax,
            PoisonMaxNacks = poison.ValueKind == JsonValueKind.Object ? WorkflowVNextEventTriggers.Int(poison, "maxNacks", 3) : WorkflowVNextEventTriggers.Int(request, "maxNacks", 3),
            BatchMaxItems = batch.ValueKind == JsonValueKind.Object ? WorkflowVNextEventTriggers.Int(batch, "maxItems", 8) : WorkflowVNextEventTriggers.Int(request, "maxItems", 8),
            BatchMaxBytes = batch.ValueKind == JsonValueKind.Object ? WorkflowVNextEventTriggers.Int(batch, "maxBytes", 64 * 1024) : WorkflowVNextEventTriggers.Int(request, "maxBytes", 64 * 1024),
            MaxInFlight = backpressure.ValueKind == JsonValueKind.Object ? WorkflowVNextEventTriggers.Int(backpressure, "maxInFlight", 4) : WorkflowVNextEventTriggers.Int(request, "maxInFlight", 4),
            MaxPending = backpressure.ValueKind == JsonValueKind.Object ? WorkflowVNextEventTriggers.Int(backpressure, "maxPending", 16) : WorkflowVNextEventTriggers.Int(request, "maxPending", 16),
            CursorTtlMs = WorkflowVNextEventTriggers.Int(request, "cursorTtlMs", 86_400_000),
            ReplayStart = request.TryGetProperty("replayStart", out var replayElement) ? replayElement.Clone() : WorkflowVNextEventTriggers.El("latest"),
        }, null);
    }

    /// <summary>
    /// Accepts a single resource event, an MCP notification-shaped envelope,
    /// or a batch. Delivery keys carry the instance, so the same (source,
    /// identity) on two instances yields two distinct keys.
    /// </summary>
    private (List<EventRow>? Batch, EventTriggerDecision? Error) ReadEvents(JsonElement request)
    {
        var batch = new List<EventRow>();
        // Sources are tried in order: an "events" array, an "event" object, then the request
        // itself when it has identity, payload or cursor; an "events" value that is not an array
        // falls through to the next option.
        if (request.TryGetProperty("events", out var list) && list.ValueKind == JsonValueKind.Array)
        {
            foreach (var raw in list.EnumerateArray())
            {
                // Each event inherits missing fields from the request, so a batch can share one
                // instanceId or sourceId at the top.
                var (row, error) = ReadEvent(raw, request);
                if (error is not null)
                {
                    return (null, error);
                }

                batch.Add(row!);
            }
        }
        else if (request.TryGetProperty("event", out var single) && single.ValueKind == JsonValueKind.Object)
        {
            var (row, error) = ReadEvent(single, request);
            if (error is not null)
            {
                return (null, error);
            }

            batch.Add(row!);
        }
        else if (request.TryGetProperty("identity", out _) || request.TryGetProperty("payload", out _) || request.TryGetProperty("cursor", out _))
        {
            // The delivery itself is the envelope.
            var (row, error) = ReadEvent(request, request);
            if (error is not null)
            {
                return (null, error);
            }

            batch.Add(row!);
        }

        return (batch, null);
    }

    private static (EventRow? Row, EventTriggerDecision? Error) ReadEvent(JsonElement raw, JsonElement parent)
    {
        if (raw.ValueKind != JsonValueKind.Object)
        {
            return (null, WorkflowVNextEventTriggers.Denied("invalid_event", "Event must be an object.", "/event"));
        }

        // Each field is read from the event, then from the enclosing request, then given a
        // default; for an inline envelope both are the same object.
        var changeKind = WorkflowVNextEventTriggers.Str(raw, "changeKind") ?? WorkflowVNextEventTriggers.Str(parent, "changeKind") ?? "item_added";
        if (!WorkflowVNextMcpSources.ChangeKinds.Contains(changeKind))
        {
            return (null, WorkflowVNextEventTriggers.Denied("unknown_change_kind", $"Unknown change kind '{changeKind}'.", "/changeKind"));
        }

        // Identity is required because it feeds the delivery key; with no cursor it also becomes
        // the cursor.
        var identity = WorkflowVNextEventTriggers.Str(raw, "identity") ?? WorkflowVNextEventTriggers.Str(parent, "identity");
        if (string.IsNullOrWhiteSpace(identity))
        {
            return (null, WorkflowVNextEventTriggers.Denied("missing_identity", "Event identity is required for the delivery key.", "/identity"));
        }

        // A missing or non-object payload becomes an empty object, so filter matching and size
        // counting always see an object.
        var payload = raw.TryGetProperty("payload", out var payloadElement) && payloadElement.ValueKind == JsonValueKind.Object
            ? payloadElement.Clone()
            : WorkflowVNextEventTriggers.El(new JsonObject());
        var cursor = WorkflowVNextEventTriggers.Str(raw, "cursor") ?? identity;

        return (new EventRow
        {
            AccountId = WorkflowVNextEventTriggers.Str(raw, "accountId") ?? WorkflowVNextEventTriggers.Str(parent, "accountId"),
            InstanceId = WorkflowVNextEventTriggers.Str(raw, "instanceId") ?? WorkflowVNextEventTriggers.Str(parent, "instanceId"),
            SourceId = WorkflowVNextEventTriggers.Str(raw, "sourceId") ?? WorkflowVNextEventTriggers.Str(parent, "sourceId") ?? "mcp.mail",
            CollectionId = WorkflowVNextEventTriggers.Str(raw, "collectionId") ?? WorkflowVNextEventTriggers.Str(parent, "collectionId") ?? "inbox",
            EventType = WorkflowVNextEventTriggers.Str(raw, "eventType") ?? WorkflowVNextEventTriggers.Str(parent, "eventType") ?? "mail.message-received",
            Identity = identity,
            ChangeKind = changeKind,
            Cursor = cursor,
            SchemaVersion = WorkflowVNextEventTriggers.Int(raw, "schemaVersion", WorkflowVNextEventTriggers.Int(parent, "schemaVersion", 1)),
            ContractVersion = WorkflowVNextEventTriggers.Int(raw, "contractVersion", WorkflowVNextEventTriggers.Int(parent, "contractVersion", 1)),
            Payload = payload,
        }, null);
    }

    /// <summary>
    /// Copies every incoming setting onto the row but keeps the existing row's id, status, parked
    /// reason, pin and cursor; a new row starts active, unpinned and with an unestablished cursor
    /// stamped at now.
    /// </summary>
    private static void CopySubscription(SubscriptionRow row, SubscriptionRow value, string accountId, long now, SubscriptionRow? existing)
    {
        row.SubscriptionId = existing?.SubscriptionId ?? value.SubscriptionId;
        row.InstanceId = value.InstanceId;
        row.AccountId = accountId;
        row.SourceId = value.SourceId;
        row.CollectionId = value.CollectionId;
        row.EventType = value.EventType;
        row.Observation = value.Observation;
        row.Filter = value.Filter.Clone();
        row.SchemaVersionMin = value.SchemaVersionMin;
        row.SchemaVersionMax = value.SchemaVersionMax;
        row.ContractVersionMin = value.ContractVersionMin;
        row.ContractVersionMax = value.ContractVersionMax;
        row.PoisonMaxNacks = value.PoisonMaxNacks;
        row.BatchMaxItems = value.BatchMaxItems;
        row.BatchMaxBytes = value.BatchMaxBytes;
        row.MaxInFlight = value.MaxInFlight;
        row.MaxPending = value.MaxPending;
        row.CursorTtlMs = value.CursorTtlMs;
        row.ReplayStart = value.ReplayStart.Clone();
        // Reached only when there is no pin, so the new draft takes effect for the next delivery.
        row.Draft = SnapshotRange(value);
        row.Status = existing?.Status ?? "active";
        row.ParkedReason = existing?.ParkedReason;
        row.Pin = existing?.Pin;
        row.Cursor = existing?.Cursor ?? new CursorState { UpdatedAt = now };
        row.UpdatedAt = now;
    }

    private CursorState ReadCursor(JsonElement request, long now, CursorState previous)
    {
        // An object cursor replaces the previous state entirely, taking value, established flag
        // and updatedAt as sent.
        if (request.TryGetProperty("cursor", out var element) && element.ValueKind == JsonValueKind.Object)
        {
            return new CursorState
            {
                Value = WorkflowVNextEventTriggers.Str(element, "value"),
                Established = WorkflowVNextEventTriggers.Bool(element, "established"),
                UpdatedAt = WorkflowVNextEventTriggers.Long(element, "updatedAt", now),
            };
        }

        // A bare string cursor is the token's honest last position.
        if (element.ValueKind == JsonValueKind.String)
        {
            // When "cursor" was absent, element is the default with kind Undefined, so this branch
            // runs only for a string value.
            return new CursorState { Value = element.GetString(), Established = true, UpdatedAt = now };
        }

        // Any other kind, such as a number, null or array, keeps the previous cursor.
        return previous;
    }

    /// <summary>
    /// Pin first, draft otherwise, copied so callers read it without sharing objects with the row.
    /// </summary>
    private static RangeSnapshot ActiveRange(SubscriptionRow sub) => SnapshotRange(sub.Pin ?? sub.Draft);

    /// <summary>
    /// Builds a range from the row's live fields and passes it through the other overload so Digest
    /// is set; PublishedAt stays 0.
    /// </summary>
    private static RangeSnapshot SnapshotRange(SubscriptionRow value) =>
        SnapshotRange(new RangeSnapshot
        {
            Filter = value.Filter.Clone(),
            SchemaVersionMin = value.SchemaVersionMin,
            SchemaVersionMax = value.SchemaVersionMax,
            ContractVersionMin = value.ContractVersionMin,
            ContractVersionMax = value.ContractVersionMax,
        });

    /// <summary>
    /// Clones the filter and recomputes Digest from the source rather than copying it.
    /// </summary>
    private static RangeSnapshot SnapshotRange(RangeSnapshot value) =>
        new()
        {
            Filter = value.Filter.Clone(),
            SchemaVersionMin = value.SchemaVersionMin,
            SchemaVersionMax = value.SchemaVersionMax,
            ContractVersionMin = value.ContractVersionMin,
            ContractVersionMax = value.ContractVersionMax,
            Digest = PinDigest(value),
            PublishedAt = value.PublishedAt,
        };

    /// <summary>
    /// Writes a range onto the row's live fields only; Draft and Pin are left as they were.
    /// </summary>
    private static void ApplyRange(SubscriptionRow sub, RangeSnapshot range)
    {
        sub.Filter = range.Filter.Clone();
        sub.SchemaVersionMin = range.SchemaVersionMin;
        sub.SchemaVersionMax = range.SchemaVersionMax;
        sub.ContractVersionMin = range.ContractVersionMin;
        sub.ContractVersionMax = range.ContractVersionMax;
    }

    /// <summary>
    /// Built from the schema bounds and the filter's raw text, e.g. schema 1..2 with filter {"a":1}
    /// gives pin:1-2:{"a":1}; contract bounds and PublishedAt are not part of it, and the raw text
    /// keeps the filter's original spacing and key order.
    /// </summary>
    private static string PinDigest(RangeSnapshot value) =>
        $"pin:{value.SchemaVersionMin}-{value.SchemaVersionMax}:{value.Filter.GetRawText()}";

    /// <summary>
    /// Computes the digest when the snapshot has none.
    /// </summary>
    private static JsonObject RangeNode(RangeSnapshot range) => new()
    {
        ["filter"] = JsonNode.Parse(range.Filter.GetRawText())!,
        ["schemaVersionMin"] = range.SchemaVersionMin,
        ["schemaVersionMax"] = range.SchemaVersionMax,
        ["contractVersionMin"] = range.ContractVersionMin,
        ["contractVersionMax"] = range.ContractVersionMax,
        ["digest"] = range.Digest ?? PinDigest(range),
    };

    /// <summary>
    /// Strictly greater than the TTL, so a gap exactly equal to it is not expired, and a now
    /// earlier than the cursor's time never expires.
    /// </summary>
    private static bool CursorExpired(SubscriptionRow sub, long now)
    {
        return sub.Cursor.Established && now - sub.Cursor.UpdatedAt > sub.CursorTtlMs;
    }

    /// <summary>
    /// Recovery resolves a missing start or "latest"/"now" to the last
    /// observed host position; a bare cursor string is accepted; from-zero
    /// replay is always denied.
    /// </summary>
    private (string? Target, EventTriggerDecision? Error) ReadReplayStart(JsonElement request, CursorState current)
    {
        JsonElement replay;
        // An absent or JSON null replayStart counts as missing.
        var missing = !request.TryGetProperty("replayStart", out replay) || replay.ValueKind == JsonValueKind.Null;
        if (missing || (replay.ValueKind == JsonValueKind.String && replay.GetString() is "latest" or "now"))
        {
            // Example: with current cursor "c-9", a missing start or "latest" gives "c-9"; with no
            // cursor value it gives the literal "latest".
            return (string.IsNullOrWhiteSpace(current.Value) ? "latest" : current.Value!, null);
        }

        // Other strings are taken as explicit cursors unless blank or in FromZero, so "c-42" is
        // accepted while "origin" or "0" is refused.
        if (replay.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(replay.GetString()) && !FromZero.Contains(replay.GetString()!))
        {
            return (replay.GetString()!.Trim(), null);
        }

        // The object form is accepted only through a non-blank "cursor" string with the same
        // FromZero exclusion; numbers, booleans, arrays and other objects end in the refusal
        // below.
        if (replay.ValueKind == JsonValueKind.Object && replay.TryGetProperty("cursor", out var cursorElement) && cursorElement.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(cursorElement.GetString()) && !FromZero.Contains(cursorElement.GetString()!))
        {
            return (cursorElement.GetString()!.Trim(), null);
        }

        return (null, WorkflowVNextEventTriggers.Denied("silent_replay_forbidden", "Silent replay from zero is forbidden.", "/replayStart"));
    }

    /// <summary>
    /// Counts inflight and nacked rows of one subscription by scanning all deliveries; acked,
    /// parked and dead-lettered rows are left out.
    /// </summary>
    private int CountInFlight(string subscriptionId)
    {
        var count = 0;
        foreach (var row in _deliveries.Values)
        {
            if (row.SubscriptionId == subscriptionId && row.Status is "inflight" or "nacked")
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Sends the cursor value, established flag and observation mode to the side store under the
    /// subscription id.
    /// </summary>
    private void PersistCursor(SubscriptionRow row)
    {
        var element = WorkflowVNextEventTriggers.El(new JsonObject
        {
            ["cursor"] = row.Cursor.Value,
            ["established"] = row.Cursor.Established,
            ["adapter"] = "event-trigger",
            ["observation"] = row.Observation,
        });
        _mcp.Put(row.SubscriptionId, element);
    }

    /// <summary>
    /// Wraps the payload as a decision's guest so it goes through the same Strip step as decisions;
    /// null and absent payloads are returned as they are.
    /// </summary>
    private static JsonElement RedactPayload(JsonElement payload) =>
        payload.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null
            ? payload
            : WorkflowVNextEventTriggers.Strip(new EventTriggerDecision(true, "allowed", Guest: payload.Clone())).Guest!.Value;

    /// <summary>
    /// UTF-8 byte count of a compact JSON array holding only identity, cursor and payload per
    /// event: one event with identity and cursor "a" and payload {} serializes to
    /// [{"identity":"a","cursor":"a","payload":{}}], which is 44 bytes.
    /// </summary>
    private static int EncodedBytes(List<EventRow> batch)
    {
        var array = new JsonArray();
        foreach (var row in batch)
        {
            array.Add(new JsonObject
            {
                ["identity"] = row.Identity,
                ["cursor"] = row.Cursor,
                ["payload"] = JsonNode.Parse(row.Payload.GetRawText()),
            });
        }

        return Encoding.UTF8.GetByteCount(array.ToJsonString());
    }

    private static bool AccountOk(string accountId) => AccountIdPattern.IsMatch(accountId);

    /// <summary>
    /// Short alias so handlers read string fields without the class prefix.
    /// </summary>
    private static string? Str(JsonElement obj, string name) =>
        WorkflowVNextEventTriggers.Str(obj, name);
}
