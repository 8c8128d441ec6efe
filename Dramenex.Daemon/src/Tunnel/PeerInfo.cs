/*
 * Immutable record of one peer with fixed camelCase JSON names, so renaming a C# property leaves
 * the wire format unchanged.
 */
using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Tunnel;

/// <summary>
/// Holds every field of SignalingPeerIdentity plus DeviceId and JoinedAt, and KeyExchangePublicKey
/// may be left out, defaulting to null.
/// </summary>
public sealed record PeerInfo(
    [property: JsonPropertyName("deviceId")] string DeviceId,
    [property: JsonPropertyName("joinedAt")] long JoinedAt,
    [property: JsonPropertyName("peerKind")] string PeerKind,
    [property: JsonPropertyName("clientDeviceId")] string ClientDeviceId,
    [property: JsonPropertyName("machineId")] string MachineId,
    [property: JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: JsonPropertyName("capabilities")] IReadOnlyList<string> Capabilities,
    [property: JsonPropertyName("keyExchangePublicKey")] string? KeyExchangePublicKey = null);
