using Dramenex.Auth;
using Dramenex.Contracts;

namespace Dramenex.Code.Server;

internal sealed partial class WorkflowVNextSdkActionExecutor : IWorkflowVNextSdkActionExecutor
{
}

/// <summary>
/// Content may be null. The record checks nothing, so Path, Operation and IdempotencyKey reach the
/// executor exactly as given.
/// </summary>
internal sealed record WorkflowVNextFileActionRequest(
    string AccountId,
    string WorkspaceId,
    string MachineId,
    string TargetId,
    string ExecutionEnvironmentId,
    string WorkspaceRoot,
    string Path,
    string Operation,
    string? Content,
    string IdempotencyKey,
    AuthorizedAccountContext Caller);

/// <summary>
/// Command and Argv are kept as separate fields. Cwd may be null, and TimeoutMs is a plain int with
/// no range check here.
/// </summary>
internal sealed record WorkflowVNextCommandActionRequest(
    string AccountId,
    string WorkspaceId,
    string MachineId,
    string TargetId,
    string ExecutionEnvironmentId,
    string WorkspaceRoot,
    string Command,
    IReadOnlyList<string> Argv,
    string? Cwd,
    int TimeoutMs,
    string IdempotencyKey,
    AuthorizedAccountContext Caller);

/// <summary>SDK notification action. It never accepts a token, provider credential, control-plane endpoint.</summary>
internal sealed record WorkflowVNextNotificationActionRequest(
    string AccountId,
    string WorkflowId,
    string RunId,
    string MachineId,
    string Message,
    string? Title,
    string Kind,
    string Urgency,
    string? DeepLink,
    string RequestId,
    AuthorizedAccountContext Caller);
