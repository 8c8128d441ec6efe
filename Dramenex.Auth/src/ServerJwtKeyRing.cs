/*
 * Resolved ring: server identity, active signing key, verification public keys by id, room key.
 */
namespace Dramenex.Auth;

public sealed record ServerJwtKeyRing(
    string ServerIdentity,
    string ActiveKeyId,
    string ActivePrivateKeyPkcs8,
    IReadOnlyDictionary<string, string> VerificationKeysSpki,
    string SignalingRoomKey);
