/*
 * Contracts for a peer-to-peer tunnel: a signaling client exchanges offers, answers, ICE
 * candidates and bye messages with other devices by device id and raises events for incoming ones,
 * while peer and data-channel contracts carry byte payloads per peer id. Close codes and protocol
 * constants describe the signaling connection.
 */
namespace Dramenex.Daemon.Tunnel;

public interface IExactPeerSignalingClient
{
    string DeviceId { get; }

    event Action<IReadOnlyList<PeerInfo>> OnPeers;
    event Action<string, SessionDescription> OnOffer;
    event Action<string, SessionDescription> OnAnswer;
    event Action<string, IceCandidate> OnCandidate;
    event Action<SignalingError> OnError;
    event Action<SignalingClosed> OnClosed;

    /// <summary>
    /// Each send takes the target device id first; SendBye alone accepts a null target.
    /// </summary>
    Task SendOffer(string toDeviceId, SessionDescription sdp, CancellationToken ct = default);
    Task SendAnswer(string toDeviceId, SessionDescription sdp, CancellationToken ct = default);
    Task SendCandidate(string toDeviceId, IceCandidate candidate, CancellationToken ct = default);
    Task SendBye(string? toDeviceId = null, CancellationToken ct = default);
}

public interface IProtectedTunnelPeer
{
    event Action<string, byte[]> OnPeerData;
    event Action<string> OnPeerClosed;

    void Send(string peerId, byte[] data);
    void ClosePeer(string peerId);
}

public interface ITunnelDataChannel
{
    event Action<string, byte[]> OnPeerData;
    event Action<string> OnPeerClosed;

    void Send(string peerId, byte[] data);
}

/// <summary>
/// Chooses whether this side answers or initiates the data channel.
/// </summary>
public enum TunnelPeerRole
{
    DataChannelAnswerer,
    DataChannelInitiator
}

/// <summary>
/// 1000 and 1002 are the standard WebSocket close codes; the others sit in the 4000 to 4999 range
/// reserved for application use.
/// </summary>
internal static class SignalingCloseCode
{
    public const int Normal = 1000;
    public const int ProtocolError = 1002;
    public const int Unauthorized = 4401;
    public const int TicketReplay = 4403;
    public const int TicketExpired = 4408;
    public const int Replaced = 4409;
    public const int TooManyConnections = 4429;
    public const int RateLimited = 4430;
}

/// <summary>
/// ConnectPath embeds the same version number as Version, so changing one without the other puts
/// them out of step; ticket and proof are query parameter names.
/// </summary>
internal static class SignalingProtocol
{
    public const int Version = 3;
    public const string ConnectPath = "/v3/connect";
    public const string QueryTicket = "ticket";
    public const string QueryProof = "proof";
}
