namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Serializes RAII admission ownership and rollback so a background composition
/// failure cannot cancel/dispose the runner while the caller is concurrently
/// committing or removing the one state registration.
/// </summary>
internal sealed class SessionAdmissionOwnership(
    Func<Task> cleanupBeforeRunner,
    Action<Exception>? reportCleanupFailure = null)
{
    private readonly object _gate = new();
    private CancellationTokenSource? _runnerCts;
    private Task? _runnerTask;
    private bool _committed;
    private bool _cleanupClaimed;

    public void AttachRunner(CancellationTokenSource runnerCts, Task runnerTask)
    {
        ArgumentNullException.ThrowIfNull(runnerCts);
        ArgumentNullException.ThrowIfNull(runnerTask);
        lock (_gate)
        {
            // A runner can be attached only once, and only before commit or cleanup.
            if (_committed || _cleanupClaimed || _runnerTask is not null)
                throw new InvalidOperationException("Session admission ownership cannot attach a runner in its current state.");
            _runnerCts = runnerCts;
            _runnerTask = runnerTask;
        }
    }

    public void Commit()
    {
        lock (_gate)
        {
            // Once cleanup is claimed, committing throws, so a session being torn down is never
            // marked committed.
            if (_cleanupClaimed)
                throw new InvalidOperationException("Session admission ownership was already claimed for cleanup.");
            _committed = true;
        }
    }

    public async Task CleanupFailureAsync()
    {
        CancellationTokenSource? runnerCts;
        Task? runnerTask;
        lock (_gate)
        {
            // Commit and cleanup exclude each other under the lock, and whichever arrives first
            // wins. A cleanup after commit, or a repeated cleanup, returns without doing anything.
            if (_committed || _cleanupClaimed) return;
            _cleanupClaimed = true;
            runnerCts = _runnerCts;
            runnerTask = _runnerTask;
        }

        // With no runner attached yet, the supplied callback does the rollback instead of
        // cancel-and-wait.
        if (runnerTask is null)
        {
            await cleanupBeforeRunner().ConfigureAwait(false);
            return;
        }

        // The runner is cancelled and then awaited, so cleanup returns only after the runner has
        // finished. A failure from Cancel is reported rather than thrown.
        try { runnerCts!.Cancel(); }
        catch (Exception ex) { reportCleanupFailure?.Invoke(ex); }
        try
        {
            await runnerTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Expected when cleanup cancels the runner.
        }
        catch
        {
            // The launch already has a failure; do not lose that context.
        }
    }
}
