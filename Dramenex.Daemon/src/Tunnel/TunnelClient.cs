/*
 * Defines two internal JSON records for pairing: an account handshake that a signature covers, and
 * a peer identity that must carry key material and a principal's signature over it.
 */
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;

namespace Dramenex.Daemon.Tunnel;

/// <summary>
/// Pairs an account public key with a millisecond timestamp and a signature, all sent as the pinned
/// JSON names.
/// </summary>
internal sealed record PairedAccountHandshake(
    [property: System.Text.Json.Serialization.JsonPropertyName("accountPublicKey")] string AccountPublicKey,
    [property: System.Text.Json.Serialization.JsonPropertyName("timestampMs")] long TimestampMs,
    [property: System.Text.Json.Serialization.JsonPropertyName("signature")] string Signature);

/// <summary>
/// Matches SignalingPeerIdentity field for field, except that KeyExchangePublicKey is required and
/// non-null, and two principal fields are added for the signing key and signature.
/// </summary>
internal sealed record PairedPeerIdentity(
    [property: System.Text.Json.Serialization.JsonPropertyName("peerKind")] string PeerKind,
    [property: System.Text.Json.Serialization.JsonPropertyName("clientDeviceId")] string ClientDeviceId,
    [property: System.Text.Json.Serialization.JsonPropertyName("machineId")] string MachineId,
    [property: System.Text.Json.Serialization.JsonPropertyName("protocolVersion")] int ProtocolVersion,
    [property: System.Text.Json.Serialization.JsonPropertyName("capabilities")] IReadOnlyList<string> Capabilities,
    [property: System.Text.Json.Serialization.JsonPropertyName("keyExchangePublicKey")] string KeyExchangePublicKey,
    [property: System.Text.Json.Serialization.JsonPropertyName("principalSigningPublicKey")] string PrincipalSigningPublicKey,
    [property: System.Text.Json.Serialization.JsonPropertyName("principalSignature")] string PrincipalSignature);
