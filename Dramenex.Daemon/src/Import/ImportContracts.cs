
/*
 * Declares the import contracts: a request pairing selected sources with per-project decisions,
 * and an immutable status snapshot of counts, approximate bytes and the item in progress.
 */
namespace Dramenex.Daemon.Import;

public sealed record ImportRunRequest(
    IReadOnlyList<ImportSelection> Selection,
    IReadOnlyList<ImportProjectDecision> ProjectDecisions,
    bool CreateMissingProjects);

/// <summary>
/// Progress is tracked twice, as item counts and as approximate bytes, so either can drive a
/// progress figure.
/// </summary>
public sealed record ImportRunStatus(
    string RunId,
    int Total,
    int Done,
    int Imported,
    int Skipped,
    int Failed,
    ImportSourceTool? CurrentTool,
    string? CurrentSourceId,
    string? CurrentTitle,
    string? CurrentCwd,
    int CurrentMessageCount,
    long CurrentApproxBytes,
    long TotalApproxBytes,
    long DoneApproxBytes,
    bool Finished,
    bool Cancelled,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> ProjectErrors,
    IReadOnlyList<string> Notes);

/// <summary>
/// Carries only a message; no size values are attached.
/// </summary>
public sealed class ImportSourceTooLargeException : Exception
{
    public ImportSourceTooLargeException(string message) : base(message)
    {
    }
}
