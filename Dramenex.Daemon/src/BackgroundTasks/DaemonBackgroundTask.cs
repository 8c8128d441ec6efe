/*
 * Holds one daemon background task as an immutable value: its identifiers, state, progress,
 * timestamps and cancel and resume flags.
 */
namespace Dramenex.Daemon.BackgroundTasks;

/// <summary>
/// As a positional record it compares by value and is updated through with-expressions;
/// ResumeAfterRestart is false unless passed, and progress, StartedAt and FinishedAt may be null.
/// </summary>
public sealed record DaemonBackgroundTask(
    string Id,
    string Kind,
    string SourceId,
    string ParentTaskId,
    string MachineId,
    string ExecutionEnvironmentId,
    string ProjectId,
    string WorkspaceId,
    string SessionId,
    string State,
    string Title,
    string Summary,
    double? ProgressCurrent,
    double? ProgressTotal,
    string ProgressUnit,
    string DeepLink,
    bool CanCancel,
    string WarningCode,
    string ErrorCode,
    long CreatedAt,
    long? StartedAt,
    long UpdatedAt,
    long? FinishedAt,
    long ProducerVersion,
    bool ResumeAfterRestart = false);
