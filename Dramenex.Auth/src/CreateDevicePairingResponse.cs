/*
 * Immutable record carrying a pairing's id, claim secret, millisecond expiry and protocol version.
 */
namespace Dramenex.Auth;

public sealed record CreateDevicePairingResponse(
    string PairingId,
    string ClaimSecret,
    long ExpiresAtMs,
    string ServerIdentity,
    int ProtocolVersion);
