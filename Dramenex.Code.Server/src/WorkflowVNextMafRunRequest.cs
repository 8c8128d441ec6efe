/*
 * Bundles the account, run, version, owner, graph JSON, inputs and optional checkpoint, retry and
 * graph-state data for one graph run, and resolves the id of the run's source.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Code.Server;

internal sealed record WorkflowVNextMafRunRequest(
    string AccountId,
    string RunId,
    string VersionId,
    string ExecutionOwner,
    JsonElement Graph,
    JsonNode? Input,
    string? CheckpointSessionId = null,
    int MaxConcurrency = 1,
    JsonObject? InstanceInput = null,
    JsonNode? TriggerInput = null,
    IReadOnlyDictionary<string, int>? NodeAttemptNumbers = null,
    IReadOnlyDictionary<string, string>? RetryContinuations = null,
    string ExecutionSourceKind = "published-version",
    string? ExecutionSourceId = null,
    WorkflowVNextMafGraphRunner.GraphExecutionState? GraphExecutionState = null)
{
    /// <summary>
    /// Prefers ExecutionSourceId and falls back to VersionId. It throws only when both are null at
    /// runtime.
    /// </summary>
    public string ResolvedExecutionSourceId =>
        ExecutionSourceId ?? VersionId ?? throw new InvalidOperationException("maf_run_source_identity_invalid");
}
