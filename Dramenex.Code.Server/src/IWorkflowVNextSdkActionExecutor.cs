/*
 * Lists and runs SDK operations for workflow nodes. Descriptors come either from an account and
 * workspace, optionally narrowed by a graph, or from one node invocation.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Extensions.Abstractions.Context;

namespace Dramenex.Code.Server;

internal interface IWorkflowVNextSdkActionExecutor
{
    Task<IReadOnlyList<WorkflowVNextSdkOperationDescriptor>> ListOperationDescriptorsAsync(
        string accountId,
        string workspaceId,
        JsonElement? graph = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<WorkflowVNextSdkOperationDescriptor>> GetOperationDescriptorsAsync(
        WorkflowVNextMafNodeInvocation invocation,
        CancellationToken cancellationToken = default);

    Task<JsonNode?> ExecuteAsync(
        WorkflowVNextMafNodeInvocation invocation,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the operation name and JSON input as separate arguments, whereas ExecuteAsync receives
    /// only the invocation.
    /// </summary>
    Task<JsonNode?> ExecuteOperationAsync(
        WorkflowVNextMafNodeInvocation invocation,
        string operation,
        JsonElement input,
        CancellationToken cancellationToken = default);
}
