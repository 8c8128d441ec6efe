/*
 * Keeps the latest TurnMemoryContextSnapshot per session id in a concurrent dictionary with
 * case-sensitive ordinal keys. Set overwrites, TryGet reads and Remove clears. All three ignore
 * blank session ids, and Set also ignores a null snapshot.
 */
using System.Collections.Concurrent;

namespace Dramenex.CodeAgent.Memory;

/// <summary>Per-session cache of the latest turn memory snapshot (write from chat host, read from UI/API, clear after model call).</summary>
public sealed class TurnMemoryContextCache
{
    /// <summary>
    /// One process-wide instance, so the writer and its readers see the same entries.
    /// </summary>
    public static TurnMemoryContextCache Shared { get; } = new();

    private readonly ConcurrentDictionary<string, TurnMemoryContextSnapshot> _bySession =
        new(StringComparer.Ordinal);

    public void Set(string sessionId, TurnMemoryContextSnapshot snapshot)
    {
        if (string.IsNullOrWhiteSpace(sessionId) || snapshot is null)
            return;
        _bySession[sessionId] = snapshot;
    }

    public bool TryGet(string sessionId, out TurnMemoryContextSnapshot? snapshot)
    {
        snapshot = null;
        if (string.IsNullOrWhiteSpace(sessionId))
            return false;
        return _bySession.TryGetValue(sessionId, out snapshot);
    }

    public void Remove(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
            return;
        _bySession.TryRemove(sessionId, out _);
    }
}
