/*
 * Ensures that only one daemon instance holds a given lock file by combining an in-process set of
 * held paths with an OS-level file lock. TryAcquire first reserves the full path in a static set
 * guarded by its own lock, then opens the file and takes the OS lock. If the OS lock is not
 * obtained, the reservation is released. On success, the file is rewritten with the process id and
 * acquisition time. Dispose releases the byte lock, closes the stream and removes the path from
 * the set, so a later TryAcquire for the same path can succeed.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Dramenex.Daemon.Hosting;

public sealed class DaemonInstanceLock : IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Paths held by any instance in this process, compared case-insensitively on Windows; it
    /// catches a second acquisition inside this process before any file is opened.
    /// </summary>
    private static readonly HashSet<string> HeldPaths = new(OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal);

    private readonly FileStream _stream;
    private readonly string _heldPath;
    /// <summary>
    /// Makes Dispose idempotent, so the unlock and the set removal run at most once.
    /// </summary>
    private bool _disposed;

    private DaemonInstanceLock(FileStream stream, string heldPath)
    {
        _stream = stream;
        _heldPath = heldPath;
    }

    public static DaemonInstanceLock? TryAcquire(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // The full path is the set key, so "dir/../x.lock" and "x.lock" resolved from the same
        // directory map to one entry.
        var fullPath = Path.GetFullPath(path);
        // Creates the parent directory so that opening with OpenOrCreate does not fail on a
        // missing folder.
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);

        lock (HeldPaths)
        {
            // Returns null when this process already holds the path, without touching the file.
            if (!HeldPaths.Add(fullPath))
            {
                return null;
            }
        }

        DaemonInstanceLock? instanceLock = null;
        try
        {
            instanceLock = TryAcquireFileLock(path, fullPath);
            return instanceLock;
        }
        finally
        {
            // Runs both when the file lock returns null and when it throws, so a reservation never
            // outlives a failed attempt.
            if (instanceLock is null)
            {
                lock (HeldPaths)
                {
                    HeldPaths.Remove(fullPath);
                }
            }
        }
    }

    private static DaemonInstanceLock? TryAcquireFileLock(string path, string fullPath)
    {
        FileStream? stream = null;
        try
        {
            // On macOS the FileShare.None share mode is the lock; elsewhere other handles may
            // still read while byte 0 is locked.
            stream = new FileStream(
                path,
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                OperatingSystem.IsMacOS() ? FileShare.None : FileShare.Read,
                bufferSize: 4096,
                FileOptions.WriteThrough);

            if (OperatingSystem.IsMacOS())
            {
                // Throws PlatformNotSupportedException when a second exclusive handle could still
                // be opened.
                VerifyMacOsExclusiveLock(path);
            }

            // An empty file has no byte 0 to lock, so one byte is written and flushed first.
            if (stream.Length == 0)
            {
                stream.WriteByte(0);
                stream.Flush(flushToDisk: true);
            }

            if (!OperatingSystem.IsMacOS())
            {
                // Byte 0: exclusive lock for this daemon instance.
                stream.Lock(0, 1);
            }

            // Replaces any previous contents with this process's id and the UTC acquisition time,
            // so the file names the current holder.
            stream.Position = 0;
            stream.SetLength(0);
            JsonSerializer.Serialize(stream, new
            {
                pid = Environment.ProcessId,
                acquiredAt = DateTimeOffset.UtcNow,
            });
            stream.Flush(flushToDisk: true);

            return new DaemonInstanceLock(stream, fullPath);
        }
        catch (IOException)
        {
            // An IOException, such as the file being held by another process, means "not acquired"
            // and yields null; other exceptions propagate after the handle is closed.
            stream?.Dispose();
            return null;
        }
        catch
        {
            stream?.Dispose();
            throw;
        }
    }

    private static void VerifyMacOsExclusiveLock(string path)
    {
        // If the second open succeeds, control falls through to the throw; only the matching
        // IOException counts as proof that the lock is enforced.
        try
        {
            using (
                new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.ReadWrite,
                    FileShare.None,
                    bufferSize: 1,
                    FileOptions.None))
            {
                // A second handle succeeded, meaning the lock was not enforced.
            }
        }
        catch (IOException ex) when ((ex.HResult & 0xffff) == 35 /* EAGAIN/EWOULDBLOCK */)
        {
            return;
        }
        throw new PlatformNotSupportedException(
            "The filesystem did not enforce an exclusive macOS file lock.");
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // An unlock failure is ignored, and the finally block closes the stream and frees the path
        // even if unlocking throws something else.
        try
        {
            if (!OperatingSystem.IsMacOS())
            {
                try { _stream.Unlock(0, 1); }
                catch (IOException) { /* best effort */ }
            }
        }
        finally
        {
            _stream.Dispose();
            lock (HeldPaths) { HeldPaths.Remove(_heldPath); }
        }
    }

    /// <summary>
    /// Completes synchronously; all of the work happens in Dispose.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }
}
