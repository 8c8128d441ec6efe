/*
 * Records for agent-event subscriptions: the write record holds the input fields, and the view
 * adds ids, project, workspace, target, status, a cursor, and created and revoked timestamps.
 */
using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

internal sealed record WorkflowVNextAgentEventSubscriptionWrite(
    string SourceVersionId,
    string EventType,
    int SchemaVersion,
    string SessionId,
    string AgentId,
    string InstructionTemplate,
    IReadOnlyList<WorkflowAgentEventPayloadBinding> PayloadMapping);

internal sealed record WorkflowVNextAgentEventSubscriptionView(
    string Id,
    string SourceVersionId,
    string EventType,
    int SchemaVersion,
    string SessionId,
    string ProjectId,
    string WorkspaceId,
    string TargetId,
    string AgentId,
    string Status,
    long Cursor,
    long CreatedAt,
    long? RevokedAt);
