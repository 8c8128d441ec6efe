namespace Dramenex.Daemon.Transport;

/// <summary>
/// Periodically publishes a <c>session-alive</c> signal for a hosted session,
/// carrying its current Thinking flag.
/// </summary>
public sealed class SessionAlivePulse : IAsyncDisposable
{
    private readonly Func<bool, CancellationToken, Task> _emit;
    private readonly TimeSpan _interval;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly ILogger? _logger;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private volatile bool _thinking;

    public SessionAlivePulse(Func<bool, CancellationToken, Task> emit, TimeSpan interval,
        ILogger? logger = null, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        ArgumentNullException.ThrowIfNull(emit);
        _emit = emit;
        _interval = interval;
        _logger = logger;
        // The default wait is Task.Delay. A supplied delegate replaces it.
        _delay = delay ?? Task.Delay;
    }

    public bool IsRunning => _loop is { IsCompleted: false };

    /// <summary>Current instantaneous Thinking state (last value passed to <see cref="SetThinking"/>).</summary>
    public bool Thinking => _thinking;

    /// <summary>Updates the Thinking bit carried on subsequent publishes. Thread-safe (published from a volatile field).</summary>
    public void SetThinking(bool thinking) => _thinking = thinking;

    /// <summary>Starts the background publish loop. Idempotent.</summary>
    public void Start()
    {
        // DisposeAsync clears _loop, so Start works again after disposal.
        if (_loop is not null) return;
        // A zero or negative interval never starts the loop, and IsRunning stays false.
        if (_interval <= TimeSpan.Zero) return; // 0 = disabled
        _cts = new CancellationTokenSource();
        _loop = Task.Run(() => RunAsync(_cts.Token));
    }

    public async ValueTask DisposeAsync()
    {
        if (_cts is not null)
        {
            try { await _cts.CancelAsync().ConfigureAwait(false); } catch { }
        }

        if (_loop is not null)
        {
            // Loop failures are swallowed so disposal always completes.
            try { await _loop.ConfigureAwait(false); } catch { }
            _loop = null;
        }

        _cts?.Dispose();
        _cts = null;
    }

    /// <summary>
    /// The first publish happens one interval after Start, not immediately.
    /// </summary>
    private async Task RunAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                try { await _delay(_interval, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }

                // A replacement delay may return without throwing on cancellation. This check
                // stops a publish after cancellation.
                if (ct.IsCancellationRequested) break;

                // The Thinking bit is read at publish time, so the latest SetThinking value is
                // sent.
                try { await _emit(_thinking, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    // A failed publish is retried on the next interval.
                    _logger?.LogDebug(ex, "session-alive pulse iteration failed; continuing.");
                }
            }
        }
        catch (OperationCanceledException) { }
    }
}
