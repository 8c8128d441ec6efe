using Dramenex.Auth;

namespace Dramenex.Code.Server;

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
