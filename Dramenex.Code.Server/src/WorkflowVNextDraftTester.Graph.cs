using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

internal static partial class WorkflowVNextDraftTester
{
    // A general graph plan is walked in topological order from its root along its edges. A node
    // takes the output of its active incoming edges (as the runner merges them) and its input
    // bindings; map, business-validation and log nodes are evaluated as the linear path does,
    // conditions and switches select their port, a parallel fork passes its input to every branch
    // and an all-join collects its branches. A node outside the safe subset, or one that fails, is
    // marked on that node and only what follows it is skipped; other branches go on.
    private static void EvaluateGraph(
        JsonElement graph,
        WorkflowVNextGraphExecution.Plan plan,
        JsonNode current,
        IDictionary<string, WorkflowVNextDraftTestNodeTrace> traceById,
        ICollection<WorkflowDiagnostic> diagnostics,
        ICollection<WorkflowVNextDraftTestBranch> branches,
        RedactionState redaction,
        ref int evaluated,
        ref int traceBytes,
        ref string? currentNodeId,
        CancellationToken cancellationToken)
    {
        var nodeResults = new JsonObject();
        // Outputs of succeeded nodes, kept as clones so a successor's input cannot alter them.
        var outputs = new Dictionary<string, JsonNode>(StringComparer.Ordinal);
        var outcomes = new Dictionary<string, string>(StringComparer.Ordinal);
        // The port each succeeded node selected. It decides which outgoing edges are active.
        var ports = new Dictionary<string, string>(StringComparer.Ordinal);
        // Nodes that failed, were blocked, or were skipped after such a node.
        var stopped = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in plan.TopologicalOrder)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var nodeId = NodeId(node);
            var kind = ReadString(node, "kind") ?? "";
            var incoming = plan.Incoming[nodeId];
            // One stopped predecessor is enough to skip the node and carry the stop on, even when
            // its other incoming edges are active.
            if (incoming.Any(edge => stopped.Contains(edge.From)))
            {
                traceById[nodeId] = traceById[nodeId] with { State = "skipped", Detail = "Skipped after an earlier step could not be evaluated." };
                stopped.Add(nodeId);
                continue;
            }
            var active = incoming.Where(edge => ports.GetValueOrDefault(edge.From) == edge.Port).ToList();
            // A node on an unselected branch is skipped but not marked stopped. It records no
            // port, so its successors are skipped as not selected too.
            if (incoming.Count > 0 && active.Count == 0)
            {
                traceById[nodeId] = traceById[nodeId] with { State = "skipped", Detail = "This branch was not selected." };
                continue;
            }
            var isJoin = IsParallelJoin(node);
            JsonNode? value;
            try
            {
                // A root node starts from a clone of the sample value. A node with one active edge
                // starts from that predecessor's output.
                JsonNode? incomingValue = active.Count == 0 ? current.DeepClone() : outputs.GetValueOrDefault(active[0].From)?.DeepClone();
                if (active.Count > 1)
                {
                    // Several active edges are merged into one object keyed by source node id, in
                    // ordinal order so the result does not depend on edge order.
                    var merged = new JsonObject();
                    foreach (var edge in active.OrderBy(edge => edge.From, StringComparer.Ordinal))
                        merged[edge.From] = outputs.GetValueOrDefault(edge.From)?.DeepClone();
                    incomingValue = merged;
                }
                value = isJoin
                    ? BuildSafeJoinInput(node, incoming, outputs, outcomes)
                    : WorkflowVNextGraphExecution.ResolveInput(node, current, nodeResults, incomingValue, null, plan.NodesById, graph);
            }
            catch (InvalidOperationException ex)
            {
                // A validation error reports the code of its first diagnostic. Any other error
                // reports its message. Both are sanitized.
                var code = ex is WorkflowVNextValidationException { Diagnostics.Count: > 0 } invalid ? invalid.Diagnostics[0].Code : ex.Message;
                FailNode(nodeId, WorkflowVNextOutcomes.SanitizeErrorCode(code), "This node's input could not be resolved from the sample value.", traceById, diagnostics, "/nodes/" + nodeId);
                Stop(nodeId, "failed", outcomes, stopped, ref currentNodeId);
                continue;
            }
            // The input is redacted before anything is traced.
            var input = RedactElement(ToValueElement(value), redaction);
            if (!IsSafeGraphNode(node, isJoin))
            {
                // The input is kept on the blocked node only while the trace budget allows it.
                BlockGraphNode(nodeId, FitTraceValue(input, ref traceBytes) ? input : null,
                    $"Node kind '{SafeText(kind, redaction)}' is outside the safe draft-test subset.", traceById, diagnostics, nodeResults, outcomes, ref currentNodeId);
                stopped.Add(nodeId);
                continue;
            }

            // Fork and join nodes pass their input on unchanged. Conditions and switches also pass
            // it on and only choose a port.
            JsonNode? output = value;
            string port = "success";
            if (kind is "map" or "business-validation" or "log")
            {
                string? step = null;
                var next = value!;
                // Evaluating through the linear path as a one-node list keeps results identical to
                // linear plans. The linear path writes the trace and counts the node itself.
                EvaluateLinear([node], ref next, traceById, diagnostics, redaction, ref evaluated, ref traceBytes, ref step, cancellationToken);
                // Any state other than succeeded ends this node's path, and that state becomes its
                // outcome.
                if (traceById[nodeId].State != "succeeded")
                {
                    Stop(nodeId, traceById[nodeId].State, outcomes, stopped, ref currentNodeId);
                    continue;
                }
                output = next;
            }
            else
            {
                JsonElement? traced = input;
                string detail;
                if (kind == "condition")
                {
                    if (!WorkflowVNextRunDispatcher.IsSupportedCondition(node))
                    {
                        // An unsupported condition is marked unsupported rather than failed.
                        traceById[nodeId] = traceById[nodeId] with { State = "unsupported" };
                        diagnostics.Add(Error("dry_run_condition_unsupported", "Draft tests support equals, not-equals, exists, and not-exists on sample input properties.", "/nodes/" + nodeId));
                        Stop(nodeId, "unsupported", outcomes, stopped, ref currentNodeId);
                        continue;
                    }
                    var decision = WorkflowVNextRunDispatcher.EvaluateCondition(node, value);
                    if (decision.Reason is not null)
                    {
                        FailNode(nodeId, "condition_evaluation_failed", "The condition could not evaluate this sample value.", traceById, diagnostics, "/nodes/" + nodeId);
                        Stop(nodeId, "failed", outcomes, stopped, ref currentNodeId);
                        continue;
                    }
                    port = decision.Port;
                    // The trace shows the decision, while the output passed on stays the input
                    // value.
                    traced = JsonSerializer.SerializeToElement(new { branch = decision.Matched, port = decision.Port });
                    detail = decision.Matched ? "Condition matched; true path selected." : "Condition did not match; false path selected.";
                }
                else if (kind == "switch")
                {
                    try
                    {
                        port = WorkflowVNextGraphExecution.SelectBranchPort(node, value, new WorkflowVNextGraphExecution.RuntimeState(
                            current, nodeResults, value, WorkflowVNextGraphExecution.BuildVariables(plan.NodesById, nodeResults), plan.NodesById));
                    }
                    catch (InvalidOperationException ex)
                    {
                        FailNode(nodeId, WorkflowVNextOutcomes.SanitizeErrorCode(ex.Message), "The switch could not select a port for this sample value.", traceById, diagnostics, "/nodes/" + nodeId);
                        Stop(nodeId, "failed", outcomes, stopped, ref currentNodeId);
                        continue;
                    }
                    traced = JsonSerializer.SerializeToElement(new { port });
                    detail = $"Switch selected port '{SafeText(port, redaction)}'.";
                }
                else
                {
                    detail = isJoin ? "Joined its branches." : "Forked to every branch.";
                }
                var tracedOutput = RedactElement(traced, redaction);
                // Both the input and the traced output must fit the remaining trace budget for the
                // step to count.
                if (!FitTraceValue(input, ref traceBytes) || !FitTraceValue(tracedOutput, ref traceBytes))
                {
                    FailNode(nodeId, "dry_run_trace_budget_exceeded", "Trace budget exceeded while recording this step.", traceById, diagnostics, "/nodes/" + nodeId);
                    Stop(nodeId, "failed", outcomes, stopped, ref currentNodeId);
                    continue;
                }
                traceById[nodeId] = traceById[nodeId] with { State = "succeeded", Input = input, Output = tracedOutput, Detail = detail };
                evaluated++;
                if (kind == "condition") AddConditionBranchTrace(nodeId, port, plan, branches);
            }
            // Ports, outcomes and results are recorded only on success, so only succeeded nodes
            // can activate edges.
            ports[nodeId] = port;
            outcomes[nodeId] = "success";
            nodeResults[nodeId] = WorkflowVNextGraphExecution.MakeNodeResult(output, "success", null, true);
            if (output is not null) outputs[nodeId] = output.DeepClone();
        }
    }

    // A node that failed or could not be evaluated: what follows only from it is skipped, and the
    // first such node is the reported current node.
    private static void Stop(string nodeId, string outcome, IDictionary<string, string> outcomes, ISet<string> stopped, ref string? currentNodeId)
    {
        outcomes[nodeId] = outcome;
        stopped.Add(nodeId);
        // Only the first stopped node becomes the reported current node.
        currentNodeId ??= nodeId;
    }
}
