/*
 * Declares immutable request and response records whose JSON field names are fixed to snake_case
 * by JsonPropertyName, so renaming a C# property leaves the wire format unchanged. They cover
 * account recovery, recovery key rotation and machine pairing. The pairing records share values:
 * the claim secret and verification code from the create response are the fields that the claim,
 * poll and approve requests carry.
 */
using System.Text.Json.Serialization;

namespace Dramenex.Auth;

/// <summary>Generates a new account identity using only the existing recovery private key and recovery credential.</summary>
public sealed record RecoverAccountRequest(
    [property: JsonPropertyName("account_id")] string AccountId,
    [property: JsonPropertyName("recovery_credential_id")] string RecoveryCredentialId,
    [property: JsonPropertyName("challenge_id")] string ChallengeId,
    [property: JsonPropertyName("signature")] string Signature,
    [property: JsonPropertyName("signing_public_key")] string SigningPublicKey,
    [property: JsonPropertyName("key_exchange_public_key")] string KeyExchangePublicKey,
    [property: JsonPropertyName("product")] string Product,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("dpop_public_key")] string? DpopPublicKey = null);

/// <summary>Creates the next recovery proof version from a full identity private key.</summary>
public sealed record RotateRecoveryRequest(
    [property: JsonPropertyName("recovery_credential_id")] string RecoveryCredentialId,
    [property: JsonPropertyName("recovery_public_key")] string RecoveryPublicKey,
    [property: JsonPropertyName("recovery_version")] int RecoveryVersion);
/// <summary>Starts a QR pairing flow for a new unauthenticated host/tool instance.</summary>
public sealed record CreateMachinePairingRequest(
    [property: JsonPropertyName("signing_public_key")] string SigningPublicKey,
    [property: JsonPropertyName("key_exchange_public_key")] string KeyExchangePublicKey,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("project_root")] string ProjectRoot,
    [property: JsonPropertyName("host_instance_id")] string? HostInstanceId = null);

/// <summary>
/// ExpiresAtMs is a long holding a millisecond value, and ClaimSecret and VerificationCode are the
/// values that the later pairing requests carry back.
/// </summary>
public sealed record CreateMachinePairingResponse(
    [property: JsonPropertyName("pairing_id")] string PairingId,
    [property: JsonPropertyName("claim_secret")] string ClaimSecret,
    [property: JsonPropertyName("verification_code")] string VerificationCode,
    [property: JsonPropertyName("expires_at_ms")] long ExpiresAtMs);

/// <summary>
/// Has the same single field as the poll request, so both serialize to an identical JSON body; only
/// the C# type tells them apart.
/// </summary>
public sealed record ClaimMachinePairingRequest(
    [property: JsonPropertyName("claim_secret")] string ClaimSecret);

public sealed record PollMachinePairingRequest(
    [property: JsonPropertyName("claim_secret")] string ClaimSecret);

/// <summary>
/// Sends the VerificationCode from the create response together with an encrypted content key
/// string, whose encoding is not fixed here.
/// </summary>
public sealed record ApproveMachinePairingRequest(
    [property: JsonPropertyName("verification_code")] string VerificationCode,
    [property: JsonPropertyName("encrypted_content_key")] string EncryptedContentKey);
