/*
 * Signed browser proofs are checked here to open a cookie session, create an account, or recover
 * one, and each later request is then authorized against that session. Every flow verifies
 * libsodium detached signatures over newline-joined canonical messages that include the server
 * identity. It then records the signature in the database's replay registry and stores only a
 * SHA-256 hash of a fresh random cookie, with idle and absolute expiries. AuthorizeAsync reads the
 * session by cookie hash and checks a per-request signature made with the session's proof key. It
 * then applies the account policy and, in one database call, registers the proof and slides the
 * idle expiry.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Dramenex.Cell.Db;
using Dramenex.Crypto;
using Microsoft.Extensions.Options;
using Sodium;

namespace Dramenex.Auth;

/// <summary>Browser profile lifecycle and human request authority.</summary>
public sealed class BrowserSessionService
{
    private readonly DeviceAuthDatabase _database;
    /// <summary>
    /// Only ServerIdentity is used from this service; it goes into every canonical message, so a
    /// proof signed for a different identity fails verification.
    /// </summary>
    private readonly JwtAccessTokenService _serverAuthority;
    private readonly AccountAuthorizationPolicy _policy;
    private readonly DeviceAuthOptions _options;
    public BrowserSessionService(DeviceAuthDatabase database, JwtAccessTokenService serverAuthority, AccountAuthorizationPolicy policy, IOptions<DeviceAuthOptions> options)
    { _database = database; _serverAuthority = serverAuthority; _policy = policy; _options = options.Value; }

    /// <summary>
    /// Opens a session for an already enrolled signing key, in this order: decode keys, check the
    /// timestamp, verify the signature, register it against replay, authenticate the principal,
    /// create the session. The raw cookie goes back to the caller and only its hash is persisted.
    /// </summary>
    public async Task<BrowserSessionOpenResult> OpenAsync(OpenBrowserSessionRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var signingKey = DecodeFixed(request.SigningPublicKey, 32, "signingPublicKey");
        var proofKey = DecodeFixed(request.ProofPublicKey, 32, "proofPublicKey");
        var signature = DecodeFixed(request.Signature, 64, "signature");
        // The timestamp is checked before the costlier signature check, so stale requests are
        // rejected early.
        VerifyTimestamp(request.TimestampMs, _options.SignatureClockSkew);
        var message = BuildOpenCanonicalMessage(_serverAuthority.ServerIdentity, request.TimestampMs, signingKey, proofKey);
        if (!PublicKeyAuth.VerifyDetached(signature, Encoding.UTF8.GetBytes(message), signingKey))
            throw new DeviceAuthException("invalid_signature", "Browser session proof is invalid.");
        // The replay entry only needs to outlive the skew window: for a timestamp T and skew S it
        // expires at T+S, and after that VerifyTimestamp alone rejects the same proof.
        var signatureExpiry = DateTimeOffset.FromUnixTimeMilliseconds(request.TimestampMs).Add(_options.SignatureClockSkew);
        // The lease is held until the method returns, so registration, authentication and session
        // creation are serialized together; on postgres it does nothing.
        using var writeLease = await EnterSqliteWriteScopeAsync(cancellationToken);
        // Registration happens only after the signature verified, so only genuine proofs occupy
        // the replay registry; a false result means this exact signature was already recorded.
        if (!await _database.TryRegisterSignatureAsync(signature, signatureExpiry, cancellationToken))
            throw new DeviceAuthException("replayed_signature", "Browser session proof has already been used.");
        // A null result means the signing key has no enrolled client principal; this path never
        // enrolls one.
        var principal = await _database.AuthenticatePrincipalAsync(signingKey, "client", request.Label, cancellationToken)
            ?? throw new DeviceAuthException("client_enrollment_required", "This browser profile is not enrolled. Pair, create, or recover the account first.");
        if (principal.DeviceId is null)
            throw new DeviceAuthException("invalid_client_binding", "The client principal is not bound to a device.");
        // 32 random bytes become the cookie, and the next line reduces it to the hash that the
        // database keys sessions on.
        var cookieValue = Base64Codec.Encode(RandomNumberGenerator.GetBytes(32));
        var hash = HashCookie(cookieValue);
        var now = DateTimeOffset.UtcNow;
        var absoluteExpiry = now.Add(_options.BrowserSessionAbsoluteLifetime);
        // Idle expiry is capped by absolute expiry: with an idle lifetime of 2 h and an absolute
        // lifetime of 1 h, both end at now+1 h.
        var idleExpiry = Min(now.Add(_options.BrowserSessionIdleLifetime), absoluteExpiry);
        await _database.CreateBrowserSessionAsync(hash, principal, principal.DeviceId, Base64Codec.Encode(proofKey), now, idleExpiry, absoluteExpiry, cancellationToken);
        return new BrowserSessionOpenResult(new OpenBrowserSessionResponse(_serverAuthority.ServerIdentity, principal.AccountId, principal.PrincipalId, principal.DeviceId, idleExpiry.ToUnixTimeMilliseconds(), absoluteExpiry.ToUnixTimeMilliseconds()), cookieValue);
    }

    /// <summary>
    /// Creates an account and its first client session from one request carrying two signatures by
    /// the same signing key. One covers the account fields and one is an ordinary open-session
    /// proof binding the proof key. Both are verified and then both registered before the database
    /// creates everything in a single call.
    /// </summary>
    public async Task<BrowserAccountOpenResult> CreateAccountAsync(CreateBrowserAccountRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var accountName = request.AccountName?.Trim() ?? string.Empty;
        // Null becomes empty and whitespace is trimmed first, so "   " fails here as length 0.
        if (accountName.Length is < 1 or > 120) throw new DeviceAuthException("invalid_account_name", "accountName must contain 1 to 120 characters.");
        if (request.RecoveryVersion < 1) throw new DeviceAuthException("invalid_recovery_version", "recoveryVersion must be positive.");
        var recoveryCredentialId = RequireIdentifier(request.RecoveryCredentialId, "recoveryCredentialId", 300);
        // An empty product defaults to "dramenex-code" and still has to pass the client-product
        // check.
        var product = string.IsNullOrWhiteSpace(request.Product) ? "dramenex-code" : request.Product.Trim();
        if (!DevicePrincipalKinds.IsClientProduct(product))
            throw new DeviceAuthException("client_principal_required", "Browser account creation enrolls a client principal only.");
        // The two timestamps are checked independently; each must be within the skew of the
        // current time.
        VerifyTimestamp(request.AccountTimestampMs, _options.SignatureClockSkew);
        VerifyTimestamp(request.SessionTimestampMs, _options.SignatureClockSkew);
        var signingKey = DecodeFixed(request.SigningPublicKey, 32, "signingPublicKey");
        var exchangeKey = DecodeFixed(request.KeyExchangePublicKey, 32, "keyExchangePublicKey");
        var recoveryKey = DecodeFixed(request.RecoveryPublicKey, 32, "recoveryPublicKey");
        var proofKey = DecodeFixed(request.ProofPublicKey, 32, "proofPublicKey");
        var accountSignature = DecodeFixed(request.AccountSignature, 64, "accountSignature");
        var sessionSignature = DecodeFixed(request.SessionSignature, 64, "sessionSignature");
        // The account message binds the name, both public keys and the recovery credential and
        // version, so none of them can be altered without invalidating accountSignature.
        var accountMessage = BuildCreateAccountCanonicalMessage(_serverAuthority.ServerIdentity, accountName, request.AccountTimestampMs, signingKey, exchangeKey, recoveryCredentialId, recoveryKey, request.RecoveryVersion);
        if (!PublicKeyAuth.VerifyDetached(accountSignature, Encoding.UTF8.GetBytes(accountMessage), signingKey))
            throw new DeviceAuthException("invalid_signature", "Account creation proof is invalid.");
        // This is the same message format OpenAsync verifies, which proves the client also
        // controls the proof key used for later requests.
        var sessionMessage = BuildOpenCanonicalMessage(_serverAuthority.ServerIdentity, request.SessionTimestampMs, signingKey, proofKey);
        if (!PublicKeyAuth.VerifyDetached(sessionSignature, Encoding.UTF8.GetBytes(sessionMessage), signingKey))
            throw new DeviceAuthException("invalid_signature", "Browser session proof is invalid.");
        var accountExpiry = DateTimeOffset.FromUnixTimeMilliseconds(request.AccountTimestampMs).Add(_options.SignatureClockSkew);
        if (!await _database.TryRegisterSignatureAsync(accountSignature, accountExpiry, cancellationToken))
            throw new DeviceAuthException("replayed_signature", "Account creation proof has already been used.");
        var sessionExpiry = DateTimeOffset.FromUnixTimeMilliseconds(request.SessionTimestampMs).Add(_options.SignatureClockSkew);
        if (!await _database.TryRegisterSignatureAsync(sessionSignature, sessionExpiry, cancellationToken))
            throw new DeviceAuthException("replayed_signature", "Browser session proof has already been used.");
        var cookieValue = Base64Codec.Encode(RandomNumberGenerator.GetBytes(32));
        var now = DateTimeOffset.UtcNow;
        var absoluteExpiry = now.Add(_options.BrowserSessionAbsoluteLifetime);
        var idleExpiry = Min(now.Add(_options.BrowserSessionIdleLifetime), absoluteExpiry);
        // The cookie hash and base64 proof key are passed with the account data, so the account,
        // principal, device and session are created by one database call.
        var created = await _database.CreateBrowserAccountAsync(accountName, signingKey, exchangeKey, recoveryCredentialId, recoveryKey, request.RecoveryVersion, product, request.Label, HashCookie(cookieValue), Base64Codec.Encode(proofKey), now, idleExpiry, absoluteExpiry, cancellationToken);
        return new BrowserAccountOpenResult(new CreateBrowserAccountResponse(_serverAuthority.ServerIdentity, created.AccountId, created.PrincipalId, created.DeviceId, idleExpiry.ToUnixTimeMilliseconds(), absoluteExpiry.ToUnixTimeMilliseconds()), cookieValue);
    }

    /// <summary>
    /// Recovers an account by enrolling a new client key pair. The recovery signature is checked
    /// with the stored recovery public key, not a key from the request. The session signature is
    /// checked with the new signing key.
    /// </summary>
    public async Task<BrowserRecoveryOpenResult> RecoverAccountAsync(RecoverBrowserAccountRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var accountId = RequireIdentifier(request.AccountId, "accountId", 200);
        var recoveryCredentialId = RequireIdentifier(request.RecoveryCredentialId, "recoveryCredentialId", 300);
        var challengeId = RequireIdentifier(request.ChallengeId, "challengeId", 200);
        var product = string.IsNullOrWhiteSpace(request.Product) ? "dramenex-code" : request.Product.Trim();
        if (!DevicePrincipalKinds.IsClientProduct(product))
            throw new DeviceAuthException("client_principal_required", "Browser recovery enrolls a client principal only.");
        VerifyTimestamp(request.SessionTimestampMs, _options.SignatureClockSkew);
        // The challenge is looked up by id, account and credential together, so a challenge issued
        // for another account or credential yields null. This lookup runs before any key decoding,
        // so an unknown challenge is reported ahead of malformed keys.
        var challenge = await _database.GetRecoveryChallengeAsync(challengeId, accountId, recoveryCredentialId, cancellationToken)
            ?? throw new DeviceAuthException("invalid_recovery_challenge", "Recovery challenge is invalid, expired, or already used.");
        var credential = await _database.GetRecoveryCredentialAsync(accountId, recoveryCredentialId, cancellationToken)
            ?? throw new DeviceAuthException("recovery_not_available", "Recovery is not available for this account.");
        var signingKey = DecodeFixed(request.SigningPublicKey, 32, "signingPublicKey");
        var exchangeKey = DecodeFixed(request.KeyExchangePublicKey, 32, "keyExchangePublicKey");
        var proofKey = DecodeFixed(request.ProofPublicKey, 32, "proofPublicKey");
        var recoverySignature = DecodeFixed(request.RecoverySignature, 64, "recoverySignature");
        var sessionSignature = DecodeFixed(request.SessionSignature, 64, "sessionSignature");
        // The challenge text and the revoke choice are signed, so the choice between revoking and
        // preserving existing sessions cannot be changed without the recovery key.
        var recoveryMessage = BuildRecoveryCanonicalMessage(_serverAuthority.ServerIdentity, accountId, recoveryCredentialId, challengeId, challenge, signingKey, exchangeKey, proofKey, request.SessionTimestampMs, request.RevokeExistingSessions);
        if (!PublicKeyAuth.VerifyDetached(recoverySignature, Encoding.UTF8.GetBytes(recoveryMessage), credential.RecoveryPublicKey))
            throw new DeviceAuthException("invalid_recovery_signature", "Recovery proof is invalid.");
        var sessionMessage = BuildOpenCanonicalMessage(_serverAuthority.ServerIdentity, request.SessionTimestampMs, signingKey, proofKey);
        if (!PublicKeyAuth.VerifyDetached(sessionSignature, Encoding.UTF8.GetBytes(sessionMessage), signingKey))
            throw new DeviceAuthException("invalid_signature", "The recovered client did not prove key possession.");
        var cookieValue = Base64Codec.Encode(RandomNumberGenerator.GetBytes(32));
        var now = DateTimeOffset.UtcNow;
        var absoluteExpiry = now.Add(_options.BrowserSessionAbsoluteLifetime);
        var idleExpiry = Min(now.Add(_options.BrowserSessionIdleLifetime), absoluteExpiry);
        var created = await _database.CompleteBrowserRecoveryAsync(accountId, recoveryCredentialId, challengeId, signingKey, exchangeKey, product, request.Label, HashCookie(cookieValue), Base64Codec.Encode(proofKey), now, idleExpiry, absoluteExpiry, request.RevokeExistingSessions, cancellationToken);
        return new BrowserRecoveryOpenResult(new CreateBrowserAccountResponse(_serverAuthority.ServerIdentity, accountId, created.PrincipalId, created.DeviceId, idleExpiry.ToUnixTimeMilliseconds(), absoluteExpiry.ToUnixTimeMilliseconds()), cookieValue);
    }

    /// <summary>
    /// Authorizes one request. It checks the proof timestamp against BrowserProofClockSkew and
    /// decodes a 16–64 byte nonce, a 32-byte content hash and a 64-byte signature. It then loads
    /// the session by cookie hash, rejects revoked or expired sessions, and verifies the signature
    /// with the session's proof key. Policy is applied next, and one database write registers the
    /// proof and extends idle expiry.
    /// </summary>
    public async Task<AuthorizedAccountContext> AuthorizeAsync(string cookieValue, string method, string requestTarget, BrowserRequestProof proof, string action, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(cookieValue)) throw new DeviceAuthException("missing_browser_session", "Browser session cookie is required.");
        ArgumentNullException.ThrowIfNull(proof);
        VerifyTimestamp(proof.TimestampMs, _options.BrowserProofClockSkew);
        var nonce = DecodeVariable(proof.Nonce, 16, 64, "nonce");
        var contentHash = DecodeFixed(proof.ContentSha256, 32, "contentSha256");
        var signature = DecodeFixed(proof.Signature, 64, "signature");
        var session = await _database.GetBrowserSessionAsync(HashCookie(cookieValue), cancellationToken)
            ?? throw new DeviceAuthException("invalid_browser_session", "Browser session is invalid or expired.");
        var now = DateTimeOffset.UtcNow;
        // An expiry equal to now already counts as expired.
        if (session.RevokedAt is not null || session.IdleExpiresAt <= now || session.AbsoluteExpiresAt <= now)
            throw new DeviceAuthException("invalid_browser_session", "Browser session is invalid or expired.");
        var message = BuildRequestCanonicalMessage(_serverAuthority.ServerIdentity, method, requestTarget, proof.TimestampMs, nonce, contentHash);
        var proofPublicKey = Base64Codec.Decode(session.ProofPublicKey);
        if (!PublicKeyAuth.VerifyDetached(signature, Encoding.UTF8.GetBytes(message), proofPublicKey))
            throw new DeviceAuthException("invalid_browser_proof", "Browser request proof is invalid.");
        var proofExpiry = DateTimeOffset.FromUnixTimeMilliseconds(proof.TimestampMs).Add(_options.BrowserProofClockSkew);
        // Claims are rebuilt from the stored session, carrying its account security, credential
        // and policy versions into the policy check.
        var claims = new DeviceAuthClaims(session.AccountId, session.PrincipalId, session.Product, [], "client", session.DeviceId, null, session.AccountSecurityVersion, session.CredentialVersion, session.PolicyVersion);
        var context = _policy.Authorize(claims, action);
        // Sliding expiry never passes the absolute limit: with 20 minutes of absolute lifetime
        // left and a 30-minute idle lifetime, idle expiry becomes the absolute expiry.
        var refreshedIdleExpiry = Min(now.Add(_options.BrowserSessionIdleLifetime), session.AbsoluteExpiresAt);
        // The session is read earlier without a lock, so this write reports InvalidSession when it
        // was revoked in between; any other result lets the context through.
        var authorized = await _database.TryAuthorizeBrowserSessionAsync(signature, proofExpiry, session.SessionIdHash, session.AccountId, now, refreshedIdleExpiry, cancellationToken);
        if (authorized == DeviceAuthDatabase.BrowserSessionAuthorizationWriteResult.ReplayedProof) throw new DeviceAuthException("replayed_browser_proof", "Browser request proof has already been used.");
        if (authorized == DeviceAuthDatabase.BrowserSessionAuthorizationWriteResult.InvalidSession) throw new DeviceAuthException("invalid_browser_session", "Browser session was revoked.");
        return context;
    }

    /// <summary>
    /// Revokes by cookie hash under the write lease; a blank reason is stored as "logout", and the
    /// database's boolean result is passed through.
    /// </summary>
    public async Task<bool> RevokeAsync(string cookieValue, string reason, CancellationToken cancellationToken = default)
    {
        using var writeLease = await EnterSqliteWriteScopeAsync(cancellationToken);
        return await _database.RevokeBrowserSessionAsync(HashCookie(cookieValue), string.IsNullOrWhiteSpace(reason) ? "logout" : reason.Trim(), cancellationToken);
    }

    private ValueTask<IDisposable> EnterSqliteWriteScopeAsync(CancellationToken cancellationToken)
    {
        // The provider name is compared case-insensitively; only "postgres" skips coordination,
        // and every other value serializes writes through the coordinator keyed by DatabasePath.
        return string.Equals(_options.DatabaseProvider, "postgres", StringComparison.OrdinalIgnoreCase)
            ? ValueTask.FromResult<IDisposable>(NoopLease.Instance)
            : SqliteDatabaseWriteCoordinator.EnterAsync(_options.DatabasePath, cancellationToken);
    }

    /// <summary>
    /// Base64 of SHA-256 over zero bytes, the ContentSha256 value for a request with an empty body.
    /// </summary>
    public static string EmptyContentSha256 { get; } = Base64Codec.Encode(SHA256.HashData(ReadOnlySpan<byte>.Empty));
    /// <summary>
    /// Each message starts with its own tag, so a signature for one flow cannot verify as another;
    /// numbers use invariant culture so the text matches on any server locale.
    /// </summary>
    public static string BuildOpenCanonicalMessage(string serverIdentity, long timestampMs, byte[] signingPublicKey, byte[] proofPublicKey) => string.Join('\n', "dramenex-auth-v3-browser-session", serverIdentity, timestampMs.ToString(CultureInfo.InvariantCulture), Base64Codec.Encode(signingPublicKey), Base64Codec.Encode(proofPublicKey));
    public static string BuildCreateAccountCanonicalMessage(string serverIdentity, string accountName, long timestampMs, byte[] signingPublicKey, byte[] keyExchangePublicKey, string recoveryCredentialId, byte[] recoveryPublicKey, int recoveryVersion) => string.Join('\n', "dramenex-auth-v3-create-account", serverIdentity, accountName, timestampMs.ToString(CultureInfo.InvariantCulture), Base64Codec.Encode(signingPublicKey), Base64Codec.Encode(keyExchangePublicKey), recoveryCredentialId, Base64Codec.Encode(recoveryPublicKey), recoveryVersion.ToString(CultureInfo.InvariantCulture));
    public static string BuildRecoveryCanonicalMessage(string serverIdentity, string accountId, string recoveryCredentialId, string challengeId, string challenge, byte[] signingPublicKey, byte[] keyExchangePublicKey, byte[] proofPublicKey, long sessionTimestampMs, bool revokeExistingSessions) => string.Join('\n', "dramenex-auth-v3-recover-account", serverIdentity, accountId, recoveryCredentialId, challengeId, challenge, Base64Codec.Encode(signingPublicKey), Base64Codec.Encode(keyExchangePublicKey), Base64Codec.Encode(proofPublicKey), sessionTimestampMs.ToString(CultureInfo.InvariantCulture), revokeExistingSessions ? "revoke-existing-sessions" : "preserve-existing-sessions");
    /// <summary>
    /// The method is trimmed and upper-cased, so "get " and "GET" sign identically; requestTarget
    /// is used exactly as given.
    /// </summary>
    public static string BuildRequestCanonicalMessage(string serverIdentity, string method, string requestTarget, long timestampMs, byte[] nonce, byte[] contentSha256) => string.Join('\n', "dramenex-auth-v3-browser-request", serverIdentity, method.Trim().ToUpperInvariant(), requestTarget, timestampMs.ToString(CultureInfo.InvariantCulture), Base64Codec.Encode(nonce), Base64Codec.Encode(contentSha256));
    /// <summary>
    /// The cookie is trimmed before hashing, giving a 64-character lowercase hex string that open,
    /// authorize and revoke all share.
    /// </summary>
    internal static string HashCookie(string cookieValue) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cookieValue.Trim()))).ToLowerInvariant();
    /// <summary>
    /// The window is symmetric: with a 5-minute skew, now = 1,000,000 ms and a timestamp of
    /// 1,400,000 ms differ by 400,000 &gt; 300,000 and are rejected; a difference of exactly
    /// 300,000 passes.
    /// </summary>
    private void VerifyTimestamp(long timestampMs, TimeSpan allowedSkew) { if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - timestampMs) > (long)allowedSkew.TotalMilliseconds) throw new DeviceAuthException("invalid_timestamp", "timestamp is outside the allowed clock skew."); }
    private static byte[] DecodeFixed(string value, int length, string field) => DecodeVariable(value, length, length, field);
    /// <summary>
    /// Null decodes as an empty string and fails the length check. The length exception is not a
    /// FormatException, so it passes the catch unchanged. Both failure kinds use the
    /// "invalid_browser_proof" code, whatever the field.
    /// </summary>
    private static byte[] DecodeVariable(string value, int minimum, int maximum, string field) { try { var result = Base64Codec.Decode(value?.Trim() ?? string.Empty); if (result.Length < minimum || result.Length > maximum) throw new DeviceAuthException("invalid_browser_proof", $"{field} has an invalid length."); return result; } catch (FormatException) { throw new DeviceAuthException("invalid_browser_proof", $"{field} must be base64url."); } }
    /// <summary>
    /// The value is trimmed before measuring, so null, empty and whitespace-only all fail, and the
    /// trimmed value is returned.
    /// </summary>
    private static string RequireIdentifier(string value, string field, int maxLength) { var result = value?.Trim(); if (string.IsNullOrEmpty(result) || result.Length > maxLength) throw new DeviceAuthException("invalid_request", $"{field} must contain 1 to {maxLength} characters."); return result; }
    /// <summary>
    /// On a tie the left value is returned.
    /// </summary>
    private static DateTimeOffset Min(DateTimeOffset left, DateTimeOffset right) => left <= right ? left : right;

    /// <summary>
    /// A shared lease whose Dispose does nothing, returned for the postgres provider so callers can
    /// always use a using declaration.
    /// </summary>
    private sealed class NoopLease : IDisposable
    {
        public static NoopLease Instance { get; } = new NoopLease();
        public void Dispose() { }
    }
}
