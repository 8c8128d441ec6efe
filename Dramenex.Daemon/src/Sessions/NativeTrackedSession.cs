namespace Dramenex.Daemon.Sessions;

/// <summary>
/// A session owned by the native Dramenex daemon: a friendly id mapped to the in-process
/// code agent loop (Dramenex.CodeAgent). There is no backing process — the loop runs as a
/// task inside the daemon.
/// </summary>
public sealed class NativeTrackedSession
{
    private readonly CancellationTokenSource _cts;
    private readonly Task _runnerTask;

    public NativeTrackedSession(
        string sessionId,
        string startedBy,
        CancellationTokenSource cts,
        Task runnerTask)
    {
        SessionId = sessionId;
        StartedBy = startedBy;
        _cts = cts;
        _runnerTask = runnerTask;
    }

    public string SessionId { get; }
    public string Flavor => "codeAgent";
    public string StartedBy { get; }
    /// <summary>Logical pid — the daemon itself; there is no child process.</summary>
    public int? Pid => Environment.ProcessId;
    public bool IsCompleted => _runnerTask.IsCompleted;
    internal Task RunnerTask => _runnerTask;

    /// <summary>
    /// Never throws for a timeout or a caller cancel; after 15 s the runner may still be running
    /// when this returns, and its token source is disposed anyway.
    /// </summary>
    public async Task StopAsync(CancellationToken ct)
    {
        try
        {
            // Swallowed so a repeated stop, where Cancel throws ObjectDisposedException, or a
            // throwing cancel callback still reaches the wait and dispose.
            _cts.Cancel();
        }
        catch
        {
        }

        try
        {
            // Timeout, caller cancellation and the runner's own fault all land in the catch below.
            await _runnerTask
                .WaitAsync(TimeSpan.FromSeconds(15), ct)
                .ConfigureAwait(false);
        }
        catch
        {
            // Fall through and dispose.
        }
        try { _cts.Dispose(); } catch { }
    }
}
