/*
 * Runs history scans as background tasks keyed by a random id so callers can poll their status or
 * cancel them. StartAsync prunes old finished jobs, refuses a new scan while four are unfinished,
 * registers the job, publishes it to the optional journal, and only then starts the scan on the
 * thread pool. On completion the task stores the final status under the lock and reports the
 * outcome to the journal. All access to the job table goes through _gate.
 */
using System.Collections.Concurrent;
using Dramenex.Daemon.BackgroundTasks;
using Microsoft.Extensions.Logging;

namespace Dramenex.Daemon.Import;

/// <summary>Owns long-running history scans so callers can poll them.</summary>
internal sealed class ImportScanJobs(
    Func<CancellationToken, Task<ImportScanResult>> scan,
    DaemonBackgroundTaskJournal? journal,
    ILogger logger)
{
    private readonly object _gate = new();
    private readonly Dictionary<string, Job> _jobs = [];

    public async Task<string> StartAsync()
    {
        var id = Guid.NewGuid().ToString("N");
        var job = new Job(new ImportScanStatus(id, false, false, null, null));
        lock (_gate)
        {
            // Drops jobs that finished over an hour ago; unfinished jobs have a null FinishedAt,
            // the comparison is false for them, and so they stay.
            foreach (var stale in _jobs.Where(p => p.Value.FinishedAt < DateTimeOffset.UtcNow.AddHours(-1)).Select(p => p.Key).ToArray())
                _jobs.Remove(stale);
            // Keeps only the three newest finished jobs; with five finished, the two oldest are
            // removed.
            foreach (var old in _jobs.Where(p => p.Value.FinishedAt is not null).OrderByDescending(p => p.Value.FinishedAt).Skip(3).Select(p => p.Key).ToArray())
                _jobs.Remove(old);
            // Counts unfinished jobs before adding this one, so a fifth concurrent start throws.
            if (_jobs.Count(p => !p.Value.Status.Finished) >= 4)
            {
                job.Cancellation.Dispose();
                throw new InvalidOperationException("Too many history scans are running. Cancel a scan before retrying.");
            }
            _jobs.Add(id, job);
        }
        try
        {
            if (journal is not null)
                await journal.StartAsync(
                    "session.import.scan",
                    id,
                    "Scan session history",
                    "Checking Claude Code, Codex, and Cursor history.",
                    id: TaskId(id),
                    canCancel: true).ConfigureAwait(false);
        }
        catch
        {
            // The scan must not continue if its public status source failed.
            lock (_gate) _jobs.Remove(id);
            job.Cancellation.Dispose();
            throw;
        }
        // Lets the journal cancel the scan through Cancel, which only acts while the job is
        // unfinished.
        var registration = journal?.RegisterCancellation(TaskId(id), () => Cancel(id));
        _ = Task.Run(async () =>
        {
            ImportScanStatus status;
            try
            {
                var result = await scan(job.Cancellation.Token).ConfigureAwait(false);
                // A scan that returns normally after cancellation is still reported as cancelled.
                job.Cancellation.Token.ThrowIfCancellationRequested();
                status = new ImportScanStatus(id, true, false, result, null);
            }
            catch (OperationCanceledException) when (job.Cancellation.IsCancellationRequested)
            {
                // Only cancellations from this job's own token, including its 30-minute timeout,
                // reach this handler; any other OperationCanceledException is logged as a failure.
                status = new ImportScanStatus(id, true, true, null, "History scan cancelled or timed out. Retry to scan again.");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "History scan {ScanId} failed.", id);
                status = new ImportScanStatus(id, true, false, null, "History scan failed. Check the daemon logs and retry.");
            }
            lock (_gate)
            {
                // Status and FinishedAt change together under the lock, so polling and pruning see
                // a consistent job.
                job.Status = status;
                job.FinishedAt = DateTimeOffset.UtcNow;
            }
            try
            {
                // Result is non-null whenever Error is null, because only the success path leaves
                // Error null; the error code is set only for real failures.
                if (journal is not null)
                    await journal.UpdateAsync(
                        TaskId(id),
                        status.Cancelled ? "cancelled" : status.Error is null ? "succeeded" : "failed",
                        status.Error ?? $"Found {status.Result!.Sessions.Count} sessions to review.",
                        errorCode: status.Error is not null && !status.Cancelled ? "import_scan_failed" : null).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to publish history scan {ScanId} completion.", id);
            }
            finally
            {
                registration?.Dispose();
                // Status is already finished here, and Cancel checks that under the same lock, so
                // it never touches the disposed source.
                lock (_gate) job.Cancellation.Dispose();
            }
        });
        return id;
    }

    public ImportScanStatus? GetStatus(string id)
    {
        // Unknown or pruned ids yield null.
        lock (_gate) return _jobs.TryGetValue(id, out var job) ? job.Status : null;
    }

    public void Cancel(string id)
    {
        lock (_gate)
            if (_jobs.TryGetValue(id, out var job) && !job.Status.Finished) job.Cancellation.Cancel();
    }

    private static string TaskId(string id) => "task_import_scan_" + id;

    private sealed class Job
    {
        public Job(ImportScanStatus status)
        {
            Status = status;
            // The source cancels itself after 30 minutes, and that is reported as a cancelled
            // scan.
            Cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(30));
        }

        public ImportScanStatus Status { get; set; }
        public DateTimeOffset? FinishedAt { get; set; }
        public CancellationTokenSource Cancellation { get; }
    }
}
