using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.Options;

namespace Dramenex.Daemon.Logging;

/// <summary>
/// Single-consumer background sink: drains a bounded channel and appends every queued
/// line to a daily-rotated log file. Owns the only handle on disk.
/// </summary>
internal sealed class FileLogSink : IAsyncDisposable
{
    private readonly FileLoggerOptions _options;
    private readonly Channel<string> _queue;
    private readonly Task _drainTask;
    private readonly CancellationTokenSource _cts = new();
    private readonly TimeProvider _clock;
    private string? _currentFilePath;
    private DateOnly _currentDay;
    private FileStream? _currentStream;
    /// <summary>
    /// The default DateOnly never equals today, so the first MaybeSweep always sweeps, even right
    /// after the constructor's sweep.
    /// </summary>
    private DateOnly _lastSweepDay;
    private long _currentFileSize;
    /// <summary>
    /// 0 means the base daily file. N greater than 0 means the "{prefix}-YYYY-MM-DD.N.log" file.
    /// </summary>
    private int _currentDaySuffix;

    public FileLogSink(IOptions<FileLoggerOptions> options, TimeProvider? clock = null)
    {
        // QueueCapacity becomes the channel bound, and BoundedChannelOptions rejects values below
        // 1.
        _options = options.Value;
        _clock = clock ?? TimeProvider.System;

        // FullMode.Wait makes Enqueue block when the consumer falls behind, which is the
        // right behaviour for a daemon log — we'd rather pause the caller for a few ms than
        // silently drop diagnostic events. The bounded size + flush interval cap the wait.
        _queue = Channel.CreateBounded<string>(new BoundedChannelOptions(_options.QueueCapacity)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = false,
        });

        // An unusable directory throws here and fails construction, before the drain task exists.
        System.IO.Directory.CreateDirectory(_options.ResolveDirectory());
        SweepRetention();

        _drainTask = Task.Run(DrainAsync);
    }

    public string Directory => _options.ResolveDirectory();

    /// <summary>
    /// Path of the file currently receiving writes, or null if rotation hasn't run yet.
    /// </summary>
    public string? CurrentFilePath => _currentFilePath;

    /// <summary>
    /// Enqueue an already-formatted line for the drain task. Blocks briefly if the
    /// queue is at capacity; drops the line if no room frees up within the wait.
    /// </summary>
    public bool Enqueue(string line)
    {
        // Once disposal has begun, lines are refused with false instead of queued.
        if (_cts.IsCancellationRequested) return false;
        var writer = _queue.Writer;
        // TryWrite is the common case (queue has space) — avoid the WriteAsync round-trip.
        if (writer.TryWrite(line)) return true;

        // Queue is at capacity. Block till the drain task makes room.
        // Use a bounded wait so Dispose never hangs on a wedged drain.
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            linked.CancelAfter(TimeSpan.FromSeconds(5));
            // This blocks the calling thread for up to 5 seconds per line. The linked token ends
            // the wait early when disposal cancels.
            writer.WriteAsync(line, linked.Token).AsTask().GetAwaiter().GetResult();
            return true;
        }
        catch
        {
            // Channel closed, shutting down or wait timed out — drop. Logging must never crash the daemon.
            return false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Completing the writer first makes later TryWrite calls fail, so nothing arrives after
        // the final drain has read the queue.
        _queue.Writer.TryComplete();
        try { _cts.Cancel(); } catch { /* ignore */ }
        // The stream is disposed only after the drain finishes, because the drain task is the only
        // code writing to it.
        try { await _drainTask.ConfigureAwait(false); } catch { /* ignore */ }
        if (_currentStream is not null)
        {
            try { await _currentStream.DisposeAsync().ConfigureAwait(false); } catch { }
            _currentStream = null;
        }
        _cts.Dispose();
    }

    private async Task DrainAsync()
    {
        var batch = new StringBuilder(16 * 1024);
        // Intervals below 10 ms are raised to 10 so the loop cannot spin: 0 becomes 10 ms, while
        // 250 stays 250 ms.
        var flushDelay = TimeSpan.FromMilliseconds(Math.Max(10, _options.FlushIntervalMilliseconds));
        try
        {
            while (await _queue.Reader.WaitToReadAsync(_cts.Token).ConfigureAwait(false))
            {
                batch.Clear();
                while (_queue.Reader.TryRead(out var line))
                {
                    batch.Append(line);
                    if (!line.EndsWith('\n')) batch.Append('\n');
                    // The cap counts characters and is checked after appending, so a batch can
                    // pass 64K by one line. The remaining lines wait for the next pass.
                    if (batch.Length >= 64 * 1024) break;
                }

                if (batch.Length > 0)
                    await WriteBatchAsync(batch.ToString()).ConfigureAwait(false);

                MaybeSweep();

                // The delay lets lines accumulate into fewer writes. Cancellation here leaves the
                // loop and goes on to the final drain.
                try { await Task.Delay(flushDelay, _cts.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
        catch (OperationCanceledException) { /* shutting down */ }

        // Final drain on shutdown so we don't lose tail-end events.
        batch.Clear();
        // The final drain has no size cap and writes everything left as one batch.
        while (_queue.Reader.TryRead(out var line))
        {
            batch.Append(line);
            if (!line.EndsWith('\n')) batch.Append('\n');
        }
        if (batch.Length > 0)
        {
            try { await WriteBatchAsync(batch.ToString()).ConfigureAwait(false); }
            catch { /* best effort — logging is the wrong place to surface errors */ }
        }
    }

    private async Task WriteBatchAsync(string batch)
    {
        var path = ResolveTodaysFilePath();
        // A new UTC day, the first write, or a stream dropped after an IOException all reopen the
        // base daily file and reset the suffix.
        if (_currentFilePath is null || DateOnly.FromDateTime(_clock.GetUtcNow().UtcDateTime) != _currentDay)
        {
            _currentDaySuffix = 0;
            await RotateAsync(path).ConfigureAwait(false);
        }

        // Size-based rotation: if the current file has grown past the configured
        // maximum, close it and open a new suffixed file.
        if (_currentStream is not null && _options.MaxFileSizeBytes > 0
            && _currentFileSize >= _options.MaxFileSizeBytes)
        {
            _currentDaySuffix++;
            var suffixed = ResolveSuffixedFilePath(_currentDaySuffix);
            await RotateAsync(suffixed).ConfigureAwait(false);
        }

        if (_currentStream is null) return;

        var bytes = Encoding.UTF8.GetBytes(batch);
        try
        {
            await _currentStream.WriteAsync(bytes).ConfigureAwait(false);
            await _currentStream.FlushAsync().ConfigureAwait(false);
            // Size is counted in UTF-8 bytes and grows only after a successful write and flush.
            _currentFileSize += bytes.Length;
        }
        catch (IOException)
        {
            // Disk full / handle invalidated — drop the stream and let the next batch retry.
            try { await _currentStream.DisposeAsync().ConfigureAwait(false); } catch { }
            _currentStream = null;
            // Clearing the path sends the next batch through RotateAsync. The current batch is
            // lost.
            _currentFilePath = null;
        }
    }

    private async Task RotateAsync(string newPath)
    {
        if (_currentStream is not null)
        {
            try { await _currentStream.DisposeAsync().ConfigureAwait(false); } catch { }
        }
        try
        {
            Directory_CreateForFile(newPath);
            // Append resumes an existing file after a restart. FileShare.Read lets tail tools read it
            // but not write.
            _currentStream = new FileStream(
                newPath,
                FileMode.Append,
                FileAccess.Write,
                FileShare.Read,
                bufferSize: 4096,
                useAsync: true);
        }
        catch
        {
            // File could not be opened — drop the stream and let the next batch retry.
            _currentStream = null;
            _currentFilePath = null;
            return;
        }
        _currentFilePath = newPath;
        // Starting from the existing length lets size rotation carry on across restarts.
        _currentFileSize = _currentStream.Length;
        _currentDay = DateOnly.FromDateTime(_clock.GetUtcNow().UtcDateTime);
    }

    private void MaybeSweep()
    {
        var today = DateOnly.FromDateTime(_clock.GetUtcNow().UtcDateTime);
        // The drain loop sweeps at most once per UTC day.
        if (today == _lastSweepDay) return;
        _lastSweepDay = today;
        SweepRetention();
    }

    private void SweepRetention()
    {
        // Zero or negative retention keeps every file.
        if (_options.RetentionDays <= 0) return;
        var dirPath = _options.ResolveDirectory();
        if (!System.IO.Directory.Exists(dirPath)) return;

        // Age comes from the last-write time, not the date in the name. With 14 days, files
        // untouched for more than 14×24 hours go.
        var cutoff = _clock.GetUtcNow().UtcDateTime - TimeSpan.FromDays(_options.RetentionDays);
        // The wildcard also matches suffixed ".N.log" files.
        var pattern = _options.FilePrefix + "-*.log";
        foreach (var path in System.IO.Directory.EnumerateFiles(dirPath, pattern))
        {
            try
            {
                var info = new FileInfo(path);
                if (info.LastWriteTimeUtc < cutoff)
                    info.Delete();
            }
            catch
            {
                // Locked by another handle (ex. external tail) — retry on next sweep.
            }
        }
    }

    private string ResolveTodaysFilePath()
    {
        var dir = _options.ResolveDirectory();
        var today = DateOnly.FromDateTime(_clock.GetUtcNow().UtcDateTime);
        // Daily file name anchors on UTC date so a daemon restarted near midnight
        // local doesn't open the "wrong" file based on the box's local clock.
        var fileName = $"{_options.FilePrefix}-{today:yyyy-MM-dd}.log";
        return Path.Combine(dir, fileName);
    }

    private string ResolveSuffixedFilePath(int suffix)
    {
        var dir = _options.ResolveDirectory();
        var today = DateOnly.FromDateTime(_clock.GetUtcNow().UtcDateTime);
        var fileName = $"{_options.FilePrefix}-{today:yyyy-MM-dd}.{suffix}.log";
        return Path.Combine(dir, fileName);
    }

    private static void Directory_CreateForFile(string path)
    {
        var parent = Path.GetDirectoryName(path);
        // A path with no parent part yields null or empty, so directory creation is skipped.
        if (!string.IsNullOrEmpty(parent))
            System.IO.Directory.CreateDirectory(parent);
    }
}
