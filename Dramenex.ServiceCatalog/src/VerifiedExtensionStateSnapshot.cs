/*
 * Holds a read-only record of a verified extension-state backup: operation ids, normalized root
 * paths, per-file entries keyed by relative path, sorted readiness blockers and a private copy of
 * a journal key. Callers can only get the key through CopyJournalKey, which hands out a fresh
 * copy, and Dispose wipes the held copy.
 */
using System.Security.Cryptography;

namespace Dramenex.ServiceCatalog;

internal sealed class VerifiedExtensionStateSnapshot : IDisposable
{
    private readonly byte[] _journalKey;
    private bool _disposed;

    internal VerifiedExtensionStateSnapshot(
        string migrationOperationId,
        string backupOperationId,
        string codeRevision,
        string homeRoot,
        string backupRoot,
        string backupManifestPath,
        string sourceRoot,
        string candidateRoot,
        string journalRoot,
        string manifestSha256,
        IReadOnlyList<VerifiedExtensionStateFile> files,
        IReadOnlyList<string> readinessBlockers,
        ReadOnlySpan<byte> journalKey)
    {
        MigrationOperationId = migrationOperationId;
        BackupOperationId = backupOperationId;
        CodeRevision = codeRevision;
        // Each root is stored as a full path, so later comparisons against these roots do not
        // depend on relative input.
        HomeRoot = Path.GetFullPath(homeRoot);
        BackupRoot = Path.GetFullPath(backupRoot);
        BackupManifestPath = Path.GetFullPath(backupManifestPath);
        SourceRoot = Path.GetFullPath(sourceRoot);
        CandidateRoot = Path.GetFullPath(candidateRoot);
        JournalRoot = Path.GetFullPath(journalRoot);
        ManifestSha256 = manifestSha256;
        // Keys are compared ordinally, so paths differing only in case stay separate. A duplicate
        // relative path makes ToDictionary throw, and the constructor fails.
        Files = files
            .OrderBy(item => item.RelativePath, StringComparer.Ordinal)
            .ToDictionary(item => item.RelativePath, StringComparer.Ordinal);
        // Duplicates are removed and the rest sorted ordinally, so equal blocker sets always give
        // the same list.
        ReadinessBlockers = readinessBlockers
            .Distinct(StringComparer.Ordinal)
            .OrderBy(item => item, StringComparer.Ordinal)
            .ToArray();
        // Copies the key so that the caller's buffer can be cleared independently; Dispose zeroes
        // only this copy.
        _journalKey = journalKey.ToArray();
    }

    internal string MigrationOperationId { get; }
    internal string BackupOperationId { get; }
    internal string CodeRevision { get; }
    internal string HomeRoot { get; }
    internal string BackupRoot { get; }
    internal string BackupManifestPath { get; }
    internal string SourceRoot { get; }
    internal string CandidateRoot { get; }
    internal string JournalRoot { get; }
    internal string ManifestSha256 { get; }
    internal IReadOnlyDictionary<string, VerifiedExtensionStateFile> Files { get; }
    internal IReadOnlyList<string> ReadinessBlockers { get; }

    /// <summary>
    /// Returns a new array on each call, which the caller owns. After Dispose the key is already
    /// zeroed, so this throws instead.
    /// </summary>
    internal byte[] CopyJournalKey()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _journalKey.ToArray();
    }

    public void Dispose()
    {
        // Repeated Dispose calls return here without doing anything.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        CryptographicOperations.ZeroMemory(_journalKey);
    }
}
