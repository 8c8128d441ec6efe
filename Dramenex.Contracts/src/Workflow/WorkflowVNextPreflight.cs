/*
 * Checks workflow preflight and simulation documents against a fixed catalog of node kinds and
 * required fields, and detects secret-looking content by scanning JSON trees. ValidatePreflight
 * sends graph-shaped documents to ValidatePreflightGraph and otherwise checks a report object.
 * Both append WorkflowDiagnostic errors to a caller-owned list instead of throwing. The simulate
 * and live-secret helpers read one node's declarations, and the property readers (StringProp,
 * BoolProp, LongProp, HasValue, IsFalse) return null or a fallback on wrong types instead of
 * failing. Canonicalize and Sha256 produce key-sorted JSON text and its lowercase hex digest,
 * while Deny and TypedError build denied decisions that carry a categorized error object.
 */
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

/// Preflight and simulation are typed projections, not parallel workflow semantics.
public static class WorkflowVNextPreflight
{
    /// <summary>
    /// Allowed values for a report's mode; ValidatePreflight reports unknown_preflight_mode for any
    /// other string.
    /// </summary>
    public static readonly IReadOnlyList<string> Modes = new[] { "preflight", "simulation" };
    /// <summary>
    /// Simulate sources that NodeSimulateDeclaration keeps; any other source string is returned as
    /// null, but the declaration still counts.
    /// </summary>
    public static readonly IReadOnlyList<string> SimulateSources = new[] { "recorded", "fake" };
    /// <summary>
    /// Accepted node kinds, matched case-sensitively; a kind outside both this set and
    /// RejectedNodeKinds yields unknown_node_kind.
    /// </summary>
    public static readonly IReadOnlySet<string> NodeKinds = new HashSet<string>(StringComparer.Ordinal)
    {
        "custom-code", "mcp-tool", "filesystem", "target-command", "agent", "sub-workflow", "filter", "map",
        "variable", "initialize", "emit-event", "notify", "http-request", "condition", "parallel", "retry",
        "wait", "human-approval", "human-choice", "log", "business-validation", "foreach", "join", "module",
        "switch", "sdk-action",
    };
    /// <summary>
    /// These kinds are checked before NodeKinds, so they get the more specific rejected_node_kind
    /// error instead of unknown_node_kind.
    /// </summary>
    public static readonly IReadOnlySet<string> RejectedNodeKinds = new HashSet<string>(StringComparer.Ordinal)
    { "gate", "mcp-action", "dramenex-action" };
    /// <summary>
    /// Per-kind fields that HasValue must find present and non-empty; kinds absent from this map
    /// get no required-field check.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string[]> NodeRequiredFields
        = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["custom-code"] = new[] { "code" },
            ["mcp-tool"] = new[] { "tool" },
            ["filesystem"] = new[] { "operation", "path" },
            ["target-command"] = new[] { "command", "targetId" },
            ["agent"] = new[] { "agent" },
            ["sub-workflow"] = new[] { "subWorkflow" },
            ["filter"] = new[] { "filter" },
            ["map"] = new[] { "map" },
            ["variable"] = new[] { "variable" },
            ["initialize"] = new[] { "stateSchema" },
            ["emit-event"] = new[] { "eventType" },
            ["notify"] = new[] { "message" },
            ["http-request"] = new[] { "method", "url" },
            ["condition"] = new[] { "condition" },
            ["switch"] = new[] { "switch" },
            ["sdk-action"] = new[] { "operation" },
            ["retry"] = new[] { "retry" },
            ["wait"] = new[] { "wait" },
            ["human-approval"] = new[] { "prompt" },
            ["human-choice"] = new[] { "choices" },
            ["log"] = new[] { "message", "level" },
            ["business-validation"] = new[] { "validation" },
            ["parallel"] = new[] { "parallel" },
            ["foreach"] = new[] { "foreach" },
            ["join"] = new[] { "join" },
            ["module"] = new[] { "module" },
        };
    /// <summary>
    /// Maps node kinds to a capability name; several kinds can share one, as both human task kinds
    /// map to human.task.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> NodeCapabilities
        = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["http-request"] = "http.request",
            ["notify"] = "notify.send",
            ["emit-event"] = "event.emit",
            ["mcp-tool"] = "mcp.invoke",
            ["filesystem"] = "filesystem.access",
            ["target-command"] = "target.command",
            ["agent"] = "agent.invoke",
            ["sub-workflow"] = "workflow.invoke",
            ["custom-code"] = "code.execute",
            ["extension-action"] = "extension.invoke",
            ["human-approval"] = "human.task",
            ["human-choice"] = "human.task",
        };
    public const string PreflightKind = "workflow-preflight";
    public const string SimulationKind = "workflow-simulation";
    public const string SnapshotKind = "preflight-snapshot";
    public const string EventType = "dramenex.workflow.vnext.preflight.updated";
    public const string SecretCanary = "sk_live_dramenex2511canaryNEVER";
    public const string PreflightPrefix = "wpreflight_";
    public const string SimulationPrefix = "wsim_";
    public const string SimulationEnvironment = "simulation";
    public const string PreflightEnvironment = "preflight";
    public const string NonProductionBanner = "non-production";
    /// <summary>
    /// Lowercase fragments: ContainsSecretValue compares lowercased property names to these
    /// exactly, while LooksLikeSecret searches for them as substrings of values.
    /// </summary>
    static readonly string[] SecretKeys =
    { "secret", "token", "password", "authorization", "cookie", "credential", "apikey", "privatekey",
      "accesstoken", "refreshtoken", "clientsecret", "pat", "rawresponse", "rawbody" };
    /// <summary>
    /// A node that holds any of these properties with a non-empty value is treated by
    /// NodeRequiresLiveSecrets as needing live secrets.
    /// </summary>
    static readonly string[] LiveSecretKeys =
    { "secretHandle", "liveSecret", "liveSecrets", "secretRef", "accessLiveSecrets", "usesLiveSecrets" };
    /// <summary>
    /// Property names exempt from the secret-key check in ContainsSecretValue; they are matched
    /// with their original case, while the secret-key lookup uses the lowercased name.
    /// </summary>
    static readonly HashSet<string> SchemaFields = new(StringComparer.Ordinal)
    {
        "recordKind", "id", "accountId", "profile", "applicationId", "mode", "graph", "grants", "config", "resources",
        "recordedResponses", "fakeResponses", "authorizeLiveSecrets", "now", "kind", "executionProfile", "trigger", "nodes", "edges",
        "estimate", "simulate", "requires", "permissions", "configRef", "resource", "handle", "targetId",
        "method", "url", "message", "level", "from", "to", "name", "scope", "configured",
        "source", "supported", "response", "nextDueAt", "intervalMs", "durationMs", "llmTokens", "httpBytes", "nodeAttempts", "llmCost",
        "environment", "production", "banner", "fingerprint", "missing", "findings", "schedule", "cost", "steps",
        "wouldSend", "decision", "reason", "ok", "outcome", "idempotency", "policy", "key", "header",
        "secretHandle", "liveSecret", "liveSecrets", "secretRef", "accessLiveSecrets", "usesLiveSecrets",
    };

    /// <summary>
    /// Builds a store whose account falls back to "acc_demo" when null; the other arguments pass
    /// through unchanged.
    /// </summary>
    public static WorkflowVNextPreflightStore CreateStore(
        string? accountId = null,
        string? applicationId = null,
        string? profile = null,
        long now = 2_511_000) =>
        new(accountId ?? "acc_demo", applicationId, profile, now);

    public static bool IsKind(string? kind) =>
        kind is PreflightKind or SimulationKind or SnapshotKind;

    /// <summary>
    /// True for any value containing SecretCanary, for anything WorkflowVNextInputs flags as
    /// plaintext, or when a secret fragment appears together with a credential marker; e.g. "my
    /// token is sk-123" matches "token" and "sk-", while "token" alone does not. Null or whitespace
    /// is never a secret.
    /// </summary>
    public static bool LooksLikeSecret(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        if (value.Contains(SecretCanary, StringComparison.Ordinal)) return true;
        if (WorkflowVNextInputs.LooksLikePlaintextSecret(value)) return true;
        // Both the fragment and the marker checks ignore case, so "Bearer " and "bearer " count
        // alike.
        return SecretKeys.Any(part =>
            value.Contains(part, StringComparison.OrdinalIgnoreCase)
            && (value.Contains("sk-", StringComparison.OrdinalIgnoreCase)
                || value.Contains("pat_", StringComparison.OrdinalIgnoreCase)
                || value.Contains("bearer ", StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>Undefined is false. Canonical JSON has no implicit simulate default.</summary>
    public static (bool Declared, bool Supported, string? Source) NodeSimulateDeclaration(JsonElement node)
    {
        // An absent or null simulate, or a node that is not an object, means not declared; there
        // is no implicit default.
        if (node.ValueKind != JsonValueKind.Object || !node.TryGetProperty("simulate", out var value)
            || value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return (false, false, null);
        if (value.ValueKind == JsonValueKind.True) return (true, true, null);
        if (value.ValueKind == JsonValueKind.False) return (true, false, null);
        if (value.ValueKind == JsonValueKind.Object)
        {
            // In object form, supported defaults to true and turns false only for boolean false or
            // the string "false", so {"supported":"false"} is unsupported.
            var supported = !IsFalse(value, "supported");
            var source = StringProp(value, "source");
            // The source is kept only if it is recorded or fake; {"source":"live"} still declares
            // support, but with a null source.
            return (true, supported, source is not null && SimulateSources.Contains(source) ? source : null);
        }
        // Any other kind, such as a number or a string, counts as declared but unsupported.
        return (true, false, null);
    }

    public static bool NodeRequiresLiveSecrets(JsonElement node)
    {
        if (node.ValueKind != JsonValueKind.Object) return false;
        // Either flag set to true decides at once; false or non-boolean values fall through to the
        // key scan.
        if (BoolProp(node, "accessLiveSecrets") == true || BoolProp(node, "usesLiveSecrets") == true) return true;
        // A key counts when it holds a non-blank string, an object, an array or true; false,
        // numbers and blank strings are skipped.
        foreach (var key in LiveSecretKeys)
            if (!node.TryGetProperty(key, out var value) || value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
                continue;
            else if (value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())) return true;
            else if (value.ValueKind is JsonValueKind.Object or JsonValueKind.Array or JsonValueKind.True) return true;
        // As a last resort, any secret-looking key or value anywhere in the node also counts.
        return ContainsSecretValue(node);
    }

    /// Validate a typed preflight or simulation document; documents that carry a graph
    /// are validated as a preflight graph.
    public static void ValidatePreflight(JsonElement document, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (document.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null || document.ValueKind != JsonValueKind.Object)
        { diagnostics.Add(Error("invalid_preflight", "Preflight document must be an object.", path)); return; }
        // Any of these markers makes the document a graph; && binds tighter than ||, so a
        // non-array nodes property leads to graph validation only through executionProfile or
        // trigger.
        if (document.TryGetProperty("nodes", out var graph) && graph.ValueKind == JsonValueKind.Array
            || document.TryGetProperty("executionProfile", out _)
            || document.TryGetProperty("trigger", out _))
        { ValidatePreflightGraph(document, path, diagnostics); return; }
        var report = document;
        var reportPath = path;
        // An object under "preflight" is treated as the report, and diagnostic paths point into
        // it; otherwise the document itself is the report.
        if (document.TryGetProperty(PreflightEnvironment, out var preflight) && preflight.ValueKind == JsonValueKind.Object)
        {
            report = preflight;
            reportPath = $"{path}/preflight";
        }
        // A missing or non-string recordKind is not an error; only a present string outside the
        // three kinds is.
        if (StringProp(report, "recordKind") is { } recordKind && !IsKind(recordKind))
            diagnostics.Add(Error("unknown_record_kind", "recordKind must be workflow-preflight or workflow-simulation.",
                $"{reportPath}/recordKind"));
        // The secret scan covers the whole report, so any number of flagged nested values yields a
        // single error at the report path.
        if ((LooksLikeSecret(StringProp(report, "accountId")) || ContainsSecretValue(report)))
            diagnostics.Add(Error("secret_in_preflight", "Preflight documents cannot contain secrets.", reportPath));
        if (StringProp(report, "mode") is { } mode && !Modes.Contains(mode))
            diagnostics.Add(Error("unknown_preflight_mode", "mode must be preflight or simulation.", $"{reportPath}/mode"));
        // Only boolean true triggers this; the string "true" is ignored by BoolProp.
        if (BoolProp(report, "production") == true) diagnostics.Add(Error(
            "production_simulation_forbidden", "Simulation cannot be marked production.", $"{reportPath}/production"));
    }

    public static void ValidatePreflightGraph(JsonElement graph, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (graph.ValueKind != JsonValueKind.Object)
        { diagnostics.Add(Error("invalid_graph", "Preflight graph must be an object.", path)); return; }
        // The secret check runs before the nodes check, so a graph without nodes can still report
        // both errors.
        if (ContainsSecretValue(graph) || LooksLikeSecret(StringProp(graph, "accountId")))
            diagnostics.Add(Error("secret_in_preflight", "Preflight graphs cannot contain secrets.", path));
        if (!graph.TryGetProperty("nodes", out var nodes) || nodes.ValueKind != JsonValueKind.Array)
        { diagnostics.Add(Error("invalid_graph", "Graph nodes must be an array.", $"{path}/nodes")); return; }
        // Collects the ids of object nodes with non-blank ids, for duplicate detection and the
        // later edge endpoint checks; a duplicate id stays in the set once.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var index = 0;
        foreach (var node in nodes.EnumerateArray())
        {
            var nodePath = $"{path}/nodes/{index}";
            // Non-object entries still advance index, so later node paths keep their array
            // positions.
            if (node.ValueKind != JsonValueKind.Object)
            { diagnostics.Add(Error("invalid_node", "Graph node must be an object.", nodePath)); index++; continue; }
            var id = StringProp(node, "id");
            if (string.IsNullOrWhiteSpace(id)) diagnostics.Add(Error("missing_node_id", "Each node requires an id.", $"{nodePath}/id"));
            else if (!ids.Add(id)) diagnostics.Add(Error("duplicate_node_id", $"Duplicate node id '{id}'.", $"{nodePath}/id"));
            var kind = StringProp(node, "kind");
            // A missing kind skips both kind checks and the required-field check.
            if (kind is not null && RejectedNodeKinds.Contains(kind))
                diagnostics.Add(Error("rejected_node_kind", $"Node kind '{kind}' is not a vNext kind.", $"{nodePath}/kind"));
            else if (kind is not null && !NodeKinds.Contains(kind))
                diagnostics.Add(Error("unknown_node_kind", $"Unknown node kind '{kind}'.", $"{nodePath}/kind"));
            // Required fields go through HasValue, so an empty string counts as missing, but
            // whitespace, false or zero count as present; the message uses the array index when id
            // is absent.
            if (kind is not null && NodeRequiredFields.TryGetValue(kind, out var required))
                foreach (var field in required)
                    if (!HasValue(node, field)) diagnostics.Add(Error("missing_config", $"Node '{id ?? index.ToString()}' is missing required {field}.",
                        $"{nodePath}/{field}"));
            if (kind == "filesystem")
            {
                // An operation that is present but not one of the five strings, including a
                // non-string value, is reported; an absent operation was already reported as
                // missing_config.
                if (HasValue(node, "operation") && StringProp(node, "operation") is not ("read" or "list" or "write" or "create" or "delete"))
                    diagnostics.Add(Error("unsupported_filesystem_operation", "Filesystem operation must be read, list, write, create, or delete.", $"{nodePath}/operation"));
                // HasValue passes whitespace strings and non-strings, so this check catches a path
                // like " " or a number.
                if (HasValue(node, "path") && (!node.TryGetProperty("path", out var pathValue) || pathValue.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(pathValue.GetString())))
                    diagnostics.Add(Error("invalid_filesystem_path", "Filesystem path must be a non-empty string.", $"{nodePath}/path"));
                // Only write needs content, and an empty string is accepted as content.
                if (StringProp(node, "operation") == "write" && (!node.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.String))
                    diagnostics.Add(Error("file_content_required", "Filesystem write requires string content.", $"{nodePath}/content"));
                // A handle or folder holding any non-null value other than an empty string is
                // reported; "" and null pass.
                foreach (var field in new[] { "handle", "folder" })
                    if (node.TryGetProperty(field, out var value) && value.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)
                        && (value.ValueKind != JsonValueKind.String || (value.GetString()?.Length ?? 0) > 0))
                        diagnostics.Add(Error("workflow_action_resource_mismatch", "Filesystem nodes are bound to the workflow workspace and cannot select a separate folder handle.", $"{nodePath}/{field}"));
            }
            // Only nodes that declare simulate and mark it unsupported are flagged; an unsafe kind
            // with no simulate declaration produces nothing here.
            var (declared, supported, _) = NodeSimulateDeclaration(node);
            if (WorkflowVNextReceipts.IsUnsafeNodeKind(kind) && declared && !supported)
                diagnostics.Add(Error("unsupported_simulate", "Unsafe nodes that cannot simulate must not execute for convenience.", $"{nodePath}/simulate"));
            index++;
        }
        // Edges are checked after all nodes, so an edge may point to a node later in the array;
        // missing or blank endpoints are skipped.
        if (graph.TryGetProperty("edges", out var edges) && edges.ValueKind == JsonValueKind.Array)
        {
            var edgeIndex = 0;
            foreach (var edge in edges.EnumerateArray())
            {
                var edgePath = $"{path}/edges/{edgeIndex}";
                var from = StringProp(edge, "from");
                var to = StringProp(edge, "to");
                // A node that failed id validation is not in ids, so an edge to it is reported as
                // unknown.
                if (!string.IsNullOrWhiteSpace(from) && !ids.Contains(from))
                    diagnostics.Add(Error("unknown_edge_endpoint", $"Edge from unknown node '{from}'.", $"{edgePath}/from"));
                if (!string.IsNullOrWhiteSpace(to) && !ids.Contains(to))
                    diagnostics.Add(Error("unknown_edge_endpoint", $"Edge to unknown node '{to}'.", $"{edgePath}/to"));
                edgeIndex++;
            }
        }
    }

    /// <summary>
    /// Every diagnostic from this class has severity "error".
    /// </summary>
    internal static WorkflowDiagnostic Error(string code, string message, string path) => new(code, message, "error", path);

    /// <summary>
    /// Any mode other than "simulation" is recorded as the preflight environment; the denied result
    /// carries the banner, the optional report and a typed error built from the reason.
    /// </summary>
    internal static PreflightDecision Deny(string reason, string mode, JsonElement? report = null)
        => new(false, "denied", reason, "denied", false, false, mode == SimulationEnvironment ? SimulationEnvironment : PreflightEnvironment,
            NonProductionBanner, null, report, null, TypedError(reason));

    /// <summary>
    /// Writes the error object through the agents snapshot helper; retryable is always false and
    /// source is always runtime.
    /// </summary>
    internal static JsonElement TypedError(string code) => WorkflowVNextAgents.SnapshotObject(writer =>
    {
        writer.WriteStartObject();
        writer.WriteString("category", CategoryFor(code));
        writer.WriteString("code", code);
        writer.WriteBoolean("retryable", false);
        writer.WriteString("source", "runtime");
        writer.WriteString("redaction", "none-required");
        writer.WriteEndObject();
    });

    /// <summary>
    /// Unlisted codes fall to validation, the same category as the secret codes.
    /// </summary>
    internal static string CategoryFor(string code) => code switch
    {
        "unauthorized_application_profile" or "broad_client_profile" or "foreign_account"
            or "missing_grant" or "live_secret_unauthorized" or "broad_grant" => "authorization",
        "secret_in_preflight" or "secret_in_simulation" => "validation",
        "missing_config" or "missing_resource" or "undeclared_simulate" or "unsupported_simulate" => "configuration",
        _ => "validation",
    };

    /// <summary>
    /// An object property is flagged when its lowercased name exactly equals a secret fragment and
    /// the name is not a schema field, e.g. "Password" or "apiKey"; otherwise the check recurses
    /// into its value. Numbers, booleans and null never flag.
    /// </summary>
    internal static bool ContainsSecretValue(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => LooksLikeSecret(value.GetString()),
        JsonValueKind.Array => value.EnumerateArray().Any(ContainsSecretValue),
        JsonValueKind.Object => value.EnumerateObject().Any(property =>
            SecretKeys.Contains(property.Name.ToLowerInvariant()) && !SchemaFields.Contains(property.Name)
                || ContainsSecretValue(property.Value)),
        _ => false,
    };

    /// <summary>
    /// Object keys are sorted ordinally at every level, array order is kept, and strings are
    /// re-escaped by the serializer; numbers keep their raw text, so 1 and 1.0 give different
    /// output.
    /// </summary>
    internal static string Canonicalize(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Undefined or JsonValueKind.Null => "null",
        JsonValueKind.String => JsonSerializer.Serialize(value.GetString()),
        JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.GetRawText(),
        JsonValueKind.Array => "[" + string.Join(",", value.EnumerateArray().Select(Canonicalize)) + "]",
        JsonValueKind.Object => "{" + string.Join(",", value.EnumerateObject().OrderBy(item => item.Name, StringComparer.Ordinal)
            .Select(item => JsonSerializer.Serialize(item.Name) + ":" + Canonicalize(item.Value))) + "}",
        _ => "null",
    };

    /// <summary>
    /// SHA-256 of the UTF-8 bytes, written as 64 lowercase hex characters.
    /// </summary>
    internal static string Sha256(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>
    /// Null when the element is not an object or the property is missing or not a string; an empty
    /// string is returned as is.
    /// </summary>
    internal static string? StringProp(JsonElement document, string name) =>
        document.ValueKind == JsonValueKind.Object && document.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    internal static bool? BoolProp(JsonElement document, string name)
    {
        // Null for missing or non-boolean values, so callers can test "== true" and ignore strings
        // like "true".
        if (document.ValueKind != JsonValueKind.Object || !document.TryGetProperty(name, out var value)) return null;
        return value.ValueKind == JsonValueKind.True ? true :
            value.ValueKind == JsonValueKind.False ? false : null;
    }

    internal static long LongProp(JsonElement document, string name, long fallback = 0)
    {
        if (document.ValueKind != JsonValueKind.Object || !document.TryGetProperty(name, out var value)) return fallback;
        // Negative numbers, fractions and values outside the long range fall back; e.g. -5 or 1.5
        // yield the fallback.
        return value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) && number >= 0
            ? number : fallback;
    }

    /// <summary>
    /// Present and non-null, with empty strings treated as absent.
    /// </summary>
    internal static bool HasValue(JsonElement document, string name) =>
        document.ValueKind == JsonValueKind.Object
        && document.TryGetProperty(name, out var value)
        && value.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null
        && (value.ValueKind != JsonValueKind.String || !string.IsNullOrEmpty(value.GetString()));

    /// <summary>
    /// An absent property yields false, which is why object-form simulate defaults to supported.
    /// </summary>
    internal static bool IsFalse(JsonElement document, string name) =>
        document.ValueKind == JsonValueKind.Object && document.TryGetProperty(name, out var value)
        && (value.ValueKind == JsonValueKind.False || (value.ValueKind == JsonValueKind.String
            && value.GetString() == "false"));
}
