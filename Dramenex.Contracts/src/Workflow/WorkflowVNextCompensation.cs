using System.Collections;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Best-effort, durable, replayable, observable saga compensation.
///
/// Compensation is the *inverse* of acknowledged side effects: a persisted
/// acknowledged-effect receipt plus a node-owned compensator action. Groups
/// reverse (declaration/execution) or graph-defined (explicit compensation
/// edges) compensation plans, checkpoint each compensation step idempotently,
/// classify failures, support an operator retry, and support a documented
/// explicit operator resolution.
///
/// This is NOT an ACID rollback, a database transaction, or a guarantee of
/// exactly-once external behavior. Anything an external service acknowledged
/// stays acknowledged; the runtime can only try to undo it by running an
/// explicit, idempotent compensator node, and may disclose that the outcome
/// is unknown rather than pretend the world was rolled back.
///
/// This module is a pure helper: storage, effect transport, and execution are
/// injected so callers can share the same semantics while choosing their own
/// durable storage and effect runtime. No network access and no execution of
/// any user supplied compensator is performed here — that is the caller's job.
/// </summary>
public static class WorkflowVNextCompensation
{
    /// <summary>Compensation model marker meaning "saga / best-effort / not ACID".</summary>
    public static readonly CompensationSemantics Semantics = new(
        Model: "saga",
        Acid: false,
        Transactional: false,
        Summary: "Best-effort compensation of acknowledged side effects. Not an ACID rollback.");

    /// <summary>Node kinds that may declare compensation (eligible side-effect actions).</summary>
    public static readonly IReadOnlySet<string> CompensatableNodeKinds = new HashSet<string>(StringComparer.Ordinal)
    {
        "custom-code", "mcp-tool", "filesystem", "target-command", "agent", "sub-workflow", "emit-event", "notify", "http-request",
    };

    /// <summary>Supported compensation planning orders.</summary>
    public static readonly IReadOnlySet<string> Orders = new HashSet<string>(StringComparer.Ordinal) { "reverse", "graph" };

    /// <summary>Durable compensation statuses recorded on an effect receipt.</summary>
    public static readonly IReadOnlySet<string> CompensationStatuses = new HashSet<string>(StringComparer.Ordinal)
    {
        "none", "claimed", "completed", "skipped", "failed", "outcome-unknown", "needs-intervention", "resolved",
    };

    public const string DefaultOrder = "reverse";
    /// <summary>
    /// The comparer ignores case, so keys such as "ACID" or "Rollback" are caught too.
    /// </summary>
    private static readonly HashSet<string> ForbiddenAcidKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "acid", "rollback", "transactional", "transacted", "atomicity",
    };
    /// <summary>
    /// Without Singleline, "." stops at a newline, so "acid" and "rollback" on separate lines do
    /// not match.
    /// </summary>
    private static readonly Regex AcidClaim = new(@"\bacid\b.*\brollback\b|\brollback\b.*\bacid\b|transactional\s+rollback|acid-rollback|acid_rollback", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Markers so a compensation plan can say "this is best-effort saga
    /// compensation, never database atomicity."
    /// </summary>
    public static CompensationSemantics DescribeSemantics() => Semantics;

    /// <summary>Whether the given node kind may declare compensation.</summary>
    public static bool IsCompensatableNodeKind(string? kind) => kind is not null && CompensatableNodeKinds.Contains(kind);

    /// <summary>
    /// The no-duplicate effect receipt key for one run step under a fixed
    /// attempt: exactly-once acknowledgment is by this key, not ACID.
    /// </summary>
    public static string EffectReceiptKey(string runId, string nodeId, int attemptNumber = 1) =>
        runId + ":" + nodeId + ":" + attemptNumber;

    /// <summary>
    /// The no-duplicate compensation receipt key for one run step target
    /// compensation attempt.
    /// </summary>
    public static string CompensationReceiptKey(string runId, string nodeId, int attemptNumber = 1) =>
        runId + ":" + nodeId + ":compensate:" + attemptNumber;

    /// <summary>
    /// An in-memory compensation store used by examples, tests, and the
    /// deterministic local surface; the API replaces it with a durable store
    /// while preserving the same receipt shape.
    /// </summary>
    public static InMemoryCompensationStore CreateStore(IEnumerable<JsonElement>? seed = null) => new(seed);

    /// <summary>
    /// Normalizes a graph-level compensation policy into its canonical shape.
    /// Throws nothing; absent or malformed policy yields the reverse default.
    /// </summary>
    /// <param name="graph">
    /// Top-level graph producer property object. May carry
    /// <c>policies.compensation</c> with <c>order</c>, <c>onFailure</c>, and
    /// <c>edges</c>.
    /// </param>
    public static JsonElement NormalizePolicy(JsonElement? graph)
    {
        // A non-object graph or policies value leaves policies at default (Undefined kind), which
        // the following checks treat as absent.
        var policies = graph is { ValueKind: JsonValueKind.Object } g && g.TryGetProperty("policies", out var p) && p.ValueKind == JsonValueKind.Object
            ? p
            : default;
        var raw = policies.ValueKind == JsonValueKind.Object && policies.TryGetProperty("compensation", out var c)
            ? c
            : default;
        var hasPolicy = raw.ValueKind == JsonValueKind.Object;
        var orderValue = hasPolicy ? StringProp(raw, "order") : null;
        // An unknown order falls back to reverse here; ValidatePolicy is what reports it.
        var order = orderValue is not null && Orders.Contains(orderValue) ? orderValue : DefaultOrder;
        return JsonWrite(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("order", order);
            // onFailure is true unless the policy holds a literal JSON false. A string "false" or
            // any other value still yields true.
            writer.WriteBoolean(
                "onFailure",
                !hasPolicy || !raw.TryGetProperty("onFailure", out var f) || f.ValueKind != JsonValueKind.False);
            writer.WritePropertyName("edges");
            writer.WriteStartArray();
            if (hasPolicy && raw.TryGetProperty("edges", out var edges) && edges.ValueKind == JsonValueKind.Array)
            {
                foreach (var entry in edges.EnumerateArray())
                {
                    // from and to are accepted as aliases. An entry missing either id is dropped
                    // here and left for ValidatePolicy to report.
                    var nodeId = StringProp(entry, "nodeId") ?? StringProp(entry, "from");
                    var targetNodeId = StringProp(entry, "targetNodeId") ?? StringProp(entry, "to");
                    if (!string.IsNullOrWhiteSpace(nodeId) && !string.IsNullOrWhiteSpace(targetNodeId))
                    {
                        writer.WriteStartObject();
                        writer.WriteString("nodeId", nodeId);
                        writer.WriteString("targetNodeId", targetNodeId);
                        writer.WriteEndObject();
                    }
                }
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Resolves the explicit compensation target for one node, if any. A
    /// node may declare <c>compensation.targetNodeId</c>, or a graph-level
    /// <c>policies.compensation.edges</c> entry may map the node to its
    /// compensator. Null means the node has no explicit compensation.
    /// </summary>
    /// <param name="node">Node producer property object.</param>
    /// <param name="graph">Graph producer property object (optional).</param>
    public static string? ResolveTarget(JsonElement node, JsonElement? graph)
    {
        var declared = ObjectProp(node, "compensation");
        // A node's own declaration wins over graph edges.
        if (declared is { } d && StringProp(d, "targetNodeId") is { } targetNodeId && !string.IsNullOrWhiteSpace(targetNodeId))
        {
            return targetNodeId;
        }
        var normalized = NormalizePolicy(graph);
        if (normalized.TryGetProperty("edges", out var edges) && edges.ValueKind == JsonValueKind.Array)
        {
            var nodeId = StringProp(node, "id");
            foreach (var edge in edges.EnumerateArray())
            {
                // The first edge for the node wins. A node without a string id never matches,
                // because normalized edges always carry one.
                if (StringProp(edge, "nodeId") == nodeId)
                {
                    return StringProp(edge, "targetNodeId");
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Validates graph-level and node-level compensation declarations as
    /// structured diagnostics. Reports eligibility/targets rather than
    /// throwing so graph validation can reject malformed compensation
    /// declarations before any run. Compensation is best-effort saga recovery
    /// and is rejected when authored as if it were ACID.
    /// </summary>
    /// <param name="path">Pointer-shaped path prefix for diagnostics.</param>
    public static void ValidateGraph(JsonElement graph, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (graph.ValueKind != JsonValueKind.Object)
        {
            return;
        }
        // The index is built first so policy edges and declarations can be checked against every
        // node id, including nodes declared later. A repeated id keeps the last node.
        var byId = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        if (graph.TryGetProperty("nodes", out var nodes) && nodes.ValueKind == JsonValueKind.Array)
        {
            foreach (var node in nodes.EnumerateArray())
            {
                if (StringProp(node, "id") is { } id)
                {
                    byId[id] = node;
                }
            }
        }
        if (graph.TryGetProperty("policies", out var policies) && policies.ValueKind == JsonValueKind.Object
            && policies.TryGetProperty("compensation", out var policy) && policy.ValueKind != JsonValueKind.Undefined)
        {
            ValidatePolicy(policy, path + "/policies/compensation", diagnostics, byId);
        }
        if (graph.TryGetProperty("nodes", out nodes) && nodes.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            foreach (var node in nodes.EnumerateArray())
            {
                // The index counts every array entry, non-objects too, so the path matches the
                // array position.
                var nodePath = path + "/nodes/" + index + "/compensation";
                index++;
                if (node.ValueKind == JsonValueKind.Object
                    && node.TryGetProperty("compensation", out var compensation)
                    && compensation.ValueKind != JsonValueKind.Undefined)
                {
                    ValidateDeclaration(node, nodePath, diagnostics, byId, graph);
                }
            }
        }
    }

    /// <summary>Validates a graph compensation policy object (with optional id index for edges).</summary>
    public static void ValidatePolicy(JsonElement policy, string path, List<WorkflowDiagnostic> diagnostics, IReadOnlyDictionary<string, JsonElement>? byId = null)
    {
        if (policy.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            diagnostics.Add(Error(
                "invalid_compensation_policy",
                "policies.compensation must be an object.",
                path));
            return;
        }
        if (policy.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error(
                "invalid_compensation_policy",
                "policies.compensation must be an object.",
                path));
            return;
        }
        RejectAcidLanguage(policy, path, diagnostics);
        var order = StringProp(policy, "order");
        if (order is not null && !Orders.Contains(order))
        {
            diagnostics.Add(Error(
                "unknown_compensation_order",
                "Compensation order must be reverse (declaration/execution) or graph (explicit compensation edges). Not an ACID rollback.",
                path + "/order"));
        }
        // An empty edges array counts as no edges, so graph order with [] is reported.
        var hasEdges = policy.TryGetProperty("edges", out var edges)
            && edges.ValueKind == JsonValueKind.Array
            && edges.GetArrayLength() > 0;
        if (order == "graph" && !hasEdges)
        {
            diagnostics.Add(Error(
                "missing_compensation_graph",
                "Graph-defined compensation requires policies.compensation.edges.",
                path + "/edges"));
        }
        if (policy.TryGetProperty("edges", out edges) && edges.ValueKind == JsonValueKind.Array)
        {
            var edgeIndex = 0;
            foreach (var edge in edges.EnumerateArray())
            {
                var edgePath = path + "/edges/" + edgeIndex;
                edgeIndex++;
                if (edge.ValueKind != JsonValueKind.Object)
                {
                    diagnostics.Add(Error(
                        "invalid_compensation_edge",
                        "Compensation edges must be objects.",
                        edgePath));
                    continue;
                }
                RejectAcidLanguage(edge, edgePath, diagnostics);
                var nodeId = StringProp(edge, "nodeId") ?? StringProp(edge, "from");
                var targetNodeId = StringProp(edge, "targetNodeId") ?? StringProp(edge, "to");
                if (string.IsNullOrWhiteSpace(nodeId))
                {
                    diagnostics.Add(Error(
                        "missing_compensation_edge_node",
                        "Compensation edge requires nodeId (or from).",
                        edgePath + "/nodeId"));
                }
                else if (byId is not null && byId.Count > 0 && !byId.ContainsKey(nodeId))
                {
                    diagnostics.Add(Error(
                        "unknown_compensation_edge_node",
                        "Compensation edge nodeId '" + nodeId + "' does not match a node id.",
                        edgePath + "/nodeId"));
                }
                if (string.IsNullOrWhiteSpace(targetNodeId))
                {
                    diagnostics.Add(Error(
                        "missing_compensation_target",
                        "Compensation edge requires targetNodeId (or to).",
                        edgePath + "/targetNodeId"));
                }
                else if (nodeId is not null && string.Equals(targetNodeId, nodeId, StringComparison.Ordinal))
                {
                    diagnostics.Add(Error(
                        "compensation_self_target",
                        "A node cannot compensate itself.",
                        edgePath + "/targetNodeId"));
                }
                else if (byId is not null && byId.Count > 0 && !byId.ContainsKey(targetNodeId))
                {
                    diagnostics.Add(Error(
                        "unknown_compensation_target",
                        "compensation target '" + targetNodeId + "' does not match a node id.",
                        edgePath + "/targetNodeId"));
                }
            }
        }
    }

    /// <summary>Validates one node's compensation declaration (target/eligibility).</summary>
    public static void ValidateDeclaration(JsonElement node, string path, List<WorkflowDiagnostic> diagnostics, IReadOnlyDictionary<string, JsonElement>? byId = null, JsonElement? graph = null)
    {
        if (!node.TryGetProperty("compensation", out var compensation) || compensation.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return;
        }
        if (compensation.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error(
                "invalid_compensation",
                "compensation must be an object.",
                path));
            return;
        }
        RejectAcidLanguage(compensation, path, diagnostics);
        var kind = StringProp(node, "kind");
        if (!IsCompensatableNodeKind(kind))
        {
            diagnostics.Add(Error(
                "ineligible_compensation_node",
                "Node kind '" + kind + "' cannot declare compensation. Only eligible side-effect actions may participate in a saga.",
                path));
        }
        var declaredTarget = StringProp(compensation, "targetNodeId");
        // A target reached through graph edges satisfies the requirement only when the graph is
        // passed in.
        var resolvedTarget = graph is { } g ? ResolveTarget(node, g) : null;
        if (string.IsNullOrWhiteSpace(declaredTarget) && string.IsNullOrWhiteSpace(resolvedTarget))
        {
            diagnostics.Add(Error(
                "missing_compensation_target",
                "compensation.targetNodeId is required so saga recovery targets an explicit action.",
                path + "/targetNodeId"));
        }
        else if (!string.IsNullOrWhiteSpace(declaredTarget)
            && string.Equals(declaredTarget, StringProp(node, "id"), StringComparison.Ordinal))
        {
            diagnostics.Add(Error(
                "compensation_self_target",
                "A node cannot compensate itself.",
                path + "/targetNodeId"));
        }
        else if (!string.IsNullOrWhiteSpace(declaredTarget) && byId is not null && byId.Count > 0)
        {
            if (!byId.TryGetValue(declaredTarget, out var target))
            {
                diagnostics.Add(Error(
                    "unknown_compensation_target",
                    "compensation.targetNodeId '" + declaredTarget + "' does not match a node id.",
                    path + "/targetNodeId"));
            }
            else if (!IsCompensatableNodeKind(StringProp(target, "kind")))
            {
                diagnostics.Add(Error(
                    "ineligible_compensation_target",
                    "compensation.targetNodeId must reference an eligible side-effect action.",
                    path + "/targetNodeId"));
            }
        }
        var declaredOrder = StringProp(compensation, "order");
        if (declaredOrder is not null && !Orders.Contains(declaredOrder))
        {
            diagnostics.Add(Error(
                "unknown_compensation_order",
                "Compensation order must be reverse or graph. Compensation is not an ACID rollback.",
                path + "/order"));
        }
    }

    /// <summary>
    /// Side-effect nodes in declaration order, deduped by stable id. A node
    /// with an explicit compensation target is a compensator, not a forward
    /// node.
    /// </summary>
    /// <param name="graph">Graph producer property object.</param>
    public static IReadOnlyList<JsonElement> SagaForwardNodes(JsonElement graph)
    {
        var results = new List<JsonElement>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (graph.ValueKind != JsonValueKind.Object
            || !graph.TryGetProperty("nodes", out var nodes)
            || nodes.ValueKind != JsonValueKind.Array)
        {
            return results;
        }
        // The first pass gathers every compensation target, so a node that undoes another is never
        // treated as a forward effect, wherever it appears.
        foreach (var node in nodes.EnumerateArray())
        {
            var targetNodeId = ResolveTarget(node, graph);
            if (!string.IsNullOrWhiteSpace(targetNodeId))
            {
                seen.Add(targetNodeId);
            }
        }
        foreach (var node in nodes.EnumerateArray())
        {
            var id = StringProp(node, "id");
            if (id is not null && !seen.Contains(id)
                && (ObjectProp(node, "compensation") is not null || IsCompensatableNodeKind(StringProp(node, "kind"))))
            {
                // Clone keeps the element valid after the caller's document is disposed.
                results.Add(node.Clone());
            }
        }
        return results;
    }

    /// <summary>
    /// Compensation plan steps in execution order. Reverse-order plans order
    /// acknowledged-effect receipts in reverse declaration order; graph-order
    /// plans follow explicit compensation edges (only for acknowledged
    /// effects). Acknowledged receipts not yet compensated are candidates;
    /// receipts already marked completed/resolved/skipped are not. No
    /// execution beyond deciding which steps still need compensation.
    /// </summary>
    /// <param name="graph">Graph producer property object.</param>
    /// <param name="receipts">Effect receipt rows.</param>
    /// <param name="order">Optional explicit order override.</param>
    public static IReadOnlyList<CompensationPlanStep> Plan(JsonElement graph, IReadOnlyList<JsonElement> receipts, string? order = null)
    {
        var policy = NormalizePolicy(graph);
        string path;
        // An unrecognized override is ignored rather than rejected. NormalizePolicy always writes
        // a valid order, so the next branch applies whenever the override is absent or unknown.
        if (order is not null && Orders.Contains(order))
        {
            path = order!;
        }
        else if (StringProp(policy, "order") is { } p)
        {
            path = p;
        }
        else
        {
            path = DefaultOrder;
        }
        // Declaration positions of node ids drive reverse ordering. For a repeated id, IndexOf
        // returns its first position.
        var nodeOrder = new List<string>();
        if (graph.ValueKind == JsonValueKind.Object
            && graph.TryGetProperty("nodes", out var nodes)
            && nodes.ValueKind == JsonValueKind.Array)
        {
            foreach (var node in nodes.EnumerateArray())
            {
                if (StringProp(node, "id") is { } id)
                {
                    nodeOrder.Add(id);
                }
            }
        }
        // Failed, needs-intervention and outcome-unknown compensations stay candidates, so a later
        // pass tries them again. Only completed, resolved and skipped are final here.
        var effects = receipts.Where(row => StringProp(row, "effectStatus") == "completed" && StringProp(row, "compensationStatus") is not ("completed" or "resolved" or "skipped")).ToList();
        if (path == "graph")
        {
            var results = new List<CompensationPlanStep>();
            if (policy.TryGetProperty("edges", out var edges) && edges.ValueKind == JsonValueKind.Array)
            {
                foreach (var edge in edges.EnumerateArray())
                {
                    // NormalizePolicy only emits edges with both ids non-blank, so nodeId is
                    // present. Steps follow the order of the edge list, and only an edge whose
                    // node has a candidate receipt becomes a step.
                    var nodeId = StringProp(edge, "nodeId")!;
                    var match = effects.FirstOrDefault(row => StringProp(row, "nodeId") == nodeId);
                    // FirstOrDefault yields a default element of Undefined kind when no receipt
                    // matches.
                    if (match.ValueKind == JsonValueKind.Object && nodeId is not null)
                    {
                        // The edge's target wins over the target recorded on the receipt.
                        results.Add(new CompensationPlanStep(
                            NodeId: nodeId,
                            TargetNodeId: StringProp(edge, "targetNodeId") ?? StringProp(match, "targetNodeId") ?? ""));
                    }
                }
            }
            return results;
        }
        // OrderByDescending is stable, so receipts with equal keys keep their input order. Nodes
        // missing from the graph get int.MinValue and are compensated last. With nodes a, b, c and
        // acknowledged receipts for a and c, the plan is c then a.
        return effects.OrderByDescending(row =>
            {
                var nodeId = StringProp(row, "nodeId");
                var index = nodeId is null ? -1 : nodeOrder.IndexOf(nodeId);
                return index >= 0 ? index : int.MinValue;
            })
            .Select(row => new CompensationPlanStep(
                NodeId: StringProp(row, "nodeId") ?? "",
                TargetNodeId: StringProp(row, "targetNodeId") ?? ""))
            .Where(step => !string.IsNullOrWhiteSpace(step.NodeId))
            .ToArray();
    }

    /// <summary>
    /// Classifies one compensation attempt into a durable compensation
    /// status, a classification, a public outcome, and a visibility flag, so
    /// an operator can distinguish a genuine failure from an unknown outcome
    /// without reading raw logs.
    /// </summary>
    /// <param name="error">
    /// Typed error producer property object (<c>ErrorEnvelope</c>); may be
    /// <c>null</c>.
    /// </param>
    /// <param name="outcome">
    /// One of <c>success</c>, <c>failed</c>, or <c>outcome-unknown</c>.
    /// </param>
    public static CompensationClassification ClassifyFailure(JsonElement? error, string outcome)
    {
        if (outcome == "success")
        {
            return new CompensationClassification("completed", "completed", false, false);
        }
        var category = error is { } e1 && e1.ValueKind == JsonValueKind.Object ? StringProp(e1, "category") : null;
        var code = error is { } e2 && e2.ValueKind == JsonValueKind.Object ? StringProp(e2, "code") : null;
        // An unknown outcome is checked before retryability, so an error flagged as
        // outcome-unknown is reported as unknown whatever IsErrorRetryable would say. Any outcome
        // string other than success or outcome-unknown is treated as a failure.
        if (outcome == "outcome-unknown" || category == "outcome-unknown" || code == "outcome_unknown")
        {
            return new CompensationClassification("outcome-unknown", "outcome-unknown", true, false);
        }
        // Retryable errors map to compensation status "failed", which Plan keeps as a candidate.
        // Every other failure maps to "needs-intervention".
        if (WorkflowVNextRetry.IsErrorRetryable(error, null))
        {
            return new CompensationClassification("retryable", "failed", true, true);
        }
        return new CompensationClassification("not-retryable", "needs-intervention", true, false);
    }

    /// <summary>
    /// Execute-with-compensation: realize a small DAG of effects, record one
    /// acknowledged-effect receipt per eligible side-effect step, and when
    /// an effect fails, plan compensation in reverse (or graph) order and
    /// invoke an injected compensator for each acknowledged effect not
    /// already compensated. Returns an ordered receipt list, durable
    /// attempt numbers, and a public outcome (<c>success</c>,
    /// <c>outcome-unknown</c>, or <c>failed</c>), plus whether compensation
    /// completed, whether any outcome remains unknown, and whether any step
    /// needs operator intervention.
    /// </summary>
    /// <remarks>
    /// Compensation is best-effort and not ACID: an already-acknowledged
    /// external action cannot be "unwritten" by the runtime, and this never
    /// touches a database transaction. This helper only sequences injected
    /// callbacks and stores receipts; <paramref name="execute"/> and
    /// <paramref name="compensate"/> may wrap any effect transport they like.
    /// </remarks>
    /// <param name="runId">Durable run identifier.</param>
    /// <param name="graph">Graph producer property object.</param>
    /// <param name="execute">
    /// Inject to actually run a forward effect for one
    /// <see cref="CompensationWork"/>; return a
    /// <see cref="CompensationEvalResult"/>. The caller owns durable
    /// storage, retry-policy, and effect transport; this library only
    /// invokes it and observes the result.
    /// </param>
    /// <param name="compensate">
    /// Inject to run a compensation step for the forward effect of a node.
    /// A compensator should verify-then-act or otherwise be idempotent on its
    /// external target.
    /// </param>
    /// <param name="store">
    /// Optional injected compensation store (so operator retry can resume
    /// from a durable checkpoint after an early return). Defaults to a fresh
    /// in-memory store.
    /// </param>
    /// <param name="now">Optional injected clock (milliseconds since epoch).</param>
    /// <param name="cancellationToken">Token passed to the injected callbacks.</param>
    public static async Task<CompensationExecutionResult> ExecuteAsync(
        string runId,
        JsonElement graph,
        Func<CompensationWork, CancellationToken, Task<CompensationEvalResult>> execute,
        Func<CompensationWork, CancellationToken, Task<CompensationEvalResult>> compensate,
        InMemoryCompensationStore? store = null,
        Func<long>? now = null,
        CancellationToken cancellationToken = default)
    {
        var diagnostics = new List<WorkflowDiagnostic>();
        ValidateGraph(graph, "/graph", diagnostics);
        var attemptStore = store ?? CreateStore();
        // Validation runs before any callback, so an invalid graph never executes an effect. Only
        // the first diagnostic is reported, and Receipts still lists rows already in the store for
        // this run.
        if (diagnostics.Count > 0)
        {
            return new CompensationExecutionResult(
                Outcome: "failed",
                Receipts: attemptStore.List(runId),
                CompensatedNodeIds: Array.Empty<string>(),
                CompensationComplete: false,
                UnknownOutcome: false,
                NeedsIntervention: false,
                Reason: diagnostics[0].Code,
                Error: TypedError("validation", diagnostics[0].Code, diagnostics[0].Message),
                Semantics: Semantics);
        }
        // The default clock is Unix time in milliseconds, the same unit as an injected clock.
        var stamp = now ?? (static () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        var byId = IndexNodes(graph);
        var forwardSteps = SagaForwardNodes(graph);
        string? failedReason = null;

        foreach (var node in forwardSteps)
        {
            var nodeId = StringProp(node, "id")!;
            var existing = attemptStore.Get(runId, nodeId);
            // Completed effects are never executed again, so a call with the same store resumes
            // after the last acknowledged step.
            if (StringProp(existing, "effectStatus") == "completed")
            {
                // An effect whose compensation has begun stops the forward loop, so the run does
                // not report success over an undone step.
                if (StringProp(existing, "compensationStatus") is null or "none")
                {
                    continue;
                }
                failedReason = "effect-compensated";
                break;
            }
            // An effect left claimed by an earlier call may or may not have reached its target. It
            // is not executed again, only marked unknown and visible. The forward loop then stops,
            // so compensation is planned from what is known.
            if (StringProp(existing, "effectStatus") == "claimed")
            {
                attemptStore.Put(PatchReceipt(existing!.Value, writer =>
                {
                    writer.WriteBoolean("incomplete", true);
                    writer.WriteBoolean("unknown", true);
                    writer.WriteBoolean("visible", true);
                    writer.WriteString("outcome", StringProp(existing, "outcome") ?? "outcome-unknown");
                }));
                failedReason = "effect-incomplete";
                break;
            }
            var attemptNumber = IntProp(existing, "attemptNumber") ?? 1;
            var targetNodeId = ResolveTarget(node, graph);
            // Claimed is written before execute runs, so an interruption leaves evidence that the
            // effect may have happened. An existing receipt id and attempt number are reused, so a
            // rerun after a failed effect keeps the same idempotency key, for example "r1:n1:1".
            attemptStore.Put(WriteReceipt(
                StringProp(existing, "id") ?? "wreceipt_" + runId + "_" + nodeId,
                runId,
                nodeId,
                targetNodeId,
                attemptNumber,
                "claimed",
                outcome: null,
                compensationStatus: "none",
                compensationAttemptNumber: 0,
                idempotencyKey: EffectReceiptKey(runId, nodeId, attemptNumber),
                compensationKey: null,
                incomplete: true,
                unknown: false,
                visible: true));
            var eval = await execute(
                new CompensationWork(runId, nodeId, node, targetNodeId is not null && byId.TryGetValue(targetNodeId, out var target) ? target : null, targetNodeId, attemptNumber, "effect", attemptStore.Get(runId, nodeId)),
                cancellationToken);
            if (eval.Outcome == "success")
            {
                attemptStore.Put(PatchReceipt(attemptStore.Get(runId, nodeId)!.Value, writer =>
                {
                    writer.WriteString("effectStatus", "completed");
                    writer.WriteString("outcome", "success");
                    writer.WriteBoolean("incomplete", false);
                    writer.WriteBoolean("unknown", false);
                    writer.WriteBoolean("visible", false);
                    writer.WriteNumber("acknowledgedAt", stamp());
                    if (eval.ExternalRef is not null)
                    {
                        writer.WriteString("externalRef", eval.ExternalRef);
                    }
                    if (eval.Output is { } output)
                    {
                        writer.WritePropertyName("output");
                        output.WriteTo(writer);
                    }
                }));
            }
            else if (eval.Outcome == "outcome-unknown")
            {
                attemptStore.Put(PatchReceipt(attemptStore.Get(runId, nodeId)!.Value, writer =>
                {
                    // The effect stays claimed rather than completed, so Plan does not try to undo
                    // it. A later call takes the claimed branch instead of running it again.
                    writer.WriteString("effectStatus", "claimed");
                    writer.WriteString("outcome", "outcome-unknown");
                    writer.WriteBoolean("incomplete", true);
                    writer.WriteBoolean("unknown", true);
                    writer.WriteBoolean("visible", true);
                    if (eval.Error is { } err)
                    {
                        writer.WritePropertyName("error");
                        err.WriteTo(writer);
                    }
                }));
                failedReason = "effect-unknown";
                break;
            }
            else
            {
                attemptStore.Put(PatchReceipt(attemptStore.Get(runId, nodeId)!.Value, writer =>
                {
                    // Nothing was acknowledged, so both the effect and its compensation are marked
                    // skipped. Plan only considers completed effects and will not pick this row.
                    writer.WriteString("effectStatus", "skipped");
                    writer.WriteString("outcome", eval.Outcome);
                    writer.WriteString("compensationStatus", "skipped");
                    writer.WriteBoolean("incomplete", false);
                    writer.WriteBoolean("unknown", false);
                    writer.WriteBoolean("visible", true);
                    if (eval.Error is { } failure)
                    {
                        writer.WritePropertyName("error");
                        failure.WriteTo(writer);
                    }
                }));
                failedReason = "effect-failed";
                break;
            }
        }

        // With no failure nothing is compensated. CompensationComplete is false here because no
        // compensation was needed, not because it failed.
        if (failedReason is null)
        {
            return new CompensationExecutionResult(
                Outcome: "success",
                Receipts: attemptStore.List(runId),
                CompensatedNodeIds: Array.Empty<string>(),
                CompensationComplete: false,
                UnknownOutcome: false,
                NeedsIntervention: false,
                Reason: "success",
                Error: null,
                Semantics: Semantics);
        }

        var policy = NormalizePolicy(graph);
        var order = StringProp(policy, "order") ?? DefaultOrder;
        // Plan reads every receipt stored for the run, including ones acknowledged by earlier
        // calls with the same store.
        var plan = Plan(graph, attemptStore.List(runId), order);
        foreach (var step in plan)
        {
            await CompensateStepAsync(runId, graph, step, byId, compensate, attemptStore, stamp, force: false, cancellationToken);
        }
        var after = attemptStore.List(runId);
        // All rows of the run are scanned, so an effect left unknown by the forward loop also
        // keeps CompensationComplete false.
        var incomplete = after.Any(row => BoolProp(row, "incomplete"));
        var unknownOutcome = after.Any(row => BoolProp(row, "unknown"));
        var needsIntervention = after.Any(row => StringProp(row, "compensationStatus") == "needs-intervention");
        // After a forward failure the outcome is never success, even when every compensation
        // completed.
        var outcome = unknownOutcome ? "outcome-unknown" : "failed";
        return new CompensationExecutionResult(
            Outcome: outcome,
            Receipts: after,
            CompensatedNodeIds: plan.Select(step => step.NodeId).ToArray()!,
            CompensationComplete: !incomplete,
            UnknownOutcome: unknownOutcome,
            NeedsIntervention: needsIntervention,
            Reason: failedReason,
            Error: null,
            Semantics: Semantics);
    }

    /// <summary>
    /// Operator retry: re-run one compensation for the same node, reusing its
    /// checkpoint. Resumes deterministically from the last recorded state
    /// (an already compensated acknowledged effect is
    /// <c>already-compensated</c>), records each attempt as an audit row,
    /// and never erases the failure history.
    /// </summary>
    /// <param name="runId">Durable run identifier.</param>
    /// <param name="nodeId">Acknowledged effect node id to compensate.</param>
    /// <param name="graph">Graph producer property object.</param>
    /// <param name="compensate">Injected compensator (see <see cref="ExecuteAsync"/>).</param>
    /// <param name="store">Injected compensation store holding the durable checkpoint.</param>
    /// <param name="actor">Operator identity for audit (defaults to <c>"operator"</c>).</param>
    /// <param name="reason">Operator reason for audit (defaults to <c>"retry compensation"</c>).</param>
    /// <param name="now">Optional injected clock (milliseconds since epoch).</param>
    /// <param name="cancellationToken">Token passed to the injected compensator.</param>
    public static async Task<CompensationOperatorResult> RetryAsync(
        string runId,
        string nodeId,
        JsonElement graph,
        Func<CompensationWork, CancellationToken, Task<CompensationEvalResult>> compensate,
        InMemoryCompensationStore store,
        string? actor = null,
        string? reason = null,
        Func<long>? now = null,
        CancellationToken cancellationToken = default)
    {
        var receipt = store.Get(runId, nodeId);
        if (receipt is null)
        {
            return new CompensationOperatorResult("failed", "unknown_compensation_receipt", null, false, false, null, Semantics);
        }
        // Only an acknowledged effect has something to undo. For any other effect status the
        // receipt's own outcome is returned and no audit row is written.
        if (StringProp(receipt, "effectStatus") != "completed")
        {
            return new CompensationOperatorResult(
                StringProp(receipt, "outcome") ?? "failed",
                "effect-not-acknowledged",
                receipt,
                Compensated: false,
                Visible: true,
                Audit: null,
                Semantics);
        }
        var current = StringProp(receipt, "compensationStatus");
        if (current is "completed" or "resolved")
        {
            return new CompensationOperatorResult("success", "already-compensated", receipt, Compensated: true, Visible: false, Audit: null, Semantics);
        }
        var stamp = now ?? (static () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // The audit row is appended before the compensator is invoked, so the attempt is recorded
        // even if the compensator throws.
        store.AppendAudit(JsonWrite(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("runId", runId);
            writer.WriteString("nodeId", nodeId);
            writer.WriteString("action", "retry");
            writer.WriteString("actor", string.IsNullOrWhiteSpace(actor) ? "operator" : actor!);
            writer.WriteString("reason", string.IsNullOrWhiteSpace(reason) ? "retry compensation" : reason!);
            writer.WriteNumber("at", stamp());
            writer.WriteString("note", Semantics.Summary);
            writer.WriteEndObject();
        }));
        var byId = IndexNodes(graph);
        // force lets an operator re-run steps the automatic pass leaves alone, such as a stuck
        // claim or an unknown outcome.
        await CompensateStepAsync(runId, graph, new CompensationPlanStep(nodeId, StringProp(receipt, "targetNodeId") ?? ""), byId, compensate, store, stamp, force: true, cancellationToken);
        var after = store.Get(runId, nodeId);
        var status = StringProp(after, "compensationStatus");
        // A completed status maps to success. An unknown row maps to outcome-unknown, and anything
        // else, including needs-intervention, maps to failed.
        return new CompensationOperatorResult(
            status == "completed" ? "success" : BoolProp(after, "unknown") ? "outcome-unknown" : "failed",
            "operator-retry",
            after,
            Compensated: status == "completed",
            Visible: BoolProp(after, "visible"),
            Audit: store.Audit(runId),
            Semantics);
    }

    /// <summary>
    /// Operator resolve: declare an outcome-unknown or timed-out compensation
    /// resolved, by an identified operator and with an identified reason.
    /// Resolution is recorded visibly (so an external dashboard or reconciler
    /// can consume it as an observation, not an assumption that the world was
    /// made safe).
    /// </summary>
    /// <param name="runId">Durable run identifier.</param>
    /// <param name="nodeId">Acknowledged effect node id.</param>
    /// <param name="store">Injected compensation store holding the checkpoint and receipt.</param>
    /// <param name="actor">Required operator identity.</param>
    /// <param name="reason">Required operator resolution reason.</param>
    /// <param name="now">Optional injected clock (milliseconds since epoch).</param>
    public static CompensationOperatorResult Resolve(string runId, string nodeId, InMemoryCompensationStore store, string actor, string reason, Func<long>? now = null)
    {
        // Actor and reason are checked before the store is touched, so a refused request leaves no
        // audit row.
        if (string.IsNullOrWhiteSpace(actor))
        {
            return new CompensationOperatorResult("failed", "missing_compensation_actor", null, false, false, null, Semantics);
        }
        if (string.IsNullOrWhiteSpace(reason))
        {
            return new CompensationOperatorResult("failed", "missing_compensation_resolution", null, false, false, null, Semantics);
        }
        var receipt = store.Get(runId, nodeId);
        if (receipt is null)
        {
            return new CompensationOperatorResult("failed", "unknown_compensation_receipt", null, false, false, null, Semantics);
        }
        // Only a completed compensation blocks resolution. An already resolved receipt is resolved
        // again and gains another audit row, and the effect status is not checked.
        if (StringProp(receipt, "compensationStatus") == "completed")
        {
            return new CompensationOperatorResult("success", "already-compensated", receipt, Compensated: true, Visible: false, Audit: null, Semantics);
        }
        var at = (now ?? (static () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()))();
        var auditEntry = JsonWrite(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("runId", runId);
            writer.WriteString("nodeId", nodeId);
            writer.WriteString("action", "resolve");
            writer.WriteString("actor", actor);
            writer.WriteString("reason", reason);
            writer.WriteNumber("at", at);
            writer.WriteString("note", "Operator resolved compensation. The original acknowledged effect remains; this is not an ACID rollback.");
            writer.WriteEndObject();
        });
        // The audit row is written before the receipt is patched.
        store.AppendAudit(auditEntry);
        var resolved = store.Put(PatchReceipt(receipt!.Value, writer =>
        {
            // Resolved is final for Plan. Clearing unknown and incomplete keeps this row from
            // marking a later ExecuteAsync result as unknown or incomplete.
            writer.WriteString("compensationStatus", "resolved");
            writer.WriteString("compensationOutcome", "resolved");
            writer.WriteBoolean("incomplete", false);
            writer.WriteBoolean("unknown", false);
            writer.WriteBoolean("visible", true);
            writer.WriteNumber("resolvedAt", at);
            writer.WriteString("resolvedBy", actor);
            writer.WriteString("resolveReason", reason);
        }));
        // Compensated stays false because resolution records an operator decision, not a
        // successful inverse.
        return new CompensationOperatorResult("resolved", "operator-resolve", resolved, Compensated: false, Visible: true, Audit: store.Audit(runId), Semantics);
    }

    /// <summary>
    /// This runs one plan step against its receipt. It returns without effect when there is no
    /// receipt or the effect was not acknowledged, whether or not force is set.
    /// </summary>
    private static async Task CompensateStepAsync(
        string runId,
        JsonElement graph,
        CompensationPlanStep step,
        IReadOnlyDictionary<string, JsonElement> byId,
        Func<CompensationWork, CancellationToken, Task<CompensationEvalResult>> compensate,
        InMemoryCompensationStore store,
        Func<long> stamp,
        bool force,
        CancellationToken cancellationToken)
    {
        var receipt = store.Get(runId, step.NodeId);
        if (receipt is null || StringProp(receipt, "effectStatus") != "completed")
        {
            return;
        }
        var current = StringProp(receipt, "compensationStatus");
        // force skips this guard and the claimed guard below. RetryAsync has already returned for
        // completed and resolved, so a forced call re-invokes the compensator for skipped, failed,
        // needs-intervention, outcome-unknown or a stuck claimed status.
        if (!force && current is "completed" or "resolved" or "skipped")
        {
            return;
        }
        // A claimed status seen outside a forced retry means an earlier attempt was claimed but
        // its result was never recorded, so whether the inverse ran is unknown. The row is marked
        // outcome-unknown and the compensator is not called again automatically.
        if (!force && current == "claimed")
        {
            store.Put(PatchReceipt(receipt!.Value, writer =>
            {
                writer.WriteBoolean("incomplete", true);
                writer.WriteBoolean("unknown", true);
                writer.WriteBoolean("visible", true);
                writer.WriteString("compensationOutcome", "outcome-unknown");
                writer.WriteString("compensationStatus", "outcome-unknown");
                writer.WriteString("compensationClassification", "outcome-unknown");
            }));
            return;
        }
        var attemptNumber = (IntProp(receipt, "compensationAttemptNumber") ?? 0) + 1;
        // The claim is persisted before the compensator runs, so an interruption leaves "claimed"
        // on the receipt for the next pass to detect. The attempt number grows by one per claim:
        // for run "r1" and node "n1", a receipt at 1 becomes 2 with key "r1:n1:compensate:2".
        store.Put(PatchReceipt(receipt!.Value, writer =>
        {
            writer.WriteString("compensationStatus", "claimed");
            writer.WriteNumber("compensationAttemptNumber", attemptNumber);
            writer.WriteString("compensationIdempotencyKey", CompensationReceiptKey(runId, step.NodeId, attemptNumber));
            writer.WriteBoolean("incomplete", true);
            writer.WriteBoolean("visible", true);
        }));
        byId.TryGetValue(step.NodeId, out var node);
        // An empty TargetNodeId finds no node, so the compensator receives a null target.
        byId.TryGetValue(step.TargetNodeId, out var target);
        var eval = await compensate(
            new CompensationWork(
                runId,
                step.NodeId,
                node.ValueKind == JsonValueKind.Object ? node : default,
                target.ValueKind == JsonValueKind.Object ? target : null,
                step.TargetNodeId,
                attemptNumber,
                "compensate",
                store.Get(runId, step.NodeId)),
            cancellationToken);
        var classified = ClassifyFailure(eval.Error, eval.Outcome);
        // The receipt is read again after the await, so the patch builds on the claimed row rather
        // than on the copy taken before the claim.
        store.Put(PatchReceipt(store.Get(runId, step.NodeId)!.Value, writer =>
        {
            writer.WriteString("compensationStatus", classified.CompensationStatus);
            writer.WriteString("compensationOutcome", eval.Outcome == "success" ? "success" : eval.Outcome);
            writer.WriteString("compensationClassification", classified.Classification);
            // ClassifyFailure never returns claimed, so only an unknown outcome keeps the row
            // incomplete. Failed and needs-intervention rows count as complete and show up through
            // compensationStatus instead.
            writer.WriteBoolean("incomplete", classified.CompensationStatus is "outcome-unknown" or "claimed");
            writer.WriteBoolean("unknown", classified.Classification == "outcome-unknown");
            writer.WriteBoolean("visible", classified.Visible);
            if (classified.CompensationStatus == "completed")
            {
                writer.WriteNumber("compensatedAt", stamp());
            }
            if (eval.Error is { } err)
            {
                writer.WritePropertyName("compensationError");
                err.WriteTo(writer);
            }
        }));
    }

    private static Dictionary<string, JsonElement> IndexNodes(JsonElement graph)
    {
        var result = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        if (graph.ValueKind != JsonValueKind.Object
            || !graph.TryGetProperty("nodes", out var nodes)
            || nodes.ValueKind != JsonValueKind.Array)
        {
            return result;
        }
        foreach (var node in nodes.EnumerateArray())
        {
            if (StringProp(node, "id") is { } id)
            {
                // A later duplicate id replaces an earlier one. Nodes are cloned so the index
                // outlives the caller's document.
                result[id] = node.Clone();
            }
        }
        return result;
    }

    private static void RejectAcidLanguage(JsonElement value, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            return;
        }
        // Only top-level properties are inspected. A key and its string value are checked
        // separately, so one property can add two diagnostics.
        foreach (var property in value.EnumerateObject())
        {
            if (ForbiddenAcidKeys.Contains(property.Name))
            {
                diagnostics.Add(Error(
                    "compensation_not_acid",
                    "Compensation is best-effort saga recovery, not an ACID rollback.",
                    path + "/" + property.Name));
            }
            if (property.Value.ValueKind == JsonValueKind.String && LooksLikeAcidClaim(property.Value.GetString()))
            {
                diagnostics.Add(Error(
                    "compensation_not_acid",
                    "Compensation is best-effort saga recovery, not an ACID rollback.",
                    path + "/" + property.Name));
            }
        }
    }

    private static bool LooksLikeAcidClaim(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }
        // A bare value such as " Rollback " matches after trimming, ignoring case. "rollback plan"
        // does not, because the pattern needs acid and rollback together or one of the fixed
        // phrases.
        if (ForbiddenAcidKeys.Contains(value.Trim()))
        {
            return true;
        }
        return AcidClaim.IsMatch(value);
    }

    private static JsonElement WriteReceipt(
        string id,
        string runId,
        string nodeId,
        string? targetNodeId,
        int attemptNumber,
        string effectStatus,
        string? outcome,
        string compensationStatus,
        int compensationAttemptNumber,
        string idempotencyKey,
        string? compensationKey,
        bool incomplete,
        bool unknown,
        bool visible)
    {
        return JsonWrite(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("id", id);
            writer.WriteString("runId", runId);
            writer.WriteString("nodeId", nodeId);
            if (targetNodeId is not null)
            {
                writer.WriteString("targetNodeId", targetNodeId);
            }
            writer.WriteNumber("attemptNumber", attemptNumber);
            writer.WriteString("effectStatus", effectStatus);
            if (outcome is not null)
            {
                writer.WriteString("outcome", outcome);
            }
            writer.WriteString("compensationStatus", compensationStatus);
            writer.WriteNumber("compensationAttemptNumber", compensationAttemptNumber);
            writer.WriteString("idempotencyKey", idempotencyKey);
            if (compensationKey is not null)
            {
                writer.WriteString("compensationIdempotencyKey", compensationKey);
            }
            writer.WriteBoolean("incomplete", incomplete);
            writer.WriteBoolean("unknown", unknown);
            writer.WriteBoolean("visible", visible);
            // Every new receipt carries the saga markers, and PatchReceipt copies them forward.
            writer.WriteString("model", Semantics.Model);
            writer.WriteBoolean("acid", false);
            writer.WriteBoolean("transactional", false);
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// This returns a copy of current in which properties written by extra replace same-named ones.
    /// Patched properties come first, and the rest follow in their original order. current must be
    /// an object.
    /// </summary>
    private static JsonElement PatchReceipt(JsonElement current, Action<Utf8JsonWriter> extra)
    {
        return JsonWrite(writer =>
        {
            writer.WriteStartObject();
            var props = new HashSet<string>(StringComparer.Ordinal);
            using var buffer = new MemoryStream();
            using (var output = new Utf8JsonWriter(buffer))
            {
                output.WriteStartObject();
                extra(output);
                output.WriteEndObject();
            }
            // extra is written to its own buffer first so its property names are known before
            // current is copied.
            using (var temp = JsonDocument.Parse(buffer.ToArray()))
            {
                foreach (var property in temp.RootElement.EnumerateObject())
                {
                    property.WriteTo(writer);
                    props.Add(property.Name);
                }
                foreach (var property in current.EnumerateObject())
                {
                    if (!props.Contains(property.Name))
                    {
                        property.WriteTo(writer);
                    }
                }
                writer.WriteEndObject();
            }
        });
    }

    private static JsonElement JsonWrite(Action<Utf8JsonWriter> write)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            write(writer);
        }
        using var doc = JsonDocument.Parse(stream.ToArray());
        // Clone is needed because doc is disposed on return.
        return doc.RootElement.Clone();
    }

    private static JsonElement TypedError(string category, string code, string? message = null)
    {
        return JsonWrite(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("category", category);
            writer.WriteString("code", code);
            writer.WriteBoolean("retryable", false);
            writer.WriteString("source", "runtime");
            writer.WriteString("redaction", "none-required");
            // The message is dropped when it mentions secret, token or password, and is otherwise
            // cut to 500 characters.
            if (!string.IsNullOrWhiteSpace(message) && !message.Contains("secret", StringComparison.OrdinalIgnoreCase) && !message.Contains("token", StringComparison.OrdinalIgnoreCase) && !message.Contains("password", StringComparison.OrdinalIgnoreCase))
            {
                writer.WriteString("message", message![..Math.Min(500, message.Length)]);
            }
            writer.WriteEndObject();
        });
    }

    private static JsonElement? ObjectProp(JsonElement document, string name)
    {
        return document.ValueKind == JsonValueKind.Object && document.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Object
            ? p
            : null;
    }

    private static string? StringProp(JsonElement? document, string name)
    {
        if (document is not { ValueKind: JsonValueKind.Object } d)
        {
            return null;
        }
        // A property that is present but not a string reads as null.
        return d.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String
            ? p.GetString()
            : null;
    }

    private static int? IntProp(JsonElement? document, string name)
    {
        if (document is not { ValueKind: JsonValueKind.Object } d)
        {
            return null;
        }
        // A missing property yields null, and callers default it: 1 for effect attempts, 0 for
        // compensation attempts.
        return d.TryGetProperty(name, out var p) && p.TryGetInt32(out var v) ? v : null;
    }

    private static bool BoolProp(JsonElement? document, string name)
    {
        // Only a literal JSON true counts. A missing property or the string "true" reads as false.
        return document is { ValueKind: JsonValueKind.Object } d
            && d.TryGetProperty(name, out var p)
            && p.ValueKind == JsonValueKind.True;
    }

    private static WorkflowDiagnostic Error(string code, string message, string path)
    {
        return new WorkflowDiagnostic(code, message, "error", path);
    }
}
