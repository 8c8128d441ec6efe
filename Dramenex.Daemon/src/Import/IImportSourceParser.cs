namespace Dramenex.Daemon.Import;

/// <summary>
/// Adapter for one import source tool's on-disk session store.
/// </summary>
public interface IImportSourceParser
{
    /// <summary>
    /// The source this adapter reads. ParseAsync takes session ids that come from this same
    /// parser's ScanAsync.
    /// </summary>
    ImportSourceTool Tool { get; }

    /// <summary>
    /// True when this machine has the tool's local data store available right now.
    /// </summary>
    bool IsAvailable();

    /// <summary>
    /// Discovers the tool's parseable sessions as a stream.
    /// </summary>
    IAsyncEnumerable<ImportScanEntry> ScanAsync(CancellationToken ct);

    /// <summary>
    /// Parses one previously-scanned session's transcript into the normalized form
    /// under the given caps.
    /// </summary>
    Task<NormalizedSession> ParseAsync(string sourceId, ImportCaps caps, CancellationToken ct);
}
