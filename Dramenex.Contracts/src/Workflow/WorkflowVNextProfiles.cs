/*
 * Checks workflow JSON against its executionProfile ("job" or "service") and appends error
 * diagnostics to a caller-supplied list; it never throws for a rule it breaks. ValidateGraph reads
 * the profile, hands the trigger to ValidateTriggerSource, then checks each node's kind against
 * the profile and its placement. ValidateRunAgainstVersion and ValidateActivationHealth check run
 * and activation records on their own. All lookups are ordinal, so case matters.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

/// <summary>VNext profile checks. They know graph roles and lifecycle facts, not vendor or SaaS semantics.</summary>
public static class WorkflowVNextProfiles
{
    /// <summary>
    /// Any node placement outside this set is an error. NodeKindPlacements maps every kind to
    /// "graph" alone, so "source" and "activation" pass this set yet still fail the per-kind check.
    /// </summary>
    public static readonly IReadOnlySet<string> ProfilePlacements =
        new HashSet<string>(StringComparer.Ordinal) { "graph", "source", "activation" };

    /// <summary>
    /// Ordinal, so "OK" or "Failed" counts as unknown health.
    /// </summary>
    public static readonly IReadOnlySet<string> ServiceHealth =
        new HashSet<string>(StringComparer.Ordinal) { "ok", "degraded", "failed", "unknown" };

    /// <summary>
    /// "unsupported" maps to an empty set. It is a known observation, so it gets
    /// unsupported_source_profile under every profile rather than unknown_observation.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlySet<string>> SourceObservationProfiles =
        new Dictionary<string, IReadOnlySet<string>>(StringComparer.Ordinal) {
            ["native_event"] = new HashSet<string>(StringComparer.Ordinal) { "service" },
            ["cursor_delta"] = new HashSet<string>(StringComparer.Ordinal) { "job", "service" },
            ["snapshot"] = new HashSet<string>(StringComparer.Ordinal) { "job", "service" },
            ["hash"] = new HashSet<string>(StringComparer.Ordinal) { "job", "service" },
            ["unsupported"] = new HashSet<string>(StringComparer.Ordinal)
        };

    private static readonly IReadOnlySet<string> GraphOnly = new HashSet<string>(StringComparer.Ordinal) { "graph" };
    private static readonly IReadOnlySet<string> BothProfiles = new HashSet<string>(StringComparer.Ordinal) { "job", "service" };

    /// <summary>
    /// Built once at type initialization, with every kind in WorkflowVNext.NodeKinds sharing the
    /// one GraphOnly set.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlySet<string>> NodeKindPlacements =
        WorkflowVNext.NodeKinds.ToDictionary(kind => kind, _ => GraphOnly, StringComparer.Ordinal);

    /// <summary>A job profile creates finite runs.</summary>
    public const string JobCreates = "run";

    /// <summary>A service activation is the long-running root; only its handlers create finite runs.</summary>
    public const string ServiceCreates = "service-activation";

    public const string ServiceHandlerPolicy = "emit-durable-event-then-finite-run";

    /// <summary>
    /// Any known kind accepts both "job" and "service". An unknown kind, or any other profile such
    /// as "batch", gives false.
    /// </summary>
    public static bool NodeSupportsProfile(string nodeKind, string profile) {
        if (!WorkflowVNext.NodeKinds.Contains(nodeKind)) return false;
        return BothProfiles.Contains(profile);
    }

    /// <summary>
    /// A null or blank observation means none is declared, so it is accepted. An unknown one gives
    /// false, and ("native_event", "job") gives false.
    /// </summary>
    public static bool SourceSupportsProfile(string observation, string profile) {
        if (string.IsNullOrWhiteSpace(observation)) return true;
        return SourceObservationProfiles.TryGetValue(observation, out var profiles) && profiles.Contains(profile);
    }

    public static bool NodeSupportsPlacement(string nodeKind, string placement) =>
        NodeKindPlacements.TryGetValue(nodeKind, out var placements) && placements.Contains(placement);

    /// <summary>
    /// With no string executionProfile, nothing at all is checked. path is the prefix for every
    /// diagnostic path, as in "{path}/nodes/2/kind".
    /// </summary>
    public static void ValidateGraph(JsonElement graph, string path, List<WorkflowDiagnostic> diagnostics) {
        var profile = StringProp(graph, "executionProfile");
        if (profile is null) return;
        if (
            graph.TryGetProperty("trigger", out var trigger) && trigger.ValueKind == JsonValueKind.Object
        ) {
            ValidateTriggerSource(trigger, profile, path + "/trigger", diagnostics);
        }
        // A missing or non-array "nodes" stops here, after the trigger has already been checked.
        if (!graph.TryGetProperty("nodes", out var nodes) || nodes.ValueKind != JsonValueKind.Array) return;
        var index = 0;
        foreach (var node in nodes.EnumerateArray()) {
            var nodePath = $"{path}/nodes/{index}";
            // The index grows before any skip, so each path keeps the node's real array position.
            index++;
            if (node.ValueKind != JsonValueKind.Object) continue;
            var kind = StringProp(node, "kind");
            // Rejected or unknown kinds get no profile or placement error from this method.
            if (kind is null || WorkflowVNext.RejectedNodeKinds.Contains(kind) || !WorkflowVNext.NodeKinds.Contains(kind)) continue;
            // One node can get this error and a placement error together.
            if (!NodeSupportsProfile(kind, profile)) diagnostics.Add(Error("unsupported_node_profile", $"Node kind '{kind}' cannot be used with executionProfile '{profile}'.", nodePath + "/kind"));
            // A node with no placement string counts as "graph" and passes the placement check.
            var placement = StringProp(node, "placement") ?? "graph";
            if (!ProfilePlacements.Contains(placement) || !NodeSupportsPlacement(kind, placement)) {
                diagnostics.Add(Error("unsupported_node_placement", $"Node kind '{kind}' cannot be placed on '{placement}'. Graph nodes execute in finite runs, not as the service activation.", nodePath + "/placement"));
            }
        }
    }

    public static void ValidateTriggerSource(JsonElement trigger, string profile, string path, List<WorkflowDiagnostic> diagnostics) {
        // Only a service event trigger must have a source. If it is missing, this reports it and
        // stops. Other triggers without a source just return below.
        if (StringProp(trigger, "kind") == "event" && profile == "service") {
            if (!trigger.TryGetProperty("source", out var eventSourceValue) || eventSourceValue.ValueKind != JsonValueKind.Object) {
                diagnostics.Add(Error("missing_service_source", "A service event trigger must declare a source. The activation owns that source; it is not an endless run.", path + "/source"));
                return;
            }
        }
        if (!trigger.TryGetProperty("source", out var source) || source.ValueKind != JsonValueKind.Object) return;
        var observation = StringProp(source, "observation");
        if (observation is null) return;
        // An unknown observation is reported once, and the return keeps it from also getting
        // unsupported_source_profile.
        if (!SourceObservationProfiles.ContainsKey(observation)) {
            diagnostics.Add(Error("unknown_observation", $"Unknown source observation '{observation}'.", path + "/source/observation"));
            return;
        }
        if (!SourceSupportsProfile(observation, profile)) {
            diagnostics.Add(Error("unsupported_source_profile", $"Source observation '{observation}' cannot be used with executionProfile '{profile}'.", path + "/source/observation"));
        }
    }

    public static void ValidateRunAgainstVersion(JsonElement run, JsonElement version, string path, List<WorkflowDiagnostic> diagnostics) {
        // A version without a graph object, or with any profile other than "job" or "service",
        // adds nothing.
        if (!version.TryGetProperty("graph", out var graph) || graph.ValueKind != JsonValueKind.Object) return;
        var profile = StringProp(graph, "executionProfile");
        var parent = StringProp(run, "parentActivationId");
        // A blank or whitespace parentActivationId counts as absent.
        if (profile == "service" && string.IsNullOrWhiteSpace(parent)) {
            diagnostics.Add(Error("service_run_requires_activation", "Service instances emit durable events and create finite handler runs. They cannot open an ordinary run without a parent activation.", path + "/parentActivationId"));
        }
        if (profile == "job" && !string.IsNullOrWhiteSpace(parent)) {
            diagnostics.Add(Error("job_run_cannot_bind_activation", "Job runs are finite executions and cannot bind a service activation.", path + "/parentActivationId"));
        }
    }

    public static void ValidateActivationHealth(JsonElement activation, string path, List<WorkflowDiagnostic> diagnostics) {
        var health = StringProp(activation, "health");
        // A missing or non-string health is not checked.
        if (health is not null && !ServiceHealth.Contains(health)) diagnostics.Add(Error("unknown_service_health", $"Unknown service health '{health}'.", path + "/health"));
        foreach (var legacy in new[] { "processAlive", "pid", "threadId", "wasmInvocationId" }) {
            // Only the presence of a field is tested, so even a JSON null value is reported. Each
            // field found gives its own diagnostic.
            if (activation.TryGetProperty(legacy, out _)) diagnostics.Add(Error("dual_lifecycle_field", $"'{legacy}' is not activation truth; persist health, checkpoint, and cursor instead.", path + "/" + legacy));
        }
    }

    /// <summary>
    /// Ordinal match on just these three outcomes, so "failed" or "Success" gives false.
    /// </summary>
    public static bool IsFiniteJobResultAllowed(string outcome) => outcome is "success" or "cancelled" or "skipped";

    /// <summary>
    /// A property that is not a string, such as "kind": 5, is treated as absent. obj must be a JSON
    /// object, since TryGetProperty throws InvalidOperationException on other kinds.
    /// </summary>
    private static string? StringProp(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Every diagnostic built in this class has the severity "error".
    /// </summary>
    private static WorkflowDiagnostic Error(string code, string message, string path) => new(code, message, "error", path);
}
