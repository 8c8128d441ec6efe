using Dramenex.Auth;

namespace Dramenex.Code.Server;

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
