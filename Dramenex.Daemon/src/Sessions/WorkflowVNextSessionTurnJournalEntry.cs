using Dramenex.Contracts.Workflow;

namespace Dramenex.Daemon.Sessions;

/// <summary>An exact VNext workflow operation claims a session/turn before publishing its first record.</summary>
internal sealed record WorkflowVNextSessionTurnJournalEntry(
    string AccountId,
    string MachineId,
    string SessionId,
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
    WorkflowVNextSessionPurpose? Purpose,
    string Status,
    string? Error,
    long CreatedAt,
    long UpdatedAt);
