/*
 * Keeps in-memory registries of filesystem handles and watches keyed by random hex IDs, and turns
 * change signals into root-relative change records that go to an optional sink and an optional
 * event publisher. A caller first issues or rebinds a handle on a normalized root, then creates
 * watches under it, checked against that root, optional authorized roots and per-account and
 * per-extension quotas. Notifications, whether pushed by a caller or by a per-watch OS observer,
 * all pass through TryNotify, which checks expiry, identity filters, path scope, recursion and a
 * per-minute rate window before emitting. Eviction by identity or by expiry removes watches,
 * detaches their observers and drops matching handles, with all state held in concurrent
 * dictionaries shared across threads.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.Extensions.Abstractions.Events;
using Dramenex.Extensions.Abstractions.Filesystem;

namespace Dramenex.Extensions.Broker;

/// <summary>
/// Broker-owned filesystem watch registry (signal-only).
/// Emits at most the metadata kind + relative path in the event payload — never file contents.
/// </summary>
public sealed record ExtensionFilesystemWatchChange(string WatchId, string Handle, string ExtensionId, string AccountId, string Root, string Path, string Kind, string? OldPath = null);

/// <summary>
/// Sink that records every change and answers with Ack, so setting Ack to false makes TryNotify
/// stop after recording and skip publishing.
/// </summary>
public sealed class RecordingFilesystemWatchSink : IExtensionFilesystemWatchSink
{
    readonly object _gate = new();
    readonly List<ExtensionFilesystemWatchChange> _changes = [];
    public bool Ack { get; set; } = true;
    /// <summary>
    /// Returns a fresh copy taken under the lock, so callers can enumerate it while watcher threads
    /// keep adding changes.
    /// </summary>
    public IReadOnlyList<ExtensionFilesystemWatchChange> Changes { get { lock (_gate) return [.. _changes]; } }
    public bool OnChanged(ExtensionFilesystemWatchChange change)
    {
        ArgumentNullException.ThrowIfNull(change);
        lock (_gate) _changes.Add(change);
        // TryNotify treats false as a refusal: it returns false and never reaches the publisher.
        return Ack;
    }
}

public sealed class ExtensionFilesystemWatchStore
{
    public IExtensionFilesystemWatchSink? Sink { get; set; }
    readonly ConcurrentDictionary<string, ExtensionFilesystemHandle> _handles = new(StringComparer.Ordinal);
    readonly ConcurrentDictionary<string, ExtensionFilesystemWatch> _watches = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys join account, extension and minute number with newlines; values count the notifications
    /// admitted so far in that minute.
    /// </summary>
    readonly ConcurrentDictionary<string, int> _notifyWindow = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds at most one observer per watch ID; AttachOsObserver replaces and disposes an earlier
    /// one.
    /// </summary>
    readonly ConcurrentDictionary<string, ExtensionOsFilesystemObserver> _osObservers = new(StringComparer.Ordinal);
    public const string ChangedEventType = "fs.watch.changed";

    public string IssueHandle(string extensionId, string accountId, string root, string? applicationId = null, string? principalId = null, string? digest = null, string? contributionId = null, string? resourceGrantId = null, long? expiresAt = null)
    {
        if (!ExtensionFilesystemPaths.TryNormalize(root, out var normalizedRoot)) throw new ArgumentException("root is not a granted relative path", nameof(root));
        // Twelve random bytes give a 24-character lowercase hex suffix; a duplicate key throws
        // instead of overwriting an existing handle.
        var handle = "h_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
        var created = new ExtensionFilesystemHandle(handle, extensionId, accountId, normalizedRoot, applicationId, principalId, digest, contributionId, resourceGrantId, expiresAt);
        if (!_handles.TryAdd(handle, created)) throw new InvalidOperationException("handle collision");
        return handle;
    }

    // Re-bind after an optional broker restart for the sidecar's own tokens. Requires the
    // observing install digest to still match the handle — otherwise the re-validation refuses it.
    public bool TryBindExisting(string handle, string extensionId, string accountId, string root, string? applicationId = null, string? principalId = null, string? digest = null, string? contributionId = null, string? resourceGrantId = null, long? expiresAt = null)
    {
        // An existing handle is accepted only if extension, account and root match, and
        // SameOptional lets a blank stored or given application or digest match anything. The
        // stored principal, contribution, grant and expiry are kept; the new values are used only
        // when the handle is absent and is added under the caller's string.
        if (string.IsNullOrWhiteSpace(handle) || !ExtensionFilesystemPaths.TryNormalize(root, out var normalizedRoot)) return false;
        if (_handles.TryGetValue(handle, out var existing))
            return string.Equals(existing.ExtensionId, extensionId, StringComparison.Ordinal)
                && string.Equals(existing.AccountId, accountId, StringComparison.Ordinal)
                && string.Equals(existing.Root, normalizedRoot, StringComparison.Ordinal)
                && SameOptional(existing.ApplicationId, applicationId)
                && SameOptional(existing.Digest, digest); // a stale/updated install digest must not resurrect the handle
        return _handles.TryAdd(handle, new ExtensionFilesystemHandle(handle, extensionId, accountId, normalizedRoot, applicationId, principalId, digest, contributionId, resourceGrantId, expiresAt));
    }

    public bool TryGetHandle(string handle, string extensionId, string accountId, out ExtensionFilesystemHandle? bound)
    {
        // An expired handle stays stored and is only reported as unbound here; EvictExpired is
        // what removes it.
        if (_handles.TryGetValue(handle, out var stored) && string.Equals(stored.ExtensionId, extensionId, StringComparison.Ordinal) && string.Equals(stored.AccountId, accountId, StringComparison.Ordinal) && !IsExpired(stored.ExpiresAt))
        {
            bound = stored;
            return true;
        }
        bound = null;
        return false;
    }

    public string Watch(string handle, string extensionId, string accountId, string root, bool recursive, string? applicationId = null, string? principalId = null, string? digest = null, string? contributionId = null, string? resourceGrantId = null, long? expiresAt = null, IReadOnlyList<string>? authorizedRoots = null)
    {
        // Checks run in order: handle binding, root normalization, containment in the handle's
        // root, the optional authorized roots, then quotas.
        if (!TryGetHandle(handle, extensionId, accountId, out var bound) || bound is null) throw new InvalidOperationException("handle is not bound");
        if (!ExtensionFilesystemPaths.TryNormalize(root, out var normalizedRoot)) throw new ArgumentException("root is not a granted relative path", nameof(root));
        if (!ExtensionFilesystemPaths.IsWithinRoot(normalizedRoot, bound.Root)) throw new InvalidOperationException("path_forbidden");
        if (authorizedRoots is { Count: > 0 } && !ExtensionFilesystemPaths.IsWithinAny(normalizedRoot, authorizedRoots)) throw new InvalidOperationException("path_forbidden");
        // Both counts scan every watch and do not yet include the new one, so reaching the limit
        // with the existing watches rejects the request.
        if (CountWatches(accountId) >= ExtensionFilesystemLimits.MaxWatchesPerAccount || CountWatches(accountId, extensionId) >= ExtensionFilesystemLimits.MaxWatchesPerPackage) throw new QuotaExceededException("watch_quota");
        var watchId = "w_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
        // Each optional value falls back to the handle's value only when null; an empty string
        // passed in is kept as given.
        var watch = new ExtensionFilesystemWatch(watchId, handle, extensionId, accountId, normalizedRoot, recursive, applicationId ?? bound.ApplicationId, principalId ?? bound.PrincipalId, digest ?? bound.Digest, contributionId ?? bound.ContributionId, resourceGrantId ?? bound.ResourceGrantId, expiresAt ?? bound.ExpiresAt, authorizedRoots);
        if (!_watches.TryAdd(watchId, watch)) throw new InvalidOperationException("watch collision");
        return watchId;
    }

    public bool TryGetWatch(string watchId, out ExtensionFilesystemWatch? watch)
    {
        return _watches.TryGetValue(watchId, out watch);
    }

    /// <summary>
    /// Attach a bounded host-OS file watcher that drives the same
    /// logical notification pipeline as TryNotify. Logical paths never expose the absolute
    /// scope root to extensions; macOS is reported unsupported.
    /// </summary>
    public ExtensionOsFilesystemObserver AttachOsObserver(string watchId, string absoluteRoot, IExtensionEventPublisher? publisher = null, bool recursive = false)
    {
        // Detaching first disposes any earlier observer for the same watch, so two watchers never
        // feed one ID; if Start then throws, the watch is left with no observer.
        DetachOsObserver(watchId);
        var observer = ExtensionOsFilesystemObserver.Start(this, watchId, absoluteRoot, publisher, recursive);
        // Stored only after Start succeeds, and by then Start has already sent its initial rescan
        // notification.
        _osObservers[watchId] = observer;
        return observer;
    }

    public void DetachOsObserver(string watchId)
    {
        if (_osObservers.TryRemove(watchId, out var observer))
            observer.Dispose();
    }

    public bool TryUnwatch(string watchId, string extensionId, string accountId, string? handle, out ExtensionFilesystemWatch? watch)
    {
        // A watch owned by another extension or account is left in place and reported as not
        // removed; a blank handle skips the handle check.
        if (!_watches.TryGetValue(watchId, out watch)) return false;
        if (!string.Equals(watch.ExtensionId, extensionId, StringComparison.Ordinal) || !string.Equals(watch.AccountId, accountId, StringComparison.Ordinal)) return false;
        if (!string.IsNullOrWhiteSpace(handle) && !string.Equals(watch.Handle, handle, StringComparison.Ordinal)) return false;
        // Removal is attempted again because another thread may take the watch between lookup and
        // removal; only the thread that removes it detaches the observer.
        var removed = _watches.TryRemove(watchId, out watch);
        if (removed) DetachOsObserver(watchId);
        return removed;
    }

    // Broker lifecycle hooks: drop watches/handles on uninstall/stop or TTL-expire.
    public int Evict(string? accountId = null, string? packageId = null, string? digest = null)
    {
        // Blank filters match everything, so calling with no arguments clears every watch and
        // handle; the return value counts watches only.
        var evicted = 0;
        // Works over an array copy, so the set being checked stays fixed while entries are
        // removed.
        foreach (var watch in _watches.Values.ToArray())
        {
            if (Matches(watch.AccountId, watch.ExtensionId, watch.Digest, accountId, packageId, digest) && _watches.TryRemove(watch.WatchId, out _))
            {
                DetachOsObserver(watch.WatchId);
                evicted++;
            }
        }
        foreach (var handle in _handles.Values.ToArray())
            if (Matches(handle.AccountId, handle.ExtensionId, handle.Digest, accountId, packageId, digest)) _handles.TryRemove(handle.Handle, out _);
        return evicted;
    }

    /// <summary>
    /// now must be in Unix milliseconds, the same unit IsExpired uses; an entry whose ExpiresAt
    /// equals now counts as expired, and entries without expiry are never removed here.
    /// </summary>
    public int EvictExpired(long now)
    {
        var evicted = 0;
        foreach (var watch in _watches.Values.ToArray())
            if (watch.ExpiresAt is not null && watch.ExpiresAt <= now && _watches.TryRemove(watch.WatchId, out _))
            {
                DetachOsObserver(watch.WatchId);
                evicted++;
            }
        foreach (var handle in _handles.Values.ToArray())
            if (handle.ExpiresAt is not null && handle.ExpiresAt <= now) _handles.TryRemove(handle.Handle, out _);
        return evicted;
    }

    /// <summary>
    /// Record a root-relative logical notification into the optional sink and publish it through the
    /// optional publisher. The OS-observer pipeline started by <see cref="AttachOsObserver"/> also
    /// calls this method.
    /// </summary>
    public bool TryNotify(string watchId, string path, string kind, IExtensionEventPublisher? publisher, out ExtensionFilesystemWatchChange? change, string? applicationId = null, string? packageId = null, string? digest = null, string? oldPath = null)
    {
        change = null;
        // Each check that fails returns false with change left null, so callers cannot tell which
        // filter dropped the event.
        if (!_watches.TryGetValue(watchId, out var watch)) return false;
        if (IsExpired(watch.ExpiresAt))
        {
            // Expired watches are removed lazily on their first notification, along with any
            // attached observer.
            if (_watches.TryRemove(watchId, out _)) DetachOsObserver(watchId);
            return false;
        }
        // Blank filters skip their check, and SameOptional also passes when the watch's own
        // application or digest is blank; the package ID compares exactly.
        if (!string.IsNullOrWhiteSpace(applicationId) && !SameOptional(watch.ApplicationId, applicationId)) return false;
        if (!string.IsNullOrWhiteSpace(packageId) && !string.Equals(watch.ExtensionId, packageId, StringComparison.Ordinal)) return false;
        if (!string.IsNullOrWhiteSpace(digest) && !SameOptional(watch.Digest, digest)) return false;
        if (!ExtensionFilesystemPaths.IsAllowedWatchKind(kind)) return false;
        if (!ExtensionFilesystemPaths.IsWithinRoot(path, watch.Root)) return false;
        // Grant-lint defense in depth — even a watch on the install root must not observe
        // infra/control paths from the account root.
        if (watch.AuthorizedRoots is { Count: > 0 } && !ExtensionFilesystemPaths.IsWithinAny(path, watch.AuthorizedRoots)) return false;
        // A non-recursive watch only passes paths that IsDirectChildOrSelf accepts for its root.
        if (!watch.Recursive && !ExtensionFilesystemPaths.IsDirectChildOrSelf(path, watch.Root)) return false;
        if (!ExtensionFilesystemPaths.TryNormalize(path, out var normalized) || !ExtensionFilesystemPaths.TryRelativeTo(normalized, watch.Root, out var relative)) return false;
        // The rate window is consulted after all scope filtering, so dropped paths use no quota,
        // but before the sink, so a refused sink still counts.
        if (!TryAdmitNotifyRate(watch.AccountId, watch.ExtensionId)) return false;
        // The change carries the root-relative path; a blank oldPath becomes null, and oldPath is
        // not scope-checked here.
        change = new ExtensionFilesystemWatchChange(watch.WatchId, watch.Handle, watch.ExtensionId, watch.AccountId, watch.Root, relative, kind, string.IsNullOrWhiteSpace(oldPath) ? null : oldPath);
        if (Sink is not null && !Sink.OnChanged(change)) return false;
        // Without a publisher, success means only that the change passed the filters and the sink,
        // if any.
        if (publisher is null) return true;
        var caller = EventPrincipals.ForFilesystemService();
        // The result is the publisher's Allow decision. The JSON payload holds watch ID, handle,
        // relative path, kind and oldPath; a missing digest is sent as an empty string, a missing
        // application falls back to a fixed host ID, and a missing grant falls back to the watch
        // ID.
        return publisher.Publish(new ExtensionPublishCall(
            watch.AccountId,
            watch.ExtensionId,
            watch.Digest ?? "",
            ChangedEventType,
            1,
            "account",
            watch.AccountId,
            System.Text.Json.JsonSerializer.Serialize(new { watchId = watch.WatchId, handle = watch.Handle, path = relative, kind, oldPath = string.IsNullOrWhiteSpace(oldPath) ? null : oldPath }),
            null,
            null,
            0,
            caller.Kind,
            caller.Id,
            watch.ApplicationId ?? "app.dramenex-extension-host",
            watch.ExtensionId,
            watch.ResourceGrantId ?? watch.WatchId,
            "fs-watch",
            watch.Handle,
            8)).Allow;
    }

    /// <summary>
    /// Returns a copy of the current keys, not a live view.
    /// </summary>
    public IReadOnlyList<string> WatchIds => [.. _watches.Keys];
    int CountWatches(string accountId, string? packageId = null)
    {
        var count = 0;
        foreach (var watch in _watches.Values)
            if (string.Equals(watch.AccountId, accountId, StringComparison.Ordinal) && (string.IsNullOrWhiteSpace(packageId) || string.Equals(watch.ExtensionId, packageId, StringComparison.Ordinal))) count++;
        return count;
    }

    // Notification flood protection: fixed one-minute window per (account, extension).
    bool TryAdmitNotifyRate(string accountId, string packageId)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Minute number is milliseconds divided by 60000, so at now = 125000 the key ends in "2".
        // Windows are fixed, so a burst across a minute boundary is split between two counters.
        var window = $"{accountId}\n{packageId}\n{now / 60000}";
        var count = _notifyWindow.AddOrUpdate(window, 1, (_, existing) => existing + 1);
        // Pruning runs only once more than 256 keys exist and drops windows older than the
        // previous minute; in minute 10, keys for minutes 8 and earlier go, while 9 and 10 stay.
        if (_notifyWindow.Count > 256)
            foreach (var key in _notifyWindow.Keys.ToArray())
                if (long.TryParse(key.Split('\n').LastOrDefault(), out var old) && old < now / 60000 - 1) _notifyWindow.TryRemove(key, out _);
        // The count includes this call, so the call that reaches the limit is admitted and the
        // next one in the same minute is refused.
        return count <= ExtensionFilesystemLimits.MaxNotifyPerMinute;
    }

    /// <summary>
    /// Each blank wanted value is ignored, so a filter with only an account matches every package
    /// and digest for that account.
    /// </summary>
    static bool Matches(string accountId, string packageId, string? digest, string? wantAccount, string? wantPackage, string? wantDigest)
    {
        if (!string.IsNullOrWhiteSpace(wantAccount) && !string.Equals(accountId, wantAccount, StringComparison.Ordinal)) return false;
        if (!string.IsNullOrWhiteSpace(wantPackage) && !string.Equals(packageId, wantPackage, StringComparison.Ordinal)) return false;
        if (!string.IsNullOrWhiteSpace(wantDigest) && !SameOptional(digest, wantDigest)) return false;
        return true;
    }

    /// <summary>
    /// Blank on either side counts as equal: ("", "x") is true, ("x", "y") is false.
    /// </summary>
    static bool SameOptional(string? left, string? right) => string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right) || string.Equals(left, right, StringComparison.Ordinal);
    /// <summary>
    /// Null never expires; otherwise an expiry at or before the current Unix millisecond counts as
    /// expired.
    /// </summary>
    static bool IsExpired(long? expiresAt) => expiresAt is not null && expiresAt <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}

/// <summary>
/// A per-watch native filesystem observer (via <see cref="FileSystemWatcher"/>).
/// It feeds only the logical relative event into <see cref="ExtensionFilesystemWatchStore.TryNotify"/>:
/// the digest/handle/grant/authorized-root checks and 120/min rate limiting stay behind that store path,
/// while same-kind·path/time coalescing happens here, so the observer never enables broad read or
/// content authority. Absolute roots stay broker-internal — extension-visible destinations are always
/// logical relative paths. Starting an observer on macOS is refused as unsupported.
/// </summary>
public sealed class ExtensionOsFilesystemObserver : IDisposable
{
    /// <summary>
    /// Repeats of the same key are dropped while less than 50 ms have passed since the last emit:
    /// with an emit at tick 1000, an event at 1030 is dropped and one at 1060 is sent, because
    /// dropped events do not move the timestamp.
    /// </summary>
    public const int CoalesceWindowMs = 50;
    readonly ExtensionFilesystemWatchStore _store;
    readonly string _watchId;
    readonly string _logicalRoot;
    readonly string _absoluteRoot;
    readonly FileSystemWatcher _watcher;
    readonly IExtensionEventPublisher? _publisher;
    /// <summary>
    /// Set to 1 once by Dispose through Interlocked, and read with Volatile in Notify so late
    /// watcher callbacks stop emitting.
    /// </summary>
    int _disposed;
    readonly ConcurrentDictionary<string, long> _lastEmit = new(StringComparer.Ordinal);

    /// <summary>
    /// Private, so Start is the only way to build an observer, after its checks pass.
    /// </summary>
    ExtensionOsFilesystemObserver(ExtensionFilesystemWatchStore store, string watchId, string logicalRoot, string absoluteRoot, FileSystemWatcher watcher, IExtensionEventPublisher? publisher)
    {
        _store = store;
        _watchId = watchId;
        _logicalRoot = logicalRoot;
        _absoluteRoot = absoluteRoot;
        _watcher = watcher;
        _publisher = publisher;
    }

    public static ExtensionOsFilesystemObserver Start(ExtensionFilesystemWatchStore store, string watchId, string absoluteRoot, IExtensionEventPublisher? publisher = null, bool recursive = false)
    {
        ArgumentNullException.ThrowIfNull(store);
        if (string.IsNullOrWhiteSpace(watchId)) throw new ArgumentException("watchId is required", nameof(watchId));
        // The directory is checked before the platform, so a missing directory on macOS reports
        // not found rather than unsupported.
        if (!Directory.Exists(absoluteRoot)) throw new DirectoryNotFoundException(absoluteRoot);
        if (OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException("macOS filesystem watching is unsupported");
        if (!store.TryGetWatch(watchId, out var bound) || bound is null) throw new InvalidOperationException("watch is not registered");

        // The full path is both the watched directory and the prefix EscapesAbsoluteRoot compares
        // event paths against.
        var absoluteFull = Path.GetFullPath(absoluteRoot);
        var watcher = new FileSystemWatcher(absoluteFull)
        {
            IncludeSubdirectories = recursive,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
            Filter = "*",
            InternalBufferSize = 64 * 1024,
        };
        // The logical root comes from the registered watch, not from the absolute path, so
        // extension-visible paths are built only from the watch's root.
        var observer = new ExtensionOsFilesystemObserver(store, watchId, bound.Root, absoluteFull, watcher, publisher);
        watcher.Created += observer.OnCreated;
        watcher.Changed += observer.OnChanged;
        watcher.Deleted += observer.OnDeleted;
        watcher.Renamed += observer.OnRenamed;
        watcher.Error += observer.OnError;
        // Raising starts only after every handler is attached, and the following rescan with an
        // empty name maps to the logical root itself.
        watcher.EnableRaisingEvents = true;
        observer.Notify(string.Empty, "rescan");
        return observer;
    }

    public void Dispose()
    {
        // Exchange makes Dispose run once even with concurrent callers; later calls return at
        // once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _watcher.EnableRaisingEvents = false;
        _watcher.Dispose();
    }

    void OnCreated(object sender, FileSystemEventArgs e) => Notify(e.Name, "created", e.FullPath);
    void OnChanged(object sender, FileSystemEventArgs e) => Notify(e.Name, "changed", e.FullPath);
    void OnDeleted(object sender, FileSystemEventArgs e) => Notify(e.Name, "deleted", e.FullPath);
    void OnRenamed(object sender, RenamedEventArgs e) => Notify(e.Name, "renamed", e.FullPath, e.OldName, e.OldFullPath);
    /// <summary>
    /// An Error event, such as an internal buffer overflow, means single events may be lost, so a
    /// rescan of the whole root is sent instead.
    /// </summary>
    void OnError(object sender, ErrorEventArgs e) => Notify(string.Empty, "rescan");

    void Notify(string? name, string kind, string? fullPath = null, string? oldName = null, string? oldFullPath = null)
    {
        if (Volatile.Read(ref _disposed) != 0) return;
        // Absolute paths are checked before any name mapping, so an event whose new or old full
        // path leaves the root produces nothing.
        if (EscapesAbsoluteRoot(fullPath) || EscapesAbsoluteRoot(oldFullPath)) return;
        var path = ToLogicalPath(name);
        if (path is null) return;
        if (ExtensionFilesystemPaths.ContainsLinkSegment(path)) return;
        string? oldLogical = null;
        if (!string.IsNullOrWhiteSpace(oldName))
        {
            oldLogical = ToLogicalPath(oldName);
            if (oldLogical is null || ExtensionFilesystemPaths.ContainsLinkSegment(oldLogical)) return;
            // The old name is made relative to the logical root; if that fails, the raw old name
            // with backslashes turned into slashes and outer slashes trimmed is sent instead.
            if (!ExtensionFilesystemPaths.TryRelativeTo(oldLogical, _logicalRoot, out oldLogical))
                oldLogical = oldName.Replace('\\', '/').Trim('/');
        }

        // Same-kind·path/time coalescing window.
        var key = $"{kind}\n{path}\n{oldLogical}";
        // TickCount64 is a monotonic millisecond count, so wall-clock changes do not open or close
        // coalescing windows.
        var now = Environment.TickCount64;
        if (_lastEmit.TryGetValue(key, out var lastEmit) && now - lastEmit < CoalesceWindowMs) return;
        // The timestamp is set before TryNotify, so an event the store refuses still suppresses
        // repeats inside the window.
        _lastEmit[key] = now;

        // The store's result is discarded; refusals by filters, rate limit or sink are not
        // surfaced to the watcher.
        _ = _store.TryNotify(_watchId, path, kind, _publisher, out _, oldPath: oldLogical);
    }

    /// <summary>Watcher-relative name → logical extension-visible path; null when it does not normalize.</summary>
    string? ToLogicalPath(string? name)
    {
        // A blank name, as sent for rescans, stands for the logical root itself.
        if (string.IsNullOrWhiteSpace(name)) return _logicalRoot;
        var rel = name.Replace('\\', '/').Trim('/');
        // With logical root "docs" and name "\sub\a.txt", the name becomes "sub/a.txt" and
        // "docs/sub/a.txt" goes to TryNormalize; a failure yields null and the event is dropped.
        if (!ExtensionFilesystemPaths.TryNormalize(_logicalRoot + "/" + rel, out var logical)) return null;
        return logical;
    }

    /// <summary>Client-adversary defense: a platform event resolving outside the resolved scope root is dropped.</summary>
    bool EscapesAbsoluteRoot(string? fullPath)
    {
        // A missing full path, as for rescans, does not count as escaping.
        if (string.IsNullOrWhiteSpace(fullPath)) return false;
        var full = Path.GetFullPath(fullPath);
        // Appending a separator keeps a sibling such as "/data/root2" from matching the prefix
        // "/data/root"; comparison ignores case on every platform.
        var root = _absoluteRoot.EndsWith(Path.DirectorySeparatorChar) ? _absoluteRoot : _absoluteRoot + Path.DirectorySeparatorChar;
        return !full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && !string.Equals(full, _absoluteRoot, StringComparison.OrdinalIgnoreCase);
    }
}
