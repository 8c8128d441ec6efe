using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

internal static partial class WorkflowVNextDraftTester
{
    // Draft tests cover one linear path or one condition with two terminal logs; any other graph
    // plan is reported as an unsupported topology and no node is evaluated.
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
        cancellationToken.ThrowIfCancellationRequested();
        diagnostics.Add(Error("dry_run_topology_unsupported", "Draft tests support one connected linear path or one condition with two terminal log branches.", "/edges"));
    }
}
