namespace Dramenex.Daemon.Tunnel;

/// <summary>
/// Handle for one open data channel: send bytes to, or close, the peer.
/// </summary>
public sealed class PeerChannel
{
    private readonly Action<byte[]> _send;
    private readonly Action _close;

    internal PeerChannel(string deviceId, Action<byte[]> send, Action close)
    {
        DeviceId = deviceId;
        _send = send;
        _close = close;
    }

    /// <summary>The remote peer's device id.</summary>
    public string DeviceId { get; }

    /// <summary>Sends <paramref name="data"/> to the peer (no-op once closed).</summary>
    public void Send(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Forwards to a closure bound to one peer state. After that state is retired, sends are
        // dropped and Close does nothing.
        _send(data);
    }

    /// <summary>Closes this peer's channel and connection.</summary>
    public void Close() => _close();
}
