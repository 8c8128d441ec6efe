/*
 * Keeps the shared state and small records used when a workflow graph is run. GraphExecutionState
 * holds five id lists: pending waits, cancelled waits, cancelled wait nodes, subworkflow runs and
 * cancelled subworkflow runs. Suspend sets all five together under one lock. The records carry a
 * node and its active edges into execution, and carry its output, error, wait id or subworkflow
 * run id back out.
 */
using Microsoft.Agents.AI.Workflows;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Dramenex.Code.Server;

internal sealed partial class WorkflowVNextMafGraphRunner
{
    internal sealed class GraphExecutionState
    {
        /// <summary>
        /// Guards the five arrays below. Suspend swaps in new arrays rather than editing the old
        /// ones, so a list a getter has returned keeps its contents even after a later Suspend.
        /// </summary>
        private readonly object gate = new();
        private string[] waitIds = [];
        private string[] cancelledWaitIds = [];
        private string[] cancelledWaitNodeIds = [];
        private string[] subworkflowRunIds = [];
        private string[] cancelledSubworkflowRunIds = [];

        public IReadOnlyList<string> WaitIds {
            get {
                lock (gate)
                    return waitIds;
            }
        }

        public IReadOnlyList<string> CancelledWaitIds {
            get {
                lock (gate)
                    return cancelledWaitIds;
            }
        }

        public IReadOnlyList<string> CancelledWaitNodeIds {
            get {
                lock (gate)
                    return cancelledWaitNodeIds;
            }
        }

        public IReadOnlyList<string> SubworkflowRunIds {
            get {
                lock (gate)
                    return subworkflowRunIds;
            }
        }

        public IReadOnlyList<string> CancelledSubworkflowRunIds {
            get {
                lock (gate)
                    return cancelledSubworkflowRunIds;
            }
        }

        /// <summary>
        /// Replaces all five lists in a single locked step, so a reader never sees one list updated
        /// and another not. The ids are deduplicated and sorted ordinally: for example,
        /// ["b","a","b"] becomes ["a","b"].
        /// </summary>
        public void Suspend(
            IEnumerable<string> waits,
            IEnumerable<string> cancelled,
            IEnumerable<string> cancelledNodes,
            IEnumerable<string>? subworkflows = null,
            IEnumerable<string>? cancelledSubworkflows = null
        )
        {
            lock (gate) {
                waitIds = waits.Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal).ToArray();
                cancelledWaitIds = cancelled
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(id => id, StringComparer.Ordinal)
                    .ToArray();
                cancelledWaitNodeIds = cancelledNodes
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(id => id, StringComparer.Ordinal)
                    .ToArray();
                // A null argument yields an empty list, which clears any subworkflow ids stored by
                // an earlier call.
                subworkflowRunIds = (subworkflows ?? [])
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(id => id, StringComparer.Ordinal)
                    .ToArray();
                cancelledSubworkflowRunIds = (cancelledSubworkflows ?? [])
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(id => id, StringComparer.Ordinal)
                    .ToArray();
            }
        }
    }

    /// <summary>
    /// Pairs a graph node's JSON with the edges that are active for this execution of it.
    /// </summary>
    private sealed record GraphNodeWork(JsonElement Node, IReadOnlyList<WorkflowVNextGraphExecution.Edge> ActiveEdges);

    private sealed record GraphNodeResult(
        GraphNodeWork Work,
        JsonNode? Output,
        Exception? Error,
        string? WaitId = null,
        string? SubworkflowRunId = null,
        int FrontierOrder = 0
    );

    private sealed record GraphInvocationResult(
        JsonNode? Output,
        string? WaitId,
        string? SubworkflowRunId = null
    );

    private sealed record FirstSuccessGroup(JsonElement Join, IReadOnlyList<JsonElement> Branches);
}
