/*
 * Declares immutable record types that carry a session turn's binding, the artifacts it produced
 * and its result.
 */
namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Records compare by value, so two bindings are equal only when all sixteen fields are equal;
/// Purpose is the only field declared nullable.
/// </summary>
public sealed record WorkflowVNextSessionTurnBinding(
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
    string OperationKey,
    string TurnId,
    string RequestFingerprint,
    long WriterFencingToken,
    WorkflowVNextSessionPurpose? Purpose);

/// <summary>
/// Width, Height and Url are null when omitted.
/// </summary>
public sealed record WorkflowVNextSessionTurnArtifact(
    string Ref,
    string Name,
    long Size,
    string MediaType,
    int? Width = null,
    int? Height = null,
    string? Url = null);

/// <summary>
/// Only SessionId, TurnId and Status must be given; the other fields default to null, and
/// ReportTruncated defaults to false.
/// </summary>
public sealed record WorkflowVNextSessionTurnResult(
    string SessionId,
    string TurnId,
    string Status,
    string? ReportMarkdown = null,
    IReadOnlyList<WorkflowVNextSessionTurnArtifact>? Artifacts = null,
    string? Error = null,
    bool ReportTruncated = false);
