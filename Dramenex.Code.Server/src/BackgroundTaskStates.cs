/*
 * Defines the lowercase state names a background task can hold, grouped into active and terminal
 * sets, plus the immutable snapshot and query records. The sets compare ordinally, so a state
 * spelled with different casing belongs to neither set.
 */
namespace Dramenex.Code.Server;

internal static class BackgroundTaskStates
{
    public const string Queued = "queued";
    public const string Running = "running";
    public const string WaitingForUser = "waiting_for_user";
    public const string Cancelling = "cancelling";
    public const string Succeeded = "succeeded";
    public const string Failed = "failed";
    public const string Cancelled = "cancelled";
    public const string Interrupted = "interrupted";

    /// <summary>
    /// Each of the eight state constants is in exactly one of Active or Terminal, so the two sets
    /// split every named state between them.
    /// </summary>
    public static readonly IReadOnlySet<string> Active = new HashSet<string>(StringComparer.Ordinal)
    {
        Queued,
        Running,
        WaitingForUser,
        Cancelling
    };

    public static readonly IReadOnlySet<string> Terminal = new HashSet<string>(StringComparer.Ordinal)
    {
        Succeeded,
        Failed,
        Cancelled,
        Interrupted
    };
}

/// <summary>
/// A snapshot whose ProducerKind is left null is never offered for retry. CanRetry stays false
/// until the registry copies the snapshot with the computed flag.
/// </summary>
internal sealed record BackgroundTaskSnapshot(
    string Id,
    string Kind,
    string? SourceId,
    string? ParentTaskId,
    string? MachineId,
    string? ProjectId,
    string? WorkspaceId,
    string? SessionId,
    string State,
    string Title,
    string? Summary,
    double? ProgressCurrent,
    double? ProgressTotal,
    string? ProgressUnit,
    string? DeepLink,
    bool CanCancel,
    string? WarningCode,
    string? ErrorCode,
    long CreatedAt,
    long? StartedAt,
    long UpdatedAt,
    long? FinishedAt,
    long ProducerVersion,
    string? ExecutionEnvironmentId = null,
    string? ProducerKind = null,
    bool CanRetry = false)
{
}

/// <summary>
/// With the defaults, a query asks for both active and recent tasks, applies no filters and returns
/// at most 50 items. SinceMs is optional.
/// </summary>
internal sealed record BackgroundTaskQuery(
    bool IncludeActive = true,
    bool IncludeRecent = true,
    string? SessionId = null,
    string? WorkspaceId = null,
    string? MachineId = null,
    string? ExecutionEnvironmentId = null,
    int Limit = 50,
    long? SinceMs = null);
