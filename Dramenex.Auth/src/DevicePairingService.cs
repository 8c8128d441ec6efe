/*
 * Runs a single-use pairing in which an already enrolled device lets a new client device join the
 * same account. The approver creates a pairing and gets a random claim secret, and only its
 * SHA-256 hash is stored. The new device presents that secret to claim the pairing with its public
 * keys. Both sides then see a six-digit code derived from the whole record, and the approver types
 * it back with an encrypted key blob to complete. The claimant's poll returns that blob once the
 * state reads approved. Every entry point loads the record through GetActiveAsync, which first
 * rejects missing, expired and cancelled pairings.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Dramenex.Crypto;

namespace Dramenex.Auth;

/// <summary>
/// Single-use, account-scoped ceremony for enrolling a second device without sharing the
/// password. The claim secret is random and short lived: it is
/// useful when copying between one operator's phone and computer, and useless elsewhere.
/// The encrypted account key is opaque to the server.
/// </summary>
public sealed class DevicePairingService
{
  /// <summary>
  /// Added to UtcNow at creation. GetActiveAsync compares the stored expiry with the clock on every
  /// later call.
  /// </summary>
  private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(2);
  private static readonly TimeSpan DevelopmentFixtureLifetime = TimeSpan.FromMinutes(10);
  private readonly DeviceAuthDatabase _database;
  /// <summary>
  /// This trimmed, non-blank identity is mixed into every verification code, so the same pairing
  /// record yields a different code under a different identity.
  /// </summary>
  private readonly string _serverIdentity;

  /// <summary>
  /// Takes the identity from the token service, so verification codes are bound to the identity
  /// that service uses.
  /// </summary>
  public DevicePairingService(DeviceAuthDatabase database, JwtAccessTokenService authority)
    : this(database, authority.ServerIdentity)
  { }

  /// <summary>
  /// Rejects a null, empty or whitespace identity at construction, so code derivation never runs
  /// without one.
  /// </summary>
  internal DevicePairingService(DeviceAuthDatabase database, string serverIdentity)
  {
    _database = database;
    _serverIdentity = string.IsNullOrWhiteSpace(serverIdentity)
      ? throw new ArgumentException("Server identity is required.", nameof(serverIdentity))
      : serverIdentity.Trim();
  }

  public async Task<CreateDevicePairingResponse> CreateAsync(
    string accountId,
    string approvingDeviceId,
    CancellationToken cancellationToken = default)
    => await CreateAsync(
      accountId,
      approvingDeviceId,
      Lifetime,
      cancellationToken).ConfigureAwait(false);

  /// <summary>
  /// Runs the same ceremony as CreateAsync; only the lifetime differs, ten minutes instead of two.
  /// </summary>
  public async Task<CreateDevicePairingResponse> CreateDevelopmentFixtureAsync(
    string accountId,
    string approvingDeviceId,
    CancellationToken cancellationToken = default)
    => await CreateAsync(
      accountId,
      approvingDeviceId,
      DevelopmentFixtureLifetime,
      cancellationToken).ConfigureAwait(false);

  private async Task<CreateDevicePairingResponse> CreateAsync(
    string accountId,
    string approvingDeviceId,
    TimeSpan lifetime,
    CancellationToken cancellationToken)
  {
    // 32 random bytes become a 43-character base64url string. This plaintext is returned to the
    // caller once and never stored.
    string claimSecret = Base64Url(RandomNumberGenerator.GetBytes(32));
    // Only this hash reaches the database. ValidateClaimSecret later hashes the presented secret
    // the same way and compares the two.
    byte[] claimHash = SHA256.HashData(Encoding.UTF8.GetBytes(claimSecret));
    try
    {
      DeviceAuthDatabase.DevicePairingRecord pairing = await _database.CreateDevicePairingAsync(
        accountId,
        approvingDeviceId,
        claimHash,
        DateTimeOffset.UtcNow.Add(lifetime),
        cancellationToken);

      // The literal 3 is also the third field of the verification transcript in
      // DeriveVerificationCode.
      return new(
        pairing.Id,
        claimSecret,
        pairing.ExpiresAt.ToUnixTimeMilliseconds(),
        _serverIdentity,
        3);
    }
    finally
    {
      // Wipes the local hash buffer whether the insert succeeds or throws.
      CryptographicOperations.ZeroMemory(claimHash);
    }
  }

  public async Task<DevicePairingStatusResponse> ClaimAsync(
    string pairingId,
    ClaimDevicePairingRequest request,
    CancellationToken cancellationToken = default)
  {
    DeviceAuthDatabase.DevicePairingRecord pairing = await GetActiveAsync(pairingId, cancellationToken);
    // The secret is checked before the state, so a caller without it cannot learn whether the
    // pairing was already claimed.
    ValidateClaimSecret(pairing, request.ClaimSecret);
    if (pairing.State != "waiting")
      throw new DevicePairingException("pairing_already_claimed", "This pairing has already been claimed.");

    // Both keys must decode to exactly 32 bytes. Either failure aborts before anything is written.
    byte[] signingKey = DecodeKey(request.SigningPublicKey, "signingPublicKey");
    byte[] exchangeKey = DecodeKey(request.KeyExchangePublicKey, "keyExchangePublicKey");
    try
    {
      // A missing product defaults to "dramenex-code", the same default DeviceSignatureVerifier
      // uses. Only client products may be enrolled here.
      string product = string.IsNullOrWhiteSpace(request.Product)
        ? "dramenex-code"
        : request.Product.Trim();
      if (!DevicePrincipalKinds.IsClientProduct(product))
        throw new DevicePairingException(
          "invalid_principal_kind",
          "Device pairing enrolls client devices only.");
      // Keys are stored re-encoded from the decoded bytes. Platform and label are trimmed, blank
      // values become null, and they are cut to 80 and 120 characters.
      bool updated = await _database.ClaimDevicePairingAsync(
        pairingId,
        Base64Codec.Encode(signingKey),
        Base64Codec.Encode(exchangeKey),
        product,
        CleanDisplay(request.Platform, 80),
        CleanDisplay(request.Label, 120),
        cancellationToken);
      // A false result from the store gets the same error as the state check above. This covers a
      // record whose state changed after it was read.
      if (!updated)
        throw new DevicePairingException("pairing_already_claimed", "This pairing has already been claimed.");

      // Reload, including the derived code, rather than trusting nullable local state.
      DeviceAuthDatabase.DevicePairingRecord claimed = await GetActiveAsync(pairingId, cancellationToken);
      // At this stage the claimant sees the verification code but never the approval payload.
      return ToStatus(claimed, includeApprovalPayload: false);
    }
    finally
    {
      CryptographicOperations.ZeroMemory(signingKey);
      CryptographicOperations.ZeroMemory(exchangeKey);
    }
  }

  public async Task<DevicePairingStatusResponse> PollForApproverAsync(
    string pairingId,
    string accountId,
    string approvingDeviceId,
    CancellationToken cancellationToken = default)
  {
    DeviceAuthDatabase.DevicePairingRecord pairing = await GetActiveAsync(pairingId, cancellationToken);
    // Only the account and device that created the pairing may poll it this way.
    EnsureOwner(pairing, accountId, approvingDeviceId);
    return ToStatus(pairing, includeApprovalPayload: false);
  }

  public async Task<DevicePairingStatusResponse> PollForClaimantAsync(
    string pairingId,
    PollDevicePairingRequest request,
    CancellationToken cancellationToken = default)
  {
    DeviceAuthDatabase.DevicePairingRecord pairing = await GetActiveAsync(pairingId, cancellationToken);
    ValidateClaimSecret(pairing, request.ClaimSecret);
    // The enrolled device id and the encrypted key are released only to a holder of the claim
    // secret, and only once the state reads approved.
    return ToStatus(
      pairing,
      includeApprovalPayload: pairing.State == "approved");
  }

  public async Task<DevicePairingStatusResponse> ApproveAsync(
    string pairingId,
    string accountId,
    string approvingDeviceId,
    ApproveDevicePairingRequest request,
    CancellationToken cancellationToken = default)
  {
    DeviceAuthDatabase.DevicePairingRecord pairing = await GetActiveAsync(pairingId, cancellationToken);
    EnsureOwner(pairing, accountId, approvingDeviceId);
    // Approval needs a claimed pairing with both keys stored, because the verification code is
    // derived from those keys.
    if (pairing.State != "claimed" || pairing.SigningPublicKey is null || pairing.KeyExchangePublicKey is null)
      throw new DevicePairingException("pairing_not_claimed", "The new device has not claimed this pairing.");

    // A null or whitespace code becomes null or empty, and neither ever equals the six-digit
    // derived value.
    if (!FixedEquals(DeriveVerificationCode(pairing), request.VerificationCode?.Trim()))
      throw new DevicePairingException("verification_code_mismatch", "The verification code does not match.");

    // Decodes only to check that the blob is base64 and at most 4096 bytes, then wipes the decoded
    // copy. The trimmed text form is what gets stored.
    CryptographicOperations.ZeroMemory(DecodeBase64(request.EncryptedContentKey, "encryptedContentKey", 4096));
    await _database.CompleteDevicePairingAsync(
      pairing,
      request.EncryptedContentKey.Trim(),
      cancellationToken);

    // Reloads the record so the returned state is the one the store left after completion, not an
    // assumed value.
    DeviceAuthDatabase.DevicePairingRecord completed = await GetActiveAsync(pairingId, cancellationToken);
    return ToStatus(completed, includeApprovalPayload: false);
  }

  public async Task CancelAsync(
    string pairingId,
    string accountId,
    string approvingDeviceId,
    CancellationToken cancellationToken = default)
  {
    DeviceAuthDatabase.DevicePairingRecord pairing = await GetActiveAsync(pairingId, cancellationToken);
    EnsureOwner(pairing, accountId, approvingDeviceId);
    // Ownership has already passed, so a false result means the store refused the update; it is
    // reported as already used.
    if (!await _database.CancelDevicePairingAsync(pairingId, accountId, approvingDeviceId, cancellationToken))
      throw new DevicePairingException("pairing_already_used", "This pairing has already been used.");
  }

  private async Task<DeviceAuthDatabase.DevicePairingRecord> GetActiveAsync(
    string pairingId,
    CancellationToken cancellationToken)
  {
    DeviceAuthDatabase.DevicePairingRecord pairing = await _database.GetDevicePairingAsync(
      pairingId,
      cancellationToken) ?? throw new DevicePairingException("pairing_not_found", "Pairing was not found.");
    // Expiry is inclusive: a pairing that expires exactly now counts as expired. The record is
    // marked expired in the store before the error is thrown.
    if (pairing.ExpiresAt <= DateTimeOffset.UtcNow)
    {
      await _database.ExpireDevicePairingAsync(pairingId, cancellationToken);
      throw new DevicePairingException("pairing_expired", "Pairing has expired.");
    }
    // Other states, including claimed and approved, pass through; each caller checks the state it
    // needs.
    if (pairing.State == "cancelled")
      throw new DevicePairingException("pairing_cancelled", "Pairing was cancelled.");
    return pairing;
  }

  private static void EnsureOwner(
    DeviceAuthDatabase.DevicePairingRecord pairing,
    string accountId,
    string approvingDeviceId)
  {
    if (!string.Equals(pairing.AccountId, accountId, StringComparison.Ordinal) ||
        !string.Equals(pairing.ApprovingDeviceId, approvingDeviceId, StringComparison.Ordinal))
    {
      // A wrong owner gets the same not-found error as a missing pairing, so other accounts cannot
      // tell that the id exists.
      throw new DevicePairingException("pairing_not_found", "Pairing was not found.");
    }
  }

  private static void ValidateClaimSecret(DeviceAuthDatabase.DevicePairingRecord pairing, string claimSecret)
  {
    byte[] expected = Base64Codec.Decode(pairing.ClaimSecretHash);
    // A null secret hashes as the empty string and fails the comparison. Trimming lets a secret
    // pasted with surrounding whitespace still match.
    byte[] actual = SHA256.HashData(Encoding.UTF8.GetBytes(claimSecret?.Trim() ?? string.Empty));
    try
    {
      // FixedTimeEquals takes the same time wherever the first mismatch falls, so response timing
      // does not show how much of the hash matched.
      if (!CryptographicOperations.FixedTimeEquals(expected, actual))
        throw new DevicePairingException("invalid_claim_secret", "Pairing claim secret is invalid.");
    }
    finally
    {
      CryptographicOperations.ZeroMemory(expected);
      CryptographicOperations.ZeroMemory(actual);
    }
  }

  private string DeriveVerificationCode(DeviceAuthDatabase.DevicePairingRecord pairing)
  {
    // The transcript joins a tag, the server identity, the value 3 and every stored field of the
    // pairing with newlines. Changing any key, label or platform after the claim therefore changes
    // the code both sides display.
    byte[] transcript = Encoding.UTF8.GetBytes(string.Join('\n',
      "dramenex-auth-v3-device-pairing",
      _serverIdentity,
      "3",
      pairing.Id,
      pairing.AccountId,
      pairing.ApprovingDeviceId,
      pairing.ClaimSecretHash,
      pairing.SigningPublicKey!,
      pairing.KeyExchangePublicKey!,
      pairing.Product,
      pairing.Platform ?? string.Empty,
      pairing.Label ?? string.Empty));
    byte[] digest = SHA256.HashData(transcript);
    try
    {
      // 20 bits is ample for a two-minute, single-use first-party ceremony while
      // remaining easy to compare on a phone or terminal.
      uint value = BitConverter.ToUInt32(digest, 0) % 1_000_000;
      return value.ToString("D6", CultureInfo.InvariantCulture);
    }
    finally
    {
      CryptographicOperations.ZeroMemory(transcript);
      CryptographicOperations.ZeroMemory(digest);
    }
  }

  /// <summary>
  /// The verification code appears as soon as a signing key is stored. The enrolled device id and
  /// encrypted key stay null unless the caller asks for the approval payload.
  /// </summary>
  private DevicePairingStatusResponse ToStatus(
    DeviceAuthDatabase.DevicePairingRecord pairing,
    bool includeApprovalPayload)
    => new(
      pairing.Id,
      pairing.State,
      pairing.ExpiresAt.ToUnixTimeMilliseconds(),
      pairing.SigningPublicKey is null ? null : DeriveVerificationCode(pairing),
      pairing.Label,
      pairing.Platform,
      pairing.KeyExchangePublicKey,
      includeApprovalPayload ? pairing.EnrolledDeviceId : null,
      includeApprovalPayload ? pairing.EncryptedContentKey : null);

  private static byte[] DecodeKey(string value, string name)
  {
    // DecodeBase64 accepts up to 64 decoded bytes, then this requires exactly 32 and wipes a
    // wrong-sized buffer before throwing.
    byte[] key = DecodeBase64(value, name, 64);
    if (key.Length is not 32)
    {
      CryptographicOperations.ZeroMemory(key);
      throw new DevicePairingException("invalid_request", $"{name} must decode to 32 bytes.");
    }
    return key;
  }

  private static byte[] DecodeBase64(string value, string name, int maxBytes)
  {
    if (string.IsNullOrWhiteSpace(value))
      throw new DevicePairingException("invalid_request", $"{name} is required.");
    try
    {
      // Uses standard base64 through Convert, not base64url. The size error thrown inside the try
      // is not a FormatException, so it passes the catch unchanged.
      byte[] decoded = Convert.FromBase64String(value.Trim());
      if (decoded.Length > maxBytes)
      {
        CryptographicOperations.ZeroMemory(decoded);
        throw new DevicePairingException("invalid_request", $"{name} is too large.");
      }
      return decoded;
    }
    catch (FormatException)
    {
      throw new DevicePairingException("invalid_request", $"{name} must be base64.");
    }
  }

  /// <summary>
  /// Example: a 130-character label is trimmed and cut to its first 120 characters, and a
  /// whitespace-only label becomes null.
  /// </summary>
  private static string? CleanDisplay(string? value, int maxLength)
  {
    string? normalized = value?.Trim();
    if (string.IsNullOrEmpty(normalized))
      return null;
    return normalized.Length <= maxLength ? normalized : normalized[..maxLength];
  }

  private static bool FixedEquals(string expected, string? actual)
  {
    byte[] left = Encoding.UTF8.GetBytes(expected ?? string.Empty);
    byte[] right = Encoding.UTF8.GetBytes(actual ?? string.Empty);
    try
    {
      // Both strings are compared as UTF-8 bytes. Unequal lengths return false without calling
      // FixedTimeEquals.
      return left.Length == right.Length && CryptographicOperations.FixedTimeEquals(left, right);
    }
    finally
    {
      CryptographicOperations.ZeroMemory(left);
      CryptographicOperations.ZeroMemory(right);
    }
  }

  /// <summary>
  /// Maps + and / to - and _ and drops trailing = padding; for 32 bytes the 44-character base64
  /// becomes 43 characters.
  /// </summary>
  private static string Base64Url(byte[] value) =>
    Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}

/// <summary>
/// Carries a machine-readable Code next to the message, such as pairing_expired or
/// invalid_claim_secret.
/// </summary>
public sealed class DevicePairingException(string code, string message) : Exception(message)
{
  public string Code { get; } = code;
}
