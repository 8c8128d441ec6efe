/*
 * Defines the wire shapes for device pairing: claiming with a claim secret and two public keys,
 * polling by that secret, approving with a verification code and an encrypted content key, and a
 * status reply whose optional fields default to null. It also defines an exception that carries an
 * error code.
 */
using System;

namespace Dramenex.Auth;

public sealed record ClaimDevicePairingRequest(
    string ClaimSecret,
    string SigningPublicKey,
    string KeyExchangePublicKey,
    string Product,
    string? Label,
    string? Platform);

public sealed record PollDevicePairingRequest(
    string ClaimSecret);

public sealed record ApproveDevicePairingRequest(
    string VerificationCode,
    string EncryptedContentKey);

public sealed record DevicePairingStatusResponse(
    string PairingId,
    string State,
    long ExpiresAtMs,
    string? VerificationCode = null,
    string? Label = null,
    string? Platform = null,
    string? KeyExchangePublicKey = null,
    string? DeviceId = null,
    string? EncryptedContentKey = null);

public sealed class DeviceAuthException : Exception
{
    /// <summary>
    /// The code is kept separate from the message.
    /// </summary>
    public DeviceAuthException(string code, string message)
        : base(message)
    {
        Code = code;
    }

    public string Code { get; }
}
