/*
 * Helpers for a graph runner built on Microsoft.Agents.AI.Workflows. They recognise fork/join
 * shapes whose branches run straight from fork to join, wrap graph nodes and conditions as
 * executors that pass JSON envelopes (payload plus optional branch flag), and check linear node
 * kinds before execution. They also read and build envelopes, decide from a checkpoint whether
 * anything is still pending, and replay a plan's terminal output without calling node handlers.
 * Executors built by the Bind methods exchange envelopes made by CreateEnvelope and read back
 * through ReadPayload and ReadBranch.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Contracts.Workflow;
using Microsoft.Agents.AI.Workflows;

namespace Dramenex.Code.Server;

internal sealed partial class WorkflowVNextMafGraphRunner
{
    /// <summary>
    /// Succeeds only for a fork with at least two success edges, one join whose parallel.forkNodeId
    /// names the fork, and starts that each have exactly one incoming edge (from the fork) and one
    /// outgoing success edge (to that join). Example: F→A, F→B, A→J, B→J with J naming F yields a
    /// group of J with [A, B]. An extra edge C→J, or A also feeding X, returns false with group
    /// left null.
    /// </summary>
    private static bool TryGetDirectFirstSuccessBranches(
        WorkflowVNextGraphExecution.Plan plan,
        JsonElement fork,
        out FirstSuccessGroup? group)
    {
        group = null;
        if (!IsForkNode(fork)) return false;
        var forkId = ReadNodeId(fork);
        // Joins are matched by their forkNodeId back-reference, not by edges; zero or several
        // matches reject the shape below.
        var candidates = plan.Nodes.Where(node => IsJoinNode(node)
            && node.TryGetProperty("parallel", out var p)
            && p.TryGetProperty("forkNodeId", out var f)
            && f.ValueKind == JsonValueKind.String && f.GetString() == forkId).ToArray();
        if (candidates.Length is not 1) return false;
        var join = candidates[0];
        var starts = plan.Outgoing[forkId].Where(edge => edge.Port == "success")
            .Select(edge => plan.NodesById[edge.To]).ToArray();
        if (starts.Length < 2) return false;
        var startsById = starts.Select(ReadNodeId).ToHashSet(StringComparer.Ordinal);
        var incoming = plan.Incoming[ReadNodeId(join)];
        // The count check plus membership does not rule out two edges from one start; the
        // per-start loop does, because each start must have exactly one outgoing edge.
        if (incoming.Count != starts.Length || incoming.Any(edge =>
            !startsById.Contains(edge.From) || edge.Port != "success")) return false;
        foreach (var start in starts)
        {
            var id = ReadNodeId(start);
            if (plan.Incoming[id].Count != 1 || plan.Incoming[id][0].From != forkId ||
                plan.Outgoing[id].Count != 1 || plan.Outgoing[id][0].To != ReadNodeId(join) ||
                plan.Outgoing[id][0].Port != "success") return false;
        }
        group = new FirstSuccessGroup(join, starts);
        return true;
    }

    /// <summary>
    /// The node is cloned once so the closure keeps a JsonElement that outlives the graph's
    /// JsonDocument. Each call deep-clones payload, trigger and instance input, so the handler
    /// works on its own copies and cannot alter nodes still held by the envelope or the request.
    /// </summary>
    private static ExecutorBinding BindNode(
        JsonElement node,
        WorkflowVNextMafRunRequest request,
        WorkflowVNextMafNodeHandler nodeHandler)
    {
        var nodeSnapshot = node.Clone(); var nodeId = ReadNodeId(nodeSnapshot);
        var executorId = CreateStableExecutorId(nodeId);
        Func<JsonObject, CancellationToken, ValueTask<JsonObject>> handler = async (JsonObject message, CancellationToken cancellationToken) =>
        {
            var output = ReadPayload(message);
            var result = await nodeHandler(new WorkflowVNextMafNodeInvocation(
                request.AccountId, request.RunId, request.VersionId, request.ExecutionOwner, nodeId, nodeSnapshot, output?.DeepClone(), request.TriggerInput?.DeepClone(),
                InstanceInput: request.InstanceInput?.DeepClone() as JsonObject,
                Graph: request.Graph.Clone(),
                ExecutionSourceKind: request.ExecutionSourceKind,
                ExecutionSourceId: request.ResolvedExecutionSourceId), cancellationToken).ConfigureAwait(false);
            var copy = result?.DeepClone();
            // The incoming branch flag is carried forward, so a node placed after a condition
            // keeps that condition's routing for later edges.
            return CreateEnvelope(copy, ReadBranch(message));
        };
        return handler.BindAsExecutor(executorId);
    }

    /// <summary>
    /// The handler is invoked for its side effects and its result is discarded. The envelope
    /// carries the condition input unchanged, with branch true only when the evaluated port equals
    /// ConditionTruePort. A decision with any Reason aborts the executor.
    /// </summary>
    private static ExecutorBinding BindCondition(
        JsonElement node,
        WorkflowVNextMafRunRequest request,
        WorkflowVNextMafNodeHandler nodeHandler)
    {
        var nodeSnapshot = node.Clone(); var nodeId = ReadNodeId(nodeSnapshot);
        var executorId = CreateStableExecutorId(nodeId);
        Func<JsonObject, CancellationToken, ValueTask<JsonObject>> handler = async (JsonObject message, CancellationToken cancellationToken) =>
        {
            // Kept separate from the copy given to the handler, so evaluation sees the input as
            // received even if the handler changes its copy.
            var conditionInput = ReadPayload(message)?.DeepClone();
            await nodeHandler(new WorkflowVNextMafNodeInvocation(
                request.AccountId, request.RunId, request.VersionId, request.ExecutionOwner, nodeId, nodeSnapshot, conditionInput?.DeepClone(), request.TriggerInput?.DeepClone(),
                InstanceInput: request.InstanceInput?.DeepClone() as JsonObject,
                Graph: request.Graph.Clone(),
                ExecutionSourceKind: request.ExecutionSourceKind,
                ExecutionSourceId: request.ResolvedExecutionSourceId), cancellationToken).ConfigureAwait(false);
            var decision = WorkflowVNextRunDispatcher.EvaluateCondition(nodeSnapshot, conditionInput);
            if (decision.Reason is not null) throw new InvalidOperationException("condition_evaluation_failed");
            return CreateEnvelope(conditionInput, string.Equals(decision.Port, WorkflowVNextRunnerCapabilities.ConditionTruePort, StringComparison.Ordinal));
        };
        return handler.BindAsExecutor(executorId);
    }

    /// <summary>
    /// A kind must pass both the capability table and the explicit four-kind list; each kind then
    /// has its own shape check, and any failure throws with a kind-specific code.
    /// </summary>
    private static void ValidateLinearNode(JsonElement node)
    {
        var kind = ReadNodeKind(node);
        if (!WorkflowVNextRunnerCapabilities.SupportsLinearNodeKind(kind)
            || kind is not "map" and not "business-validation" and not "log" and not "workflow-extension-node")
            throw new InvalidOperationException("node_not_supported_by_vnext_executor");
        if (kind is "workflow-extension-node")
        {
            // bindingId must be a string; inputBindings is optional, but when present it must be
            // an object (the && binds tighter than ||).
            if (!node.TryGetProperty("bindingId", out var binding) || binding.ValueKind != JsonValueKind.String ||
                node.TryGetProperty("inputBindings", out var bindings) && bindings.ValueKind is not JsonValueKind.Object)
                throw new InvalidOperationException("workflow_extension_binding_unavailable");
        }
        else if (kind is "map")
        {
            if (!node.TryGetProperty("map", out var config) || config.ValueKind != JsonValueKind.Object
                || !config.TryGetProperty("kind", out var mapKind) || mapKind.ValueKind != JsonValueKind.String
                || !WorkflowVNextRunnerCapabilities.SupportsMapKind(mapKind.GetString()))
                throw new InvalidOperationException("map_kind_unsupported");
            // Only the "property" map kind needs extra configuration: a non-blank property name.
            if (mapKind.GetString() == "property" && (!config.TryGetProperty("property", out var property)
                || property.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(property.GetString())))
                throw new InvalidOperationException("map_property_missing");
        }
        else if (kind is "business-validation")
        {
            var diagnostics = new List<WorkflowDiagnostic>();
            WorkflowVNextInputs.ValidateNode(node, "/nodes/" + ReadNodeId(node), diagnostics);
            // Any diagnostic from input validation, or a validation.kind other than "schema",
            // rejects the node.
            if (diagnostics.Count > 0 || !node.TryGetProperty("validation", out var validation) ||
                !validation.TryGetProperty("kind", out var validationKind) || validationKind.GetString() is not "schema")
                throw new InvalidOperationException("business_validation_unsupported");
        }
        else if (!WorkflowVNextRunDispatcher.IsValidLogNode(node))
            throw new InvalidOperationException("log_not_supported_by_vnext_executor");
    }

    /// <summary>
    /// A missing, non-string or null id throws graph_node_id_invalid instead of returning a
    /// placeholder.
    /// </summary>
    private static string ReadNodeId(JsonElement node)
    {
        if (!node.TryGetProperty("id", out var id) || id.ValueKind != JsonValueKind.String)
            throw new InvalidOperationException("graph_node_id_invalid");
        return id.GetString() ?? throw new InvalidOperationException("graph_node_id_invalid");
    }

    /// <summary>
    /// An absent or non-string kind becomes the empty string, which matches none of the kind checks
    /// and so falls into their rejection paths.
    /// </summary>
    private static string ReadNodeKind(JsonElement node) =>
        node.TryGetProperty("kind", out var kind) && kind.ValueKind == JsonValueKind.String
            ? kind.GetString() ?? string.Empty
            : string.Empty;

    /// <summary>
    /// The payload is deep-cloned because a JsonNode can have only one parent; attaching the
    /// caller's node directly would fail if it already belongs to another object. The branch key is
    /// written only when given, and ReadBranch reads its absence as false.
    /// </summary>
    private static JsonObject CreateEnvelope(JsonNode? payload, bool? branch = null)
    {
        var envelope = new JsonObject { [PayloadProperty] = payload?.DeepClone() };
        if (branch is not null) envelope[BranchProperty] = branch.Value;
        return envelope;
    }

    /// <summary>
    /// selectedPort may be null, and it is still written as a key with a null value.
    /// </summary>
    private static JsonObject CreateGraphEnvelope(
        JsonNode? payload, JsonNode? trigger, JsonObject nodeResults, string? selectedPort)
        => new()
        {
            [PayloadProperty] = payload?.DeepClone(),
            [TriggerProperty] = trigger?.DeepClone(),
            [NodesProperty] = nodeResults.DeepClone(),
            [SelectedPortProperty] = selectedPort
        };

    /// <summary>
    /// A missing payload key throws, while a present key holding null returns null, so an explicit
    /// null result still passes through.
    /// </summary>
    private static JsonNode? ReadPayload(JsonObject envelope) =>
        envelope.TryGetPropertyValue(PayloadProperty, out var payload)
            ? payload?.DeepClone()
            : throw new InvalidOperationException("maf_output_payload_invalid");

    /// <summary>
    /// A missing, null or non-object property yields a new empty object, so callers never receive
    /// null.
    /// </summary>
    private static JsonObject ReadObject(JsonObject envelope, string property)
    {
        return envelope[property] is not JsonObject value
            ? []
            : (JsonObject)value.DeepClone();
    }

    private static JsonNode? ReadObjectNode(JsonObject envelope, string property)
        => envelope[property]?.DeepClone();

    /// <summary>
    /// Returns null for a null envelope, a missing key, or any value that is not a JSON string.
    /// </summary>
    private static string? ReadSelectedPort(JsonObject? envelope)
        => (envelope?[SelectedPortProperty] as JsonValue)?.TryGetValue<string>(out var port) == true
            ? port
            : null;

    /// <summary>
    /// Terminal means every queue in queuedMessages is an empty array and outstandingRequests is
    /// empty. Example: {"q":[]} with [] is terminal, while {"q":[{}]} is not. Any shape mismatch
    /// throws instead of returning false.
    /// </summary>
    internal static bool IsTerminalCheckpoint(JsonElement checkpoint)
    {
        // Pending queued messages or outstanding requests still require restore and delivery.
        if (checkpoint.ValueKind is not JsonValueKind.Object ||
            !checkpoint.TryGetProperty("runnerData", out var runnerData) ||
            runnerData.ValueKind != JsonValueKind.Object ||
            !runnerData.TryGetProperty("queuedMessages", out var queued) ||
            queued.ValueKind != JsonValueKind.Object ||
            !runnerData.TryGetProperty("outstandingRequests", out var requests) ||
            requests.ValueKind != JsonValueKind.Array)
            // Absent orchestration fields are invalid, not an implicit terminal state.
            throw new InvalidOperationException("maf_checkpoint_payload_invalid");
        // The loop keeps going after the first message so that every queue entry is still checked
        // for shape.
        var hasQueuedMessage = false;
        foreach (var property in queued.EnumerateObject())
        {
            if (property.Value.ValueKind is not JsonValueKind.Array)
                throw new InvalidOperationException("maf_checkpoint_payload_invalid");
            foreach (var message in property.Value.EnumerateArray())
            {
                if (message.ValueKind is not JsonValueKind.Object)
                    throw new InvalidOperationException("maf_checkpoint_payload_invalid");
                hasQueuedMessage = true;
            }
        }
        // Request entries are checked for shape before the emptiness test, so a malformed
        // checkpoint throws even when its queues are empty.
        if (requests.EnumerateArray().Any(request => request.ValueKind is not JsonValueKind.Object))
            throw new InvalidOperationException("maf_checkpoint_payload_invalid");
        return !hasQueuedMessage && requests.GetArrayLength() == 0;
    }

    // This replay executes no runner/extension logic.
    internal static JsonNode? ReplayTerminalOutput(WorkflowVNextRunDispatcher.ExecutionPlan plan, JsonNode? input)
    {
        // A condition plan returns its input unchanged once the condition evaluates cleanly,
        // matching BindCondition, which forwards the input rather than a new value.
        if (plan is WorkflowVNextRunDispatcher.ConditionBranchPlan condition)
        {
            var decision = WorkflowVNextRunDispatcher.EvaluateCondition(condition.Condition, input);
            return decision.Reason is null ? input?.DeepClone() : throw new InvalidOperationException("condition_evaluation_failed");
        }
        if (plan is not WorkflowVNextRunDispatcher.LinearPlan linear)
            throw new InvalidOperationException("graph_not_supported_by_vnext_maf");
        var payload = input?.DeepClone();
        foreach (var node in linear.Nodes)
        {
            // Crash recovery replays only the explicit transform allowlist.
            var kind = ReadNodeKind(node);
            // Extension outcomes cannot be recomputed here, so replay fails instead of guessing a
            // result.
            if (kind is "workflow-extension-node")
                throw new InvalidOperationException("workflow_extension_outcome_checkpoint_missing");
            if (kind is "business-validation")
            {
                // The payload makes a text round trip into a JsonDocument for the validator, and a
                // null payload becomes the JSON literal null. The raw text is copied into a new
                // node before the using scope disposes the document.
                using var document = JsonDocument.Parse(payload?.ToJsonString() ?? "null");
                var validated = WorkflowVNextInputs.ExecuteBusinessValidation(node, document.RootElement)
                    ?? throw new InvalidOperationException("business_validation_failed");
                payload = JsonNode.Parse(validated.GetRawText());
                continue;
            }
            // A log node passes the payload through unchanged; a map node is recomputed by the
            // dispatcher.
            payload = kind switch
            {
                "map" => WorkflowVNextRunDispatcher.ReplaySupportedNode(node, payload),
                "log" => payload?.DeepClone(),
                _ => throw new InvalidOperationException("node_not_supported_by_vnext_executor")
            };
        }
        return payload;
    }

    /// <summary>
    /// For a foreach node the output is an object, and its "output" property is returned. Example:
    /// {"output":[1,2]} becomes [1,2]; a non-object or a missing key throws. Other kinds return a
    /// plain copy.
    /// </summary>
    private static JsonNode? ProjectSuccessfulNodeOutput(JsonElement node, JsonNode? output) =>
        ReadNodeKind(node) is "foreach"
            ? output is JsonObject envelope && envelope.TryGetPropertyValue("output", out var projected)
                ? projected?.DeepClone() : throw new InvalidOperationException("foreach_attempt_output_invalid")
            : output?.DeepClone();

    /// <summary>
    /// A linear plan requires every node id in plan order. A condition plan requires only the
    /// condition id and the log node on the chosen side, e.g. [cond, trueLog] when the port is
    /// "true".
    /// </summary>
    private static IReadOnlyList<string> GetRequiredCompletedNodeIds(
        WorkflowVNextRunDispatcher.ExecutionPlan plan,
        JsonNode? input)
    {
        if (plan is WorkflowVNextRunDispatcher.LinearPlan linear)
            return linear.Nodes.Select(ReadNodeId).ToArray();
        if (plan is not WorkflowVNextRunDispatcher.ConditionBranchPlan condition)
            throw new InvalidOperationException("graph_not_supported_by_vnext_maf");
        var decision = WorkflowVNextRunDispatcher.EvaluateCondition(condition.Condition, input);
        if (decision.Reason is not null) throw new InvalidOperationException("condition_evaluation_failed");
        var log = decision.Port == "true"
            ? condition.TrueLog : condition.FalseLog;
        return new[] { ReadNodeId(condition.Condition), ReadNodeId(log) };
    }

    private static WorkflowVNextRunDispatcher.ExecutionPlan GetPlan(JsonElement graph)
        => WorkflowVNextRunDispatcher.GetExecutionPlan(graph);

    /// <summary>
    /// The entry executor returns a deep copy of its message, so later executors never share nodes
    /// with the caller's input.
    /// </summary>
    private static ExecutorBinding BindStart()
    {
        Func<JsonObject, CancellationToken, ValueTask<JsonObject>> start =
            (JsonObject message, CancellationToken _) => ValueTask.FromResult((JsonObject)message.DeepClone());
        return start.BindAsExecutor("dramenex_vnext_start");
    }

    /// <summary>
    /// Dispose is attempted even when cancel throws, and only the first cleanup error is kept. It
    /// is rethrown only when there is no primary error, so a cleanup failure never hides the error
    /// that ended the run.
    /// </summary>
    private static async Task StopAndDisposeRunAsync(StreamingRun run, Exception? primaryError)
    {
        Exception? cleanupError = null;
        try { await run.CancelRunAsync().ConfigureAwait(false); }
        catch (Exception error) { cleanupError = error; }
        try { await run.DisposeAsync().ConfigureAwait(false); }
        catch (Exception error) { cleanupError ??= error; }
        if (primaryError is null && cleanupError is not null) throw cleanupError;
    }

    /// <summary>
    /// True only for a JSON boolean true; a missing key, null, a string "true" or a null envelope
    /// all give false.
    /// </summary>
    private static bool ReadBranch(JsonObject? envelope)
        => (envelope?[BranchProperty] as JsonValue)?.TryGetValue<bool>(out var branch) == true && branch;

    private static bool IsTrueBranch(JsonObject envelope) => ReadBranch(envelope);

    /// <summary>
    /// A null envelope is on neither branch, but a present envelope without a true flag counts as
    /// false, so an untagged message takes the false route.
    /// </summary>
    private static bool IsFalseBranch(JsonObject? envelope) => envelope is not null && !ReadBranch(envelope);

    /// <summary>
    /// Returns null when foreach is missing or not an object, or when bodyNodeId is missing or not
    /// a string.
    /// </summary>
    internal static string? ReadForeachBodyNodeId(JsonElement node)
    {
        return node.TryGetProperty("foreach", out var foreachObject)
            && foreachObject.ValueKind == JsonValueKind.Object
            && foreachObject.TryGetProperty("bodyNodeId", out var body)
            && body.ValueKind == JsonValueKind.String
                ? body.GetString()
                : null;
    }

    internal sealed partial record CompiledGraph(
        Microsoft.Agents.AI.Workflows.Workflow Workflow,
        IReadOnlyDictionary<string, string> TerminalNodeIdsByExecutorId,
        GraphExecutionState GraphExecution)
    {
        /// <summary>
        /// A new set is built from the dictionary keys on each access; callers that read it
        /// repeatedly get separate copies.
        /// </summary>
        public IReadOnlySet<string> TerminalExecutorIds
            => TerminalNodeIdsByExecutorId.Keys.ToHashSet(StringComparer.Ordinal);
    }
}
