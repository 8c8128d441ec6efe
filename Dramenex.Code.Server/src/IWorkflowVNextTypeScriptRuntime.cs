/*
 * Runs a compiled TypeScript component, identified by account and digest, against a JSON context
 * within a millisecond timeout.
 */
using System.Text.Json.Nodes;

namespace Dramenex.Code.Server;

internal interface IWorkflowVNextTypeScriptRuntime
{
    Task<JsonNode?> ExecuteAsync(
        string accountId,
        string componentDigest,
        JsonObject context,
        int timeoutMs,
        CancellationToken cancellationToken);
}
