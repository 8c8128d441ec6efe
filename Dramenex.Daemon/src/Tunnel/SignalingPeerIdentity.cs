/*
 * Immutable record of the identity a peer presents during signaling, with its JSON field names
 * pinned by attributes.
 */
using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Tunnel;

/// <summary>
/// KeyExchangePublicKey is the only optional field and defaults to null when omitted.
/// </summary>
public sealed record SignalingPeerIdentity(
    [property: JsonPropertyName("peerKind")] string PeerKind,
    [property: JsonPropertyName("clientDeviceId")] string ClientDeviceId,
    [property: JsonPropertyName("machineId")] string MachineId,
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("capabilities")] IReadOnlyList<string> Capabilities,
    [property: JsonPropertyName("keyExchangePublicKey")] string? KeyExchangePublicKey = null);
