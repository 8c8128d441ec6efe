/*
 * Runs a subworkflow node invocation with a supplied node handler delegate and yields an optional
 * JSON result.
 */
using System.Text.Json.Nodes;

namespace Dramenex.Code.Server;

internal interface IWorkflowVNextSubworkflowNodeExecutor
{
    Task<JsonNode?> ExecuteAsync(
        WorkflowVNextMafNodeInvocation invocation,
        WorkflowVNextMafNodeHandler nodeHandler,
        CancellationToken cancellationToken);
}
