/*
 * Runs a workflow graph in rounds until it completes or suspends. Each round takes the pending
 * nodes whose predecessors have all finished and skips those with no active incoming edge.
 * Non-join nodes run concurrently in chunks capped by MaxConcurrency, and join nodes run one at a
 * time after that. The local functions share the state dictionaries declared at the top of
 * RunEnvelopeAsync: ExecuteFrontierNodeAsync resolves a node's input and calls InvokeNodeAsync,
 * which wraps the node handler; CompleteNode commits each result; CompleteForkAsync races a fork's
 * first-success branches. A run with outstanding waits or child runs suspends; otherwise the
 * envelope carries the terminal outputs.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Code.Server;

internal sealed partial class WorkflowVNextMafGraphRunner
{
    /// <summary>
    /// Returns CreateEnvelope(null) when the graph suspends. Otherwise it returns the single
    /// terminal node's output, or an object keyed by terminal node id when there are several. A
    /// failing node's exception is rethrown rather than reported in the envelope.
    /// </summary>
    private static async ValueTask<JsonObject> RunEnvelopeAsync(
    WorkflowVNextMafRunRequest request,
    WorkflowVNextGraphExecution.Plan plan,
    GraphExecutionState graphExecution,
    JsonObject message,
    WorkflowVNextMafNodeHandler nodeHandler,
    IReadOnlyDictionary<string, string?>? linearWaitContinuationNodeIds,
    CancellationToken cancellationToken)
    {
        JsonNode? runInput = ReadPayload(message);
        // The trigger falls back to a copy of the message payload when the request carries no
        // trigger input.
        JsonNode? trigger = request.TriggerInput?.DeepClone() ?? runInput?.DeepClone();
        // A non-object instance input fails the `as` cast, so the run continues with an empty
        // object.
        JsonObject instance = request.InstanceInput?.DeepClone() as JsonObject ?? new JsonObject();

        // nodeResults is the per-node result view handed to nodes and input resolution, while
        // outputs holds committed outputs used to feed successors.
        JsonObject nodeResults = new();
        Dictionary<string, JsonNode?> outputs = new(StringComparer.Ordinal);
        Dictionary<string, string> nodeOutcomes = new(StringComparer.Ordinal);
        Dictionary<string, JsonNode?> nodeErrors = new(StringComparer.Ordinal);
        // These maps are concurrent because nodes in one chunk run at the same time and
        // InvokeNodeAsync writes the handler's port, outcome and error into them.
        ConcurrentDictionary<string, string> selectedPorts = new(StringComparer.Ordinal);
        ConcurrentDictionary<string, string> completedOutcomes = new(StringComparer.Ordinal);
        ConcurrentDictionary<string, JsonNode?> completedErrors = new(StringComparer.Ordinal);
        // Maps a node id to the retry node that continues it; a node listed here no longer feeds
        // successors through its ordinary edges.
        ConcurrentDictionary<string, string> retryContinuations = new(StringComparer.Ordinal);
        if (request.RetryContinuations is not null)
        {
            foreach (KeyValuePair<string, string> pair in request.RetryContinuations)
            {
                // Both ends must be graph nodes, and the target must be of kind retry.
                if (!plan.NodesById.ContainsKey(pair.Key) ||
                    !plan.NodesById.TryGetValue(pair.Value, out JsonElement continuation) ||
                    ReadNodeKind(continuation) != "retry")
                {
                    throw new InvalidOperationException("retry_continuation_target_invalid");
                }

                // A key seen again is accepted only when it names the same target.
                if (!retryContinuations.TryAdd(pair.Key, pair.Value) &&
                    retryContinuations[pair.Key] != pair.Value)
                {
                    throw new InvalidOperationException("retry_continuation_changed");
                }
            }
        }

        // Keyed by foreach body id, holding the controlling foreach id and the foreach's own
        // output until CompleteNode completes the body.
        ConcurrentDictionary<string, (string NodeId, JsonNode? Output)> foreachBodyOutputs = new(StringComparer.Ordinal);
        // Every node starts pending. A node leaves pending when it finishes, is skipped, or
        // suspends. Only finished nodes unblock successors, so successors of a suspended node stay
        // blocked.
        HashSet<string> pending = new(
            plan.Nodes.Select(ReadNodeId),
            StringComparer.Ordinal);
        HashSet<string> finished = new(StringComparer.Ordinal);
        // Node id to wait id or child run id, collected here and passed to graphExecution.Suspend.
        Dictionary<string, string> suspendedWaits = new(StringComparer.Ordinal);
        Dictionary<string, string> suspendedSubworkflows = new(StringComparer.Ordinal);
        HashSet<string> cancelledSubworkflowRunIds = new(StringComparer.Ordinal);
        // Waits, wait nodes and child runs of fork branches that lost a first-success race,
        // reported as cancelled on suspension.
        HashSet<string> cancelledWaitIds = new(StringComparer.Ordinal);
        HashSet<string> cancelledWaitNodeIds = new(StringComparer.Ordinal);
        // Keyed by terminal node id.
        JsonObject terminalOutputs = new();
        // Order in which nodes completed, used by ClusterError to order failed branches.
        List<string> completionOrder = [];
        // Maps each foreach body node id to its single controlling foreach node. A body claimed by
        // two foreach nodes throws. Body nodes never enter the ready frontier and are completed
        // only through their foreach.
        Dictionary<string, string> foreachBodies = plan.Nodes
            .Where(node => ReadNodeKind(node) == "foreach")
            .Select(node => (ReadNodeId(node), Body: ReadForeachBodyNodeId(node)))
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

            // A node is ready when it is pending, is not a foreach body, and every incoming edge
            // comes from a finished node. Nodes without incoming edges are ready in the first
            // round.
            JsonElement[] ready = plan.TopologicalOrder
                .Where(node => pending.Contains(ReadNodeId(node)) &&
                    !foreachBodies.ContainsKey(ReadNodeId(node)) &&
                    plan.Incoming[ReadNodeId(node)]
                        .All(edge => finished.Contains(edge.From)))
                .ToArray();
            // With nothing ready, the remaining pending nodes can only be waiting on suspended
            // predecessors; without any suspension they can never run, so the run throws.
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
                // Take(2) is enough to tell zero, one, or more than one retry predecessor apart.
                string[] retryPredecessors = retryContinuations
                    .Where(pair => pair.Value == nodeId)
                    .Select(pair => pair.Key)
                    .Take(2)
                    .ToArray();
                if (retryPredecessors.Length > 1)
                {
                    throw new InvalidOperationException("retry_continuation_ambiguous");
                }

                // A retry target sees only a synthetic success edge from its predecessor. Any
                // other node's active edges are those whose source selected that edge's port.
                // Example: a branch that selected "true" activates only its "true" edge, not its
                // "false" edge.
                WorkflowVNextGraphExecution.Edge[] activeEdges = retryPredecessors.Length == 1
                    ? [new WorkflowVNextGraphExecution.Edge(retryPredecessors[0], nodeId, "success")]
                    : plan.Incoming[nodeId]
                        .Where(edge => !retryContinuations.ContainsKey(edge.From) &&
                            string.Equals(
                                selectedPorts.GetValueOrDefault(edge.From),
                                edge.Port,
                                StringComparison.Ordinal))
                        .ToArray();
                // A non-join node with incoming edges but none active is skipped. No port is
                // stored for it, so edges out of it never match, and the skip spreads to
                // successors that have no other active edge.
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

                // A join treats all incoming edges as active, whatever port each source selected.
                if (IsJoinNode(node))
                    activeEdges = plan.Incoming[nodeId].ToArray();
                frontier.Add(new GraphNodeWork(node, activeEdges));
            }

            // When every ready node was skipped, the next round re-evaluates readiness with those
            // nodes now finished.
            if (frontier.Count == 0)
                continue;

            // Joins are held back and run after every chunk of this round has been committed.
            Dictionary<string, GraphNodeWork> joinWork = frontier
                .Where(item => IsJoinNode(item.Node))
                .ToDictionary(item => ReadNodeId(item.Node), StringComparer.Ordinal);

            // Chunks run one after another and nodes within a chunk run concurrently. A
            // MaxConcurrency of zero or less is treated as 1.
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

                // ExecuteFrontierNodeAsync returns failures instead of throwing, so WhenAll always
                // yields every result of the chunk.
                GraphNodeResult[] frontierResults = await Task.WhenAll(tasks).ConfigureAwait(false);

                // When several nodes fail, the exception to rethrow is chosen by precedence: held
                // run, then lost lease, then cancellation while the run token is cancelled, then
                // any other non-cancellation error, then any remaining error. Example: one node
                // held and another failing yields the held exception.
                GraphNodeResult? heldResult = frontierResults
                    .FirstOrDefault(result => result.Error is WorkflowVNextRunHeldException);
                GraphNodeResult? failed = heldResult ?? frontierResults.FirstOrDefault(result =>
                    result.Error is WorkflowVNextExecutionLeaseLostException) ??
                    (cancellationToken.IsCancellationRequested
                        ? frontierResults.FirstOrDefault(result => result.Error is OperationCanceledException)
                        : null) ??
                    frontierResults.FirstOrDefault(result => result.Error is not null and not OperationCanceledException) ??
                    frontierResults.FirstOrDefault(result => result.Error is not null);
                // Any error ends the run before any result of this chunk is committed.
                if (failed is not null)
                    throw failed.Error!;

                // Results are committed in topological order rather than finishing order, so
                // completionOrder does not depend on timing.
                foreach (GraphNodeResult result in frontierResults.OrderBy(item => item.FrontierOrder))
                {
                    // A node that scheduled a wait leaves pending without finishing, which keeps
                    // its successors blocked.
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

                    // A fork's first-success branches run immediately here, before the next round
                    // computes readiness.
                    if (IsForkNode(result.Work.Node))
                        await CompleteForkAsync(result.Work.Node).ConfigureAwait(false);
                }
            }

            foreach (GraphNodeWork join in joinWork.Values)
            {
                string nodeId = ReadNodeId(join.Node);
                // The error describing this join's failed branches, or null when none failed.
                JsonNode? error = ClusterError(
                    join.Node,
                    join.ActiveEdges,
                    outputs,
                    nodeOutcomes,
                    nodeErrors,
                    completionOrder);
                // For joins the cluster error takes the place where other nodes receive their
                // merged predecessor outputs.
                JsonNode? triggerInput = WorkflowVNextGraphExecution.ResolveInput(
                    join.Node,
                    trigger,
                    nodeResults,
                    error,
                    instance,
                    plan.NodesById,
                    request.Graph);
                // With policy "all", the join fails when any incoming source did not succeed; a
                // source with no recorded outcome counts as skipped. With "first-success" it fails
                // only when no source succeeded. Any other policy never fails. Example: outcomes
                // success and skipped fail "all" but pass "first-success".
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
                // Joins are invoked with the run token directly, not a chunk token.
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

                // A failed join is routed to its failure port, overriding any port the handler
                // selected, unless the handler completed it as "suppressed".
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

        // Suspend is called even when nothing is outstanding, so cancelled losers from fork races
        // are still reported.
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
        // A finished graph must have committed at least one terminal output.
        if (terminalOutputs.Count == 0)
        {
            throw new InvalidOperationException("graph_terminal_output_missing");
        }
        if (terminalOutputs.Count == 1)
        {
            // A single terminal output is returned unwrapped; several are returned as the object
            // keyed by node id.
            return CreateEnvelope(terminalOutputs.First().Value);
        }

        return CreateEnvelope(terminalOutputs);

        // With no active edges the node gets a copy of the run input, and with one edge a copy of
        // that source's output. With several, it gets an object keyed by source id in ordinal
        // order. Example: edges from "b" and "a" give {"a": ..., "b": ...}.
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

        // Commits a node's output, outcome and error, and marks it finished. recordCompletion is
        // false for fork branches, whose place in completionOrder CompleteForkAsync has already
        // recorded.
        void CompleteNode(JsonElement node, JsonNode? output, bool recordCompletion = true)
        {
            var id = ReadNodeId(node);
            // A port the handler already selected is kept. Otherwise a branch node picks its port
            // from its output and the current runtime state, and any other node takes "success".
            if (!selectedPorts.ContainsKey(id))
            {
                var state = new WorkflowVNextGraphExecution.RuntimeState(
                    trigger,
                    nodeResults,
                    outputs.GetValueOrDefault(id),
                    WorkflowVNextGraphExecution.BuildVariables(plan.NodesById, nodeResults),
                    plan.NodesById,
                    instance);
                selectedPorts[id] = WorkflowVNextGraphExecution.IsBranchNode(node)
                    ? WorkflowVNextGraphExecution.SelectBranchPort(node, output, state)
                    : "success";
            }
            var port = selectedPorts[id];
            // The outcome comes from the port: failure gives failed, cancel gives cancelled,
            // timeout gives timed-out, anything else gives success. An outcome the handler
            // completed with takes precedence over this fallback.
            var fallback = IsJoinNode(node) && port == "failure"
                ? "failed"
                : port switch { "failure" => "failed", "cancel" => "cancelled", "timeout" => "timed-out", _ => "success" };
            var outcome = completedOutcomes.GetValueOrDefault(id, fallback);
            // On a failure, cancel or timeout port, a string "outcome" in the output object
            // overrides both. Example: port "timeout" with output {"outcome":"expired"} yields
            // outcome "expired".
            if (output is JsonObject outputObject &&
                port is "failure" or "cancel" or "timeout" &&
                outputObject["outcome"] is JsonValue outcomeValue &&
                outcomeValue.TryGetValue<string>(out var routingOutcome))
                outcome = routingOutcome;
            JsonNode? error = null;
            // An "error" field in the output becomes the node error unless the outcome is success.
            // An error the handler completed with replaces it.
            if (output is JsonObject errorOutputObject && errorOutputObject["error"] is { } error1 && outcome != "success")
                error = error1.DeepClone();
            if (completedErrors.TryGetValue(id, out var completedError))
                error = completedError.DeepClone();
            // Only successful outputs pass through ProjectSuccessfulNodeOutput; other outputs are
            // stored as copies.
            var committedOutput = outcome == "success" ? ProjectSuccessfulNodeOutput(node, output) : output?.DeepClone();
            outputs[id] = committedOutput?.DeepClone();
            nodeOutcomes[id] = outcome;
            if (error is not null)
                nodeErrors[id] = error;
            nodeResults[id] = WorkflowVNextGraphExecution.MakeNodeResult(
                committedOutput, nodeOutcomes[id], error, outcome == "success");
            pending.Remove(id);
            finished.Add(id);
            if (recordCompletion)
                completionOrder.Add(id);
            if (plan.TerminalNodeIds.Contains(id, StringComparer.Ordinal))
                terminalOutputs[id] = committedOutput?.DeepClone();
            // Completing a foreach body also completes its foreach node. On success the foreach
            // keeps its own recorded output; otherwise it takes the body's port, outcome and
            // error, with a foreach_body_failed code when the body reported none.
            if (foreachBodyOutputs.TryRemove(id, out var bodyOutput))
            {
                var (foreachNodeId, itemOutput) = bodyOutput;
                if (outcome == "success")
                {
                    outputs[foreachNodeId] = itemOutput.DeepClone();
                    selectedPorts[foreachNodeId] = "success";
                    nodeOutcomes[foreachNodeId] = "success";
                    nodeResults[foreachNodeId] = WorkflowVNextGraphExecution.MakeNodeResult(itemOutput, "success", null, false);
                    if (plan.TerminalNodeIds.Contains(foreachNodeId, StringComparer.Ordinal))
                        terminalOutputs[foreachNodeId] = itemOutput.DeepClone();
                }
                else
                {
                    selectedPorts[foreachNodeId] = port;
                    nodeOutcomes[foreachNodeId] = outcome;
                    nodeErrors[foreachNodeId] = error?.DeepClone() ?? new JsonObject { ["code"] = "foreach_body_failed" };
                    nodeResults[foreachNodeId] = WorkflowVNextGraphExecution.MakeNodeResult(
                        itemOutput, outcome, nodeErrors[foreachNodeId], false);
                }
                pending.Remove(foreachNodeId);
                finished.Add(foreachNodeId);
                completionOrder.Add(foreachNodeId);
            }
        }

        // Acts only when the fork's direct branches meet at a join with policy first-success. The
        // branches then run under a concurrency cap of MaxConcurrency, bounded by the branch count
        // and at least 1. The first branch that completes on its success port wins, and the
        // remaining branches are cancelled.
        async Task CompleteForkAsync(JsonElement fork)
        {
            if (!TryGetDirectFirstSuccessBranches(plan, fork, out var group))
                return;
            if (ReadJoinPolicy(group.Join) != "first-success")
                return;
            var forkId = ReadNodeId(fork);
            var waiting = new Queue<JsonElement>(group.Branches);
            var maxConcurrency = Math.Max(1, Math.Min(request.MaxConcurrency, group.Branches.Count));
            using (var cancelLosers = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                var running = new List<(JsonElement, CancellationTokenSource, Task<GraphNodeResult>)>();
                // Each branch runs under its own token, linked to the losers' cancellation.
                void StartBranch(JsonElement branch)
                {
                    var branchCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancelLosers.Token);
                    // Each branch is fed only by its edges from this fork.
                    var edges = plan.Incoming[ReadNodeId(branch)].Where(edge => edge.From == forkId).ToArray();
                    running.Add((branch, branchCancellation, ExecuteFrontierNodeAsync(
                        new GraphNodeWork(branch, edges), runInput, trigger, instance, nodeResults, outputs, nodeOutcomes, nodeErrors,
                        foreachBodies, foreachBodyOutputs, selectedPorts, completedOutcomes, completedErrors, completionOrder,
                        branchCancellation.Token)));
                }
                var completedResults = new List<GraphNodeResult>();
                string? winner = null;
                Exception? executionControlFailure = null;
                // Starts as many queued branches as the cap allows.
                while (running.Count < maxConcurrency && waiting.TryDequeue(out var next))
                    StartBranch(next);

                while (running.Count > 0)
                {
                    // Branches are collected as they finish, and their completion order is
                    // recorded in finishing order.
                    var completedTask = await Task.WhenAny(running.Select(item => item.Item3)).ConfigureAwait(false);
                    var entry = running.First(item => item.Item3 == completedTask);
                    running.Remove(entry);
                    var result = await completedTask.ConfigureAwait(false);
                    completedResults.Add(result);
                    var branchId = ReadNodeId(entry.Item1);
                    completionOrder.Add(branchId);
                    // A held run, a lost lease, an outcome-unknown failure, or cancellation of the
                    // run itself stops the race: the first such error is kept and every running
                    // branch is cancelled.
                    if (result.Error is WorkflowVNextRunHeldException or WorkflowVNextExecutionLeaseLostException ||
                        (result.Error is not null && WorkflowVNextRunDispatcher.FailureOutcome(result.Error) == "outcome-unknown") ||
                        (result.Error is OperationCanceledException && cancellationToken.IsCancellationRequested))
                    {
                        executionControlFailure ??= result.Error;
                        cancelLosers.Cancel();
                    }
                    else if (result.Error is null && result.WaitId is null && result.SubworkflowRunId is null &&
                        selectedPorts.GetValueOrDefault(branchId, "success") == "success")
                    {
                        winner ??= branchId;
                        cancelLosers.Cancel();
                    }
                    // Queued branches are started only while there is neither a winner nor an
                    // execution-control failure.
                    if (winner is null && executionControlFailure is null && waiting.TryDequeue(out var queued))
                        StartBranch(queued);
                    entry.Item2.Dispose();
                }

                // Results are committed in the fork's branch order, not finishing order.
                var branchOrder = group.Branches.Select(ReadNodeId).ToArray();
                foreach (var result in completedResults.OrderBy(item => Array.IndexOf(branchOrder, ReadNodeId(item.Work.Node))))
                {
                    var branchId = ReadNodeId(result.Work.Node);
                    // Execution-control failures are not committed; the first one is rethrown
                    // after the bookkeeping below.
                    if (result.Error is WorkflowVNextRunHeldException or WorkflowVNextExecutionLeaseLostException ||
                        (result.Error is not null && WorkflowVNextRunDispatcher.FailureOutcome(result.Error) == "outcome-unknown") ||
                        (result.Error is OperationCanceledException && cancellationToken.IsCancellationRequested))
                        continue;
                    if (result.Error is null)
                    {
                        if (!string.IsNullOrEmpty(result.WaitId))
                        {
                            pending.Remove(branchId);
                            suspendedWaits[branchId] = result.WaitId;
                        }
                        else if (!string.IsNullOrEmpty(result.SubworkflowRunId))
                        {
                            pending.Remove(branchId);
                            suspendedSubworkflows[branchId] = result.SubworkflowRunId;
                        }
                        else
                        {
                            // Passing false avoids adding the branch to completionOrder a second
                            // time.
                            CompleteNode(result.Work.Node, result.Output, false);
                        }
                    }
                    else
                    {
                        // A branch cancelled because another branch won is recorded as cancelled.
                        // Other failures take the outcome FailureOutcome derives, and the port
                        // follows it: cancelled to cancel, timed-out to timeout, anything else to
                        // failure.
                        var outcome = result.Error is OperationCanceledException && winner is not null
                            ? "cancelled"
                            : WorkflowVNextRunDispatcher.FailureOutcome(result.Error);
                        var error = WorkflowVNextRunDispatcher.ExecutionError(result.Error);
                        selectedPorts[branchId] = outcome == "cancelled" ? "cancel" : outcome == "timed-out" ? "timeout" : "failure";
                        nodeOutcomes[branchId] = outcome;
                        nodeErrors[branchId] = error;
                        nodeResults[branchId] = WorkflowVNextGraphExecution.MakeNodeResult(null, outcome, error, false);
                        pending.Remove(branchId);
                        finished.Add(branchId);
                    }
                }

                // Every branch other than the winner ends as cancelled, unless it is already
                // marked cancelled. Its pending wait or child run moves to the cancelled sets
                // reported by Suspend. Outputs and selected ports of these branches are left as
                // they were.
                if (winner is not null)
                {
                    foreach (var loserId in group.Branches.Select(ReadNodeId).Where(id => id != winner))
                    {
                        cancelledWaitNodeIds.Add(loserId);
                        if (suspendedWaits.Remove(loserId, out var waitId))
                            cancelledWaitIds.Add(waitId);
                        if (suspendedSubworkflows.Remove(loserId, out var subworkflowRunId))
                            cancelledSubworkflowRunIds.Add(subworkflowRunId);
                        if (nodeOutcomes.GetValueOrDefault(loserId) != "cancelled")
                        {
                            pending.Remove(loserId);
                            finished.Add(loserId);
                            nodeOutcomes[loserId] = "cancelled";
                            nodeResults[loserId] = WorkflowVNextGraphExecution.MakeNodeResult(null, "cancelled", null, false);
                        }
                    }
                }

                // Branches never started end as skipped, replacing the cancelled outcome set just
                // above when there was a winner.
                while (waiting.TryDequeue(out var skipped))
                {
                    var skippedId = ReadNodeId(skipped);
                    pending.Remove(skippedId);
                    finished.Add(skippedId);
                    nodeOutcomes[skippedId] = "skipped";
                    nodeResults[skippedId] = WorkflowVNextGraphExecution.MakeNodeResult(null, "skipped", null, false);
                }

                // Rethrown only after branch state has been recorded.
                if (executionControlFailure is not null)
                    throw executionControlFailure;
            }
        }

        // Runs one node of the frontier. A node's failure is returned in the result, not thrown, so
        // the caller decides which of several concurrent failures ends the run. A foreach node hands
        // its result on as its body's completion, which also completes the foreach node.
        async Task<GraphNodeResult> ExecuteFrontierNodeAsync(
            GraphNodeWork work,
            JsonNode? frontierRunInput,
            JsonNode? frontierTrigger,
            JsonObject frontierInstance,
            JsonObject frontierNodeResults,
            IReadOnlyDictionary<string, JsonNode?> frontierOutputs,
            IReadOnlyDictionary<string, string> frontierOutcomes,
            IReadOnlyDictionary<string, JsonNode?> frontierErrors,
            IReadOnlyDictionary<string, string> frontierForeachBodies,
            ConcurrentDictionary<string, (string NodeId, JsonNode? Output)> frontierForeachBodyOutputs,
            ConcurrentDictionary<string, string> frontierSelectedPorts,
            ConcurrentDictionary<string, string> frontierCompletedOutcomes,
            ConcurrentDictionary<string, JsonNode?> frontierCompletedErrors,
            List<string> frontierCompletionOrder,
            CancellationToken nodeCancellation)
        {
            var nodeId = ReadNodeId(work.Node);
            // The node's topological index orders this result when the chunk is committed.
            var order = plan.TopologicalOrder.Select(ReadNodeId).ToList().IndexOf(nodeId);
            try
            {
                // The incoming error is the first one reported by an active predecessor.
                var error = work.ActiveEdges
                    .Select(edge => frontierErrors.GetValueOrDefault(edge.From))
                    .FirstOrDefault(item => item is not null);
                // Input is resolved from the node's definition, the trigger, current node results,
                // the merged outputs of active predecessors, and the instance input.
                var input = WorkflowVNextGraphExecution.ResolveInput(
                    work.Node,
                    frontierTrigger,
                    frontierNodeResults,
                    MergeActiveInputs(work.ActiveEdges, frontierOutputs),
                    frontierInstance,
                    plan.NodesById,
                    request.Graph);
                var result = await InvokeNodeAsync(work.Node, work.ActiveEdges, input, error, nodeCancellation).ConfigureAwait(false);
                // Only when this foreach is the registered controller of its body and neither
                // waited nor started a child run is its result handed on. It is returned under the
                // body node with the same active edges, so the caller's CompleteNode commits the
                // body and then the foreach. A suspending foreach is returned as itself.
                if (ReadNodeKind(work.Node) == "foreach"
                    && ReadForeachBodyNodeId(work.Node) is { } bodyId
                    && frontierForeachBodies.TryGetValue(bodyId, out var controllerId)
                    && controllerId == nodeId
                    && result.WaitId is null && result.SubworkflowRunId is null)
                {
                    frontierForeachBodyOutputs[bodyId] = (nodeId, result.Output?.DeepClone());
                    return new GraphNodeResult(new GraphNodeWork(plan.NodesById[bodyId], work.ActiveEdges), result.Output, null, FrontierOrder: order);
                }
                return new GraphNodeResult(work, result.Output, null, result.WaitId, result.SubworkflowRunId, order);
            }
            catch (Exception exception)
            {
                // The topological index is kept so failures still sort with the chunk.
                return new GraphNodeResult(work, null, exception, FrontierOrder: order);
            }
        }

        // Calls the node handler with the node's graph context, and takes back what the handler
        // set on the invocation: the selected port, the outcome and error it completed with, and a
        // wait or child run it scheduled instead of completing.
        async Task<GraphInvocationResult> InvokeNodeAsync(
            JsonElement node,
            IReadOnlyList<WorkflowVNextGraphExecution.Edge> activeEdges,
            JsonNode? input,
            JsonNode? error,
            CancellationToken nodeCancellation,
            bool joinFailed = false)
        {
            var nodeId = ReadNodeId(node);
            // The handler receives deep copies of the node, input, trigger, node results, instance
            // input and graph, so edits it makes to them do not reach the runner's shared state.
            // The incoming port is set only when exactly one edge is active. The attempt number
            // defaults to 1.
            var invocation = new WorkflowVNextMafNodeInvocation(
                request.AccountId, request.RunId, request.VersionId, request.ExecutionOwner, nodeId, node.Clone(), input?.DeepClone(), trigger?.DeepClone(),
                NodeResults: (JsonObject)nodeResults.DeepClone(),
                IncomingPort: activeEdges.Count == 1 ? activeEdges[0].Port : null,
                AttemptNumber: request.NodeAttemptNumbers?.GetValueOrDefault(nodeId, 1) ?? 1,
                AvailableOutcomePorts: plan.Outgoing[nodeId].Select(edge => edge.Port).ToHashSet(StringComparer.Ordinal),
                IsJoinInput: IsJoinNode(node),
                GraphNodes: plan.NodesById,
                InstanceInput: (JsonObject)instance.DeepClone(),
                GraphOutgoingPorts: plan.Outgoing.ToDictionary(
                    pair => pair.Key,
                    pair => (IReadOnlySet<string>)pair.Value.Select(edge => edge.Port).ToHashSet(StringComparer.Ordinal),
                    StringComparer.Ordinal),
                Graph: request.Graph.Clone(),
                GraphRunInput: runInput?.DeepClone(),
                ExecutionSourceKind: request.ExecutionSourceKind,
                ExecutionSourceId: request.ResolvedExecutionSourceId,
                JoinFailed: joinFailed)
            {
                // The incoming error is passed as the graph incoming input, with a flag telling
                // whether one exists.
                GraphActiveIncomingEdges = activeEdges,
                GraphIncomingInput = error?.DeepClone(),
                HasGraphIncomingInput = error is not null,
                LinearWaitContinuation = linearWaitContinuationNodeIds?.ContainsKey(nodeId) == true,
                LinearWaitContinuationNodeId = linearWaitContinuationNodeIds?.GetValueOrDefault(nodeId),
            };
            var output = await nodeHandler(invocation, nodeCancellation).ConfigureAwait(false);
            // These values, set by the handler on the invocation, are read back after it returns.
            // They are what CompleteNode and the join logic later consult.
            if (invocation.SelectedPort is { } port) selectedPorts[nodeId] = port;
            if (invocation.CompletedOutcome is { } outcome) completedOutcomes[nodeId] = outcome;
            if (invocation.CompletedError is { } completedError) completedErrors[nodeId] = completedError.DeepClone();
            return new GraphInvocationResult(output?.DeepClone(), invocation.ScheduledGraphWaitId, invocation.ScheduledSubworkflowRunId);
        }

        // The errors of a join's active branches that did not succeed, keyed by branch in
        // completion order; null when every branch succeeded or was skipped.
        static JsonNode? ClusterError(
            JsonElement join,
            IReadOnlyList<WorkflowVNextGraphExecution.Edge> activeEdges,
            IReadOnlyDictionary<string, JsonNode?> clusterOutputs,
            IReadOnlyDictionary<string, string> clusterOutcomes,
            IReadOnlyDictionary<string, JsonNode?> clusterErrors,
            List<string> clusterCompletionOrder)
        {
            // Duplicate edges from one source count once, and a source with no recorded outcome
            // counts as skipped. Sorting uses the index in completion order, so a source absent
            // from it (index -1) sorts first.
            var failed = activeEdges
                .Select(edge => edge.From)
                .Distinct(StringComparer.Ordinal)
                .Where(id => clusterOutcomes.GetValueOrDefault(id, "skipped") is not ("success" or "skipped"))
                .OrderBy(id => clusterCompletionOrder.IndexOf(id))
                .ToArray();
            if (failed.Length == 0) return null;
            // Each failed branch entry carries its outcome plus copies of its error and output,
            // when present.
            return new JsonObject
            {
                ["code"] = "parallel_branch_failed",
                ["joinNodeId"] = ReadNodeId(join),
                ["branches"] = new JsonObject(failed.Select(id => new KeyValuePair<string, JsonNode?>(id, new JsonObject
                {
                    ["outcome"] = clusterOutcomes[id],
                    ["error"] = clusterErrors.GetValueOrDefault(id)?.DeepClone(),
                    ["output"] = clusterOutputs.GetValueOrDefault(id)?.DeepClone(),
                }))),
            };
        }
    }
}
