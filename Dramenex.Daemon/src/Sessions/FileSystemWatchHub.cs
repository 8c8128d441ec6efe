using System.Collections.Concurrent;
using System.Diagnostics;
using Dramenex.Wire;
using Microsoft.Extensions.Logging;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Host-level filesystem watch hub.  Tool wrappers delegate here so file watches
/// share one lifecycle, one working-directory boundary check and one depth cap.
/// </summary>
internal sealed class FileSystemWatchHub(
    string workingDirectory,
    bool enforceBoundary,
    Action<FileSystemChangeEvent> onChange,
    ILogger logger) : IDisposable
{
    private readonly ConcurrentDictionary<string, ActiveFileWatch> _watches = new(StringComparer.Ordinal);

    /// <summary>Cap on the number of active watches held by the hub.</summary>
    private const int MaxActiveWatches = 32;

    /// <summary>Explicit depth cap for <c>Recursive=true</c> watchers.</summary>
    private const int MaxDepth = 32;

    public FileWatchResponse Watch(FileWatchRequest req)
    {
        if (Volatile.Read(ref _disposed) != 0)
            return new FileWatchResponse(false, null, null, null, "filesystem watch hub disposed");
        if (string.IsNullOrWhiteSpace(req.Path))
            return new FileWatchResponse(false, null, null, null, "path required");
        // An explicit MaxDepth wins over Recursive. Recursive=true without MaxDepth gets the full
        // cap of 32, and anything else gets 0, which watches only the direct children of the
        // folder.
        var requestedDepth = req.MaxDepth ?? (req.Recursive == true ? MaxDepth : 0);
        if (requestedDepth < 0)
            return new FileWatchResponse(false, null, null, null, "maxDepth must be non-negative");
        // A request for depth 100 is clamped to 32 here; a negative depth was already rejected
        // above.
        var effectiveDepth = Math.Min(requestedDepth, MaxDepth);
        if (_watches.Count >= MaxActiveWatches)
            return new FileWatchResponse(false, null, null, null, "filesystem watch limit reached");

        var resolution = PathSecurity.Validate(req.Path, workingDirectory, enforceBoundary);
        if (!resolution.IsValid)
            return new FileWatchResponse(false, null, null, null, resolution.Error);
        var resolved = resolution.ResolvedPath;
        // A file path is watched through its parent folder. If the path does not exist, its parent
        // is watched with no filter.
        var root = Directory.Exists(resolved) ? resolved : Path.GetDirectoryName(resolved);
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            return new FileWatchResponse(false, null, null, null, "watch path not found");
        // The name filter narrows the parent-folder watch to events for that one file.
        var filter = File.Exists(resolved) ? Path.GetFileName(resolved) : null;

        var id = "fsw_" + Guid.NewGuid().ToString("N");
        try
        {
            var watcher = new FileSystemWatcher(root)
            {
                IncludeSubdirectories = effectiveDepth > 0,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName |
                               NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
            };
            if (!string.IsNullOrWhiteSpace(filter)) watcher.Filter = filter;
            var active = new ActiveFileWatch(id, watcher, root, effectiveDepth);
            watcher.Created += (_, e) => Emit(active, "created", e.FullPath);
            watcher.Changed += (_, e) => Emit(active, "changed", e.FullPath);
            watcher.Deleted += (_, e) => Emit(active, "deleted", e.FullPath);
            watcher.Renamed += (_, e) => Emit(active, "renamed", e.FullPath, e.OldFullPath);
            watcher.Error += (_, e) =>
                logger.LogDebug(e.GetException(), "filesystem watcher {WatchId} failed.", id);
            if (!_watches.TryAdd(id, active))
            {
                watcher.Dispose();
                return new FileWatchResponse(false, null, null, null, "watch registration failed");
            }

            // Register-then-check-then-enable: if Dispose ran before this watch was
            // registered, its drain pass could not see it.  Re-check the flag and undo
            // the registration so no watcher stays enabled past Dispose.
            if (Volatile.Read(ref _disposed) != 0)
            {
                _watches.TryRemove(id, out _);
                watcher.Dispose();
                return new FileWatchResponse(false, null, null, null, "filesystem watch hub disposed");
            }
            // Enable only after the watch is registered so early events can find owner metadata.
            // If enabling fails, dispose and remove the registration rather than leaking a
            // half-initialized watcher.
            try
            {
                watcher.EnableRaisingEvents = true;
            }
            catch
            {
                _watches.TryRemove(id, out _);
                watcher.Dispose();
                // Cleanup has already run, so the outer catch only logs and turns the exception
                // into a failed response.
                throw;
            }
            return new FileWatchResponse(true, id, resolved, root, null);
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "fs.watch RPC failed for {Path}.", resolved);
            return new FileWatchResponse(false, null, null, null, ex.Message);
        }
    }

    public FileUnwatchResponse Unwatch(FileUnwatchRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.WatchId))
            return new FileUnwatchResponse(false, null, "watchId required");
        if (_watches.TryRemove(req.WatchId, out var watch))
        {
            try
            {
                watch.Watcher.Dispose();
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "disposing filesystem watcher {WatchId} failed.", req.WatchId);
            }
            PurgeDedupKeys(req.WatchId);
            return new FileUnwatchResponse(true, req.WatchId, null);
        }
        return new FileUnwatchResponse(false, req.WatchId, "watch not found");
    }

    private int _disposed;

    public void Dispose()
    {
        // Idempotent: an Interlocked gate makes a second call a no-op so the
        // underlying FileSystemWatchers are not disposed twice.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        // Only dispose watchers this call actually removed (`TryRemove`, not
        // `Clear()`), so a concurrent `Unwatch` that already removed an entry
        // cannot lead to a double `Dispose()`.
        foreach (var kv in _watches)
        {
            if (_watches.TryRemove(kv))
            {
                var watch = kv.Value;
                try { watch.Watcher.Dispose(); }
                catch (Exception ex) { logger.LogDebug(ex, "disposing filesystem watcher {WatchId} failed.", kv.Key); }
            }
        }
        // Dispose clears the dedup state because every watch it belonged to has just been removed.
        _lastEventTicks.Clear();
    }

    private void Emit(ActiveFileWatch watch, string action, string path, string? oldPath = null)
    {
        if (!IsWithinDepth(watch.Root, path, watch.MaxDepth))
            return;

        // The watch id leads the key, so two watches on the same path deduplicate separately and
        // PurgeDedupKeys can find the key by prefix. oldPath is empty except for renames.
        var key = watch.Id + ":" + action + ":" + path + ":" + oldPath;
        var now = Stopwatch.GetTimestamp();
        // The timestamp moves only when an event is emitted. For repeats every 50 ms, the events
        // at 0 and 100 ms are emitted and the one at 50 ms is dropped.
        if (_lastEventTicks.TryGetValue(key, out var last) &&
            Stopwatch.GetElapsedTime(last, now) < DuplicateWindow)
        {
            return;
        }
        _lastEventTicks[key] = now;

        // Pruning runs after the current key is stored, so the new entry is inside the window and
        // survives the sweep.
        PruneStaleDedupKeys(now);
        // A failing callback is logged and swallowed so it cannot escape into the watcher's event
        // thread.
        try
        {
            onChange(new FileSystemChangeEvent("fs", watch.Id, action, path, oldPath, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        }
        catch (Exception ex) { logger.LogDebug(ex, "filesystem watcher {WatchId} change callback failed.", watch.Id); }
    }

    private readonly ConcurrentDictionary<string, long> _lastEventTicks = new(StringComparer.Ordinal);
    private long _lastSweepTicks = Stopwatch.GetTimestamp();
    private static readonly TimeSpan DuplicateWindow = TimeSpan.FromMilliseconds(75);
    private static readonly TimeSpan DedupSweepInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Removes <c>_lastEventTicks</c> entries whose duplicate window has elapsed,
    /// including paths that were never emitted again.  Gated by a CAS on the last
    /// sweep time so the walk runs at most once per interval under contention.
    /// </summary>
    private void PruneStaleDedupKeys(long nowTicks)
    {
        // Interlocked.Read keeps the 64-bit read atomic even on 32-bit processes.
        var lastSweep = Interlocked.Read(ref _lastSweepTicks);
        if (Stopwatch.GetElapsedTime(lastSweep, nowTicks) < DedupSweepInterval)
            return;
        // Losers of the CAS race return without walking; the winner removes only
        // entries outside the duplicate window.
        if (Interlocked.CompareExchange(ref _lastSweepTicks, nowTicks, lastSweep) != lastSweep)
            return;
        foreach (var kv in _lastEventTicks)
        {
            // Entries still inside the duplicate window are kept because they are still
            // suppressing repeats.
            if (Stopwatch.GetElapsedTime(kv.Value, nowTicks) >= DuplicateWindow)
                _lastEventTicks.TryRemove(kv);
        }
    }

    /// <summary>
    /// Removes all <c>_lastEventTicks</c> entries for a given watchId, preventing
    /// unbounded growth as watches are created and removed over the host lifetime.
    /// </summary>
    private void PurgeDedupKeys(string watchId)
    {
        // The trailing colon keeps one id from matching another id that begins with it.
        var prefix = watchId + ":";
        // `Keys` is a point-in-time snapshot; iterate it while mutating `_lastEventTicks`
        // so the enumeration is not invalidated.
        foreach (var key in _lastEventTicks.Keys)
        {
            if (key.StartsWith(prefix, StringComparison.Ordinal))
                _lastEventTicks.TryRemove(key, out _);
        }
    }

    private static bool IsWithinDepth(string root, string path, int maxDepth)
    {
        // Case-insensitive on Windows; case-sensitive elsewhere.
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // With depth 0 only direct children pass. Trailing separators are trimmed so a root ending
        // in a separator still equals the parent folder of the event path.
        if (maxDepth <= 0)
            return string.Equals(
                TrimPath(Path.GetDirectoryName(path) ?? string.Empty),
                TrimPath(root),
                comparison);
        var relative = Path.GetRelativePath(root, path);
        // A relative path that starts with ".." lies outside the root and is never reported.
        if (relative == ".." ||
            relative.StartsWith(".." + Path.DirectorySeparatorChar, comparison) ||
            relative.StartsWith(".." + Path.AltDirectorySeparatorChar, comparison))
            return false;
        // Depth counts the separators in the relative path. "a/b/c.txt" has depth 2, and a direct
        // child has depth 0.
        var depth = relative.Count(ch => ch == Path.DirectorySeparatorChar || ch == Path.AltDirectorySeparatorChar);
        return depth <= maxDepth;
    }

    private static string TrimPath(string path) =>
        path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    private sealed record ActiveFileWatch(
        string Id,
        FileSystemWatcher Watcher,
        string Root,
        int MaxDepth);

}
