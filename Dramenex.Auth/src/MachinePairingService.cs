/*
 * Runs a two-minute pairing handshake between a headless machine and an approving device, with all
 * state kept in DeviceAuthDatabase records. The machine calls CreateAsync with its public keys and
 * gets back a pairing id and a random claim secret; only the secret's SHA-256 hash is stored. The
 * approving account then claims the pairing with that secret and polls it. It approves by matching
 * a six-digit verification code derived from the stored record and by supplying an encrypted
 * content key. The machine polls with its claim secret and receives the enrolled machine id and
 * encrypted key only once the state is approved. Every public operation first loads the record
 * through GetActiveAsync.
 */
using System.Security.Cryptography;
using System.Text;
using Dramenex.Crypto;

namespace Dramenex.Auth;

/// <summary>
/// Coordinates a short-lived encrypted handoff between an authenticated Dramenex
/// device and a headless Dramenex Machine pending user approval.
/// </summary>
public sealed class MachinePairingService
{
    /// <summary>
    /// Expiry window added to the current UTC time at creation; GetActiveAsync enforces it on every
    /// later call.
    /// </summary>
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(2);

    private readonly DeviceAuthDatabase _database;

    public MachinePairingService(DeviceAuthDatabase database)
    {
        _database = database;
    }

    /// <summary>
    /// Keys, host id, platform and project root are all validated before any secret is generated,
    /// so a rejected request stores nothing. Platform is trimmed and lowercased before it is used
    /// for path normalization and storage.
    /// </summary>
    public async Task<CreateMachinePairingResponse> CreateAsync(CreateMachinePairingRequest request, CancellationToken cancellationToken = default)
    {
        var signingKey = DecodeKey(request.SigningPublicKey, "signingPublicKey");
        var keyExchangeKey = DecodeKey(request.KeyExchangePublicKey, "keyExchangePublicKey");
        var platform = request.Platform?.Trim().ToLowerInvariant();
        var hostInstanceId = NormalizeHostInstanceId(request.HostInstanceId);
        if (!ExecutionTargetPathPolicy.TryNormalizeAbsoluteForPlatform(request.ProjectRoot, platform, out var projectRoot))
            throw new DevicePairingException(
                "invalid_request",
                "projectRoot must be an absolute path for platform win32, linux, darwin, or android.");

        // 32 random bytes in unpadded base64url give a 43-character secret that goes only to the
        // caller; the database gets just its hash, which ValidateClaimSecret recomputes later.
        var claimSecret = Base64Url(RandomNumberGenerator.GetBytes(32));
        var claimHash = SHA256.HashData(Encoding.UTF8.GetBytes(claimSecret));
        try
        {
            // Keys are stored as base64 re-encoded from the decoded bytes, so whitespace around
            // the request values never reaches the record. The verification code is derived from
            // the returned record, the same way later status responses derive it.
            var pairing = await _database.CreateMachinePairingAsync(
                claimHash,
                Base64Codec.Encode(signingKey),
                Base64Codec.Encode(keyExchangeKey),
                platform,
                CleanDisplay(request.Label, 120),
                projectRoot,
                hostInstanceId,
                DateTimeOffset.UtcNow.Add(Lifetime),
                cancellationToken);
            return new CreateMachinePairingResponse(pairing.Id, claimSecret, DeriveVerificationCode(pairing), pairing.ExpiresAt.ToUnixTimeMilliseconds());
        }
        finally
        {
            // Raw key bytes and the hash are cleared whether the insert succeeds or throws.
            CryptographicOperations.ZeroMemory(signingKey);
            CryptographicOperations.ZeroMemory(keyExchangeKey);
            CryptographicOperations.ZeroMemory(claimHash);
        }
    }

    public async Task<MachinePairingStatusResponse> ClaimAsync(string pairingId, string accountId, string approvingDeviceId, ClaimMachinePairingRequest request, CancellationToken cancellationToken = default)
    {
        var pairing = await GetActiveAsync(pairingId, cancellationToken);
        // The secret is checked before the state, so a wrong secret gets invalid_claim_secret even
        // for a pairing that is already claimed.
        ValidateClaimSecret(pairing, request.ClaimSecret);
        if (pairing.State != "waiting")
            throw new DevicePairingException("pairing_already_claimed", "This machine pairing has already been claimed.");
        // The database result is checked as well, and a false result gives the same error as the
        // state check above; the record is then re-read so the response shows the claimed state.
        var claimed = await _database.ClaimMachinePairingAsync(pairingId, accountId, approvingDeviceId, cancellationToken);
        if (!claimed)
            throw new DevicePairingException("pairing_already_claimed", "This machine pairing has already been claimed.");
        var updated = await GetActiveAsync(pairingId, cancellationToken);
        return ToStatus(updated, includeApprovalPayload: false);
    }

    public async Task<MachinePairingStatusResponse> PollForApproverAsync(string pairingId, string accountId, string approvingDeviceId, CancellationToken cancellationToken = default)
    {
        var pairing = await GetActiveAsync(pairingId, cancellationToken);
        EnsureOwner(pairing, accountId, approvingDeviceId);
        return ToStatus(pairing, includeApprovalPayload: false);
    }

    /// <summary>
    /// The machine authenticates with the claim secret rather than an account. The enrolled machine
    /// id and encrypted content key are filled in only when the state is approved and are null
    /// otherwise.
    /// </summary>
    public async Task<MachinePairingStatusResponse> PollForMachineAsync(string pairingId, PollMachinePairingRequest request, CancellationToken cancellationToken = default)
    {
        var pairing = await GetActiveAsync(pairingId, cancellationToken);
        ValidateClaimSecret(pairing, request.ClaimSecret);
        return ToStatus(pairing, includeApprovalPayload: pairing.State == "approved");
    }

    public async Task<MachinePairingStatusResponse> ApproveAsync(string pairingId, string accountId, string approvingDeviceId, ApproveMachinePairingRequest request, CancellationToken cancellationToken = default)
    {
        var pairing = await GetActiveAsync(pairingId, cancellationToken);
        EnsureOwner(pairing, accountId, approvingDeviceId);
        if (pairing.State != "claimed")
            throw new DevicePairingException("pairing_not_claimed", "The machine has not been claimed for this account.");
        // The supplied code is trimmed and must equal the code derived from the stored record,
        // compared without stopping at the first differing byte.
        if (!FixedEquals(DeriveVerificationCode(pairing), request.VerificationCode?.Trim()))
        {
            throw new DevicePairingException("verification_code_mismatch", "The verification code does not match.");
        }
        // Decoding only checks that the content key is non-blank base64 of at most 4096 bytes. The
        // bytes are cleared right away, and the trimmed original string is what gets stored.
        var wrappedKey = DecodeBase64(request.EncryptedContentKey, "encryptedContentKey", 4096);
        CryptographicOperations.ZeroMemory(wrappedKey);
        await _database.CompleteMachinePairingAsync(pairing, request.EncryptedContentKey.Trim(), cancellationToken);
        var approved = await GetActiveAsync(pairingId, cancellationToken);
        return ToStatus(approved, includeApprovalPayload: false);
    }

    public async Task CancelAsync(string pairingId, string accountId, string approvingDeviceId, CancellationToken cancellationToken = default)
    {
        var pairing = await GetActiveAsync(pairingId, cancellationToken);
        EnsureOwner(pairing, accountId, approvingDeviceId);
        // EnsureOwner runs first, so a non-owner sees pairing_not_found; a false result from the
        // database cancel is reported as already used.
        var cancelled = await _database.CancelMachinePairingAsync(pairingId, accountId, approvingDeviceId, cancellationToken);
        if (!cancelled)
            throw new DevicePairingException("pairing_already_used", "This machine pairing has already been used.");
    }

    /// <summary>
    /// Checks run in order: missing record, then expiry, then cancelled state. Expiry marks the
    /// record expired in the database before throwing, and a record whose ExpiresAt equals now
    /// already counts as expired. Other states, such as approved, pass through, so each caller
    /// checks state itself.
    /// </summary>
    private async Task<DeviceAuthDatabase.MachinePairingRecord> GetActiveAsync(string pairingId, CancellationToken cancellationToken)
    {
        var pairing = await _database.GetMachinePairingAsync(pairingId, cancellationToken)
            ?? throw new DevicePairingException("pairing_not_found", "Machine pairing was not found.");
        if (pairing.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            await _database.ExpireMachinePairingAsync(pairingId, cancellationToken);
            throw new DevicePairingException("pairing_expired", "Machine pairing has expired.");
        }
        if (pairing.State == "cancelled")
            throw new DevicePairingException("pairing_cancelled", "Machine pairing was cancelled.");
        return pairing;
    }

    /// <summary>
    /// Account and approving device must both match ordinally. A mismatch reports
    /// pairing_not_found, the same as an unknown id, so the response does not show that the pairing
    /// exists.
    /// </summary>
    private static void EnsureOwner(DeviceAuthDatabase.MachinePairingRecord pairing, string accountId, string approvingDeviceId)
    {
        if (!string.Equals(pairing.AccountId, accountId, StringComparison.Ordinal) || !string.Equals(pairing.ApprovingDeviceId, approvingDeviceId, StringComparison.Ordinal))
            throw new DevicePairingException("pairing_not_found", "Machine pairing was not found.");
    }

    private static void ValidateClaimSecret(DeviceAuthDatabase.MachinePairingRecord pairing, string claimSecret)
    {
        var expected = Base64Codec.Decode(pairing.ClaimSecretHash);
        // A null secret is hashed as the empty string, so it fails the comparison instead of
        // throwing; both hashes are 32 bytes.
        var actual = SHA256.HashData(Encoding.UTF8.GetBytes(claimSecret?.Trim() ?? string.Empty));
        try
        {
            if (!CryptographicOperations.FixedTimeEquals(expected, actual))
                throw new DevicePairingException("invalid_claim_secret", "Machine pairing claim secret is invalid.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(expected);
            CryptographicOperations.ZeroMemory(actual);
        }
    }

    /// <summary>
    /// The code depends only on stored fields, so creation, status and approval all produce the
    /// same value for a record. The first four digest bytes are read as a UInt32 in the platform's
    /// byte order, reduced modulo 1,000,000 and padded to six digits: 4,294,967,295 gives 967295
    /// and 42 gives 000042.
    /// </summary>
    private static string DeriveVerificationCode(DeviceAuthDatabase.MachinePairingRecord pairing)
    {
        var bytes = Encoding.UTF8.GetBytes($"{pairing.Id}\n{pairing.ClaimSecretHash}\n{pairing.SigningPublicKey}\n{pairing.KeyExchangePublicKey}");
        var digest = SHA256.HashData(bytes);
        try
        {
            var value = BitConverter.ToUInt32(digest, 0) % 1000000;
            return value.ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
            CryptographicOperations.ZeroMemory(digest);
        }
    }

    /// <summary>
    /// Approval fields are null unless requested, so only PollForMachineAsync on an approved record
    /// exposes them.
    /// </summary>
    private static MachinePairingStatusResponse ToStatus(DeviceAuthDatabase.MachinePairingRecord pairing, bool includeApprovalPayload) => new(
        pairing.Id,
        pairing.State,
        pairing.ExpiresAt.ToUnixTimeMilliseconds(),
        DeriveVerificationCode(pairing),
        pairing.Label,
        pairing.Platform,
        pairing.KeyExchangePublicKey,
        includeApprovalPayload ? pairing.EnrolledMachineId : null,
        includeApprovalPayload ? pairing.EncryptedContentKey : null);

    /// <summary>
    /// DecodeBase64's 64-byte cap bounds the allocation. The exact 32-byte check then rejects, for
    /// example, a 33-byte value, clearing it before throwing.
    /// </summary>
    private static byte[] DecodeKey(string value, string name)
    {
        var key = DecodeBase64(value, name, 64);
        if (key.Length != 32)
        {
            CryptographicOperations.ZeroMemory(key);
            throw new DevicePairingException("invalid_request", $"{name} must decode to 32 bytes.");
        }
        return key;
    }

    /// <summary>
    /// Uses standard base64, not the URL-safe form from Base64Url. The size cap is checked after
    /// decoding, and oversized buffers are cleared first. The DevicePairingException thrown inside
    /// the try is not caught, because the handler only catches FormatException.
    /// </summary>
    private static byte[] DecodeBase64(string value, string name, int maxBytes)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new DevicePairingException("invalid_request", $"{name} is required.");
        try
        {
            var bytes = Convert.FromBase64String(value.Trim());
            if (bytes.Length > maxBytes)
            {
                CryptographicOperations.ZeroMemory(bytes);
                throw new DevicePairingException("invalid_request", $"{name} is too large.");
            }
            return bytes;
        }
        catch (FormatException)
        {
            throw new DevicePairingException("invalid_request", $"{name} must be base64.");
        }
    }

    /// <summary>
    /// Trims, turns blank into null and cuts to maxLength UTF-16 characters; CreateAsync passes 120
    /// for the label.
    /// </summary>
    private static string? CleanDisplay(string? value, int maxLength)
    {
        var text = value?.Trim();
        if (string.IsNullOrEmpty(text)) return null;
        return text.Length <= maxLength ? text : text[..maxLength];
    }

    /// <summary>
    /// A missing or blank id is allowed and becomes null. Otherwise the id must be 20 to 80
    /// characters, start with hst_, and hold only ASCII letters, digits, '-' or '_' after that
    /// prefix, so the shortest accepted form is hst_ followed by 16 such characters.
    /// </summary>
    private static string? NormalizeHostInstanceId(string? value)
    {
        var text = value?.Trim();
        if (string.IsNullOrEmpty(text)) return null;
        if (text.Length is < 20 or > 80 || !text.StartsWith("hst_", StringComparison.Ordinal) || !text.Skip(4).All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_'))
        {
            throw new DevicePairingException("invalid_request", "hostInstanceId must be an opaque Dramenex host identity.");
        }
        return text;
    }

    /// <summary>
    /// Null on either side counts as empty. Unequal lengths return false at once; equal-length
    /// inputs are compared over every byte.
    /// </summary>
    private static bool FixedEquals(string expected, string? actual)
    {
        var left = Encoding.UTF8.GetBytes(expected ?? string.Empty);
        var right = Encoding.UTF8.GetBytes(actual ?? string.Empty);
        try { return left.Length == right.Length && CryptographicOperations.FixedTimeEquals(left, right); }
        finally { CryptographicOperations.ZeroMemory(left); CryptographicOperations.ZeroMemory(right); }
    }

    /// <summary>
    /// Maps standard base64 to the URL-safe alphabet and drops the padding.
    /// </summary>
    private static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
