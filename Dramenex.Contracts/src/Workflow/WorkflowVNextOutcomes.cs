using System.Text;
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

/// <summary>A typed error object (category, code, retryable, source, redaction, ...) and the node outcome it ends in.</summary>
public sealed record WorkflowVNextMappedError(JsonElement Error, string Outcome);

/// <summary>The ports of one node that have at least one outgoing edge.</summary>
public sealed record WorkflowVNextConnectedPorts(string? NodeId, IReadOnlySet<string> Ports);

/// <summary>
/// Shared outcome rules: typed errors from HTTP statuses and legacy codes, error sanitizing, and
/// where a finished attempt is routed (a connected port or the unhandled-failure policy).
/// </summary>
public static class WorkflowVNextOutcomes
{
    public const string RedactedMessage = "[redacted]";
    private const int MaxCodeLength = 128;
    private const int MaxMessageLength = 1024;

    /// <summary>Ordinal, so only the exact names in WorkflowVNext.ForbiddenErrorFields are forbidden.</summary>
    public static bool IsForbiddenErrorField(string? name) => name is not null && WorkflowVNext.ForbiddenErrorFields.Contains(name);

    public static bool IsTerminalRunState(string? state) => state is not null && WorkflowVNext.TerminalRunStates.Contains(state);

    /// <summary>
    /// A stable lowercase identifier: letters are lowered, characters outside [a-z0-9_.:-] become
    /// '_', a leading non-letter gets "e_" in front, and at most 128 characters stay. A blank code
    /// becomes "unknown_error" and one that looks like a secret "redacted_error_code".
    /// </summary>
    public static string SanitizeErrorCode(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return "unknown_error";
        if (WorkflowVNextInputs.LooksLikePlaintextSecret(code)) return "redacted_error_code";
        var builder = new StringBuilder(Math.Min(code.Length, MaxCodeLength) + 2);
        foreach (var character in code.Trim().ToLowerInvariant())
            builder.Append(character is >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '.' or ':' or '-' ? character : '_');
        if (builder[0] is < 'a' or > 'z') builder.Insert(0, "e_");
        return builder.Length > MaxCodeLength ? builder.ToString(0, MaxCodeLength) : builder.ToString();
    }

    /// <summary>
    /// Null for a missing or blank message, "[redacted]" for one that looks like a secret, else
    /// the message without control characters, cut to 1024 characters.
    /// </summary>
    public static string? SanitizeErrorMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message)) return null;
        if (WorkflowVNextInputs.LooksLikePlaintextSecret(message)) return RedactedMessage;
        var cleaned = new string(message.Where(character => !char.IsControl(character)).ToArray()).Trim();
        if (cleaned.Length == 0) return null;
        return cleaned.Length > MaxMessageLength ? cleaned[..MaxMessageLength] : cleaned;
    }

    /// <summary>
    /// Statuses in WorkflowVNext.HttpStatusMap use their entry; other 4xx are validation failures
    /// and other 5xx retryable provider failures. The code is always "http_" plus the status.
    /// </summary>
    public static WorkflowVNextMappedError MapHttpStatus(int status, string? message = null, long? retryAfter = null, string source = "provider")
    {
        var mapping = WorkflowVNext.HttpStatusMap.TryGetValue(status, out var known)
            ? known
            : status >= 500
                ? new WorkflowHttpStatusMapping("provider", "http_" + status, true, "failed")
                : new WorkflowHttpStatusMapping("validation", "http_" + status, false, "failed");
        var error = WriteError(mapping.Category, mapping.Code, mapping.Retryable, source, "none-required", message, null, status, retryAfter);
        return new(error, mapping.Outcome);
    }

    /// <summary>
    /// Codes in WorkflowVNext.LegacyErrorMap, or starting with one of LegacyErrorPrefixes, use
    /// that entry; any other code becomes a runtime execution failure under its sanitized name.
    /// An explicit outcome overrides the mapped one.
    /// </summary>
    public static WorkflowVNextMappedError MapLegacyError(string? code, string? message = null, JsonElement? details = null, string? outcome = null)
    {
        var mapping = code is not null && WorkflowVNext.LegacyErrorMap.TryGetValue(code, out var known) ? known : null;
        if (mapping is null && code is not null)
            foreach (var (prefix, prefixed) in WorkflowVNext.LegacyErrorPrefixes)
                if (code.StartsWith(prefix, StringComparison.Ordinal)) { mapping = prefixed; break; }
        mapping ??= new WorkflowLegacyErrorMapping("execution", SanitizeErrorCode(code), false, "runtime", "none-required", "failed", 500);
        var finalOutcome = outcome is not null && WorkflowVNext.NodeOutcomes.Contains(outcome) ? outcome : mapping.Outcome;
        var category = finalOutcome == "outcome-unknown" ? "outcome-unknown" : mapping.Category;
        var error = WriteError(category, mapping.Code, mapping.Retryable, mapping.Source, mapping.Redaction, message, details, null, null);
        return new(error, finalOutcome);
    }

    /// <summary>The ports of nodeId that have an outgoing edge; an edge with no port is the success port.</summary>
    public static WorkflowVNextConnectedPorts ConnectedPorts(string? nodeId, JsonElement? edges)
    {
        var ports = new HashSet<string>(StringComparer.Ordinal);
        if (nodeId is not null && edges is { ValueKind: JsonValueKind.Array } list)
            foreach (var edge in list.EnumerateArray())
                if (edge.ValueKind == JsonValueKind.Object && StringProp(edge, "from") == nodeId && StringProp(edge, "to") is not null)
                    ports.Add(StringProp(edge, "port") ?? "success");
        return new(nodeId, ports);
    }

    /// <summary>
    /// Success goes to the success port. A cancelled attempt goes to a connected cancel port, a
    /// timed-out one to a connected timeout port; any error-bearing outcome then goes to a connected
    /// failure port. Otherwise the node's unhandledFailurePolicy applies, falling back to the
    /// graph's policies.unhandledFailurePolicy and then to abort.
    /// </summary>
    public static WorkflowFailureRouting ResolveFailureRouting(JsonElement? node, JsonElement? edges, JsonElement? graph, string outcome)
    {
        if (outcome == "success") return new("success-port", true, Port: "success");
        var ports = ConnectedPorts(node is { ValueKind: JsonValueKind.Object } n ? StringProp(n, "id") : null, edges).Ports;
        if (outcome == "cancelled" && ports.Contains("cancel")) return new("cancel-port", true, Port: "cancel");
        if (outcome == "timed-out" && ports.Contains("timeout")) return new("timeout-port", true, Port: "timeout");
        if (outcome != "cancelled" && outcome != "skipped" && ports.Contains("failure")) return new("failure-port", true, Port: "failure");
        return new("unhandled-policy", false, UnhandledPolicy(node, graph));
    }

    /// <summary>
    /// The node outcome a terminal run state should have been recorded with: a failure that no
    /// port handles under the continue policy is suppressed. Null for a state that is not terminal.
    /// </summary>
    public static string? ExpectedAttemptOutcome(string? state, JsonElement? node, JsonElement? edges, JsonElement? graph)
    {
        if (state is null || !WorkflowVNext.OutcomeByTerminalState.TryGetValue(state, out var outcome)) return null;
        if (outcome != "failed") return outcome;
        var routing = ResolveFailureRouting(node, edges, graph, outcome);
        return !routing.Handled && routing.Policy == "continue" ? "suppressed" : outcome;
    }

    private static string UnhandledPolicy(JsonElement? node, JsonElement? graph)
    {
        if (node is { ValueKind: JsonValueKind.Object } n && StringProp(n, "unhandledFailurePolicy") is { } own && WorkflowVNext.UnhandledFailurePolicies.Contains(own))
            return own;
        if (graph is { ValueKind: JsonValueKind.Object } g && g.TryGetProperty("policies", out var policies) && policies.ValueKind == JsonValueKind.Object
            && StringProp(policies, "unhandledFailurePolicy") is { } shared && WorkflowVNext.UnhandledFailurePolicies.Contains(shared))
            return shared;
        return WorkflowVNext.DefaultUnhandledFailurePolicy;
    }

    private static JsonElement WriteError(string category, string code, bool retryable, string source, string redaction,
        string? message, JsonElement? details, int? httpStatus, long? retryAfter)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("category", category);
            writer.WriteString("code", SanitizeErrorCode(code));
            writer.WriteBoolean("retryable", retryable);
            writer.WriteString("source", WorkflowVNext.ErrorSources.Contains(source) ? source : "provider");
            var safeMessage = SanitizeErrorMessage(message);
            writer.WriteString("redaction", safeMessage == RedactedMessage ? "redacted" : redaction);
            if (httpStatus.HasValue) writer.WriteNumber("httpStatus", httpStatus.Value);
            if (retryAfter.HasValue) writer.WriteNumber("retryAfter", retryAfter.Value);
            if (safeMessage is not null) writer.WriteString("message", safeMessage);
            // Details keep only fields that may appear on a typed error.
            if (details is { ValueKind: JsonValueKind.Object } detail)
            {
                writer.WritePropertyName("details");
                writer.WriteStartObject();
                foreach (var property in detail.EnumerateObject())
                    if (!IsForbiddenErrorField(property.Name) && !WorkflowVNextInputs.LooksLikePlaintextSecret(property.Name))
                        property.WriteTo(writer);
                writer.WriteEndObject();
            }
            writer.WriteEndObject();
        }
        using var document = JsonDocument.Parse(stream.ToArray());
        return document.RootElement.Clone();
    }

    private static string? StringProp(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
