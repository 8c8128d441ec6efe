// Stand-in for the SIPSorcery WebRTC library, which no package registry here serves. It holds only
// the members the daemon's tunnel (Dramenex.Daemon Tunnel/TunnelPeer.cs) calls. Offers and answers are plain
// SDP without transport, no ICE candidate is gathered, and no peer connection or data channel
// ever opens: connectionState stays "new", readyState stays "connecting", and send reports
// "not connected". The tunnel therefore runs its signaling but carries no data.
namespace SIPSorcery.Net;

public enum RTCPeerConnectionState { @new, connecting, connected, disconnected, failed, closed }

public enum RTCSignalingState { stable, have_local_offer, have_remote_offer, have_local_pranswer, have_remote_pranswer, closed }

public enum RTCSdpType { offer, pranswer, answer, rollback }

public enum RTCDataChannelState { connecting, open, closing, closed }

public enum SetDescriptionResultEnum { OK, Error }

public enum DataChannelPayloadProtocols { WebRTC_DCEP = 50, WebRTC_String = 51, WebRTC_Binary = 53 }

public sealed class RTCIceServer
{
    public string? urls { get; set; }
    public string? username { get; set; }
    public string? credential { get; set; }
}

public sealed class RTCConfiguration
{
    public List<RTCIceServer>? iceServers { get; set; }
    public bool X_ICEIncludeAllInterfaceAddresses { get; set; }
}

public sealed class RTCSessionDescriptionInit
{
    public RTCSdpType type { get; set; }
    public string sdp { get; set; } = "";
}

public sealed class RTCIceCandidate
{
    public string candidate { get; set; } = "";
    public string? sdpMid { get; set; }
    public ushort sdpMLineIndex { get; set; }
    public string? usernameFragment { get; set; }
}

public sealed class RTCIceCandidateInit
{
    public string? candidate { get; set; }
    public string? sdpMid { get; set; }
    public ushort sdpMLineIndex { get; set; }
    public string? usernameFragment { get; set; }
}

public sealed class RTCDataChannelInit
{
    public bool? ordered { get; set; }
}

public sealed class RTCDataChannel
{
    internal RTCDataChannel(string label) => this.label = label;

    public string label { get; }
    public RTCDataChannelState readyState { get; private set; } = RTCDataChannelState.connecting;
    public bool IsOpened => readyState == RTCDataChannelState.open;

    public event Action? onopen;
    public event Action<RTCDataChannel, DataChannelPayloadProtocols, byte[]>? onmessage;
    public event Action? onclose;

    public void send(byte[] data, int offset, int count) =>
        throw new InvalidOperationException("WebRTC data channel is not connected (stand-in library).");

    public void close()
    {
        if (readyState == RTCDataChannelState.closed)
        {
            return;
        }

        readyState = RTCDataChannelState.closed;
        onclose?.Invoke();
    }

}

public sealed class RTCPeerConnection
{
    private readonly List<RTCDataChannel> _channels = [];

    public RTCPeerConnection(RTCConfiguration? configuration = null) => Configuration = configuration;

    public RTCConfiguration? Configuration { get; }
    public RTCPeerConnectionState connectionState { get; private set; } = RTCPeerConnectionState.@new;
    public RTCSignalingState signalingState { get; private set; } = RTCSignalingState.stable;
    public RTCSessionDescriptionInit? localDescription { get; private set; }
    public RTCSessionDescriptionInit? remoteDescription { get; private set; }

    public event Action<RTCDataChannel>? ondatachannel;
    public event Action<RTCIceCandidate>? onicecandidate;
    public event Action<RTCPeerConnectionState>? onconnectionstatechange;

    public RTCSessionDescriptionInit createOffer() => new() { type = RTCSdpType.offer, sdp = Sdp() };

    public RTCSessionDescriptionInit createAnswer() => new() { type = RTCSdpType.answer, sdp = Sdp() };

    public Task setLocalDescription(RTCSessionDescriptionInit description)
    {
        localDescription = description;
        signalingState = description.type == RTCSdpType.offer ? RTCSignalingState.have_local_offer : RTCSignalingState.stable;
        return Task.CompletedTask;
    }

    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit description)
    {
        if (string.IsNullOrWhiteSpace(description.sdp))
        {
            return SetDescriptionResultEnum.Error;
        }

        remoteDescription = description;
        signalingState = description.type == RTCSdpType.offer ? RTCSignalingState.have_remote_offer : RTCSignalingState.stable;
        return SetDescriptionResultEnum.OK;
    }

    /// <summary>
    /// Remote candidates are dropped here, whereas SIPSorcery hands each one to the connection's
    /// ICE session.
    /// </summary>
    public void addIceCandidate(RTCIceCandidateInit candidate)
    {
    }

    public Task<RTCDataChannel> createDataChannel(string label, RTCDataChannelInit? init = null)
    {
        var channel = new RTCDataChannel(label);
        _channels.Add(channel);
        return Task.FromResult(channel);
    }

    public void close()
    {
        if (connectionState == RTCPeerConnectionState.closed)
        {
            return;
        }

        foreach (var channel in _channels)
        {
            channel.close();
        }

        connectionState = RTCPeerConnectionState.closed;
        signalingState = RTCSignalingState.closed;
        onconnectionstatechange?.Invoke(connectionState);
    }


    private static string Sdp() =>
        "v=0\r\no=- 0 0 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n";
}
