/*
 * Holds one armed change to a scheme's registration and to the install's signed-product record,
 * applies each part, and undoes them on request. The registrar creates it and calls ApplyRecord
 * and ApplyRegistry, then hands it to a caller who calls Commit or Rollback. RollbackCore is
 * called directly when the scheme lock is already held. Each part is reverted only if it was
 * applied and still holds what this transaction wrote, so changes made by others are preserved.
 * Once committed, rolled back or created inert, further rollbacks report NothingToRevert.
 */
namespace Dramenex.Installation.Products;

/// <summary>One committable registration change. The armed object owns rollback; Commit disarms it.</summary>
internal sealed class ProductProtocolTransaction : IProductProtocolTransaction
{
    private readonly IUserProtocolStore _store;
    private readonly string _scheme = string.Empty;
    /// <summary>
    /// Null stands for no registration: a null prior means none existed, and a null written tree
    /// means removal.
    /// </summary>
    private readonly ProtocolRegistryKey? _priorTree;
    private readonly ProtocolRegistryKey? _writtenTree;
    private readonly bool _hasRegistryChange;
    private readonly string _installRoot = string.Empty;
    private readonly byte[]? _priorRecord;
    private readonly byte[]? _writtenRecord;
    private readonly bool _hasRecordChange;
    /// <summary>
    /// Set only after the matching apply step succeeds; RollbackCore reads these flags to decide
    /// what to undo.
    /// </summary>
    private bool _registryApplied;
    private bool _recordApplied;
    /// <summary>
    /// Lets rollback remove the record directory only when ApplyRecord created it.
    /// </summary>
    private bool _createdRecordDirectory;
    /// <summary>
    /// Set by Commit, by RollbackCore and by the inert constructor; once true, rollback does
    /// nothing.
    /// </summary>
    private bool _finished;

    public ProductProtocolTransaction(
        IUserProtocolStore store,
        string scheme,
        ProtocolRegistryKey? priorTree,
        ProtocolRegistryKey? writtenTree,
        bool hasRegistryChange,
        string installRoot,
        byte[]? priorRecord,
        byte[]? writtenRecord,
        bool hasRecordChange,
        string message)
    {
        _store = store;
        _scheme = scheme;
        _priorTree = priorTree;
        _writtenTree = writtenTree;
        _hasRegistryChange = hasRegistryChange;
        _installRoot = installRoot;
        _priorRecord = priorRecord;
        _writtenRecord = writtenRecord;
        _hasRecordChange = hasRecordChange;
        Message = message;
        Changed = hasRegistryChange || hasRecordChange;
    }

    /// <summary>
    /// Inert transactions start finished, with Changed false, so Commit and Rollback have no
    /// effect.
    /// </summary>
    private ProductProtocolTransaction(string message)
    {
        Message = message;
        _finished = true;
    }

    public bool Changed { get; }

    public string Message { get; }

    /// <summary>Rollback confirms this still returns true before restoring a registration, so a product
    /// a later install made the machine's major gateway is never repointed at this one's executable.</summary>
    public Func<bool>? RestoreGuard { get; set; }

    public static ProductProtocolTransaction Inert(string message)
    {
        return new ProductProtocolTransaction(message);
    }

    public static string RecordPath(string installRoot)
    {
        return Path.Combine(installRoot, ProductProtocolRegistrar.RecordDirectoryName, ProductProtocolRegistrar.RecordFileName);
    }

    /// <summary>An install root reached through a reparse point could steer the signed record elsewhere,
    /// so install writes are refused there.</summary>
    public static void DemandNoReparsePath(string path)
    {
        var full = Path.GetFullPath(path);
        string? current = full;
        // Walks from the full path up through every ancestor, so C:\a\b\f.json checks f.json, b, a
        // and C:\; components that do not exist are skipped.
        while (!string.IsNullOrWhiteSpace(current))
        {
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException("product_protocol_reparse_path_rejected");
                }
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }

            var parent = Directory.GetParent(current)?.FullName;
            // GetParent returns null at the root, which ends the walk.
            if (string.IsNullOrEmpty(parent) || parent == current)
            {
                break;
            }

            current = parent;
        }
    }

    public void ApplyRecord()
    {
        var path = RecordPath(_installRoot);
        var directory = Path.GetDirectoryName(path)!;
        // Captured before creation so that cleanup and rollback delete only a directory this call
        // made.
        var created = !Directory.Exists(directory);
        try
        {
            Directory.CreateDirectory(directory);
            // Checked after creation so the new directory and all its ancestors are covered before
            // the record is written.
            DemandNoReparsePath(directory);
            WriteRecordAtomically(path, _writtenRecord!);
        }
        catch
        {
            // Only an empty directory created by this call is removed; any other content is left
            // in place.
            if (created && Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
            {
                Directory.Delete(directory);
            }

            throw;
        }

        // Flags are set only on success, so a failed apply leaves rollback nothing to revert for
        // the record.
        _createdRecordDirectory = created;
        _recordApplied = true;
    }

    public void ApplyRegistry()
    {
        var store = _store;
        var result = store.CompareAndReplace(_scheme, _priorTree, _writtenTree);
        if (result != ProtocolStoreResult.Applied)
        {
            throw new InvalidOperationException("product_protocol_registration_changed_concurrently");
        }

        // Marked applied before the read-back check, so a failed verification still lets rollback
        // restore the prior tree.
        _registryApplied = true;
        if (!ProtocolRegistryKey.AreEqual(store.Read(_scheme), _writtenTree))
        {
            throw new IOException("product_protocol_write_verification_failed");
        }
    }

    public ProductProtocolRollbackResult Rollback()
    {
        if (_finished)
        {
            return new ProductProtocolRollbackResult(ProductProtocolRollbackStatus.NothingToRevert, string.Empty);
        }

        // The scheme lock is taken only when a registry write must be undone.
        if (!_registryApplied)
        {
            return RollbackCore();
        }

        using var registryLock = _store.AcquireLock(_scheme);
        return RollbackCore();
    }

    public void Commit()
    {
        _finished = true;
    }

    public ProductProtocolRollbackResult RollbackCore()
    {
        if (_finished)
        {
            return new ProductProtocolRollbackResult(ProductProtocolRollbackStatus.NothingToRevert, string.Empty);
        }

        // Set before any restore work, so a repeated call returns NothingToRevert rather than
        // reverting twice.
        _finished = true;
        var status = ProductProtocolRollbackStatus.NothingToRevert;
        var messages = new List<string>();
        // Keeps the highest status in the enum's numeric order and collects every message, so a
        // later step can only raise the reported status.
        void Merge(ProductProtocolRollbackStatus next, string message)
        {
            if (next > status)
            {
                status = next;
            }

            messages.Add(message);
        }

        // The registry is reverted before the record; an exception in either is recorded as Failed
        // and does not stop the other.
        if (_hasRegistryChange && _registryApplied)
        {
            try
            {
                RestoreRegistry(Merge);
            }
            catch (Exception exception)
            {
                Merge(ProductProtocolRollbackStatus.Failed, _scheme + ":// registration rollback failed: " + exception.Message);
            }
        }

        if (_hasRecordChange && _recordApplied)
        {
            try
            {
                RestoreRecord(Merge);
            }
            catch (Exception exception)
            {
                Merge(ProductProtocolRollbackStatus.Failed, "Local product record rollback failed: " + exception.Message);
            }
        }

        return new ProductProtocolRollbackResult(status, string.Join(" ", messages));
    }

    private void RestoreRegistry(Action<ProductProtocolRollbackStatus, string> merge)
    {
        var store = _store;
        // A guard returning false blocks the restore and reports Failed without writing anything.
        if (RestoreGuard is { } guard && !guard())
        {
            merge(ProductProtocolRollbackStatus.Failed, "The " + _scheme + ":// registration was not restored because the signed install no longer verifies.");
            return;
        }

        // Restores only if the store still holds what this transaction wrote; any other result
        // falls through to the checks below.
        var result = store.CompareAndReplace(_scheme, _writtenTree, _priorTree);
        if (result == ProtocolStoreResult.Applied)
        {
            if (!ProtocolRegistryKey.AreEqual(store.Read(_scheme), _priorTree))
            {
                throw new IOException("product_protocol_restore_verification_failed");
            }

            merge(ProductProtocolRollbackStatus.Restored, "Restored the prior " + _scheme + ":// registration.");
            return;
        }

        if (ProtocolRegistryKey.AreEqual(ReadSafely(store), _priorTree))
        {
            merge(ProductProtocolRollbackStatus.Restored, "The prior " + _scheme + ":// registration is already in place.");
            return;
        }

        merge(ProductProtocolRollbackStatus.PreservedConcurrentChange, "A concurrent " + _scheme + ":// registration change was preserved.");
    }

    /// <summary>
    /// Lets RestoreRegistry compare against an unreadable tree without throwing; the sentinel turns
    /// that case into a preserved concurrent change.
    /// </summary>
    private ProtocolRegistryKey? ReadSafely(IUserProtocolStore store)
    {
        try
        {
            return store.Read(_scheme);
        }
        catch (InvalidDataException)
        {
            // An unreadable foreign tree still differs from this install's, but its exact shape is unknown.
            return new ProtocolRegistryKey([new KeyValuePair<string, string>("unrepresentable", string.Empty)], null);
        }
    }

    private void RestoreRecord(Action<ProductProtocolRollbackStatus, string> merge)
    {
        var path = RecordPath(_installRoot);
        var current = File.Exists(path) ? File.ReadAllBytes(path) : null;
        // The record is reverted only while it still holds exactly the bytes this transaction
        // wrote.
        if (current is null || !current.AsSpan().SequenceEqual(_writtenRecord))
        {
            merge(ProductProtocolRollbackStatus.PreservedConcurrentChange, "A concurrent local product record change was preserved.");
            return;
        }

        // A null prior means the file was new, so it is deleted, and so is the directory if
        // ApplyRecord created it and it is now empty.
        if (_priorRecord is null)
        {
            File.Delete(path);
            var directory = Path.GetDirectoryName(path)!;
            if (_createdRecordDirectory && Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
            {
                Directory.Delete(directory);
            }
        }
        else
        {
            WriteRecordAtomically(path, _priorRecord);
        }

        merge(ProductProtocolRollbackStatus.Restored, "Restored the prior local product record.");
    }

    private static void WriteRecordAtomically(string path, byte[] bytes)
    {
        // The staging file sits beside the target, for example signed-product.json.<12 hex
        // characters>.tmp, and is fully written before it replaces the record.
        var staging = path + "." + Guid.NewGuid().ToString("N")[..12] + ".tmp";
        try
        {
            File.WriteAllBytes(staging, bytes);
            File.Move(staging, path, overwrite: true);
        }
        finally
        {
            // After a successful move the staging file is gone, and IO or access errors here are
            // swallowed so cleanup never hides the original exception.
            try
            {
                File.Delete(staging);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
