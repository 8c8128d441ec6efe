/*
 * Delegate that handles one workflow node invocation and yields an optional JSON result.
 */
using System.Text.Json.Nodes;

namespace Dramenex.Code.Server;

internal delegate ValueTask<JsonNode?> WorkflowVNextMafNodeHandler(
    WorkflowVNextMafNodeInvocation invocation,
    CancellationToken cancellationToken);
