using Dramenex.Daemon.Configuration;

namespace Dramenex.Daemon.Persistence;

// Lightweight exclusive-file lock used to serialize access to a single state
// file. Uses an exclusive create-or-fail against a sidecar lock file with
// stale-lock detection.
// This is intentionally simple: one lock file per state file, one writer at a time.
internal sealed class FileLock : IAsyncDisposable
{
    /// <summary>
    /// A lock file untouched for longer than this is treated as left by a dead holder and deleted.
    /// </summary>
    private static readonly TimeSpan StaleTimeout = TimeSpan.FromSeconds(10);
    private const int RetryDelayMs = 100;
    /// <summary>
    /// The timeout message reports MaxAttempts * RetryDelayMs = 5000 ms, and time spent in failed
    /// opens adds to that.
    /// </summary>
    private const int MaxAttempts = 50; // ~5 seconds

    private readonly string _path;
    private FileStream? _stream;

    private FileLock(string path, FileStream stream)
    {
        _path = path;
        _stream = stream;
    }

    public static async Task<FileLock> AcquireAsync(string path, CancellationToken ct)
    {
        var attempt = 0;
        while (attempt < MaxAttempts)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // CreateNew fails while the file exists, so only one holder per path at a time.
                // FileShare.None keeps others from opening it.
                var stream = new FileStream(
                    path,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 4096,
                    useAsync: true);
                return new FileLock(path, stream);
            }
            catch (IOException) when (File.Exists(path))
            {
                // Only a failure with an existing lock file gets here. Other IO errors propagate
                // at once.
                var info = new FileInfo(path);
                if (info.Exists && DateTime.UtcNow - info.LastWriteTimeUtc > StaleTimeout)
                {
                    try
                    {
                        File.Delete(path);
                    }
                    catch
                    {
                        // fall through to retry / timeout
                    }
                }
            }

            await Task.Delay(RetryDelayMs, ct).ConfigureAwait(false);
            attempt++;
        }

        throw new TimeoutException($"Failed to acquire lock {path} after {MaxAttempts * RetryDelayMs}ms.");
    }

    public async ValueTask DisposeAsync()
    {
        if (_stream is not null)
        {
            // The handle is closed before the delete so our own FileShare.None stream doesn't
            // block it.
            await _stream.DisposeAsync().ConfigureAwait(false);
            _stream = null;
        }

        try
        {
            File.Delete(_path);
        }
        catch
        {
            // best-effort cleanup; another process may have removed it.
        }
    }
}
