using Dramenex.Contracts.Execution;

namespace Dramenex.Code.Server;

/// <summary>
/// Outcome of a start that pins the at-start cleanup record. Started is true only when the caller may
/// launch; ErrorCode names a failure, DeniedBeforeLaunch a start refused before any process was made.
/// </summary>
internal sealed record DurableExecutionPinnedStartResult(
    bool Started,
    DurableExecutionSnapshot? Snapshot,
    ExecutionNativeAtStartCleanupPin? Pin,
    string? ErrorCode = null,
    bool DeniedBeforeLaunch = false)
{
    public static DurableExecutionPinnedStartResult Contention() => new(false, null, null);

    public static DurableExecutionPinnedStartResult DeniedBeforeOperatingSystemLaunch() => new(false, null, null, DeniedBeforeLaunch: true);

    public static DurableExecutionPinnedStartResult Failed(string errorCode) => new(false, null, null, errorCode);

    public static DurableExecutionPinnedStartResult OnPrelaunchDenialWouldHaveRunning(DurableExecutionStartResult start) =>
        new(start.Started, start.Snapshot, null);
}
