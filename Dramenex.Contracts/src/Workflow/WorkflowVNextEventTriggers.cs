/*
 * Holds the shared rules for workflow event-trigger subscriptions: contract constants, demo
 * subscription, filter and event builders, typed JSON readers, authorization, request checks and
 * construction of decision records. Requests can be checked with UnknownField and TryScanLeak.
 * Privilege comes from PrivilegeFor and is checked by Authorize. Results are built through Ok or
 * Denied, and both pass through Strip so the guest, error and audit elements are redacted.
 * Builders assemble mutable JsonObject trees and convert them with El into detached JsonElement
 * values. The regexes, key sets and canaries are shared by the leak scanner, the redactor and the
 * guest-view check.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Brokered-memory event trigger bindings for workflow runtime and workflow designer clients. The contract is metadata-only.
/// Guest views redact secret material, host paths, and the verifier canary strings.
/// </summary>
public static class WorkflowVNextEventTriggers
{
    public const string Contract = "dramenex.workflow.vnext.event-triggers";
    public const int ContractVersion = 1;
    public const string Kind = "workflow-event-subscription";
    public const string DeliveryKind = "workflow-event-delivery";
    public const string DeadLetterKind = "workflow-event-dead-letter";
    public const string Storage = "brokered-memory";

    // Deterministic verifier canaries.
    public const string SecretCanary = "sk_live_dramenex2503canaryNEVER";
    public const string HostPathCanary = @"D:\Projects\dramenex-host-path-canary";

    /// <summary>
    /// Lists all eleven commands. ManageCommands and LifecycleCommands are subsets of it, and
    /// PrivilegeFor maps any command in neither subset to "read".
    /// </summary>
    public static readonly IReadOnlyList<string> Commands =
        [
            "subscribe", "update", "publishPin", "rollback", "deliver", "ack", "nack", "recoverCursor", "inspect", "list", "listDeadLetters",
        ];

    public static readonly IReadOnlyList<string> ManageCommands = ["subscribe", "update", "publishPin", "rollback"];
    public static readonly IReadOnlyList<string> LifecycleCommands = ["deliver", "ack", "nack", "recoverCursor"];

    /// <summary>
    /// Case-sensitive allow-list of top-level request property names used by UnknownField, so
    /// "Command" is not accepted where "command" is.
    /// </summary>
    static readonly HashSet<string> RequestKeys = new(StringComparer.Ordinal)
        {
            "command", "operation", "profile", "applicationId", "accountId", "instanceId", "subscriptionId", "sourceId", "collectionId", "eventType",
            "filter", "schemaVersionMin", "schemaVersionMax", "contractVersionMin", "contractVersionMax", "schemaVersion", "contractVersion",
            "replayStart", "poison", "batch", "backpressure", "cursorTtlMs", "cursor", "events", "event", "payload", "identity", "changeKind",
            "deliveryKey", "runId", "actor", "reason", "now", "seed", "digest", "observation",
            "maxNacks", "maxItems", "maxBytes", "maxInFlight", "maxPending", "guest",
        };

    /// <summary>
    /// Properties that StripVector removes from the top level of a vector document; nested
    /// properties with these names stay.
    /// </summary>
    static readonly HashSet<string> VectorKeys = new(StringComparer.Ordinal)
        {
            "kind", "expect", "expected", "title", "comment", "steps",
        };

    /// <summary>
    /// Matched without regard to case. ScanLeak tests both the raw property name and a letters-only
    /// lowercase form, so "Api_Key" and "client-secret" both match after normalization.
    /// </summary>
    static readonly HashSet<string> SecretKeys = new(StringComparer.OrdinalIgnoreCase)
        {
            "secret", "token", "password", "authorization", "cookie", "credential", "apikey", "privatekey", "accesstoken", "refreshtoken", "clientsecret", "pat", "raw", "plaintext",
        };

    /// <summary>
    /// IsFromZero compares string replay values against these without regard to case, so "Start"
    /// and "FROM-ZERO" both count as replay from zero.
    /// </summary>
    static readonly HashSet<string> FromZero = new(StringComparer.OrdinalIgnoreCase)
        { "0", "from-zero", "from_zero", "replay-from-zero", "start", "beginning", "origin" };

    /// <summary>
    /// Instance ids need the winst_ prefix followed by at least one ASCII letter or digit; no other
    /// punctuation is allowed.
    /// </summary>
    static readonly Regex InstanceIdPattern = new("^winst_[A-Za-z0-9]+$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    static readonly Regex SubscriptionIdPattern = new("^wesub_[A-Za-z0-9._-]+$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// A leading lowercase letter or digit plus 1 to 127 more characters, so account ids are 2 to
    /// 128 characters long and single-character ids fail.
    /// </summary>
    static readonly Regex AccountIdPattern = new(@"^[a-z0-9][a-z0-9._-]{1,127}$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Like the account pattern but allows uppercase and colons, again 2 to 128 characters in
    /// total.
    /// </summary>
    static readonly Regex ActorIdPattern = new(@"^[A-Za-z0-9][A-Za-z0-9._:-]{1,127}$", RegexOptions.CultureInvariant | RegexOptions.Compiled);
    /// <summary>
    /// Anchored alternatives catch drive roots, UNC prefixes, file URLs, a tilde home and the
    /// listed Unix roots at the start of a value. The unanchored Users and .dramenex segment
    /// alternatives match anywhere, including inside URLs.
    /// </summary>
    static readonly Regex HostPath = new(
        @"(?:^[A-Za-z]:[\\/])|(?:^\\\\)|(?:^file://)|(?:^~(?:/|$))|(?:^/(?:home|Users|var|tmp|etc|root|private|opt|usr)(?:/|$))|(?:[\\/]Users[\\/])|(?:[\\/]\.dramenex[\\/])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Unanchored and case-insensitive, so a token shape embedded in longer text still matches and
    /// "Bearer abc" is caught as well as "bearer abc".
    /// </summary>
    static readonly Regex SecretShape = new(
        @"github_pat_[A-Za-z0-9_]+|ghp_[A-Za-z0-9]+|gho_[A-Za-z0-9]+|sk_live_[A-Za-z0-9]+|sk-[A-Za-z0-9]+|xox[baprs]-[A-Za-z0-9-]+|-----BEGIN [A-Z ]+PRIVATE KEY-----|bearer\s+[A-Za-z0-9._\-]+",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// A null argument takes the demo default. The seed flag and the now value are passed to the
    /// store unchanged.
    /// </summary>
    public static WorkflowVNextEventTriggerStore CreateStore(
        string? accountId = null,
        string? applicationId = null,
        string? profile = null,
        bool seed = true,
        long now = 2503000L)
    {
        return new WorkflowVNextEventTriggerStore(
            accountId ?? "acc_demo",
            applicationId ?? "app.dramenex-workflow-designer",
            profile ?? "workflow-designer",
            seed,
            now);
    }

    public static bool LooksLikeSecret(string? value)
    {
        // Null or empty input is never a secret. The canary is tested as an exact ordinal
        // substring before the general shape regex.
        if (string.IsNullOrEmpty(value)) return false;
        if (value.Contains(SecretCanary, StringComparison.Ordinal)) return true;
        return SecretShape.IsMatch(value);
    }

    public static bool LooksLikeHostPath(string? value)
    {
        // Null or empty input is never a host path.
        if (string.IsNullOrEmpty(value)) return false;
        // Inside an https URL only HostPath's unanchored alternatives can match, such as a /Users/
        // or /.dramenex/ segment. When none matches, the method returns false before the later
        // checks run.
        if (value.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !HostPath.IsMatch(value)) return false;
        // The canary check runs before the regex so the fixed canary path counts as a host path.
        if (value.Contains(HostPathCanary, StringComparison.Ordinal)) return true;
        if (HostPath.IsMatch(value)) return true;
        return Regex.IsMatch(value, @"^[A-Za-z]:\\");
    }

    /// <summary>
    /// Works on the raw JSON text of the whole element, so keys as well as values are searched. A
    /// drive path is still found because a JSON-escaped backslash keeps its first backslash after
    /// the colon. A null element reports false.
    /// </summary>
    public static bool GuestViewExposesSensitiveMaterial(JsonElement? value)
    {
        if (value is null) return false;
        string text = value.Value.GetRawText();
        if (text.Contains(SecretCanary, StringComparison.Ordinal)) return true;
        if (SecretShape.IsMatch(text)) return true;
        if (text.Contains(HostPathCanary, StringComparison.Ordinal)) return true;
        return Regex.IsMatch(text, @"[A-Za-z]:\\");
    }

    public const string DemoSubscriptionId = "wesub_mail";
    public const string DemoInstanceId = "winst_amazing";
    public const string DemoSourceId = "mcp.mail";
    public const string DemoCollectionId = "inbox";
    public const string DemoEventType = "mail.message-received";
    public const int DefaultPoisonMaxNacks = 3;
    public const int DefaultBatchMaxItems = 8;
    public const int DefaultBatchMaxBytes = 65536;
    public const int DefaultMaxInFlight = 4;
    public const int DefaultMaxPending = 16;
    public const int DefaultCursorTtlMs = 86_400_000;
    public const string SubscriptionIdPrefix = "wesub_";
    public const string DeliveryIdPrefix = "wedel_";
    public const string DeadLetterIdPrefix = "wedl_";

    /// <summary>
    /// Puts the instance id and a pipe before the source-level delivery key, so one source event
    /// produces a distinct key for each workflow instance.
    /// </summary>
    public static string InstanceDeliveryKey(string instanceId, string sourceId, string collectionId, string identity, string changeKind, string cursor)
    {
        return instanceId + "|" + WorkflowVNextMcpSources.DeliveryKey(sourceId, collectionId, identity, changeKind, cursor);
    }

    /// <summary>
    /// All four bounds are inclusive. With min and max both 1, versions 1 and 1 pass, but schema
    /// version 2 fails. Note the parameter order: both mins and maxes come first, then the two
    /// versions.
    /// </summary>
    public static bool SchemaRangeContains(int schemaMin, int schemaMax, int contractMin, int contractMax, int schemaVersion, int contractVersion)
    {
        return schemaVersion >= schemaMin && schemaVersion <= schemaMax && contractVersion >= contractMin && contractVersion <= contractMax;
    }

    public static JsonElement CreateDemoFilter(JsonObject? overrides = null)
    {
        // Equality filter on the label field with the demo collection value. Overrides replace
        // whole top-level keys.
        var filter = new JsonObject { ["op"] = "eq", ["field"] = "label", ["value"] = DemoCollectionId };
        ApplyOverrides(filter, overrides);
        return El(filter);
    }

    public static JsonElement CreateDemoSubscription(JsonObject? overrides = null)
    {
        var node = new JsonObject
        {
            ["subscriptionId"] = DemoSubscriptionId,
            ["instanceId"] = DemoInstanceId,
            ["accountId"] = "acc_demo",
            ["sourceId"] = DemoSourceId,
            ["collectionId"] = DemoCollectionId,
            ["eventType"] = DemoEventType,
            ["observation"] = "native_event",
        };
        // The filter element is re-parsed into a fresh node so it can be attached to this object.
        node["filter"] = JsonNode.Parse(CreateDemoFilter().GetRawText());
        node["schemaVersionMin"] = 1;
        node["schemaVersionMax"] = 1;
        node["contractVersionMin"] = 1;
        node["contractVersionMax"] = 1;
        node["replayStart"] = "latest";
        node["poison"] = new JsonObject { ["maxNacks"] = DefaultPoisonMaxNacks };
        node["batch"] = new JsonObject { ["maxItems"] = DefaultBatchMaxItems, ["maxBytes"] = DefaultBatchMaxBytes };
        node["backpressure"] = new JsonObject { ["maxInFlight"] = DefaultMaxInFlight, ["maxPending"] = DefaultMaxPending };
        node["cursorTtlMs"] = DefaultCursorTtlMs;
        // Overrides run last, so they win over every default. Replacement is shallow: overriding
        // "batch" with {"maxItems":1} drops maxBytes entirely.
        ApplyOverrides(node, overrides);
        return El(node);
    }

    /// <summary>
    /// The cursor equals the identity, and the payload label equals the demo filter value.
    /// </summary>
    public static JsonElement CreateDemoEvent(JsonObject? overrides = null)
    {
        var node = new JsonObject
        {
            ["profile"] = "workflow-runtime",
            ["applicationId"] = "app.dramenex-workflow-runtime",
            ["accountId"] = "acc_demo",
            ["instanceId"] = DemoInstanceId,
            ["sourceId"] = DemoSourceId,
            ["collectionId"] = DemoCollectionId,
            ["eventType"] = DemoEventType,
            ["identity"] = "msg-1",
            ["changeKind"] = "item_added",
            ["cursor"] = "msg-1",
            ["schemaVersion"] = 1,
            ["contractVersion"] = 1,
        };
        node["payload"] = new JsonObject
        {
            ["label"] = DemoCollectionId,
            ["subject"] = "Quarterly report",
        };
        ApplyOverrides(node, overrides);
        return El(node);
    }

    /// <summary>
    /// Serializes the node and parses it back, then clones the root so the element stays valid
    /// after the document is disposed. Later changes to the node do not reach the result.
    /// </summary>
    public static JsonElement El(JsonNode node)
    {
        using JsonDocument document = JsonDocument.Parse(node.ToJsonString());
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Returns null when obj is not an object, the property is missing, or its value is not a JSON
    /// string (a number such as 5 gives null).
    /// </summary>
    internal static string? Str(JsonElement obj, string name)
        => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Falls back when the value is missing, is not a number, is fractional, or lies outside Int32;
    /// 3000000000 yields the fallback.
    /// </summary>
    internal static int Int(JsonElement obj, string name, int fallback)
        => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int result)
            ? result
            : fallback;

    internal static long Long(JsonElement obj, string name, long fallback)
        => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long result)
            ? result
            : fallback;

    /// <summary>
    /// Only a literal JSON true counts. The string "true", a missing property and a non-object all
    /// give false.
    /// </summary>
    internal static bool Bool(JsonElement obj, string name)
        => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Uses case-sensitive membership: "nack" gives "lifecycle", "publishPin" gives "manage", and
    /// "inspect" or any unknown name gives "read".
    /// </summary>
    internal static string PrivilegeFor(string command)
    {
        if (Enumerable.Contains<string>(ManageCommands, command)) return "manage";
        if (Enumerable.Contains<string>(LifecycleCommands, command)) return "lifecycle";
        return "read";
    }

    /// <summary>
    /// Checks run in order and the first failure wins: the client profile denial, then application
    /// registration, then whether the profile's action set includes the privilege. Null means
    /// authorized.
    /// </summary>
    internal static WorkflowDiagnostic? Authorize(string? profile, string? applicationId, string privilege)
    {
        var clientDenied = WorkflowVNextClient.ProfileDenial(profile, applicationId);
        if (clientDenied is not null) return clientDenied;

        if (string.IsNullOrWhiteSpace(applicationId) || !WorkflowVNextClient.RegisteredApplications.ContainsKey(applicationId))
            return new WorkflowDiagnostic("unauthorized_application_profile", "Application is not a registered workflow client.", "error", "/applicationId");
        if (!WorkflowVNextClient.ProfileActions.TryGetValue(profile!, out var actions) || !actions.Contains(privilege))
            return new WorkflowDiagnostic("unauthorized_application_profile", $"Profile '{profile}' cannot {privilege} event-triggered instances.", "error", "/profile");
        return null;
    }

    /// <summary>
    /// Builds a failed decision whose error body carries the code, message, path and the category
    /// from CategoryFor.
    /// </summary>
    internal static EventTriggerDecision Denied(string code, string message, string path, JsonObject? extra = null, JsonElement? guest = null)
    {
        var fields = new JsonObject { ["code"] = code, ["message"] = message, ["path"] = path, ["category"] = CategoryFor(code) };
        if (extra is not null)
        {
            foreach (var kv in extra)
                fields[kv.Key] = kv.Value is null ? null : JsonNode.Parse(kv.Value.ToJsonString());
        }

        var bodyElement = El(fields);
        // Without a caller-supplied guest view, a minimal one records storage, ok false and the
        // reason code.
        var guestElement = guest ?? El(new JsonObject { ["storage"] = Storage, ["ok"] = false, ["reason"] = code });
        return Strip(new EventTriggerDecision(
            Ok: false,
            Decision: "denied",
            Reason: code,
            Status: "denied",
            SubscriptionId: null,
            InstanceId: null,
            DeliveryKey: null,
            RunId: null,
            RunStarted: false,
            Redelivered: false,
            Reused: false,
            Acked: false,
            Parked: false,
            PinnedUnchanged: false,
            NackCount: 0,
            RunCount: 0,
            Guest: guestElement,
            Error: bodyElement,
            Audit: null,
            Persisted: false));
    }

    internal static EventTriggerDecision Problem(WorkflowDiagnostic diagnostic)
    {
        // A diagnostic with no path is reported at the root "/".
        return Denied(diagnostic.Code, diagnostic.Message, diagnostic.Path ?? "/");
    }

    /// <summary>
    /// Mutates the caller's fields object. Status keeps any existing value, otherwise it takes the
    /// reason. Persisted and runStarted default to false only when absent or null.
    /// </summary>
    internal static EventTriggerDecision Ok(string reason, JsonObject fields)
    {
        fields["ok"] = true;
        fields["decision"] = "allowed";
        fields["reason"] = reason;
        fields["status"] = fields["status"] ?? reason;
        fields["storage"] = Storage;
        fields["persisted"] ??= false;
        fields["runStarted"] ??= false;
        return Strip(FromBody(El(fields), reason));
    }

    /// <summary>
    /// Always produces an allowed, ok decision whatever the body says, and takes the reason from
    /// the argument. Missing flags read as false and missing counts as 0. Body must be a JSON
    /// object, because TryGetProperty throws on other kinds; Ok always passes one.
    /// </summary>
    internal static EventTriggerDecision FromBody(JsonElement body, string reason)
    {
        const bool ok = true;
        const string decision = "allowed";
        string reasonText = reason;
        string status = Str(body, "status") ?? reason;
        string? subscriptionId = Str(body, "subscriptionId");
        string? instanceId = Str(body, "instanceId");
        string? deliveryKey = Str(body, "deliveryKey");
        string? runId = Str(body, "runId");
        bool runStarted = Bool(body, "runStarted");
        bool redelivered = Bool(body, "redelivered");
        bool reused = Bool(body, "reused");
        bool acked = Bool(body, "acked");
        bool parked = Bool(body, "parked");
        bool pinnedUnchanged = Bool(body, "pinnedUnchanged");
        int nackCount = Int(body, "nackCount", 0);
        int runCount = Int(body, "runCount", 0);
        // Clones so the returned elements do not depend on the body's document.
        JsonElement? guest = body.TryGetProperty("guest", out var g) ? g.Clone() : null;
        JsonElement? error = body.TryGetProperty("error", out var e) ? e.Clone() : null;
        JsonElement? audit = body.TryGetProperty("audit", out var a) ? a.Clone() : null;
        bool persisted = Bool(body, "persisted");

        return new EventTriggerDecision(
            ok,
            decision,
            reasonText,
            status,
            subscriptionId,
            instanceId,
            deliveryKey,
            runId,
            runStarted,
            redelivered,
            reused,
            acked,
            parked,
            pinnedUnchanged,
            nackCount,
            runCount,
            guest,
            error,
            audit,
            persisted);
    }

    /// <summary>
    /// Treats as replay-from-zero: the number 0, false, a FromZero string, or an object whose
    /// cursor is 0 or a FromZero string. So {"cursor":"origin"} gives true, while "latest" or a
    /// missing property gives false.
    /// </summary>
    internal static bool IsFromZero(JsonElement request, string name)
    {
        if (request.ValueKind != JsonValueKind.Object || !request.TryGetProperty(name, out JsonElement value)) return false;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int n) && n == 0) return true;
        if (value.ValueKind == JsonValueKind.False) return true;
        if (value.ValueKind == JsonValueKind.String && FromZero.Contains(value.GetString() ?? "")) return true;
        if (value.ValueKind == JsonValueKind.Object)
        {
            if (value.TryGetProperty("cursor", out JsonElement cursor) && cursor.ValueKind == JsonValueKind.Number && cursor.TryGetInt32(out int c) && c == 0) return true;
            // When the cursor property is absent, the out variable holds a default element of
            // Undefined kind, so this test is false.
            if (cursor.ValueKind == JsonValueKind.String && FromZero.Contains(cursor.GetString() ?? "")) return true;
        }
        return false;
    }

    internal static string CategoryFor(string code)
    {
        // Any code not listed, including codes from Authorize other than those named here, falls
        // into "validation".
        return code switch
        {
            "unauthorized_application_profile" or "broad_client_profile" or "foreign_account" => "authorization",
            "secret_in_event" or "host_path_in_subscription" => "privacy",
            "schema_incompatible" or "cursor_expired" or "silent_replay_forbidden" => "compatibility",
            "oversize_batch" or "backpressure" or "dead_lettered" or "poison" => "reliability",
            _ => "validation",
        };
    }

    /// <summary>
    /// Copies the record with only Guest, Error and Audit redacted. Identifiers such as
    /// SubscriptionId and DeliveryKey are copied unchanged.
    /// </summary>
    internal static EventTriggerDecision Strip(EventTriggerDecision decision)
    {
        return decision with
        {
            Guest = decision.Guest is not null ? StripElement(decision.Guest.Value) : null,
            Error = decision.Error is not null ? StripElement(decision.Error.Value) : null,
            Audit = decision.Audit is not null ? StripElement(decision.Audit.Value) : null,
        };
    }

    private static JsonElement StripElement(JsonElement value)
    {
        return El(StripNode(JsonNode.Parse(value.GetRawText())));
    }

    /// <summary>
    /// Rebuilds the tree recursively. A string value that contains a canary, a secret shape or a
    /// host path is replaced whole with "[redacted]". Other scalars are cloned, and property names
    /// are never inspected.
    /// </summary>
    private static JsonNode? StripNode(JsonNode? node)
    {
        if (node is JsonValue value)
        {
            if (value.TryGetValue<string>(out string? text))
            {
                if (text.Contains(SecretCanary, StringComparison.Ordinal)
                    || text.Contains(HostPathCanary, StringComparison.Ordinal)
                    || SecretShape.IsMatch(text)
                    || LooksLikeHostPath(text))
                    return "[redacted]";
                return text;
            }
            return value.DeepClone();
        }
        if (node is JsonArray arr)
        {
            var copy = new JsonArray();
            foreach (var item in arr)
                copy.Add(item is null ? null : StripNode(item.DeepClone()));
            return copy;
        }
        if (node is JsonObject obj)
        {
            var copy = new JsonObject();
            foreach (var kv in obj)
            {
                copy[kv.Key] = kv.Value is null ? null : StripNode(kv.Value.DeepClone());
            }
            return copy;
        }
        return node?.DeepClone();
    }

    private static void ApplyOverrides(JsonObject node, JsonObject? overrides)
    {
        // Each override sets its key. A null override value stores JSON null rather than removing
        // the key, and values are deep-cloned so the caller's overrides stay usable.
        if (overrides is null) return;
        foreach (var kv in overrides)
            node[kv.Key] = kv.Value is null ? null : kv.Value.DeepClone();
    }

    internal static JsonObject CloneObject(JsonElement element)
    {
        // AsObject throws if the element is not a JSON object, so callers must check the kind
        // first.
        return (JsonNode.Parse(element.GetRawText())!).AsObject();
    }

    /// <summary>
    /// Returns true with a denied decision built from the first leak found in document order, and
    /// false with a null decision when nothing is found.
    /// </summary>
    internal static bool TryScanLeak(JsonElement value, string command, string path, out EventTriggerDecision? denied)
    {
        denied = null;
        var found = ScanLeak(value, command, path);
        if (found is null) return false;
        denied = Denied(found.Value.code, found.Value.message, found.Value.path);
        return true;
    }

    /// <summary>
    /// Walks depth-first and returns at the first hit. Paths grow like JSON pointers: "/" plus
    /// "filter" gives "/filter", and array items append their index, as in "/events/0".
    /// </summary>
    private static (string code, string message, string path)? ScanLeak(JsonElement value, string command, string path)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
            {
                string text = value.GetString() ?? string.Empty;
                // Host paths are checked before secrets, so a string matching both is reported as
                // host_path_in_subscription.
                if (LooksLikeHostPath(text)) return ("host_path_in_subscription", "Host paths cannot appear in event trigger contracts.", path);
                if (LooksLikeSecret(text)) return ("secret_in_event", "Secret material cannot appear in event trigger contracts.", path);
                return null;
            }
            case JsonValueKind.Array:
            {
                int index = 0;
                // Array items inherit the command, so the delivery-body skip still applies to
                // objects nested inside arrays.
                string childCommand = command;
                foreach (JsonElement item in value.EnumerateArray())
                {
                    var found = ScanLeak(item, childCommand, path + (path.EndsWith('/') ? "" : "/") + index);
                    if (found is not null) return found;
                    index++;
                }
                return null;
            }
            case JsonValueKind.Object:
            {
                foreach (JsonProperty property in value.EnumerateObject())
                {
                    // Delivery bodies (payload, events, event) are not scanned for deliver, ack and nack.
                    bool guestBodyChild = (command == "deliver" || command == "nack" || command == "ack")
                        && property.Name is "payload" or "events" or "event";
                    if (!guestBodyChild)
                    {
                        // Strips every non-letter and lowercases, so "Client-Secret" becomes
                        // "clientsecret". The key check runs before the value is scanned.
                        string key = Regex.Replace(property.Name, @"[^a-z]", "", RegexOptions.IgnoreCase).ToLowerInvariant();
                        if (SecretKeys.Contains(property.Name) || SecretKeys.Contains(key))
                            return ("secret_in_event", "Secret material cannot appear in event trigger contracts.", path + (path.EndsWith('/') ? "" : "/") + property.Name);
                        var found = ScanLeak(property.Value, command, path + (path.EndsWith('/') ? "" : "/") + property.Name);
                        if (found is not null) return found;
                    }
                }
                return null;
            }
            default:
                // Numbers, booleans and null can never leak.
                return null;
        }
    }

    /// <summary>Remove harness grading blocks from a vector the live verb receives.</summary>
    internal static JsonElement StripVector(JsonElement document)
    {
        // Non-object documents come back as an unchanged clone.
        if (document.ValueKind != JsonValueKind.Object) return document.Clone();
        var copy = CloneObject(document);
        foreach (string key in VectorKeys)
            copy.Remove(key);
        return El(copy);
    }

    /// <summary>
    /// Reports the first top-level property not in RequestKeys, in document order. Nested
    /// properties are not checked, and a non-object request has no unknown fields.
    /// </summary>
    internal static bool UnknownField(JsonElement request, out string? name)
    {
        name = null;
        if (request.ValueKind != JsonValueKind.Object) return false;
        foreach (JsonProperty property in request.EnumerateObject())
        {
            if (!RequestKeys.Contains(property.Name))
            {
                name = property.Name;
                return true;
            }
        }
        return false;
    }
}
