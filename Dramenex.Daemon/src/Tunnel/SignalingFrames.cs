namespace Dramenex.Daemon.Tunnel;

// Frames the signaling clients send to and read from the broker. Each carries its "type", the
// discriminator the receive loops switch on; names follow the clients' camelCase options.

internal sealed record HelloFrame(string DeviceId)
{
    public string Type => "hello";

    public int ProtocolVersion => 3;
}

internal sealed record PairedHelloFrame(
    PairedAccountHandshake Handshake,
    string DeviceId,
    PairedPeerIdentity Identity,
    string IdentitySignature)
{
    public string Type => "hello";
}

internal sealed record OfferFrame(string To, string From, SessionDescription Sdp)
{
    public string Type => "offer";
}

internal sealed record AnswerFrame(string To, string From, SessionDescription Sdp)
{
    public string Type => "answer";
}

internal sealed record CandidateFrame(string To, string From, IceCandidate Candidate)
{
    public string Type => "candidate";
}

internal sealed record ByeFrame(string From, string? To)
{
    public string Type => "bye";
}
