/*
 * Keeps recent workflow runs in a map keyed by run id and mirrors it to a JSON file under the home
 * directory. The constructor reloads that file, turning runs still marked running into failed
 * terminal entries and dropping runs older than the retention window. Upsert and Remove change the
 * map and re-arm a one-shot 100 ms timer, so a burst of changes collapses into one write. Each
 * write runs behind a single-slot gate, prunes again, writes a temporary file and moves it over
 * the journal. DisposeAsync stops the timer and flushes once more.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Dramenex.Daemon.ServerClient;

/// <summary>
/// Persists recent workflow runs without storing their inputs, which can contain credentials or user code.
/// </summary>
internal sealed class WorkflowRunJournal : IAsyncDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Runs that started more than seven days before now are dropped on load and, if not running,
    /// on every prune.
    /// </summary>
    private static readonly TimeSpan Retention = TimeSpan.FromDays(7);

    private readonly Timer _writeTimer;
    private readonly string _journalPath;
    private readonly ILogger _logger;
    /// <summary>
    /// Ordinal comparison makes run ids match only on exact characters.
    /// </summary>
    private readonly ConcurrentDictionary<string, WorkflowRunSnapshot> _runs =
        new(StringComparer.Ordinal);
    /// <summary>
    /// One slot, so only one write uses the temporary file and the journal at a time.
    /// </summary>
    private readonly SemaphoreSlim _fileGate = new(1, 1);
    /// <summary>
    /// Zero while live and one once disposed; set with Interlocked in DisposeAsync and read with
    /// Volatile elsewhere.
    /// </summary>
    private int _disposed;

    public WorkflowRunJournal(string homeDirectory, ILogger logger)
    {
        _logger = logger;
        _journalPath = Path.Combine(homeDirectory, "workflow-runs.journal.json");
        // Created disarmed, with infinite due time and period; each Change call arms it to fire
        // once. The returned task is discarded because WriteJournalSafelyAsync logs its own
        // failures.
        _writeTimer = new Timer(_ => _ = WriteJournalSafelyAsync(), null, Timeout.Infinite, Timeout.Infinite);
        // Runs after the timer exists because Load may arm it.
        Load();
    }

    /// <summary>
    /// ToArray copies the values at call time, so later changes do not show in the returned
    /// collection.
    /// </summary>
    public IReadOnlyCollection<WorkflowRunSnapshot> Snapshots => _runs.Values.ToArray();

    public void Upsert(WorkflowRunSnapshot snapshot)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }
        // A snapshot with an existing RunId replaces the earlier one.
        _runs[snapshot.RunId] = snapshot;
        Prune();
        // Re-arming restarts the delay: three upserts 50 ms apart give one write about 100 ms
        // after the last.
        _writeTimer.Change(TimeSpan.FromMilliseconds(100), Timeout.InfiniteTimeSpan);
    }

    public void Remove(string runId)
    {
        // A write is scheduled only when a run was actually removed and the journal is not
        // disposed.
        if (_runs.TryRemove(runId, out _) && Volatile.Read(ref _disposed) == 0)
        {
            _writeTimer.Change(TimeSpan.FromMilliseconds(100), Timeout.InfiniteTimeSpan);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Exchange lets only the first call proceed; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        await _writeTimer.DisposeAsync().ConfigureAwait(false);
        // Flushes changes whose delayed write had not fired yet; this call does not catch, so a
        // failure reaches the caller.
        await WriteJournalAsync(CancellationToken.None).ConfigureAwait(false);
        _fileGate.Dispose();
    }

    private void Load()
    {
        if (!File.Exists(_journalPath))
        {
            return;
        }
        try
        {
            var json = File.ReadAllText(_journalPath);
            var document = JsonSerializer.Deserialize<WorkflowRunJournalDocument>(json, JsonOptions);
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var cutoff = DateTimeOffset.UtcNow.Subtract(Retention).ToUnixTimeMilliseconds();
            var recoveredTerminalState = false;
            // A file holding JSON null deserializes to null, which the fallback treats as no runs.
            foreach (var run in document?.Runs ?? [])
            {
                // Expired runs are skipped even while running, and the flag makes the rewrite drop
                // them from the file.
                if (run.StartedAt < cutoff)
                {
                    recoveredTerminalState = true;
                    continue;
                }
                // A process restart proves the in-memory cancellation handler is gone. Record an explicit
                // terminal state rather than leaving a workflow that can never receive its final event.
                var normalized = run.Running
                    ? run with
                    {
                        Running = false,
                        FinishedAt = now,
                        Error = "The daemon restarted before this workflow finished.",
                        Cancelled = false
                    }
                    : run;
                // Record equality compares values, so this is true only for a running run that was
                // rewritten above.
                if (normalized != run)
                {
                    recoveredTerminalState = true;
                }
                _runs[normalized.RunId] = normalized;
            }
            // Schedules a rewrite so the file matches the normalized runs.
            if (recoveredTerminalState)
            {
                _writeTimer.Change(TimeSpan.FromMilliseconds(100), Timeout.InfiniteTimeSpan);
            }
        }
        catch (Exception exception)
        {
            // Runs added before the failure stay in memory; the rest of the file is ignored.
            _logger.LogWarning(exception, "Ignoring unreadable workflow-run journal at {Path}.", _journalPath);
        }
    }

    private void Prune()
    {
        var cutoff = DateTimeOffset.UtcNow.Subtract(Retention).ToUnixTimeMilliseconds();
        foreach (var run in _runs.Values)
        {
            // Running runs are kept whatever their age.
            if (!run.Running && run.StartedAt < cutoff)
            {
                _runs.TryRemove(run.RunId, out _);
            }
        }
    }

    private async Task WriteJournalSafelyAsync()
    {
        try
        {
            await WriteJournalAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Could not persist workflow-run journal at {Path}.", _journalPath);
        }
    }

    private async Task WriteJournalAsync(CancellationToken cancellationToken)
    {
        await _fileGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Pruning here also drops runs that aged out since the last Upsert.
            Prune();
            var directory = Path.GetDirectoryName(_journalPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }
            var document = new WorkflowRunJournalDocument(
                _runs.Values.OrderBy(run => run.StartedAt).ToArray());
            // Writing to a temporary file and moving it over the journal leaves the previous
            // journal in place if the write fails partway.
            var temporaryPath = _journalPath + ".tmp";
            await File.WriteAllTextAsync(
                    temporaryPath,
                    JsonSerializer.Serialize(document, JsonOptions),
                    cancellationToken)
                .ConfigureAwait(false);
            File.Move(temporaryPath, _journalPath, overwrite: true);
        }
        finally
        {
            // Released in finally so a failed write does not block later writes.
            _fileGate.Release();
        }
    }

    /// <summary>
    /// Gives the file a top-level object with a runs array.
    /// </summary>
    private sealed record WorkflowRunJournalDocument(WorkflowRunSnapshot[] Runs);
}
