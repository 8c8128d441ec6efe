using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Contracts.Workflow;
using Microsoft.Agents.AI.Workflows;

namespace Dramenex.Code.Server;

// Pieces of another version of this runner, left out of the build: they read the graph through a
// RunHerd helper, a WorkflowVNextGraphExecution.Progress model and a node list on CompiledGraph that
// no file of this program holds. The built runner runs graph plans through RunEnvelopeAsync instead.
internal sealed partial class WorkflowVNextMafGraphRunner
{
    public async Task<JsonNode> ExecuteAsync(WorkflowVNextMafRunRequest request, WorkflowVNextMafNodeHandler nodeHandler, CancellationToken cancellationToken)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        if (nodeHandler is null) throw new ArgumentNullException(nameof(nodeHandler));
        // Identity rules: account, run, kind and owner must be non-blank, and ExecutionSourceId
        // or, failing that, VersionId must be non-blank. "published-version" also needs a
        // VersionId, and "draft-snapshot" must have VersionId null. HasCheckpointAsync repeats the
        // same checks, so keep the two in step.
        if (string.IsNullOrWhiteSpace(request.AccountId)
            || string.IsNullOrWhiteSpace(request.RunId)
            || string.IsNullOrWhiteSpace(request.ExecutionSourceKind)
            || string.IsNullOrWhiteSpace(request.ExecutionSourceId ?? request.VersionId)
            || request.ExecutionSourceKind == "published-version" && string.IsNullOrWhiteSpace(request.VersionId)
            || request.ExecutionSourceKind == "draft-snapshot" && request.VersionId is not null
            || string.IsNullOrWhiteSpace(request.ExecutionOwner))
        {
            throw new InvalidOperationException("maf_run_identity_invalid");
        }
        var plan = CompileWorkflow(request.Graph, request, nodeHandler);
        // The session id is derived only from the request identity, so a repeated request with the
        // same identity lands on the same session and checkpoint store.
        var sessionId = CreateStableSessionId(request.AccountId, request.RunId, request.ExecutionSourceKind, request.ResolvedExecutionSourceId);
        var store = new WorkflowVNextMafCheckpointStore(_contextFactory, request.AccountId, request.RunId, request.ExecutionSourceKind, request.ResolvedExecutionSourceId, request.ExecutionOwner, sessionId);
        await using var nativeRun = await InProcessExecution
            .RunStreamingAsync(plan.Workflow, RunHerd.Input(request.Graph), sessionId, true, store, cancellationToken)
            .ConfigureAwait(false);
        var pausedPort = new Dictionary<string, string?>(StringComparer.Ordinal);
        await foreach (var evt in nativeRun.WatchStreamAsync(cancellationToken).ConfigureAwait(false))
        {
            if (evt is WorkflowErrorEvent error)
            {
                throw new InvalidOperationException(SafeMafFailureCode(error));
            }
            // Pending external requests are not supported. The run is cancelled first so it is not
            // left waiting on input that will never be supplied.
            if (evt is SuperStepCompletedEvent superStep && superStep.CompletionInfo?.PendingRequests is { Count: > 0 })
            {
                await nativeRun.CancelRunAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
                throw new InvalidOperationException("maf_vnext_human_request_unsupported");
            }
            if (evt is WorkflowPausedEvent)
            {
                // A pause is accepted only when exactly one non-terminal node has an executor id
                // ending in "#wait". With zero or several such nodes, the run is cancelled before
                // throwing.
                var pendingNodes = plan.Nodes.Where(node => !node.IsTerminal && node.ExecutorId?.EndsWith("#wait", StringComparison.Ordinal) == true).ToArray();
                if (pendingNodes.Length != 1)
                {
                    await nativeRun.CancelRunAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
                    throw new InvalidOperationException("maf_vnext_wait_pause_ambiguous");
                }
            }
        }

        if (nativeRun.LastCheckpoint is not null)
        {
            // Scans the checkpoint index and takes the last non-blank "dramenex_failure_code". A
            // failure recorded in state surfaces as the run's error even when no error event was
            // streamed.
            var latestError = (await store.RetrieveIndexAsync(nativeRun.LastCheckpoint.SessionId, nativeRun.LastCheckpoint.CheckpointId, cancellationToken: cancellationToken)
                .ConfigureAwait(false))
                .Select(checkpoint => checkpoint.StateData is JsonObject state
                    && state.TryGetPropertyValue("dramenex_failure_code", out var value)
                    ? value?.GetValue<string>()
                    : null)
                .LastOrDefault(value => !string.IsNullOrWhiteSpace(value));
            if (!string.IsNullOrWhiteSpace(latestError)) throw new InvalidOperationException(latestError);
            var pausedState = await store.RetrieveIndexAsync(nativeRun.LastCheckpoint.SessionId, nativeRun.LastCheckpoint.CheckpointId, cancellationToken: cancellationToken).ConfigureAwait(false);
            foreach (var checkpoint in pausedState)
            {
                if (checkpoint.StateData is JsonObject state && state.TryGetPropertyValue("dramenex_wait_id", out var waitValue) && waitValue?.GetValue<string>() is { Length: > 0 } waitId)
                {
                    // A wait port is "timeout" only when the stored port is exactly "timeout". Any
                    // other value, or a missing one, counts as "accepted", and a later entry for
                    // the same wait id overwrites an earlier one.
                    pausedPort[waitId] = state.TryGetPropertyValue("dramenex_selected_wait_port", out var port) ? port?.GetValue<string>() is "timeout" ? "timeout" : "accepted" : "accepted";
                }
            }
        }
        var results = new Dictionary<string, JsonNode?>(StringComparer.Ordinal);
        var executedNodes = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        JsonObject? triggerInput = null;
        foreach (var event_ in nativeRun.OutgoingEvents)
        {
            if (event_ is ExecutorCompletedEvent completed
                && completed.ExecutorId is not null
                && plan.NodeIdsByExecutor.TryGetValue(completed.ExecutorId, out var nodeId)
                && completed.Data is JsonObject envelope
                && envelope.TryGetPropertyValue(PayloadProperty, out var payload))
            {
                // Re-parsing from the JSON text gives a detached copy. A JsonNode that already has
                // a parent cannot be attached to another tree.
                results[nodeId] = payload is null ? null : JsonNode.Parse(payload.ToJsonString())!;
                if (completed.Data is JsonObject resultEnvelope
                    && resultEnvelope.TryGetPropertyValue(NodesProperty, out var nestedNodes)
                    && nestedNodes?.AsObject() is { } nodeContexts)
                {
                    foreach (var nodeContext in nodeContexts)
                    {
                        // The first context reported for a node key wins, and later duplicates are
                        // ignored. The trigger input is likewise taken from the first context that
                        // carries one.
                        if (nodeContext.Value?.AsObject() is { } nodeInput && !executedNodes.ContainsKey(nodeContext.Key))
                        {
                            executedNodes[nodeContext.Key] = (JsonObject)nodeInput.DeepClone();
                            if (nodeContext.Value!.AsObject().TryGetPropertyValue(TriggerProperty, out var nodeTrigger)
                                && nodeTrigger is not null)
                            {
                                triggerInput ??= (JsonObject)nodeTrigger.DeepClone();
                            }
                        }
                    }
                }
            }
        }
        // Executor-result nodes that reported no nested context still get an entry: their payload
        // copy, their event transform, and a success result.
        foreach (var node in plan.Nodes.Where(node => node.ResultSource == "executor" && !executedNodes.ContainsKey(node.NodeId)))
        {
            executedNodes[node.NodeId] = new JsonObject
            {
                [PayloadProperty] = results.TryGetValue(node.NodeId, out var payload) && payload is not null ? JsonNode.Parse(payload.ToJsonString()) : null,
                ["eventTransform"] = nodeHandler is WorkflowVNextMafNodeHandler nodeExecutionHandler
                    ? nodeExecutionHandler.GetEventTransform(node.NodeId)
                    : null,
                ["result"] = new JsonObject
                {
                    ["success"] = true,
                },
            };
        }
        // The output comes from the collected node results and the wait ports read from the
        // checkpoints, falling back to RunHerd.Output over the graph and trigger.
        var finalOutput = FinalizeNodeOutput(ResultForSource(plan, results, pausedPort) ?? RunHerd.Output(request.Graph, request.TriggerInput));
        // The plain output is returned when a checkpoint exists, any node reported success false,
        // or the run is dispatched to the control plane. Only otherwise are node contexts, trigger
        // and cleaned payload wrapped together.
        if (nativeRun.LastCheckpoint is not null
            || executedNodes.Any(item => item.Value["result"]?["success"]?.GetValue<bool>() == false)
            || request.DispatchToControlPlane is not null)
        {
            return finalOutput;
        }
        return new JsonObject
        {
            [NodesProperty] = new JsonObject(executedNodes.Select(pair => new KeyValuePair<string, JsonNode?>(pair.Key, pair.Value))),
            [TriggerProperty] = triggerInput is null ? null : (JsonObject)triggerInput.DeepClone(),
            [PayloadProperty] = WorkflowVNextMafRunResult.CleanPayload(finalOutput),
        };
    }

    private static ExecutorBinding BindGraphCoordinator(WorkflowVNextGraphExecution.Plan plan, WorkflowVNextMafRunRequest request, WorkflowVNextMafNodeHandler nodeHandler, GraphExecutionState graphExecution, IReadOnlyDictionary<string, string?>? linearWaitContinuationNodeIds)
    {
        // The executor id is fixed, so checkpoints of any graph-plan run refer to the same
        // executor id.
        const string executorId = "dramenex_vnext_graph_coordinator";
        return ExecutorBindingExtensions.BindAsExecutor<JsonObject, JsonObject>(
            async (_, cancellationToken) =>
            {
                var (triggerInput, predecessorResult) = RunHerd.Split(request.Graph, request.TriggerInput);
                var envelope = RunHerd.NextEnvelopeJson(triggerInput, null);
                envelope[TriggerProperty] = (JsonObject)triggerInput.Clone();
                var nodes = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
                var started = new HashSet<string>(StringComparer.Ordinal);
                var completed = new HashSet<string>(StringComparer.Ordinal);
                var terminalExecuted = false;
                var waitPorts = new Dictionary<string, string?>(StringComparer.Ordinal);
                while (true)
                {
                    // Progress is re-read from the shared execution state on every pass. Each
                    // decision is based on what was last committed, not on local copies.
                    var committed = await graphExecution.ReadAsyncWithCancellation(state => WorkflowVNextGraphExecution.Progress.FromState(state, plan), cancellationToken).ConfigureAwait(false);
                    var pending = WorkflowVNextGraphExecution.SelectFrontier(plan, waitPorts, committed, true);
                    if (pending.Count > 0)
                    {
                        var eligible = new List<JsonElement>();
                        foreach (var item in pending)
                        {
                            // A node not yet run takes the current envelope as its context until
                            // its own result replaces it.
                            nodes.TryAdd(RunHerd.Id(item), (JsonObject)envelope.DeepClone());
                            var join = IsJoinNode(item);
                            var eligibilityKey = join
                                ? (plan.NodesById.TryGetValue(nodes[RunHerd.Id(item)].GetPredecessorNodeId(), out var incoming)
                                    ? WorkflowVNextGraphExecution.ConvergenceKey(incoming)
                                    : null)
                                : null;
                            // A join whose arrival is already persisted must have been started in
                            // this coordinator pass. Otherwise events arrived out of order and the
                            // run fails.
                            if (join && committed.ArrivedConvergences.TryGetValue(eligibilityKey!, out var arrival) && arrival.Persisted)
                            {
                                if (!started.Contains(RunHerd.Id(item)))
                                {
                                    throw new InvalidOperationException("graph_event_order_invalid");
                                }
                                committed.ResultReplayNodeIds.Add(RunHerd.Id(item));
                            }
                            // A satisfied convergence replays the stored result instead of running
                            // new branches. A non-null ready value means a wait is not ready:
                            // "timeout" is reported as a missing timeout path, anything else as
                            // not ready.
                            if (WorkflowVNextGraphExecution.IsConvergenceSatisfied(plan, item, committed, waitPorts))
                            {
                                var branch = (JsonObject)StoreNodeExecutionContext(envelope, RunHerd.Id(item), RunHerd.NextEnvelopeJson(nodes[RunHerd.Id(item)], null)).DeepClone();
                                var ready = ReplayStoredResult(
                                    await ExecutePayloadAsync(plan, waitPorts, linearWaitContinuationNodeIds, item, nodeHandler, cancellationToken).ConfigureAwait(false),
                                    false,
                                    branch,
                                    out var output);
                                if (ready is not null)
                                {
                                    throw new InvalidOperationException(ready is "timeout" ? "graph_wait_timeout_path_missing" : "graph_wait_not_ready");
                                }
                                if (join)
                                {
                                    WorkflowVNextGraphExecution.ValidateJoinOutput(RunHerd.Id(item), output);
                                    committed.ArrivedConvergences[eligibilityKey!] = new(true, null);
                                }
                                committed.ResultReplayNodeIds.Add(RunHerd.Id(item));
                                // Each replayed node is committed immediately, before the next
                                // pending item is examined.
                                await graphExecution.CommitAsync(committed, cancellationToken).ConfigureAwait(false);
                                nodes[RunHerd.Id(item)] = output;
                                continue;
                            }
                            if (WorkflowVNextGraphExecution.IsReady(plan, item, committed, true))
                            {
                                eligible.Add(item);
                            }
                        }
                        var (branches, boundaries) = WorkflowVNextGraphExecution.PrepareExecution(plan, eligible);
                        // When nothing can run, the frontier is recomputed. The loop stops unless
                        // some pending node has a completed predecessor and is ready, which
                        // prevents spinning with no progress.
                        if (branches.Count == 0)
                        {
                            pending = WorkflowVNextGraphExecution.SelectFrontier(plan, waitPorts, committed, true);
                            if (!pending.Any(item =>
                                    plan.IncomingEdges[RunHerd.Id(item)].Any(edge => completed.Contains(edge.From))
                                    && WorkflowVNextGraphExecution.IsReady(plan, item, committed, true)))
                            {
                                break;
                            }
                            continue;
                        }
                        // Branches are marked started and their contexts stored before execution,
                        // so the join-order check above can see them.
                        foreach (var branch in branches)
                        {
                            started.Add(RunHerd.Id(branch));
                            StoreNodeExecutionContext(envelope, RunHerd.Id(branch), RunHerd.NextEnvelopeJson(nodes[RunHerd.Id(branch)], null));
                        }
                        // Eligible branches run concurrently. The boundaries are matched to
                        // branches by index, so both lists must keep the same order.
                        var execution = (await Task.WhenAll(
                                branches.Select((item, index) => ExecutePayloadAsync(plan, waitPorts, linearWaitContinuationNodeIds, item, nodeHandler, cancellationToken, boundaries[index])))
                            .ConfigureAwait(false))
                            .ToArray();
                        // Progress reported through the envelope is merged and committed before
                        // per-branch results are applied.
                        committed.SatisfiedTokens.UnionWith(RunHerd.ParseStringArray(envelope[WorkflowVNextGraphExecution.Progress.SatisfiedTokensPayloadProperty]));
                        committed.ResultReplayNodeIds.UnionWith(RunHerd.ParseStringArray(envelope[WorkflowVNextGraphExecution.Progress.ResultReplayNodeIdsPayloadProperty]));
                        committed.ArrivedConvergences = RunHerd.ReadArrivedConvergences(envelope[WorkflowVNextGraphExecution.Progress.ArrivedConvergencesPayloadProperty]);
                        await graphExecution.CommitAsync(committed, cancellationToken).ConfigureAwait(false);
                        for (var index = 0; index < execution.Length; index++)
                        {
                            var parsedResult = StoreNodeExecutionContext(envelope, RunHerd.Id(branches[index]), execution[index]);
                            if (IsJoinNode(branches[index]))
                            {
                                WorkflowVNextGraphExecution.ValidateJoinOutput(RunHerd.Id(branches[index]), parsedResult);
                                var incomingEdge = plan.IncomingEdges[RunHerd.Id(branches[index])][0];
                                committed.ArrivedConvergences[WorkflowVNextGraphExecution.ConvergenceKey(incomingEdge)] = new(true, null);
                                // Each join arrival is committed on its own, keyed by its first
                                // incoming edge.
                                await graphExecution.CommitAsync(committed, cancellationToken).ConfigureAwait(false);
                            }
                            if (RunHerd.Id(branches[index]) == WorkflowVNextRunDispatcher.TerminalNodeId)
                            {
                                // The terminal node must be the only pending node and have no
                                // boundary. Otherwise the final envelope could be taken from one
                                // of several parallel branches.
                                if (pending.Count != 1 || boundaries.Any(item => item is not null))
                                {
                                    throw new InvalidOperationException("graph_terminal_not_singleton");
                                }
                                terminalExecuted = true;
                                envelope = RunHerd.NextEnvelopeJson(triggerInput, parsedResult);
                                envelope[TriggerProperty] = (JsonObject)triggerInput.Clone();
                                completed.Add(RunHerd.Id(branches[index]));
                                // The stored context is a re-parsed copy, so later changes to the
                                // envelope do not reach it.
                                nodes[RunHerd.Id(branches[index])] = fcc((JsonObject)JsonNode.Parse(envelope.ToJsonString())!);
                                continue;
                            }
                            var successOutput = new JsonObject { ["success"] = true };
                            // "acceptedAt" is added only when the node has an outgoing "accepted"
                            // port edge.
                            if (plan.OutgoingEdges[RunHerd.Id(branches[index])].Select(PortOf).Contains("accepted", StringComparer.Ordinal))
                            {
                                successOutput["acceptedAt"] = RunHerd.ParseSlice(
                                        nodes[RunHerd.Id(branches[index])].DeepClone(),
                                        parsedResult.DeepClone(),
                                        null,
                                        envelope)[RunHerd.AcceptedAtPayloadProperty]?
                                    .GetValue<string>();
                            }
                            var output = RunHerd.Slice(nodes[RunHerd.Id(branches[index])].DeepClone(), RunHerd.PayloadSlice(parsedResult), successOutput);
                            envelope = RunHerd.NextEnvelopeJson(triggerInput, output);
                            envelope[TriggerProperty] = (JsonObject)triggerInput.Clone();
                            completed.Add(RunHerd.Id(branches[index]));
                            nodes[RunHerd.Id(branches[index])] = fcc((JsonObject)JsonNode.Parse(envelope.ToJsonString())!);
                        }
                        continue;
                    }
                    // Unsatisfied convergence keys are loaded from the envelope only while the
                    // committed set is empty.
                    if (committed.UnsatisfiedConvergenceKeys.Count == 0)
                    {
                        committed.UnsatisfiedConvergenceKeys.UnionWith(RunHerd.ParseStringArray(envelope[WorkflowVNextGraphExecution.Progress.UnsatisfiedConvergenceKeysPayloadProperty]));
                        await graphExecution.CommitAsync(committed, cancellationToken).ConfigureAwait(false);
                    }
                    if (committed.UnsatisfiedConvergenceKeys.Count > 0)
                    {
                        // Blocked nodes have a completed predecessor but are not ready. If there
                        // are none, replacement targets that are not ready are tried instead.
                        var blocked = plan.Nodes.Where(item => !completed.Contains(RunHerd.Id(item))
                            && plan.IncomingEdges[RunHerd.Id(item)].Any(edge => completed.Contains(edge.From))
                            && !WorkflowVNextGraphExecution.IsReady(plan, item, committed, true))
                            .ToList();
                        if (blocked.Count == 0)
                        {
                            blocked = plan.Nodes.Where(item => plan.IsReplacementTarget(RunHerd.Id(item))
                                && !completed.Contains(RunHerd.Id(item))
                                && !WorkflowVNextGraphExecution.IsReady(plan, item, committed, true))
                                .ToList();
                        }
                        if (blocked.Count == 0)
                        {
                            break;
                        }
                        var suppressed = WorkflowVNextGraphExecution.Suppress(plan, blocked, committed, completed);
                        // The loop stops when suppression adds no newly completed node ids;
                        // without this check it could repeat forever.
                        var newlyCompleted = suppressed.Except(committed.CompletedNodeIds, StringComparer.Ordinal).Count();
                        if (newlyCompleted == 0)
                        {
                            break;
                        }
                        committed.CompletedNodeIds.UnionWith(suppressed);
                        await graphExecution.CommitAsync(committed, cancellationToken).ConfigureAwait(false);
                        foreach (var node in plan.Nodes.Where(item => suppressed.Contains(RunHerd.Id(item))))
                        {
                            StoreNodeExecutionContext(envelope, RunHerd.Id(node), RunHerd.SuppressedExecutionContextJson());
                        }
                        continue;
                    }
                    break;
                }
                // Finishing without running the terminal node is an error, even when no other node
                // failed.
                if (!terminalExecuted)
                {
                    throw new InvalidOperationException("graph_terminal_not_executed");
                }
                return envelope;
            },
            executorId);
    }
}
