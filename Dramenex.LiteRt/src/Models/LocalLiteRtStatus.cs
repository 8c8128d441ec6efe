/*
 * Snapshot of one model's download, backend and error state, stamped with an update time.
 */
namespace Dramenex.LiteRt.Models;

public sealed record LocalLiteRtStatus(
    string ModelId,
    string Phase,
    long DownloadedBytes,
    long TotalBytes,
    string Sha256,
    string Backend,
    string BackendReason,
    string Error,
    DateTimeOffset UpdatedAtUtc,
    string? RuntimeError = null)
{
    /// <summary>
    /// Both "downloaded" and "ready" count as downloaded; any other phase string does not.
    /// </summary>
    public bool IsDownloaded => Phase is "downloaded" or "ready";
}
