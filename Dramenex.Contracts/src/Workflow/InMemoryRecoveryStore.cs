/*
 * Holds recovered workflow state in memory: attempt, log and run JSON rows keyed by their string
 * "id", plus command results and delivery rows keyed by caller-chosen keys. FromHistory seeds the
 * store from a history object and marks every imported id immutable. After that, PutAttempt,
 * PutLog and PutRun return the stored row for such an id instead of overwriting it. JSON rows are
 * cloned on the way in and out, so stored rows don't depend on the caller's JsonDocument staying
 * alive. Sequence counters hand out fresh ids for new rows and commands.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Deep SDK-owned recovery snapshot. It retains attempt/log/run rows and command
/// and delivery results so restart does not replay host effects.
/// </summary>
public sealed class InMemoryRecoveryStore
{
    private readonly ConcurrentDictionary<string, JsonElement> _attempts = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, JsonElement> _logs = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, JsonElement> _runs = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, WorkflowVNextRecoveryResult> _commands = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, JsonElement> _deliveries = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-kind counters touched only through Interlocked.Increment in the Next*Id methods, so
    /// concurrent callers get distinct numbers.
    /// </summary>
    private int _attemptSeq;
    private int _runSeq;
    private int _logSeq;
    private int _commandSeq;
    /// <summary>
    /// Ids imported by FromHistory. One set covers attempts, logs and runs, so an imported id
    /// blocks writes of that id for all three kinds.
    /// </summary>
    private readonly HashSet<string> _immutable = new(StringComparer.Ordinal);

    public IReadOnlySet<string> ImmutableIds => _immutable;

    public static InMemoryRecoveryStore FromHistory(JsonElement history)
    {
        var store = new InMemoryRecoveryStore();
        // Anything other than a JSON object yields an empty store; missing or non-array sections
        // and rows without a string id are skipped.
        if (history.ValueKind != JsonValueKind.Object) return store;
        if (history.TryGetProperty("attempts", out var attempts) && attempts.ValueKind == JsonValueKind.Array)
            foreach (var row in attempts.EnumerateArray())
            {
                var id = StringId(row);
                if (id is null) continue;
                store._attempts[id] = row.Clone();
                store._immutable.Add(id);
            }
        if (history.TryGetProperty("logs", out var logs) && logs.ValueKind == JsonValueKind.Array)
            foreach (var row in logs.EnumerateArray())
            {
                var id = StringId(row);
                if (id is null) continue;
                store._logs[id] = row.Clone();
                store._immutable.Add(id);
            }
        // History carries a single run object rather than an array of runs.
        if (history.TryGetProperty("run", out var run) && run.ValueKind == JsonValueKind.Object)
        {
            var id = StringId(run);
            if (id is not null) { store._runs[id] = run.Clone(); store._immutable.Add(id); }
        }
        return store;
    }

    /// <summary>
    /// The counter is padded to four digits: the first call gives wattempt_recov0001, and past 9999
    /// the number simply widens.
    /// </summary>
    public string NextAttemptId() => $"wattempt_recov{Interlocked.Increment(ref _attemptSeq):0000}";
    public string NextRunId() => $"wrun_recov{Interlocked.Increment(ref _runSeq):0000}";
    public string NextLogId() => $"wlog_recov{Interlocked.Increment(ref _logSeq):0000}";
    public string NextCommandId() => string.Concat("wrecov_", Interlocked.Increment(ref _commandSeq).ToString("0000"));

    public JsonElement? GetAttempt(string id) => _attempts.TryGetValue(id, out var row) ? row.Clone() : null;
    public IReadOnlyList<JsonElement> ListAttempts() => _attempts.Values.Select(row => row.Clone()).ToArray();
    public IReadOnlyList<JsonElement> ListLogs() => _logs.Values.Select(row => row.Clone()).ToArray();
    public IReadOnlyList<JsonElement> ListRuns() => _runs.Values.Select(row => row.Clone()).ToArray();
    public JsonElement? GetRun(string id) => _runs.TryGetValue(id, out var row) ? row.Clone() : null;

    public WorkflowVNextRecoveryResult? GetCommand(string key) => _commands.TryGetValue(key, out var row) ? row : null;
    public void PutCommand(string key, WorkflowVNextRecoveryResult row) => _commands[key] = row;
    public JsonElement? GetDelivery(string key) => _deliveries.TryGetValue(key, out var row) ? row.Clone() : null;
    public void PutDelivery(string key, JsonElement row) => _deliveries[key] = row.Clone();

    public JsonElement? PutAttempt(JsonElement row)
    {
        var id = StringId(row);
        if (id is null) return null;
        // Imported ids are write-locked: the existing row of this kind is returned, or null if
        // this kind has no row under that id.
        if (_immutable.Contains(id)) return _attempts.TryGetValue(id, out var existing) ? existing.Clone() : null;
        _attempts[id] = row.Clone();
        return row.Clone();
    }

    public JsonElement? PutLog(JsonElement row)
    {
        var id = StringId(row);
        if (id is null) return null;
        if (_immutable.Contains(id)) return _logs.TryGetValue(id, out var existing) ? existing.Clone() : null;
        _logs[id] = row.Clone();
        return row.Clone();
    }

    public JsonElement? PutRun(JsonElement row)
    {
        var id = StringId(row);
        if (id is null) return null;
        if (_immutable.Contains(id)) return _runs.TryGetValue(id, out var existing) ? existing.Clone() : null;
        _runs[id] = row.Clone();
        return row.Clone();
    }

    /// <summary>
    /// Yields the id only when the row is an object whose "id" property is a JSON string; a null
    /// result makes the Put methods return null and FromHistory skip the row.
    /// </summary>
    private static string? StringId(JsonElement row) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String
            ? id.GetString()
            : null;
}
