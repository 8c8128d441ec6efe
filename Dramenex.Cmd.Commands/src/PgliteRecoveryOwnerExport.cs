using System.Formats.Tar;
using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.Cell.Db;
using Microsoft.Extensions.Configuration;

namespace Dramenex.Cmd.Commands;

/// <summary>
/// Receipt emitted after a PGLite process has flushed shutdown checkpoints and the owner
/// has archived its data directory. It intentionally records identity, not secrets.
/// </summary>
internal sealed record PgliteOwnerExportReceipt(string Format, string OperationId, string MaintenanceLeaseId, string Nonce, string PgliteDir, int ProcessPid, DateTimeOffset ProcessStartedAt, string PackageVersion, long ArchiveLength, string ArchiveSha256);

/// <summary>
/// Archive artifact plus the exact owner exclusive lease that authorizes deleting it.
/// Dispose is safe after restore/status completion and revalidates the nonce.
/// </summary>
internal sealed class PgliteRecoveryOwnerExportArtifact : IDisposable
{
    private readonly string _ownerLockPath;
    private readonly string _canonicalRoot;
    private bool _disposed;

    internal PgliteRecoveryOwnerExportArtifact(string archivePath, string receiptPath, string ownerLockPath, string canonicalRoot, PgliteOwnerExportReceipt receipt)
    {
        ArchivePath = archivePath;
        ReceiptPath = receiptPath;
        _ownerLockPath = ownerLockPath;
        _canonicalRoot = canonicalRoot;
        Receipt = receipt;
    }

    public string ArchivePath { get; }
    public string ReceiptPath { get; }
    public PgliteOwnerExportReceipt Receipt { get; }

    /// <summary>
    /// Only the first call deletes the lease; later calls return at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before the delete so a delete that throws is never attempted again.
        _disposed = true;
        // The receipt's identity fields are passed with the lock path and root, so the lease to
        // delete is identified by this export's values.
        PgliteRecoveryOwnerExport.TryDeleteOwnedExportLease(_ownerLockPath, _canonicalRoot, Receipt.Nonce, Receipt.ProcessPid, Receipt.ProcessStartedAt, Receipt.OperationId, Receipt.MaintenanceLeaseId);
    }
}
