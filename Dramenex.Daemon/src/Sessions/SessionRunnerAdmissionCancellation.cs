namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Couples caller cancellation to a runner only while its admission is in progress.
/// </summary>
internal sealed class SessionRunnerAdmissionCancellation : IDisposable
{
    private readonly object _gate = new();
    private readonly CancellationTokenSource _runner;
    private readonly CancellationToken _admission;
    private readonly CancellationTokenRegistration _registration;
    private bool _committed;
    private bool _admissionCancelled;

    public SessionRunnerAdmissionCancellation(
        CancellationTokenSource runner,
        CancellationToken admission)
    {
        _runner = runner;
        _admission = admission;
        // Invoked synchronously if the caller has already cancelled. The gate closes
        // the small race where cancellation and successful commit arrive together.
        _registration = admission.Register(static state =>
            ((SessionRunnerAdmissionCancellation)state!).CancelPendingAdmission(),
            this);
    }

    /// <summary>
    /// After this, caller cancellation no longer reaches the runner. It throws if either side was
    /// cancelled first, so a committed runner was never cancelled during admission.
    /// </summary>
    public void Commit()
    {
        lock (_gate)
        {
            _admission.ThrowIfCancellationRequested();
            if (_admissionCancelled || _runner.IsCancellationRequested)
            {
                throw new OperationCanceledException(_runner.Token);
            }
            _committed = true;
        }
        // Disposed outside the lock: Dispose waits for a running callback, and that callback takes
        // _gate, so disposing under the lock could deadlock.
        _registration.Dispose();
    }

    private void CancelPendingAdmission()
    {
        lock (_gate)
        {
            // A cancel that arrives after commit is ignored.
            if (_committed) return;
            _admissionCancelled = true;
        }
        // Cancelled outside the lock so runner callbacks never run under _gate.
        try { _runner.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Detaches only; an uncommitted runner is left as it is.
    /// </summary>
    public void Dispose() => _registration.Dispose();
}
