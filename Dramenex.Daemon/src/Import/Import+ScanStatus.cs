/*
 * Records a scan's pollable state and one found session's source, timestamps, message count, size
 * and whether it was already imported.
 */
namespace Dramenex.Daemon.Import;

public sealed record ImportScanStatus(string ScanId, bool Finished, bool Cancelled, ImportScanResult? Result, string? Error);

public sealed record ImportScanEntry(
    ImportSourceTool Tool,
    string SourceId,
    string? Cwd,
    string? Title,
    long CreatedAtMs,
    long UpdatedAtMs,
    int MessageCount,
    long ApproxBytes,
    bool AlreadyImported = false);
