using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Code.Server;

internal sealed partial class WorkflowVNextMafGraphRunner
{
    private async ValueTask<JsonObject> RunEnvelopeAsync(
    WorkflowVNextMafRunRequest request,
    WorkflowVNextGraphExecution.Plan plan,
    GraphExecutionState graphExecution,
    JsonObject message,
    CancellationToken cancellationToken)
    {
        JsonNode? runInput = ReadPayload(message);
        JsonNode? trigger = request.TriggerInput?.DeepClone() ?? runInput?.DeepClone();
        JsonObject instance = request.InstanceInput?.DeepClone() as JsonObject ?? new JsonObject();

        JsonObject nodeResults = new();
        Dictionary<string, JsonNode?> outputs = new(StringComparer.Ordinal);
        Dictionary<string, string> nodeOutcomes = new(StringComparer.Ordinal);
        Dictionary<string, JsonNode?> nodeErrors = new(StringComparer.Ordinal);
        ConcurrentDictionary<string, string> selectedPorts = new(StringComparer.Ordinal);
        ConcurrentDictionary<string, string> completedOutcomes = new(StringComparer.Ordinal);
        ConcurrentDictionary<string, JsonNode?> completedErrors = new(StringComparer.Ordinal);
        ConcurrentDictionary<string, string> retryContinuations = new(StringComparer.Ordinal);
        if (request.RetryContinuations is not null)
        {
            foreach (KeyValuePair<string, string> pair in request.RetryContinuations)
            {
                if (!plan.NodesById.ContainsKey(pair.Key) ||
                    !plan.NodesById.TryGetValue(pair.Value, out JsonElement continuation) ||
                    ReadNodeKind(continuation) != "retry")
                {
                    throw new InvalidOperationException("retry_continuation_target_invalid");
                }

                if (!retryContinuations.TryAdd(pair.Key, pair.Value) &&
                    retryContinuations[pair.Key] != pair.Value)
                {
                    throw new InvalidOperationException("retry_continuation_changed");
                }
            }
        }

        ConcurrentDictionary<string, (string NodeId, JsonNode? Output)> foreachBodyOutputs = new(StringComparer.Ordinal);
        HashSet<string> pending = new(
            plan.Nodes.Select(ReadNodeId),
            StringComparer.Ordinal);
        HashSet<string> finished = new(StringComparer.Ordinal);
        Dictionary<string, string> suspendedWaits = new(StringComparer.Ordinal);
        Dictionary<string, string> suspendedSubworkflows = new(StringComparer.Ordinal);
        HashSet<string> cancelledSubworkflowRunIds = new(StringComparer.Ordinal);
        HashSet<string> cancelledWaitIds = new(StringComparer.Ordinal);
        HashSet<string> cancelledWaitNodeIds = new(StringComparer.Ordinal);
        JsonObject terminalOutputs = new();
        List<string> completionOrder = [];
        Dictionary<string, string> foreachBodies = plan.Nodes
            .Where(node => ReadNodeKind(node) == "foreach")
            .Select(node => (ReadNodeId(node), Body: ReadControllerBody(node)))
            .Where(pair => pair.Body is not null)
            .GroupBy(pair => pair.Body!, StringComparer.Ordinal)
            .ToDictionary(group => group.Key!, group =>
            {
                if (group.Count() != 1)
                {
                    throw new InvalidOperationException("foreach_body_node_multiple_controllers");
                }

                return group.Single().Item1;
            }, StringComparer.Ordinal);
        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();

            JsonElement[] ready = plan.TopologicalOrder
                .Where(node => pending.Contains(ReadNodeId(node)) &&
                    !foreachBodies.ContainsKey(ReadNodeId(node)) &&
                    plan.Incoming[ReadNodeId(node)]
                        .All(edge => finished.Contains(edge.From)))
                .ToArray();
            if (ready.Length == 0)
            {
                if (suspendedWaits.Count == 0 && suspendedSubworkflows.Count == 0)
                {
                    throw new InvalidOperationException("graph_ready_frontier_empty");
                }

                graphExecution.Suspend(
                    suspendedWaits.Values,
                    cancelledWaitIds,
                    cancelledWaitNodeIds,
                    suspendedSubworkflows.Values,
                    cancelledSubworkflowRunIds);
                return CreateEnvelope(null);
            }

            List<GraphNodeWork> frontier = new(ready.Length);
            foreach (JsonElement node in ready)
            {
                string nodeId = ReadNodeId(node);
                string[] retryPredecessors = retryContinuations
                    .Where(pair => pair.Value == nodeId)
                    .Select(pair => pair.Key)
                    .Take(2)
                    .ToArray();
                if (retryPredecessors.Length > 1)
                {
                    throw new InvalidOperationException("retry_continuation_ambiguous");
                }

                WorkflowVNextGraphExecution.Edge[] activeEdges = retryPredecessors.Length == 1
                    ? [new WorkflowVNextGraphExecution.Edge(retryPredecessors[0], nodeId, "success")]
                    : plan.Incoming[nodeId]
                        .Where(edge => !retryContinuations.ContainsKey(edge.From) &&
                            string.Equals(
                                selectedPorts.GetValueOrDefault(edge.From),
                                edge.Port,
                                StringComparison.Ordinal))
                        .ToArray();
                if (plan.Incoming[nodeId].Count > 0 &&
                    activeEdges.Length == 0 &&
                    !IsJoinNode(node))
                {
                    pending.Remove(nodeId);
                    finished.Add(nodeId);
                    nodeOutcomes[nodeId] = "skipped";
                    nodeResults[nodeId] = WorkflowVNextGraphExecution.MakeNodeResult(
                        null,
                        "skipped",
                        null,
                        false);
                    continue;
                }

                if (IsJoinNode(node))
                    activeEdges = plan.Incoming[nodeId].ToArray();
                frontier.Add(new GraphNodeWork(node, activeEdges));
            }

            if (frontier.Count == 0)
                continue;

            Dictionary<string, GraphNodeWork> joinWork = frontier
                .Where(item => IsJoinNode(item.Node))
                .ToDictionary(item => ReadNodeId(item.Node), StringComparer.Ordinal);

            foreach (GraphNodeWork[] chunk in frontier
                .Where(item => !IsJoinNode(item.Node))
                .Chunk(Math.Max(1, request.MaxConcurrency)))
            {
                cancellationToken.ThrowIfCancellationRequested();
                using CancellationTokenSource frontierCancellation = CancellationTokenSource
                    .CreateLinkedTokenSource(cancellationToken);
                Task<GraphNodeResult>[] tasks = chunk
                    .Select(work => ExecuteFrontierNodeAsync(
                        work,
                        runInput,
                        trigger,
                        instance,
                        nodeResults,
                        outputs,
                        nodeOutcomes,
                        nodeErrors,
                        foreachBodies,
                        foreachBodyOutputs,
                        selectedPorts,
                        completedOutcomes,
                        completedErrors,
                        completionOrder,
                        frontierCancellation.Token))
                    .ToArray();

                GraphNodeResult[] frontierResults = await Task.WhenAll(tasks).ConfigureAwait(false);

                GraphNodeResult? heldResult = frontierResults
                    .FirstOrDefault(result => result.Error is WorkflowVNextRunHeldException);
                GraphNodeResult? failed = heldResult ?? frontierResults.FirstOrDefault(result =>
                    result.Error is WorkflowVNextExecutionLeaseLostException) ??
                    (cancellationToken.IsCancellationRequested
                        ? frontierResults.FirstOrDefault(result => result.Error is OperationCanceledException)
                        : null) ??
                    frontierResults.FirstOrDefault(result => result.Error is not null and not OperationCanceledException) ??
                    frontierResults.FirstOrDefault(result => result.Error is not null);
                if (failed is not null)
                    throw failed.Error!;

                foreach (GraphNodeResult result in frontierResults.OrderBy(item => item.FrontierOrder))
                {
                    if (!string.IsNullOrEmpty(result.WaitId))
                    {
                        string nodeId = ReadNodeId(result.Work.Node);
                        pending.Remove(nodeId);
                        suspendedWaits[nodeId] = result.WaitId;
                        continue;
                    }
                    if (!string.IsNullOrEmpty(result.SubworkflowRunId))
                    {
                        string nodeId = ReadNodeId(result.Work.Node);
                        pending.Remove(nodeId);
                        suspendedSubworkflows[nodeId] = result.SubworkflowRunId;
                        continue;
                    }

                    CompleteNode(
                        result.Work.Node,
                        result.Output,
                        true);

                    if (IsForkNode(result.Work.Node))
                        await CompleteForkAsync(result.Work.Node).ConfigureAwait(false);
                }
            }

            foreach (GraphNodeWork join in joinWork.Values)
            {
                string nodeId = ReadNodeId(join.Node);
                JsonNode? error = ClusterError(
                    join.Node,
                    join.ActiveEdges,
                    outputs,
                    nodeOutcomes,
                    nodeErrors,
                    completionOrder);
                JsonNode? triggerInput = WorkflowVNextGraphExecution.ResolveInput(
                    join.Node,
                    trigger,
                    nodeResults,
                    error,
                    instance,
                    plan.NodesById,
                    request.Graph);
                string joinPolicy = ReadJoinPolicy(join.Node);
                bool joinFailed;
                if (joinPolicy == "all")
                {
                    string[] outcomes = plan.Incoming[ReadNodeId(join.Node)].Select(
                        edge => nodeOutcomes.GetValueOrDefault(edge.From, "skipped")).ToArray();
                    joinFailed = outcomes.Any(outcome => outcome != "success");
                }
                else if (joinPolicy == "first-success")
                {
                    string[] outcomes = plan.Incoming[ReadNodeId(join.Node)].Select(
                        edge => nodeOutcomes.GetValueOrDefault(edge.From, "skipped")).ToArray();
                    joinFailed = outcomes.All(outcome => outcome != "success");
                }
                else
                {
                    joinFailed = false;
                }
                GraphInvocationResult result = await InvokeNodeAsync(
                    join.Node,
                    join.ActiveEdges,
                    triggerInput,
                    error,
                    cancellationToken,
                    joinFailed: joinFailed).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(result.WaitId))
                {
                    pending.Remove(nodeId);
                    suspendedWaits[nodeId] = result.WaitId;
                    continue;
                }
                if (!string.IsNullOrEmpty(result.SubworkflowRunId))
                {
                    pending.Remove(nodeId);
                    suspendedSubworkflows[nodeId] = result.SubworkflowRunId;
                    continue;
                }

                if (joinFailed &&
                    completedOutcomes.GetValueOrDefault(nodeId) != "suppressed")
                {
                    selectedPorts[ReadNodeId(join.Node)] = "failure";
                }
                CompleteNode(
                    join.Node,
                    result.Output,
                    true);
            }
        }

        graphExecution.Suspend(
            suspendedWaits.Values,
            cancelledWaitIds,
            cancelledWaitNodeIds,
            suspendedSubworkflows.Values,
            cancelledSubworkflowRunIds);
        if (suspendedWaits.Count > 0 || suspendedSubworkflows.Count > 0)
        {
            return CreateEnvelope(null);
        }
        if (terminalOutputs.Count == 0)
        {
            throw new InvalidOperationException("graph_terminal_output_missing");
        }
        if (terminalOutputs.Count == 1)
        {
            return CreateEnvelope(terminalOutputs.First().Value);
        }

        return CreateEnvelope(terminalOutputs);

        JsonNode? MergeActiveInputs(
            IReadOnlyList<WorkflowVNextGraphExecution.Edge> activeEdges,
            IReadOnlyDictionary<string, JsonNode?> values)
        {
            if (activeEdges.Count == 0)
                return runInput?.DeepClone();
            if (activeEdges.Count == 1)
                return values[activeEdges[0].From]?.DeepClone();

            JsonObject merged = new();
            foreach (WorkflowVNextGraphExecution.Edge item in activeEdges
                .OrderBy(edge => edge.From, StringComparer.Ordinal))
            {
                merged[item.From] = values[item.From]?.DeepClone();
            }

            return merged;
        }
    }
}
