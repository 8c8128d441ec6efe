/*
 * Wraps a native service response body for chunked reading under a total lifetime and a
 * 131,072-byte budget. The lifetime runs from construction. ReadNextAsync turns an expired
 * deadline into a timeout NativeServiceStreamException, returns chunks up to the one marked
 * terminal, and returns null after that. Cancelling the constructor's token, a read past the
 * lifetime, or Dispose closes the body. ArmExpiration lets the owner run a callback once the
 * lifetime passes.
 */
namespace Dramenex.ExtensionHost;

internal sealed class NativeServiceResponseStream : IDisposable
{
    private readonly Stream _body;
    private readonly CancellationTokenRegistration _cancellationRegistration;
    private readonly SemaphoreSlim _readGate = new(1, 1);
    private readonly TimeSpan _lifetime;
    private readonly long _startedAt;
    private Timer? _expirationTimer;
    private long _bytesRead;
    /// <summary>
    /// Dispose sets this to 1 through Interlocked, so its cleanup runs only once.
    /// </summary>
    private int _disposed;
    private bool _terminalSent;

    public NativeServiceResponseStream(Stream body, TimeSpan lifetime, CancellationToken cancellationToken)
    {
        _body = body;
        _lifetime = lifetime;
        _startedAt = System.Diagnostics.Stopwatch.GetTimestamp();
        _cancellationRegistration = cancellationToken.Register(
            static state => ((NativeServiceResponseStream)state!).DisposeBody(), this);
        // An already-cancelled token closes the body before any read; DisposeBody ignores
        // exceptions thrown by the stream's Dispose.
        if (cancellationToken.IsCancellationRequested) DisposeBody();
    }

    /// <summary>
    /// The one-shot timer fires the callback once, _lifetime after arming rather than after
    /// construction. The disposed flag is checked both before and after the timer is published, so
    /// a timer that races with Dispose is released instead of left running. Arming again disposes
    /// the previous timer.
    /// </summary>
    public void ArmExpiration(Action onExpired)
    {
        var timer = new Timer(static state => ((Action)state!)(), onExpired, _lifetime, Timeout.InfiniteTimeSpan);
        if (Volatile.Read(ref _disposed) != 0)
        {
            timer.Dispose();
            return;
        }

        Interlocked.Exchange(ref _expirationTimer, timer)?.Dispose();
        if (Volatile.Read(ref _disposed) != 0)
        {
            Interlocked.CompareExchange(ref _expirationTimer, null, timer);
            timer.Dispose();
        }
    }

    public async ValueTask<NativeServiceChunk?> ReadNextAsync(CancellationToken cancellationToken)
    {
        var elapsed = _lifetime - System.Diagnostics.Stopwatch.GetElapsedTime(_startedAt);
        if (elapsed <= TimeSpan.Zero)
        {
            DisposeBody();
            throw new NativeServiceStreamException("timeout");
        }

        using var deadlineCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        deadlineCancellation.CancelAfter(elapsed);
        var readToken = deadlineCancellation.Token;
        try
        {
            // The gate lets only one read at a time touch the body and _bytesRead. Only expiry of
            // the linked deadline, not cancellation by the caller's token, becomes a timeout.
            await _readGate.WaitAsync(readToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (
            deadlineCancellation.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            DisposeBody();
            throw new NativeServiceStreamException("timeout");
        }

        try
        {
            if (Volatile.Read(ref _disposed) != 0) throw new ObjectDisposedException(nameof(NativeServiceResponseStream));
            if (_terminalSent) return null;
            // One byte beyond the remaining budget is requested to detect overflow. With 131,000
            // bytes already read, 72 remain, so up to 73 are requested, and getting all 73 raises
            // response_too_large. Once the budget is used up, a 1-byte read is requested, so only
            // end of stream is accepted.
            var remainingBudget = 131_072L - _bytesRead;
            var readSize = (int)Math.Min(16_384L, remainingBudget + 1);
            var buffer = new byte[readSize];
            var bytesRead = await _body.ReadAsync(buffer.AsMemory(), readToken).ConfigureAwait(false);
            if (bytesRead > remainingBudget)
                throw new NativeServiceStreamException("response_too_large");
            var terminal = bytesRead == 0;
            if (terminal) _terminalSent = true;
            else _bytesRead += bytesRead;
            return new NativeServiceChunk(buffer.AsMemory(0, bytesRead).ToArray(), terminal);
        }
        catch (OperationCanceledException) when (
            deadlineCancellation.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            DisposeBody();
            throw new NativeServiceStreamException("timeout");
        }
        catch (NativeServiceStreamException)
        {
            throw;
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested &&
                                System.Diagnostics.Stopwatch.GetElapsedTime(_startedAt) >= _lifetime)
        {
            DisposeBody();
            throw new NativeServiceStreamException("timeout");
        }
        finally
        {
            _readGate.Release();
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        Interlocked.Exchange(ref _expirationTimer, null)?.Dispose();
        _cancellationRegistration.Dispose();
        DisposeBody();
    }

    private void DisposeBody()
    {
        try
        {
            _body.Dispose();
        }
        catch (Exception)
        {
        }
    }
}
