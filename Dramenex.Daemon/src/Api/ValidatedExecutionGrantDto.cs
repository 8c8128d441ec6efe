/*
 * Carries an execution grant read from JSON using camelCase property names. It holds a grant id
 * and account, machine, environment, project, workspace and session ids. It also holds a writer
 * fencing token and an expiry time, plus optional workflow, run and execution-source details.
 */
using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Api;

/// <summary>
/// The first nine parameters have no defaults. The remaining eleven default to null in the
/// constructor, so a caller can build a grant from the required fields alone.
/// </summary>
public sealed record ValidatedExecutionGrantDto(
    [property: JsonPropertyName("grantId")] string GrantId,
    [property: JsonPropertyName("accountId")] string AccountId,
    [property: JsonPropertyName("machineId")] string MachineId,
    [property: JsonPropertyName("executionEnvironmentId")] string ExecutionEnvironmentId,
    [property: JsonPropertyName("projectId")] string ProjectId,
    [property: JsonPropertyName("workspaceId")] string WorkspaceId,
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("writerFencingToken")] long WriterFencingToken,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt,
    [property: JsonPropertyName("workflowId")] string? WorkflowId = null,
    [property: JsonPropertyName("instanceId")] string? InstanceId = null,
    [property: JsonPropertyName("versionId")] string? VersionId = null,
    [property: JsonPropertyName("runId")] string? RunId = null,
    [property: JsonPropertyName("nodeId")] string? NodeId = null,
    [property: JsonPropertyName("attemptNumber")] int? AttemptNumber = null,
    [property: JsonPropertyName("operationKey")] string? OperationKey = null,
    [property: JsonPropertyName("executionOwner")] string? ExecutionOwner = null,
    [property: JsonPropertyName("workflowPrincipalId")] string? WorkflowPrincipalId = null,
    [property: JsonPropertyName("executionSourceKind")] string? ExecutionSourceKind = null,
    [property: JsonPropertyName("executionSourceId")] string? ExecutionSourceId = null);
