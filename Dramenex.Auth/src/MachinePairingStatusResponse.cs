/*
 * Immutable record reporting a machine pairing's state, expiry and verification code.
 */
namespace Dramenex.Auth;

/// <summary>
/// Every field after VerificationCode defaults to null, so callers may omit them.
/// </summary>
public sealed record MachinePairingStatusResponse(
    string PairingId,
    string State,
    long ExpiresAtMs,
    string VerificationCode,
    string? Label = null,
    string? Platform = null,
    string? KeyExchangePublicKey = null,
    string? MachineId = null,
    string? EncryptedContentKey = null);
