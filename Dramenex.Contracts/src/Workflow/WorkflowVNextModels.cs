/*
 * Immutable positional records describing a workflow session turn: one submits a prompt, the other
 * queries status for the same identifying fields.
 */
using Dramenex.Contracts;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Purpose is the only nullable field, so callers may leave it unset; every other field must be
/// supplied positionally.
/// </summary>
public sealed record WorkflowVNextSessionTurnRequest(
    string AccountId,
    string MachineId,
    WorkflowAgentEventCaller Caller,
    WorkflowVNextSessionTurnTarget Target,
    string WorkflowId,
    string InstanceId,
    string PublishedVersionId,
    string RunId,
    string NodeId,
    int AttemptNumber,
    string ExecutionOwner,
    long WriterFencingToken,
    string OperationKey,
    string TurnId,
    WorkflowVNextSessionPurpose? Purpose,
    string Prompt);

/// <summary>
/// Matches the turn request field for field, except Prompt is replaced by RequestFingerprint,
/// placed before Purpose.
/// </summary>
public sealed record WorkflowVNextSessionTurnStatusRequest(
    string AccountId,
    string MachineId,
    WorkflowAgentEventCaller Caller,
    WorkflowVNextSessionTurnTarget Target,
    string WorkflowId,
    string InstanceId,
    string PublishedVersionId,
    string RunId,
    string NodeId,
    int AttemptNumber,
    string ExecutionOwner,
    long WriterFencingToken,
    string OperationKey,
    string TurnId,
    string RequestFingerprint,
    WorkflowVNextSessionPurpose? Purpose);
