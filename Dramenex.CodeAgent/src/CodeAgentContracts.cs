/*
 * Shared agent contracts: session lifecycle event kinds, background shell commands, child
 * sessions, delegated tasks, notifications, and the enums for permission, plan-review and
 * user-input outcomes.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;
using Dramenex.Wire;

namespace Dramenex.CodeAgent;

/// <summary>
/// The converter writes these values as their names in JSON rather than their numbers.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CodeAgentLifecycleKind
{
    SessionStarted = 0,
    UserTurn = 1,
    AgentTurnStarted = 2,
    AgentTurnEnded = 3,
    Usage = 4,
    ToolCallStarted = 5,
    ToolCallEnded = 6,
    SessionEnded = 7,
}

public interface IBackgroundCommandManager
{
    /// <summary>
    /// The configureProcess callback lets the caller adjust the ProcessStartInfo for the command,
    /// and the call returns a snapshot of the new command.
    /// </summary>
    Task<BackgroundCommandSnapshot> StartCommandAsync(
        string command,
        TimeSpan timeout,
        ToolCallContext context,
        Action<ProcessStartInfo> configureProcess);

    /// <summary>
    /// Commands are addressed by a task id plus the tool call context, both for reads and for
    /// cancellation.
    /// </summary>
    BackgroundCommandSnapshot GetCommand(string taskId, ToolCallContext context);

    Task<BackgroundCommandSnapshot> CancelCommandAsync(string taskId, ToolCallContext context);
}

public interface IChildSessionController
{
    Task<ChildSessionResult> CreateAsync(ChildSessionRequest request, CancellationToken ct);
}

public interface IDelegatedTaskRunner
{
    Task<DelegatedTaskResult> RunAsync(DelegatedTaskRequest request, CancellationToken ct);
}

public interface ISessionNotificationEmitter
{
    void EmitNotification(string notificationId, SessionNotificationEvent notification);
}

public enum PermissionDecision
{
    Allow = 0,
    AllowForSession = 1,
    AllowAllEdits = 2,
    Deny = 3,
    Abort = 4,
}

public enum PlanReviewDecision
{
    Approve = 0,
    ApproveWithEdits = 1,
    Revise = 2,
    Cancel = 3,
}

public enum UserInputRequestState
{
    Pending = 0,
    Answered = 1,
    Cancelled = 2,
    Stale = 3,
}
