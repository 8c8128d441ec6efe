using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.ControlPlane;
using Dramenex.Extensions.Broker;
using Dramenex.ExtensionHost;

namespace Dramenex.ServiceCatalog;

/// <summary>Process-local and OS cross-process exclusion for one installed-package authority view.</summary>
public sealed class InstalledPackageFileLock : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// One gate per full path, for the life of the process; entries are never removed. Keys ignore
    /// case, so paths differing only in case share a gate even on case-sensitive filesystems. The
    /// gate is not reentrant: a second acquire of the same path on one thread blocks, or returns
    /// null from TryAcquire.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> ProcessGates =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly FileStream _stream;
    private readonly SemaphoreSlim _processGate;
    private bool _disposed;

    private InstalledPackageFileLock(FileStream stream, SemaphoreSlim processGate)
    {
        _stream = stream;
        _processGate = processGate;
    }

    /// <summary>
    /// Blocks the calling thread until the lock is held or cancellation throws.
    /// </summary>
    public static InstalledPackageFileLock Acquire(string path, CancellationToken cancellationToken = default)
        => AcquireAsync(path, cancellationToken).AsTask().GetAwaiter().GetResult();

    /// <summary>One-shot probe: acquires the exclusive lock without waiting, or null if contended.</summary>
    public static InstalledPackageFileLock? TryAcquire(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        // The in-process gate is taken before the file is touched. The OS lock then excludes other
        // processes. Once the lock object is returned, it owns the gate and releases it in
        // Dispose.
        SemaphoreSlim processGate = ProcessGates.GetOrAdd(fullPath, static _ => new SemaphoreSlim(1, 1));
        if (!processGate.Wait(0))
        {
            return null;
        }

        FileStream? stream = null;
        try
        {
            // macOS advisory locks are process-scoped and nonexclusive among readers. Open for writing with
            // FileShare.None before locking or reading so external writers observe sharing violations.
            stream = new FileStream(
                fullPath,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                OperatingSystem.IsMacOS() ? FileShare.None : FileShare.ReadWrite,
                bufferSize: 1,
                options: FileOptions.WriteThrough);
            if (OperatingSystem.IsMacOS())
            {
                // Throws PlatformNotSupportedException unless a second FileShare.None open of the
                // same file is refused.
                VerifyMacOsExclusiveLock(fullPath);
            }
            // An empty lock file gets one byte, so the one-byte range locked at offset 0 covers
            // real content.
            if (stream.Length == 0)
            {
                stream.WriteByte(0);
                stream.Flush(flushToDisk: true);
            }
            if (!OperatingSystem.IsMacOS())
            {
                stream.Lock(0, 1);
            }
            return new InstalledPackageFileLock(stream, processGate);
        }
        // Genuine contention is a sharing or lock violation (Windows 32/33, POSIX EWOULDBLOCK/EAGAIN)
        // or permission-denied (POSIX EACCES). Path/filesystem faults propagate.
        catch (IOException exception) when (IsLockContention(exception))
        {
            stream?.Dispose();
            processGate.Release();
            // Lost an OS-level race (a peer won between our gate and the lock call).
            return null;
        }
        catch
        {
            stream?.Dispose();
            processGate.Release();
            throw;
        }
    }

    /// <summary>Lock covering the whole module-version directory (archive staging through post-swap record).</summary>
    public static ValueTask<InstalledPackageFileLock> AcquireModuleOperationAsync(
        string moduleRoot,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(moduleRoot);
        string fullRoot = Path.GetFullPath(moduleRoot);
        // A root with no parent has no modules directory to place locks beside.
        DirectoryInfo current = Directory.GetParent(fullRoot)
            ?? throw new InvalidOperationException("Module root has no modules directory: " + moduleRoot);
        // Locks live two levels above the module root, outside the directory they guard. For
        // example, /data/modules/foo locks under /data/locks/module-operations/. If there is no
        // grandparent, the parent is used.
        string appData = Directory.GetParent(current.FullName)?.FullName ?? current.FullName;
        // The lock name is the lowercase hex SHA-256 of the upper-cased full root, a 64-character
        // name. Roots differing only in case therefore share one lock.
        string scope = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fullRoot.ToUpperInvariant())))
            .ToLowerInvariant();
        return AcquireAsync(Path.Combine(appData, "locks", "module-operations", scope + ".lock"), cancellationToken);
    }

    public static async ValueTask<InstalledPackageFileLock> AcquireAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        SemaphoreSlim processGate = ProcessGates.GetOrAdd(fullPath, static _ => new SemaphoreSlim(1, 1));
        // Cancellation while waiting for the gate throws before the gate is held, so nothing needs
        // releasing.
        await processGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                FileStream? stream;
                try
                {
                    stream = new FileStream(
                        fullPath,
                        FileMode.OpenOrCreate,
                        FileAccess.ReadWrite,
                        // macOS advisory locks are process-scoped and nonexclusive among readers. Open for writing with FileShare.None before locking or reading so external writers observe sharing violations.
                        OperatingSystem.IsMacOS() ? FileShare.None : FileShare.ReadWrite,
                        bufferSize: 1,
                        options: FileOptions.WriteThrough);
                }
                catch (IOException exception) when (OperatingSystem.IsMacOS() && (exception.HResult & 0xFFFF) == 35)
                {
                    // A peer holding the file with FileShare.None yields EWOULDBLOCK (35). Treat as contention until it releases.
                    stream = null;
                }
                if (stream is null)
                {
                    // Contention is polled every 50 ms with no upper bound; only cancellation ends
                    // the wait.
                    await Task.Delay(TimeSpan.FromMilliseconds(50), cancellationToken).ConfigureAwait(false);
                    continue;
                }
                try
                {
                    if (OperatingSystem.IsMacOS())
                    {
                        VerifyMacOsExclusiveLock(fullPath);
                    }
                    if (stream.Length == 0)
                    {
                        stream.WriteByte(0);
                        stream.Flush(flushToDisk: true);
                    }
                }
                catch
                {
                    stream.Dispose();
                    throw;
                }
                try
                {
                    if (!OperatingSystem.IsMacOS())
                    {
                        stream.Lock(0, 1);
                    }
                    return new InstalledPackageFileLock(stream, processGate);
                }
                catch (IOException exception) when (IsLockContention(exception))
                {
                    // Peer won the OS race between opening and locking; retry after a short delay.
                    stream.Dispose();
                    await Task.Delay(TimeSpan.FromMilliseconds(50), cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    stream.Dispose();
                    throw;
                }
            }
        }
        catch
        {
            processGate.Release();
            throw;
        }
    }

    private static void VerifyMacOsExclusiveLock(string path)
    {
        try
        {
            using FileStream probe = new(
                path,
                FileMode.Open,
                FileAccess.ReadWrite,
                FileShare.None);
        }
        catch (IOException exception) when ((exception.HResult & 0xFFFF) == 35)
        {
            return;
        }

        throw new PlatformNotSupportedException("The filesystem did not enforce an exclusive macOS file lock.");
    }

    // Windows: ERROR_SHARING_VIOLATION (32) after FileShare.None; ERROR_LOCK_VIOLATION (33) on range conflict.
    // POSIX: EWOULDBLOCK (11≡EAGAIN on Linux; 35 on Darwin) on range-lock conflict; EACCES (13) on permission.
    private static bool IsLockContention(IOException exception)
    {
        // The low 16 bits of HResult carry the native error code that the platform checks below
        // compare.
        int code = exception.HResult & 0xFFFF;
        return OperatingSystem.IsWindows()
            ? code is 32 or 33
            : OperatingSystem.IsMacOS()
                ? code is 35
                : code is 11 or 13;
    }

    public void Dispose()
    {
        // Repeated disposal is a no-op, so the gate is released at most once per acquisition.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        try
        {
            // macOS takes no byte-range lock; closing the FileShare.None handle is what ends
            // exclusion there.
            if (!OperatingSystem.IsMacOS())
            {
                try
                {
                    _stream.Unlock(0, 1);
                }
                catch (IOException)
                {
                    // Closing the handle also releases the lock.
                }
            }
        }
        finally
        {
            _stream.Dispose();
            _processGate.Release();
        }
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }
}
