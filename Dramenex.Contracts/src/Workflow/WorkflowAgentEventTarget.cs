/*
 * Every target field is nullable, so any subset of these identifiers may be supplied.
 */
namespace Dramenex.Contracts.Workflow;

public sealed record WorkflowAgentEventTarget(
    string? SessionId,
    string? ProjectId,
    string? WorkspaceId,
    string? ExecutionEnvironmentId,
    string? TargetId,
    string? AgentId);
