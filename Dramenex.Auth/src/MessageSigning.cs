/*
 * Builds the newline-joined text messages that devices and accounts sign with Ed25519, and checks
 * those signatures with libsodium's detached verification. Each message begins with a fixed tag or
 * the product name. The product path refuses the initial-client-enrollment tag, so a session
 * signature cannot double as that message. DeviceSignatureVerifier checks a device's session
 * signature against the clock skew and a required DPoP key. Separate methods check an account
 * key's approval of a machine key or an initial client key, and each returns the public key that
 * verified.
 */
using System.Globalization;
using System.Text;
using Dramenex.Crypto;
using Microsoft.Extensions.Options;
using Sodium;

namespace Dramenex.Auth;

public static class DeviceSignature
{
  /// <summary>
  /// Fields are the tag, activation id, nonce and invariant-culture timestamp; nothing is trimmed
  /// or validated here.
  /// </summary>
  public static string BuildWorkflowCreatorActivationMessage(
    string activationId,
    string nonce,
    long timestampMs)
  {
    return string.Join('\n',
      "workflow-creator-activation-v1",
      activationId,
      nonce,
      timestampMs.ToString(CultureInfo.InvariantCulture));
  }

  public static string BuildCanonicalMessage(
    string product,
    long timestampMs,
    byte[] publicKey,
    byte[]? dpopPublicKey = null)
  {
    // Normalizing first means " Dramenex-Code " and "dramenex-code" produce the same message. The
    // reserved-tag check also runs on the normalized value.
    string normalizedProduct = product.Trim().ToLowerInvariant();
    if (string.Equals(normalizedProduct, "dramenex-initial-client-enrollment", StringComparison.Ordinal))
      throw new DeviceAuthException("invalid_product", "product uses a reserved message tag.");
    // Four lines: product, timestamp, base64 device key, and either the base64 DPoP key or an
    // empty last line when none is given.
    return string.Join('\n',
      normalizedProduct,
      timestampMs.ToString(CultureInfo.InvariantCulture),
      Base64Codec.Encode(publicKey),
      dpopPublicKey is null ? string.Empty : Base64Codec.Encode(dpopPublicKey));
  }

  /// <summary>
  /// Binds the account key, the machine key and the trimmed machine id under one timestamp, so a
  /// signature over this message names one specific machine.
  /// </summary>
  public static string BuildMachineEnrollmentMessage(
    long timestampMs,
    byte[] accountPublicKey,
    byte[] machinePublicKey,
    string machineId)
  {
    return string.Join('\n',
      "dramenex-machine-enrollment",
      timestampMs.ToString(CultureInfo.InvariantCulture),
      Base64Codec.Encode(accountPublicKey),
      Base64Codec.Encode(machinePublicKey),
      machineId.Trim());
  }

  public static string BuildInitialClientEnrollmentMessage(
    long timestampMs,
    byte[] accountPublicKey,
    byte[] clientPublicKey)
  {
    return string.Join('\n',
      "dramenex-initial-client-enrollment",
      timestampMs.ToString(CultureInfo.InvariantCulture),
      Base64Codec.Encode(accountPublicKey),
      Base64Codec.Encode(clientPublicKey));
  }
}

/// <summary>
/// Takes its options from the container; only SignatureClockSkew is read here.
/// </summary>
public sealed class DeviceSignatureVerifier(IOptions<DeviceAuthOptions> options)
{
  private readonly DeviceAuthOptions _options = options.Value;

  public byte[] VerifyAndGetPublicKey(DeviceSessionRequest request)
  {
    if (string.IsNullOrWhiteSpace(request.PublicKey))
      throw new DeviceAuthException("invalid_public_key", "publicKey is required.");
    if (string.IsNullOrWhiteSpace(request.Signature))
      throw new DeviceAuthException("invalid_signature", "signature is required.");

    byte[] publicKey;
    byte[] signature;
    try
    {
      publicKey = Base64Codec.Decode(request.PublicKey);
      signature = Base64Codec.Decode(request.Signature);
    }
    catch (FormatException)
    {
      throw new DeviceAuthException("invalid_public_key", "publicKey or signature is not valid base64.");
    }

    if (publicKey.Length is not 32)
      throw new DeviceAuthException("invalid_public_key", "publicKey must be a 32-byte Ed25519 key.");
    if (signature.Length is not 64)
      throw new DeviceAuthException("invalid_signature", "signature must be a 64-byte Ed25519 signature.");

    // Rejects timestamps more than the configured skew away in either direction. With a
    // five-minute skew, a 300,000 ms difference passes and 300,001 ms fails.
    if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - request.TimestampMs) >
        (long)_options.SignatureClockSkew.TotalMilliseconds)
      throw new DeviceAuthException("invalid_timestamp", "timestamp is outside the allowed clock skew.");

    // Decoded before the message is built, so a missing or malformed DPoP key fails even when the
    // device signature would verify. A valid key becomes part of the signed text.
    byte[] dpopPublicKey = DecodeDpopPublicKey(request.DpopPublicKey);

    // Uses the same default product as DevicePairingService, so an omitted product is signed as
    // dramenex-code.
    string product = string.IsNullOrWhiteSpace(request.Product) ? "dramenex-code" : request.Product.Trim();
    byte[] message = Encoding.UTF8.GetBytes(DeviceSignature.BuildCanonicalMessage(
      product,
      request.TimestampMs,
      publicKey,
      dpopPublicKey));
    // Verifies against the key the request itself supplies, so success shows the sender holds that
    // key, which is then returned to the caller.
    if (!PublicKeyAuth.VerifyDetached(signature, message, publicKey))
      throw new DeviceAuthException("invalid_signature", "signature verification failed.");

    return publicKey;
  }

  /// <summary>
  /// Blank input is refused rather than treated as absent, so every caller of this static method
  /// requires a DPoP key.
  /// </summary>
  public static byte[] DecodeDpopPublicKey(string? encoded)
  {
    if (string.IsNullOrWhiteSpace(encoded))
      throw new DeviceAuthException("dpop_key_required", "An independent DPoP public key is required.");

    byte[] dpopPublicKey;
    try
    {
      dpopPublicKey = Base64Codec.Decode(encoded);
    }
    catch (FormatException)
    {
      throw new DeviceAuthException("invalid_dpop_key", "The DPoP public key is not valid base64.");
    }

    if (dpopPublicKey.Length is not 32)
      throw new DeviceAuthException("invalid_dpop_key", "The DPoP public key must contain 32 bytes.");
    return dpopPublicKey;
  }

  public byte[] VerifyMachineAccountApproval(
    DeviceSessionRequest request,
    byte[] machinePublicKey)
  {
    // Machine id, account key and account signature are all required. TimestampMs is taken from
    // the same request as the device signature.
    if (string.IsNullOrWhiteSpace(request.MachineId) ||
        string.IsNullOrWhiteSpace(request.AccountPublicKey) ||
        string.IsNullOrWhiteSpace(request.AccountSignature))
      throw new DeviceAuthException(
        "machine_enrollment_required",
        "Machine enrollment requires an account approval signature.");
    byte[] accountPublicKey;
    byte[] signature;
    try
    {
      accountPublicKey = Base64Codec.Decode(request.AccountPublicKey);
      signature = Base64Codec.Decode(request.AccountSignature);
    }
    catch (FormatException)
    {
      throw new DeviceAuthException("invalid_account_signature", "Account approval key or signature is not valid base64.");
    }
    if (accountPublicKey.Length is not 32 || signature.Length is not 64)
      throw new DeviceAuthException("invalid_account_signature", "Account approval must use Ed25519.");

    // The caller supplies the machine key, and it is placed into the signed message.
    string message = DeviceSignature.BuildMachineEnrollmentMessage(
      request.TimestampMs,
      accountPublicKey,
      machinePublicKey,
      request.MachineId);
    if (!PublicKeyAuth.VerifyDetached(signature, Encoding.UTF8.GetBytes(message), accountPublicKey))
      throw new DeviceAuthException("invalid_account_signature", "Account approval signature verification failed.");
    return accountPublicKey;
  }

  public byte[] VerifyInitialClientAccountApproval(
    DeviceSessionRequest request,
    byte[] clientPublicKey)
  {
    if (string.IsNullOrWhiteSpace(request.AccountPublicKey) ||
        string.IsNullOrWhiteSpace(request.AccountSignature))
      throw new DeviceAuthException(
        "client_enrollment_required",
        "Initial client enrollment requires an account approval signature.");
    byte[] accountPublicKey;
    byte[] signature;
    try
    {
      accountPublicKey = Base64Codec.Decode(request.AccountPublicKey);
      signature = Base64Codec.Decode(request.AccountSignature);
    }
    catch (FormatException)
    {
      throw new DeviceAuthException(
        "invalid_account_signature",
        "Account approval key or signature is not valid base64.");
    }
    if (accountPublicKey.Length is not 32 || signature.Length is not 64)
      throw new DeviceAuthException("invalid_account_signature", "Account approval must use Ed25519.");

    // This message carries no machine id. Its tag separates it from machine enrollment and is the
    // one BuildCanonicalMessage refuses as a product.
    string message = DeviceSignature.BuildInitialClientEnrollmentMessage(
      request.TimestampMs,
      accountPublicKey,
      clientPublicKey);
    if (!PublicKeyAuth.VerifyDetached(signature, Encoding.UTF8.GetBytes(message), accountPublicKey))
      throw new DeviceAuthException("invalid_account_signature", "Account approval signature verification failed.");
    return accountPublicKey;
  }
}
