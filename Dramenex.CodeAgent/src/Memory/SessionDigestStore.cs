using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.CodeAgent.Memory;

/// <summary>
/// JSON persistence for <see cref="SessionDigestDocument"/>, one file per session, at
/// <c>{WorkspaceMemoryRoot.MemoryDir}/session-digests/{sessionId}.json</c>.
/// </summary>
public sealed class SessionDigestStore
{
    private readonly string _digestsDir;

    /// <summary>
    /// The gate map is static, so every store instance in the process shares the same per-session
    /// gates.
    /// </summary>
    private static readonly object SessionGateSync = new();
    /// <summary>
    /// Gates are keyed by the full digest path, so session ids that sanitize to the same file name
    /// share one gate. On Windows the match ignores case, as its file names do.
    /// </summary>
    private static readonly Dictionary<string, SessionGateEntry> SessionGates =
        new(OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal);

    private sealed class SessionGateEntry
    {
        public int References { get; set; }
        public SemaphoreSlim Semaphore { get; } = new(1, 1);
    }

    private sealed class SessionGateLease : IDisposable
    {
        private string _path;
        private SessionGateEntry? _entry;

        public SessionGateLease(string path, SessionGateEntry entry)
        {
            _path = path;
            _entry = entry;
        }

        public void Dispose()
        {
            // The exchange makes a second Dispose a no-op, so the semaphore is never released
            // twice by one lease.
            var entry = Interlocked.Exchange(ref _entry, null);
            if (entry is null) return;
            // The semaphore is released before the reference is dropped, because dropping the last
            // reference disposes it.
            entry.Semaphore.Release();
            ReleaseSessionGateReference(_path, entry);
        }
    }

    /// <summary>Creates a store bound to the given memory tree.</summary>
    public SessionDigestStore(WorkspaceMemoryRoot root)
    {
        ArgumentNullException.ThrowIfNull(root);
        _digestsDir = Path.Combine(root.MemoryDir, "session-digests");
    }

    /// <summary>Creates a store rooted directly at <c>{memoryRoot}/memory/session-digests</c>.</summary>
    public SessionDigestStore(string memoryRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(memoryRoot);
        // This overload appends "memory" itself, unlike the root-based constructor.
        _digestsDir = Path.Combine(Path.GetFullPath(memoryRoot), "memory", "session-digests");
    }

    /// <summary>On-disk directory containing session digest JSON files.</summary>
    public string DigestsDirectory => _digestsDir;

    /// <summary>Absolute path for <paramref name="sessionId"/>'s digest file.</summary>
    public string PathFor(string sessionId) =>
        Path.Combine(_digestsDir, SanitizeFileName(sessionId) + ".json");

    /// <summary>
    /// Acquires a per-session transaction gate. Lock this before the digest's initial mtime
    /// probe and held through the digest agent, transcript commit, and digest write, so concurrent
    /// background refreshes, manual reviews, and shutdown flushes cannot carry over the same turns.
    /// <c>lease.Dispose()</c> releases the gate.
    /// </summary>
    public async Task<IDisposable> AcquireSessionTransactionAsync(
        string sessionId,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        var path = Path.GetFullPath(PathFor(sessionId));
        SessionGateEntry entry;
        lock (SessionGateSync)
        {
            if (!SessionGates.TryGetValue(path, out entry!))
            {
                entry = new SessionGateEntry();
                SessionGates.Add(path, entry);
            }
            // The count goes up under the lock before waiting, so a concurrent release cannot
            // remove and dispose the entry this caller is about to wait on.
            entry.References++;
        }
        try
        {
            await entry.Semaphore.WaitAsync(ct).ConfigureAwait(false);
            return new SessionGateLease(path, entry);
        }
        catch
        {
            // A cancelled wait never acquired the semaphore, so only the reference is dropped.
            ReleaseSessionGateReference(path, entry);
            throw;
        }
    }

    private static void ReleaseSessionGateReference(
        string path,
        SessionGateEntry entry)
    {
        lock (SessionGateSync)
        {
            entry.References--;
            // The entry is removed only if the map still holds this exact instance.
            if (entry.References == 0 &&
                SessionGates.TryGetValue(path, out var current) &&
                ReferenceEquals(current, entry))
            {
                SessionGates.Remove(path);
                // At zero references nobody holds or waits on this semaphore, and the next caller
                // creates a fresh entry.
                entry.Semaphore.Dispose();
            }
        }
    }

    /// <summary>
    /// Loads the digest for <paramref name="sessionId"/>, or returns <c>null</c> if it is missing
    /// or malformed.
    /// </summary>
    public async Task<SessionDigestDocument?> TryLoadAsync(string sessionId, CancellationToken ct)
    {
        var path = PathFor(sessionId);
        if (!File.Exists(path)) 
        {
            return null;
        }
        try
        {
            await using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Delete,
                bufferSize: 4096,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            return await JsonSerializer.DeserializeAsync<SessionDigestDocument>(
                stream, JsonOptions, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            // Bad JSON, IO errors and a literal JSON null all come back as null; only cancellation
            // propagates.
            return null;
        }
    }

    /// <summary>
    /// Atomically writes <paramref name="document"/> to disk (temp file then move, overwriting).
    /// </summary>
    public async Task SaveAsync(SessionDigestDocument document, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentException.ThrowIfNullOrWhiteSpace(document.SessionId);

		Directory.CreateDirectory(_digestsDir);

        var path = PathFor(document.SessionId);
        // Each write gets its own temp name, so concurrent saves of one session never write the
        // same temp file.
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var json = JsonSerializer.Serialize(document, JsonOptions);
        try
        {
            await File.WriteAllTextAsync(tmp, json, Encoding.UTF8, ct).ConfigureAwait(false);
            // Because the move overwrites, readers see either the old file or the new one whole.
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            // The temp file is still here only if the write or the move failed.
            if (File.Exists(tmp))
            {
              File.Delete(tmp);
            }
        }
    }

    private static string SanitizeFileName(string sessionId)
    {
        // Strip path separators / invalid chars so a session id can't escape the digests dir.
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(sessionId.Length);
		foreach (var c in sessionId)
        {
            sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
        }
        var name = sb.ToString().Trim();
		if (string.IsNullOrEmpty(name))
        {
            // An empty or whitespace-only id maps to "unknown.json".
            return "unknown";
        }
        return name;
    }

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };
}
