/*
 * Keeps a thread-safe set of running workflow run ids, using a concurrent dictionary with ordinal
 * keys and unused byte values. Null or empty ids are ignored.
 */
using System.Collections.Concurrent;

namespace Dramenex.Daemon.Sessions;

public sealed class ActiveWorkflowRunRegistry {
    private readonly ConcurrentDictionary<string, byte> _runIds = new(StringComparer.Ordinal);
    public void MarkRunning(string runId) {
        if (string.IsNullOrEmpty(runId)) return;
        _runIds[runId] = 1;
    }
    public void MarkFinished(string runId) {
        if (string.IsNullOrEmpty(runId)) return;
        _runIds.TryRemove(runId, out var _);
    }
    public IReadOnlyList<string> Snapshot() => _runIds.Keys.ToArray();
    public void Clear() => _runIds.Clear();
}
