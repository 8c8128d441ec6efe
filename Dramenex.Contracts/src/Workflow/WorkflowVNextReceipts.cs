/*
 * Validates, hashes and reconciles side-effect receipts for workflow nodes whose effects may not
 * be safe to repeat. ValidateGraph walks a graph's receipt policy and its nodes and passes each
 * embedded receipt to ValidateReceipt. Both add error diagnostics to the caller's list instead of
 * throwing. Reconcile starts from ResolveAttempt, which turns a stored receipt's status into a
 * decision built through Decide and Deny, and a successful external observation can then settle an
 * outcome-unknown attempt. RequestHash and the receipt writers share Canonicalize, Sha256 and
 * JsonWrite, and the JsonWrite-based methods return cloned elements that outlive their documents.
 */
namespace Dramenex.Contracts.Workflow;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.IO;

public static partial class WorkflowVNextReceipts
{
    public const string ReceiptKind = "side-effect-receipt";
    public const string SnapshotKind = "receipt-snapshot";
    public const string EventType = "dramenex.workflow.vnext.receipt.updated";
    /// <summary>
    /// A fixed marker: any value that contains it counts as a secret in LooksLikeSecret, whatever
    /// the broader plaintext heuristic says.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex2509canaryNEVER";
    public const string IdPrefix = "wreceipt_";
    public static readonly IReadOnlyList<string> Phases = new[] { "effect", "compensate" };
    /// <summary>
    /// These are the decision strings that ResolveAttempt, Deny and Reconcile pass to Decide.
    /// </summary>
    public static readonly IReadOnlyList<string> Decisions = new[] { "retry", "success", "outcome-unknown", "denied" };
    /// <summary>
    /// ValidateReceipt rejects any status outside this set, and ResolveAttempt has a case for each
    /// of these eight values.
    /// </summary>
    public static readonly IReadOnlySet<string> Statuses = new HashSet<string>(new[] { "started", "sent", "acknowledged", "outcome-unknown", "skipped", "expired", "claimed", "completed" }, StringComparer.Ordinal);
    /// <summary>
    /// Reconcile denies any nonblank kind outside this set, and ReconcileKindFor maps node kinds
    /// onto it.
    /// </summary>
    public static readonly IReadOnlySet<string> ReconcileKinds = new HashSet<string>(new[] { "http", "provider", "notify", "event", "extension-action" }, StringComparer.Ordinal);
    /// <summary>
    /// ValidateReceipt requires an operation key, or a runId and nodeId to build one from, for
    /// receipts of these kinds.
    /// </summary>
    public static readonly IReadOnlySet<string> UnsafeNodeKinds = new HashSet<string>(new[]
    {
        "http-request", "notify", "emit-event", "mcp-tool", "filesystem", "target-command", "agent", "sub-workflow", "custom-code", "extension-action"
    }, StringComparer.Ordinal);
    /// <summary>
    /// Ordinal match, so "get" in lower case is not treated as a safe method.
    /// </summary>
    public static readonly IReadOnlySet<string> SafeHttpMethods = new HashSet<string>(new[] { "GET", "HEAD" }, StringComparer.Ordinal);
    /// <summary>
    /// These are matched as substrings against property names that have been lowercased and
    /// stripped of hyphens and underscores, so "Api-Key" and "api_key" both hit "apikey".
    /// </summary>
    private static readonly string[] SecretKeys = { "secret", "token", "password", "authorization", "cookie", "credential", "apikey", "privatekey" };
    /// <summary>
    /// ContainsSecretValue skips the name check for these names, because fields such as
    /// fencingToken would otherwise match "token". Their values are still screened.
    /// </summary>
    private static readonly HashSet<string> ReceiptSchemaFields = new HashSet<string>(new[]
    {
        "recordKind", "id", "accountId", "runId", "nodeId", "attemptNumber", "kind", "phase", "operationKey", "providerIdempotencyKey", "providerSupportsIdempotency", "requestHash", "status", "outcome", "externalRef", "fencingToken", "fencingGeneration", "expiresAt", "startedAt", "sentAt", "acknowledgedAt", "incomplete", "unknown", "visible", "reconcileKind"
    }, StringComparer.Ordinal);

    public static bool IsKind(string kind) => kind == ReceiptKind || kind == SnapshotKind;
    public static bool IsUnsafeNodeKind(string? kind) => kind is not null && UnsafeNodeKinds.Contains(kind);
    /// <summary>
    /// Any phase other than "compensate", including an unknown one, yields the effect key.
    /// </summary>
    public static string OperationKey(string runId, string nodeId, int attemptNumber = 1, string phase = "effect") =>
        phase == "compensate" ? WorkflowVNextCompensation.CompensationReceiptKey(runId, nodeId, attemptNumber) : WorkflowVNextCompensation.EffectReceiptKey(runId, nodeId, attemptNumber);
    public static WorkflowVNextReceiptStore CreateStore(IEnumerable<JsonElement>? seed = null) => new(seed);
    /// <summary>
    /// Null or whitespace never counts as a secret. Otherwise the value needs to contain the canary
    /// or pass the plaintext-secret heuristic.
    /// </summary>
    public static bool LooksLikeSecret(string? value) => !string.IsNullOrWhiteSpace(value) && (value!.Contains(SecretCanary, StringComparison.Ordinal) || WorkflowVNextInputs.LooksLikePlaintextSecret(value));

    /// <summary>
    /// Reports whether the target can deduplicate a repeated call, and under which mechanism label.
    /// For http-request it also reports the header name.
    /// </summary>
    public static ProviderIdempotencySupport SupportsProviderIdempotency(string? kind, JsonElement? node)
    {
        var method = StringProp(node, "method");
        if (kind == "http-request")
        {
            // GET and HEAD return before the policy is read, so a GET with no idempotency block
            // still counts as supported.
            if (method is not null && SafeHttpMethods.Contains(method)) return new ProviderIdempotencySupport(true, "safe-method");
            var policy = IdempotencyPolicy(node);
            if (policy is "required" or "optional")
            {
                var header = StringProp(ObjectProp(node, "idempotency"), "header");
                // A missing or blank idempotency.header falls back to "Idempotency-Key".
                return new ProviderIdempotencySupport(true, "idempotency-key", string.IsNullOrWhiteSpace(header) ? "Idempotency-Key" : header);
            }
            // The label is the policy string as written, or "none" when there is no policy.
            return new ProviderIdempotencySupport(false, policy ?? "none");
        }
        if (kind == "notify") return new ProviderIdempotencySupport(true, "producer-idempotency");
        if (kind == "emit-event") return new ProviderIdempotencySupport(true, "delivery-key");
        if (kind is "mcp-tool" or "provider")
        {
            // Only a JSON true counts for provider.supportsIdempotency; the string "true" does
            // not. A "required" or "optional" policy also qualifies.
            var providerSupports = BoolProp(ObjectProp(node, "provider"), "supportsIdempotency") || IdempotencyPolicy(node) is "required" or "optional";
            return new ProviderIdempotencySupport(providerSupports, providerSupports ? "provider-idempotency" : "unsupported");
        }
        if (kind == "extension-action")
        {
            // Unlike the other kinds, only a "required" policy counts here. A nonblank node
            // operationKey or idempotency.key also qualifies.
            var supports = !string.IsNullOrWhiteSpace(StringProp(node, "operationKey")) || !string.IsNullOrWhiteSpace(IdempotencyKey(node)) || IdempotencyPolicy(node) == "required";
            return new ProviderIdempotencySupport(supports, supports ? "extension-idempotency" : "unsupported");
        }
        // Covers every other kind, such as filesystem or agent. The label falls back to
        // "operation-key" when no policy is set.
        var fallbackPolicy = IdempotencyPolicy(node);
        return new ProviderIdempotencySupport(fallbackPolicy is "required" or "optional", fallbackPolicy ?? "operation-key");
    }

    /// <summary>
    /// An absent or null payload hashes the text "null", the same string Canonicalize gives a JSON
    /// null, so both produce one hash. A payload that holds a secret gets no hash and the outcome
    /// secret_in_hash.
    /// </summary>
    public static (bool Allowed, string? Hash, string? Outcome) RequestHash(JsonElement? payload)
    {
        if (payload is null || payload.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return (true, Sha256("null"), null);
        return ContainsSecretValue(payload.Value)
            ? (false, null, "secret_in_hash")
            : (true, Sha256(Canonicalize(payload.Value)), null);
    }

    public static void ValidateReceipt(JsonElement receipt, string path, List<WorkflowDiagnostic> diagnostics)
    {
        // Any non-object, such as an array or string, stops validation after a single diagnostic.
        if (receipt.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null || receipt.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_receipt", "Side-effect receipt must be an object.", path));
            return;
        }
        var recordKind = StringProp(receipt, "recordKind");
        // A missing or non-string recordKind is accepted. The status, phase and reconcileKind
        // checks below follow the same rule and flag only a present string that is not in its set.
        if (recordKind is not null && recordKind != ReceiptKind) diagnostics.Add(Error("unknown_record_kind", "recordKind must be side-effect-receipt.", path + "/recordKind"));
        if (LooksLikeSecret(StringProp(receipt, "accountId")) || LooksLikeSecret(StringProp(receipt, "runId")) || LooksLikeSecret(StringProp(receipt, "operationKey")))
            diagnostics.Add(Error("secret_in_receipt", "Receipt identity fields cannot contain secrets.", path));
        // payload and output are screened deeply, by property name and by value. All three checks
        // report under one code at the requestHash path.
        if ((receipt.TryGetProperty("payload", out var payload) && ContainsSecretValue(payload)) ||
            (receipt.TryGetProperty("output", out var output) && ContainsSecretValue(output)) ||
            LooksLikeSecret(StringProp(receipt, "requestHash")))
            diagnostics.Add(Error("secret_in_hash", "Receipt hashes and payloads cannot contain secrets.", path + "/requestHash"));
        var status = StringProp(receipt, "status");
        if (status is not null && !Statuses.Contains(status)) diagnostics.Add(Error("unknown_receipt_status", "Unknown side-effect receipt status.", path + "/status"));
        var phase = StringProp(receipt, "phase");
        if (phase is not null && !Phases.Contains(phase)) diagnostics.Add(Error("unknown_receipt_phase", "Receipt phase must be effect or compensate.", path + "/phase"));
        var reconcileKind = StringProp(receipt, "reconcileKind");
        if (reconcileKind is not null && !ReconcileKinds.Contains(reconcileKind)) diagnostics.Add(Error("unknown_reconcile_kind", "Unknown receipt reconciliation hook.", path + "/reconcileKind"));
        var requestHash = StringProp(receipt, "requestHash");
        // Exactly 64 lowercase hex characters are allowed, which is the form Sha256 produces, so
        // an uppercase digest fails. A blank hash is skipped.
        if (!string.IsNullOrWhiteSpace(requestHash) && (requestHash!.Length != 64 || requestHash.Any(ch => (ch < '0' || ch > '9') && (ch < 'a' || ch > 'f')) ))
            diagnostics.Add(Error("invalid_request_hash", "requestHash must be a sha256 hex digest.", path + "/requestHash"));
        // This only fails when there is no operationKey and also no runId or nodeId, because
        // OperationKey can build a key from the run and the node.
        if (IsUnsafeNodeKind(StringProp(receipt, "kind")) && string.IsNullOrWhiteSpace(StringProp(receipt, "operationKey")) &&
            (string.IsNullOrWhiteSpace(StringProp(receipt, "runId")) || string.IsNullOrWhiteSpace(StringProp(receipt, "nodeId"))))
            diagnostics.Add(Error("missing_operation_key", "Unsafe nodes require an operation key.", path + "/operationKey"));
    }

    /// <summary>
    /// A non-object graph, or one without a nodes array, yields no node diagnostics.
    /// </summary>
    public static void ValidateGraph(JsonElement graph, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (graph.ValueKind != JsonValueKind.Object) return;
        // Any receipts value that is present, including JSON null, has to be an object.
        if (graph.TryGetProperty("policies", out var policies) && policies.ValueKind == JsonValueKind.Object &&
            policies.TryGetProperty("receipts", out var receipts) && receipts.ValueKind is not JsonValueKind.Undefined)
        {
            if (receipts.ValueKind != JsonValueKind.Object) diagnostics.Add(Error("invalid_receipt", "policies.receipts must be an object.", path + "/policies/receipts"));
            else if (ContainsSecretValue(receipts)) diagnostics.Add(Error("secret_in_receipt", "Receipt policy cannot contain secrets.", path + "/policies/receipts"));
        }
        if (!graph.TryGetProperty("nodes", out var nodes) || nodes.ValueKind != JsonValueKind.Array) return;
        var index = 0;
        foreach (var node in nodes.EnumerateArray())
        {
            // The index counts every array entry, skipped non-objects included, so each path
            // points at the node's real position.
            var nodePath = $"{path}/nodes/{index}";
            index += 1;
            if (node.ValueKind != JsonValueKind.Object) continue;
            if (node.TryGetProperty("receipt", out var receipt) && receipt.ValueKind is not JsonValueKind.Undefined)
                ValidateReceipt(receipt, nodePath + "/receipt", diagnostics);
            var operationKey = StringProp(node, "operationKey");
            // Only a declared string that is empty or whitespace is flagged, on every node
            // whatever its kind. An absent key passes.
            if (operationKey is not null && string.IsNullOrWhiteSpace(operationKey)) diagnostics.Add(Error("missing_operation_key", "Unsafe nodes cannot declare an empty operation key.", nodePath + "/operationKey"));
            if (node.TryGetProperty("requestHash", out var requestHash))
            {
                // A node requestHash of any JSON type is screened deeply for secrets.
                if (ContainsSecretValue(requestHash) || LooksLikeSecret(StringProp(node, "requestHash")))
                    diagnostics.Add(Error("secret_in_hash", "Graph request hashes cannot contain secrets.", nodePath + "/requestHash"));
            }
        }
    }

    /// <summary>
    /// An unknown kind is denied first and made visible. After that, only an outcome-unknown
    /// resolution reaches the observation check. Example: a receipt with status "sent" resolves to
    /// outcome-unknown, and an observation that is Found with Status "success" turns it into a
    /// reused success.
    /// </summary>
    public static ReceiptDecision Reconcile(string? kind, JsonElement? receipt, ReceiptObservation? observation, long now)
    {
        if (!string.IsNullOrWhiteSpace(kind) && !ReconcileKinds.Contains(kind!)) return Deny("unknown_reconcile_kind", visible: true);
        var existing = ResolveAttempt(receipt, now);
        // An explicit kind argument takes priority over the reconcileKind stored on the receipt.
        if (existing.Decision is "success" or "retry" or "denied") return existing with { ReconcileKind = kind ?? StringProp(receipt, "reconcileKind") };
        if (observation is not null && observation.Found && observation.Status == "success")
            return Decide("success", "reconciled", true, false, "success", reused: true, receipt: receipt, reconcileKind: kind ?? StringProp(receipt, "reconcileKind"), externalRef: observation.ExternalRef ?? StringProp(receipt, "externalRef"));
        // Only outcome-unknown arrives here. The reason changes, but the error keeps the
        // TypedError built for "outcome_unknown".
        return existing with { Reason = "crash-after-send", WouldSend = false, ReconcileKind = kind ?? StringProp(receipt, "reconcileKind") };
    }

    /// <summary>
    /// Builds a typed error element. retryable is always false and the category comes from
    /// CategoryFor. A blank operationKey or kind is left out.
    /// </summary>
    public static JsonElement TypedError(string code, string? operationKey = null, string? kind = null) => JsonWrite(writer =>
    {
        writer.WriteStartObject();
        writer.WriteString("category", CategoryFor(code));
        writer.WriteString("code", code);
        writer.WriteBoolean("retryable", false);
        writer.WriteString("source", "runtime");
        writer.WriteString("redaction", "none-required");
        if (!string.IsNullOrWhiteSpace(operationKey)) writer.WriteString("operationKey", operationKey);
        if (!string.IsNullOrWhiteSpace(kind)) writer.WriteString("kind", kind);
        writer.WriteEndObject();
    });

    /// <summary>
    /// Every diagnostic made here has severity "error".
    /// </summary>
    internal static WorkflowDiagnostic Error(string code, string message, string path) => new(code, message, "error", path);
    /// <summary>
    /// Ok is true only when ok is true and the decision is neither "denied" nor "outcome-unknown".
    /// The operation and reconcile keys fall back to the receipt's own fields.
    /// </summary>
    internal static ReceiptDecision Decide(string decision, string? reason, bool ok, bool wouldSend, string outcome, bool reused = false, bool visible = false, bool unknown = false, JsonElement? receipt = null, JsonElement? error = null, string? externalRef = null, string? operationKey = null, string? reconcileKind = null)
        => new(ok && decision != "denied" && decision != "outcome-unknown", decision, reason, outcome, wouldSend, reused, visible, unknown, receipt, error, externalRef, operationKey ?? StringProp(receipt, "operationKey"), reconcileKind ?? StringProp(receipt, "reconcileKind"));
    /// <summary>
    /// What a stored attempt means for the next try: no receipt, an expired one or a started one
    /// whose lease ran out may send again; a completed, acknowledged or skipped one is reused; a
    /// sent one may have taken effect and is outcome-unknown; a started one still leased is busy.
    /// </summary>
    internal static ReceiptDecision ResolveAttempt(JsonElement? receipt, long now)
    {
        // A missing receipt, or any non-object one, may send.
        if (receipt is not { ValueKind: JsonValueKind.Object } existing) return Decide("retry", "no_receipt", true, true, "retry");
        switch (StringProp(existing, "status"))
        {
            case "completed" or "acknowledged" or "skipped":
                return Decide("success", "reused", true, false, StringProp(existing, "outcome") ?? "success", reused: true, receipt: existing, externalRef: StringProp(existing, "externalRef"));
            case "sent" or "outcome-unknown":
                return Deny("outcome_unknown", existing);
            case "expired":
                return Decide("retry", "expired", true, true, "retry", receipt: existing);
            case "started" or "claimed":
                // The lease counts as over only when expiresAt is a number at or below now: with
                // expiresAt 1000 and now 1000 the attempt retries. A missing expiresAt keeps it
                // in_progress. GetInt64 throws on a number that does not fit an Int64.
                var leaseOver = existing.TryGetProperty("expiresAt", out var expiresAt) && expiresAt.ValueKind == JsonValueKind.Number && expiresAt.GetInt64() <= now;
                return leaseOver ? Decide("retry", "lease_expired", true, true, "retry", receipt: existing) : Deny("in_progress", existing);
            default:
                // A missing or non-string status also ends up here.
                return Deny("unknown_receipt_status", existing);
        }
    }

    /// <summary>
    /// Only the reason "outcome_unknown" gives an outcome-unknown decision, which is always visible
    /// and flagged unknown. Any other reason is denied and visible only when asked.
    /// </summary>
    internal static ReceiptDecision Deny(string? reason, JsonElement? receipt = null, bool visible = false)
    {
        var outcome = reason == "outcome_unknown" ? "outcome-unknown" : "denied";
        return Decide(outcome == "outcome-unknown" ? "outcome-unknown" : "denied", reason, false, false, outcome, visible: visible || outcome == "outcome-unknown", unknown: outcome == "outcome-unknown", receipt: receipt, error: TypedError(reason!, StringProp(receipt, "operationKey")));
    }

    internal static bool ContainsSecretValue(JsonElement value)
    {
        // Strings go through LooksLikeSecret. Numbers, booleans and null never count as secrets.
        if (value.ValueKind == JsonValueKind.String) return LooksLikeSecret(value.GetString());
        if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray()) if (ContainsSecretValue(item)) return true;
            return false;
        }
        if (value.ValueKind != JsonValueKind.Object) return false;
        foreach (var item in value.EnumerateObject())
        {
            if (!ReceiptSchemaFields.Contains(item.Name))
            {
                // For example "X-Api_Key" becomes "xapikey", which contains "apikey". The
                // forbidden-field check gets the raw name.
                var normalized = item.Name.Replace("-", "", StringComparison.Ordinal).Replace("_", "", StringComparison.Ordinal).ToLowerInvariant();
                if (SecretKeys.Any(part => normalized.Contains(part, StringComparison.Ordinal)) || WorkflowVNextOutcomes.IsForbiddenErrorField(item.Name)) return true;
            }
            if (ContainsSecretValue(item.Value)) return true;
        }
        return false;
    }

    /// <summary>
    /// Gives one text for equal JSON values: object keys are sorted ordinally with no whitespace,
    /// and strings are re-serialized so escaping is uniform. Array order is kept, and numbers keep
    /// their text as written, so 1 and 1.0 differ.
    /// </summary>
    internal static string Canonicalize(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Undefined or JsonValueKind.Null => "null",
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Number => value.TryGetInt64(out var n) && n.ToString() == value.GetRawText() ? n.ToString() : value.GetRawText(),
        JsonValueKind.String => JsonSerializer.Serialize(value.GetString()),
        JsonValueKind.Array => "[" + string.Join(",", value.EnumerateArray().Select(Canonicalize)) + "]",
        JsonValueKind.Object => "{" + string.Join(",", value.EnumerateObject().OrderBy(property => property.Name, StringComparer.Ordinal).Select(property => JsonSerializer.Serialize(property.Name) + ":" + Canonicalize(property.Value))) + "}",
        _ => "null",
    };
    /// <summary>
    /// Gives 64 lowercase hex characters, the form ValidateReceipt checks for.
    /// </summary>
    internal static string Sha256(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
    /// <summary>
    /// Any code that is not listed falls into "validation".
    /// </summary>
    internal static string CategoryFor(string code) => code is "outcome_unknown" or "crash-after-send" ? "outcome-unknown" : code is "foreign_tenant" or "foreign_run" or "fencing_mismatch" ? "authorization" : "validation";
    /// <summary>
    /// mcp-tool and any unlisted kind, null included, map to "provider".
    /// </summary>
    internal static string ReconcileKindFor(string? kind) => kind switch { "http-request" => "http", "notify" => "notify", "emit-event" => "event", "extension-action" => "extension-action", _ => "provider" };
    /// <summary>
    /// Builds the request description for a node from a subset of its fields chosen by kind. A
    /// missing field is written as null, so the set of keys stays the same for a kind. A non-object
    /// node yields only the kind.
    /// </summary>
    internal static JsonElement RequestPayload(string? kind, JsonElement? node) => JsonWrite(writer =>
    {
        writer.WriteStartObject();
        writer.WriteString("kind", kind);
        if (node is not null && node.Value.ValueKind == JsonValueKind.Object)
        {
            if (kind == "http-request")
            {
                WriteOptional(writer, "method", StringProp(node, "method"));
                WriteOptional(writer, "url", StringProp(node, "url"));
                // query is copied as it is, whatever its JSON type, and written as null when
                // absent.
                if (node.Value.TryGetProperty("query", out var query)) { writer.WritePropertyName("query"); query.WriteTo(writer); } else writer.WriteNull("query");
            }
            else if (kind == "notify") WriteOptional(writer, "message", StringProp(node, "message"));
            else if (kind == "emit-event") { WriteOptional(writer, "eventType", StringProp(node, "eventType")); WriteOptional(writer, "deliveryKey", StringProp(node, "deliveryKey")); }
            else if (kind == "mcp-tool") WriteOptional(writer, "tool", StringProp(node, "tool"));
            else if (kind == "extension-action") WriteOptional(writer, "action", StringProp(node, "action") ?? StringProp(node, "extensionAction"));
            else WriteOptional(writer, "id", StringProp(node, "id"));
        }
        writer.WriteEndObject();
    });
    private static void WriteOptional(Utf8JsonWriter writer, string name, string? value) { if (value is null) writer.WriteNull(name); else writer.WriteString(name, value); }
    private static string? IdempotencyPolicy(JsonElement? node) => StringProp(ObjectProp(node, "idempotency"), "policy");
    private static string? IdempotencyKey(JsonElement? node) => StringProp(ObjectProp(node, "idempotency"), "key");
    /// <summary>
    /// Returns null unless the document is an object and the property is itself an object.
    /// StringProp and the two helpers after it follow the same guard with their own value kind.
    /// </summary>
    private static JsonElement? ObjectProp(JsonElement? document, string name) => document is { ValueKind: JsonValueKind.Object } d && d.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Object ? v : null;
    internal static string? StringProp(JsonElement? document, string name) => document is { ValueKind: JsonValueKind.Object } d && d.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// A value that is not an integer fitting Int64, or is null, yields null.
    /// </summary>
    private static long? Int64Prop(JsonElement? document, string name) => document is { ValueKind: JsonValueKind.Object } d && d.TryGetProperty(name, out var v) && v.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined && v.TryGetInt64(out var n) ? n : null;
    private static bool BoolProp(JsonElement? document, string name) => document is { ValueKind: JsonValueKind.Object } d && d.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Writes the receipt fields in a fixed order. Nullable ones are written as explicit null
    /// rather than left out, except kind, which is omitted when null.
    /// </summary>
    internal static JsonElement WriteReceipt(string id, string? accountId, string runId, string nodeId, int attemptNumber, string? kind, string phase, string? operationKey, string? providerKey, bool providerSupports, string? requestHash, string status, string? outcome, string? externalRef, string? fencingToken, int? fencingGeneration, long? expiresAt, long startedAt, long? sentAt, long? acknowledgedAt, bool incomplete, bool unknown, bool visible, string? reconcileKind) => JsonWrite(writer =>
    {
        writer.WriteStartObject(); writer.WriteString("recordKind", ReceiptKind); writer.WriteString("id", id); if (accountId is not null) writer.WriteString("accountId", accountId); else writer.WriteNull("accountId"); writer.WriteString("runId", runId); writer.WriteString("nodeId", nodeId); writer.WriteNumber("attemptNumber", attemptNumber); if (kind is not null) writer.WriteString("kind", kind); writer.WriteString("phase", phase); writer.WriteString("operationKey", operationKey!); if (providerKey is not null) writer.WriteString("providerIdempotencyKey", providerKey); else writer.WriteNull("providerIdempotencyKey"); writer.WriteBoolean("providerSupportsIdempotency", providerSupports); writer.WriteString("requestHash", requestHash!); writer.WriteString("status", status); if (outcome is not null) writer.WriteString("outcome", outcome); else writer.WriteNull("outcome"); if (externalRef is not null) writer.WriteString("externalRef", externalRef); else writer.WriteNull("externalRef"); if (fencingToken is not null) writer.WriteString("fencingToken", fencingToken); else writer.WriteNull("fencingToken"); if (fencingGeneration is not null) writer.WriteNumber("fencingGeneration", fencingGeneration.Value); else writer.WriteNull("fencingGeneration"); if (expiresAt is not null) writer.WriteNumber("expiresAt", expiresAt.Value); else writer.WriteNull("expiresAt"); writer.WriteNumber("startedAt", startedAt); if (sentAt is not null) writer.WriteNumber("sentAt", sentAt.Value); else writer.WriteNull("sentAt"); if (acknowledgedAt is not null) writer.WriteNumber("acknowledgedAt", acknowledgedAt.Value); else writer.WriteNull("acknowledgedAt"); writer.WriteBoolean("incomplete", incomplete); writer.WriteBoolean("unknown", unknown); writer.WriteBoolean("visible", visible); writer.WriteString("reconcileKind", reconcileKind!); writer.WriteEndObject();
    });
    /// <summary>
    /// The patch's properties are written first, then each property of current whose name the patch
    /// did not write, so the patch wins. For example, current {"status":"started","id":"x"} with a
    /// patch setting status to "sent" gives {"status":"sent","id":"x"}. current has to be an
    /// object.
    /// </summary>
    internal static JsonElement PatchReceipt(JsonElement current, Action<Utf8JsonWriter> extra) => JsonWrite(writer =>
    {
        writer.WriteStartObject();
        var written = new HashSet<string>(StringComparer.Ordinal);
        using (var memory = new MemoryStream())
        {
            // The patch is buffered and parsed on its own so that its names are known before
            // current is copied.
            using (var patchWriter = new Utf8JsonWriter(memory)) { patchWriter.WriteStartObject(); extra(patchWriter); patchWriter.WriteEndObject(); }
            using var patchDocument = JsonDocument.Parse(memory.ToArray());
            foreach (var property in patchDocument.RootElement.EnumerateObject()) { property.WriteTo(writer); written.Add(property.Name); }
        }
        foreach (var property in current.EnumerateObject()) if (!written.Contains(property.Name)) property.WriteTo(writer);
        writer.WriteEndObject();
    });
    /// <summary>
    /// Clone detaches the root from the document being disposed, so the returned element stays
    /// usable.
    /// </summary>
    internal static JsonElement JsonWrite(Action<Utf8JsonWriter> write) { using var stream = new MemoryStream(); using (var writer = new Utf8JsonWriter(stream)) write(writer); using var doc = JsonDocument.Parse(stream.ToArray()); return doc.RootElement.Clone(); }
}
