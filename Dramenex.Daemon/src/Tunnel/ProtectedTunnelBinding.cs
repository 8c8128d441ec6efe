/*
 * Keeps a roster of paired peers, buffers frames for one tunnel peer until a consumer is ready,
 * and turns tunnel binding fields into canonical text. The roster replaces its whole snapshot at
 * once, drops the local machine, and wakes any callers waiting for a peer that now appears. The
 * buffered peer wraps a source peer for a single peer id. It queues copies of up to eight frames
 * until Activate, then delivers them in order ahead of any live frames. The binding record joins
 * fixed constants and validated, trimmed fields in a fixed order.
 */
using System.Globalization;
using System.Linq;

namespace Dramenex.Daemon.Tunnel;

internal sealed class PairedPeerIdentityRoster
{
    private readonly object _gate = new();
    /// <summary>
    /// The snapshot is swapped as a whole, never edited in place, and is read only under _gate.
    /// </summary>
    private Dictionary<string, PeerInfo> _snapshot
        = new(StringComparer.Ordinal);
    /// <summary>
    /// Each list holds one completion source per pending WaitForPeerAsync call for that peer id.
    /// </summary>
    private readonly Dictionary<
        string,
        List<TaskCompletionSource<PeerInfo>>
    > _waiters = new(StringComparer.Ordinal);

    public void Replace(
        IReadOnlyList<PeerInfo> peers,
        string localMachineId)
    {
        // Drops the local machine and keeps the last entry per DeviceId. For example, [A1, B, A2]
        // with local id B gives {A: A2}.
        var replacement = peers
            .Where(peer => !string.Equals(
                peer.DeviceId,
                localMachineId,
                StringComparison.Ordinal))
            .GroupBy(peer => peer.DeviceId, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.Last(),
                StringComparer.Ordinal);
        // Waiters are gathered here and completed after the lock is released, so no continuation
        // runs while _gate is held.
        var completed = new List<(
            TaskCompletionSource<PeerInfo> Waiter,
            PeerInfo Peer
        )>();

        lock (_gate)
        {
            _snapshot = replacement;
            // ToArray copies the entries because _waiters is changed inside the loop.
            foreach (
                var (peerId, waiters) in _waiters.ToArray()
            )
            {
                if (!replacement.TryGetValue(
                    peerId,
                    out var peer
                ))
                {
                    // Waiters for peers missing from this replacement stay pending until a later
                    // Replace, a timeout or cancellation.
                    continue;
                }
                _waiters.Remove(peerId);
                completed.AddRange(waiters.Select(waiter =>
                    (waiter, peer)));
            }
        }

        foreach (var (waiter, peer) in completed)
        {
            waiter.TrySetResult(peer);
        }
    }

    public async Task<PeerInfo?> WaitForPeerAsync(
        string peerId,
        TimeSpan timeout,
        CancellationToken cancellationToken
    )
    {
        TaskCompletionSource<PeerInfo> waiter;
        lock (_gate)
        {
            // If the peer is already in the snapshot, it is returned at once with no waiter
            // created.
            if (_snapshot.TryGetValue(peerId, out var ready))
            {
                return ready;
            }
            // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
            // thread that calls Replace.
            waiter = new TaskCompletionSource<PeerInfo>(
                TaskCreationOptions.RunContinuationsAsynchronously
            );
            if (!_waiters.TryGetValue(peerId, out var queue))
            {
                queue = [];
                _waiters.Add(peerId, queue);
            }
            queue.Add(waiter);
        }

        try
        {
            // A timeout becomes null, while cancellation still throws from WaitAsync.
            return await waiter.Task
                .WaitAsync(timeout, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return null;
        }
        finally
        {
            // Runs in every outcome. It removes this waiter and drops the key once the list is
            // empty. If Replace already removed the list, nothing is found.
            lock (_gate)
            {
                if (_waiters.TryGetValue(
                    peerId,
                    out var queue
                ))
                {
                    queue.Remove(waiter);
                    if (queue.Count == 0)
                    {
                        _waiters.Remove(peerId);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Only the snapshot is reset. Pending waiters stay until they time out, are cancelled, or a
    /// later Replace lists their peer.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            _snapshot = new(StringComparer.Ordinal);
        }
    }
}

internal sealed class BufferedProtectedTunnelPeer
    : IProtectedTunnelPeer, IDisposable
{
    /// <summary>
    /// Frames beyond this count, arriving before delivery catches up, cause the peer to be rejected
    /// and closed.
    /// </summary>
    private const int MaxPendingFrames = 8;
    private readonly IProtectedTunnelPeer _source;
    private readonly string _peerId;
    private readonly object _gate = new();
    private readonly Queue<byte[]> _pending = new();
    private bool _activated;
    /// <summary>
    /// While true, new frames join the queue instead of overtaking frames still being drained.
    /// </summary>
    private bool _draining;
    private bool _closed;
    private bool _disposed;

    public BufferedProtectedTunnelPeer(
        IProtectedTunnelPeer source,
        string peerId
    )
    {
        _source = source;
        _peerId = peerId;
        // Subscribes at construction. Dispose removes both handlers.
        _source.OnPeerData += HandleSourceData;
        _source.OnPeerClosed += HandleSourceClosed;
    }

    public event Action<string, byte[]>? OnPeerData;
    public event Action<string>? OnPeerClosed;
    public event Action<string>? OnIngressRejected;

    public void Activate()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_activated)
            {
                return;
            }
            // Activation needs a subscriber so that drained frames have somewhere to go.
            if (OnPeerData is null)
            {
                throw new InvalidOperationException(
                    "Protected peer ingress requires a consumer " +
                    "before activation."
                );
            }
            _activated = true;
            _draining = true;
        }

        // Each frame is dequeued under the lock and handed over outside it. The loop ends when the
        // queue is empty or the peer is closed or disposed.
        while (true)
        {
            byte[] value;
            Action<string, byte[]>? handler;
            lock (_gate)
            {
                if (_closed || _disposed)
                {
                    DrainAndZeroLocked();
                    _draining = false;
                    return;
                }
                if (!_pending.TryDequeue(out value!))
                {
                    // _draining is cleared under the same lock as the empty check. A concurrent
                    // frame is therefore either queued before the check or delivered directly
                    // afterwards.
                    _draining = false;
                    return;
                }
                handler = OnPeerData;
            }
            try
            {
                handler?.Invoke(_peerId, value);
            }
            finally
            {
                // Buffered copies are zeroed after the handler returns, so handlers must not keep
                // the array.
                System.Security.Cryptography.CryptographicOperations
                    .ZeroMemory(value);
            }
        }
    }

    public void Send(string peerId, byte[] data)
    {
        // Only the wrapped peer id is forwarded. Other ids are ignored silently.
        if (string.Equals(
            peerId,
            _peerId,
            StringComparison.Ordinal
        ))
        {
            _source.Send(peerId, data);
        }
    }

    public void ClosePeer(string peerId)
    {
        if (string.Equals(
            peerId,
            _peerId,
            StringComparison.Ordinal
        ))
        {
            // Only the wrapped peer id is forwarded. Other ids are ignored silently.
            _source.ClosePeer(peerId);
        }
    }

    private void HandleSourceData(string peerId, byte[] data)
    {
        if (!string.Equals(
            peerId,
            _peerId,
            StringComparison.Ordinal
        ))
        {
            return;
        }
        Action<string, byte[]>? handler = null;
        var overflow = false;
        lock (_gate)
        {
            if (_disposed || _closed)
            {
                return;
            }
            // A copy is queued rather than the caller's array. Frames passed live go through as-is
            // and are not zeroed here.
            if (!_activated || _draining)
            {
                if (_pending.Count >= MaxPendingFrames)
                {
                    overflow = true;
                }
                else
                {
                    _pending.Enqueue(data.ToArray());
                }
            }
            else
            {
                handler = OnPeerData;
            }
        }
        // The overflowing frame is dropped. The rejection reason is raised and the source peer is
        // closed outside the lock.
        if (overflow)
        {
            OnIngressRejected?.Invoke(
                "preconsumer_buffer_full"
            );
            _source.ClosePeer(peerId);
        }
        else
        {
            handler?.Invoke(peerId, data);
        }
    }

    private void HandleSourceClosed(string peerId)
    {
        if (!string.Equals(
            peerId,
            _peerId,
            StringComparison.Ordinal
        ))
        {
            return;
        }
        Action<string>? handler;
        lock (_gate)
        {
            if (_disposed || _closed)
            {
                return;
            }
            // Closing discards and zeroes buffered frames. OnPeerClosed fires only if the wrapper
            // was activated.
            _closed = true;
            DrainAndZeroLocked();
            handler = _activated ? OnPeerClosed : null;
        }
        handler?.Invoke(peerId);
    }

    public void Dispose()
    {
        // Repeated calls return early. Handlers are removed after the lock so the source's events
        // are not touched while holding _gate.
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            DrainAndZeroLocked();
        }
        _source.OnPeerData -= HandleSourceData;
        _source.OnPeerClosed -= HandleSourceClosed;
    }

    /// <summary>
    /// Callers must hold _gate.
    /// </summary>
    private void DrainAndZeroLocked()
    {
        while (_pending.TryDequeue(out var value))
        {
            System.Security.Cryptography
                .CryptographicOperations.ZeroMemory(value);
        }
    }
}

public sealed record ProtectedTunnelBinding(
    string ServerIdentity,
    string RoomId,
    string ClientDeviceId,
    string MachineId,
    string ClientTicketId,
    string MachineTicketId,
    long ExpiresAtMs,
    IReadOnlyList<string> Capabilities
)
{
    public const string Suite =
        "xchacha20-poly1305-hkdf-sha256-v1";
    public const int ProtocolVersion = 3;

    /// <summary>
    /// Joins the fields with char 10, a newline, in a fixed order. Capabilities are sorted
    /// ordinally and comma-joined, so ["b","a"] becomes "a,b". Reordering the parts changes the
    /// output text.
    /// </summary>
    internal string Canonicalize()
    {
        const char separator = unchecked((char)10);
        Span<string> parts =
        [
            "dramenex-auth-v3-tunnel-binding-v1",
            ProtocolVersion.ToString(
                CultureInfo.InvariantCulture
            ),
            Suite,
            Required(ServerIdentity, nameof(ServerIdentity)),
            Required(RoomId, nameof(RoomId)),
            Required(
                ClientDeviceId,
                nameof(ClientDeviceId)
            ),
            Required(MachineId, nameof(MachineId)),
            Required(
                ClientTicketId,
                nameof(ClientTicketId)
            ),
            Required(
                MachineTicketId,
                nameof(MachineTicketId)
            ),
            ExpiresAtMs.ToString(
                CultureInfo.InvariantCulture
            ),
            string.Join(
                ',',
                Capabilities.Order(
                    StringComparer.Ordinal
                )
            ),
        ];
        return string.Join(separator, parts);
    }

    /// <summary>
    /// Blank or whitespace-only values throw ArgumentException. Other values are trimmed, so " r1 "
    /// contributes "r1".
    /// </summary>
    private static string Required(
        string value,
        string name
    )
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException(
                $"{name} is required.",
                name
            );
        }
        return value.Trim();
    }
}
