/*
 * Bundles the session entries and project candidates from a scan as read-only lists.
 */
namespace Dramenex.Daemon.Import;

public sealed record ImportScanResult(
    IReadOnlyList<ImportScanEntry> Sessions,
    IReadOnlyList<ImportProjectCandidate> Projects);
