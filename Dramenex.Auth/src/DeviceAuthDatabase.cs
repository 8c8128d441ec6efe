using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Crypto;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Auth;

/// <summary>
/// Auth persistence over the cell database: accounts, principals, client devices, machines,
/// refresh sessions, replay registry, recovery, pairings, browser sessions and audit events.
/// Every call opens its own context from the factory, so the singleton is safe to share.
/// </summary>
public sealed partial class DeviceAuthDatabase(IDbContextFactory<CellDbContext> contexts)
{
    /// <summary>
    /// A recovery challenge lives 5 minutes: ExpiresAt = CreatedAt + 5 min.
    /// </summary>
    private static readonly TimeSpan RecoveryChallengeLifetime = TimeSpan.FromMinutes(5);

    /// <summary>
    /// DeviceId is the client device id for clients and the machine membership id for machines.
    /// </summary>
    public sealed record AuthenticatedPrincipal(string AccountId, string PrincipalId, string PrincipalKind, string? DeviceId);

    public sealed record RecoveryCredentialRecord(byte[] RecoveryPublicKey, int Version);

    public sealed record BrowserSessionRecord(
        string SessionIdHash, string AccountId, string PrincipalId, string DeviceId, string Product, string ProofPublicKey,
        int AccountSecurityVersion, int CredentialVersion, int PolicyVersion,
        DateTimeOffset IdleExpiresAt, DateTimeOffset AbsoluteExpiresAt, DateTimeOffset? RevokedAt);

    public enum BrowserSessionAuthorizationWriteResult { Authorized, ReplayedProof, InvalidSession }

    public sealed record DevicePairingRecord(
        string Id, string AccountId, string ApprovingDeviceId, string ClaimSecretHash, string State,
        string? SigningPublicKey, string? KeyExchangePublicKey, string? Product, string? Platform, string? Label,
        string? EnrolledDeviceId, string? EncryptedContentKey, DateTimeOffset CreatedAt, DateTimeOffset ExpiresAt);

    public sealed record MachinePairingRecord(
        string Id, string? AccountId, string? ApprovingDeviceId, string ClaimSecretHash, string State,
        string SigningPublicKey, string KeyExchangePublicKey, string? Platform, string? Label, string ProjectRoot,
        string? HostInstanceId, string? EnrolledMachineId, string? EncryptedContentKey, DateTimeOffset CreatedAt, DateTimeOffset ExpiresAt);

    /// <summary>32 random bytes as unpadded base64url; only its SHA-256 is stored.</summary>
    public static string CreateRefreshToken() => Base64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// 32 bytes give 44 base64 characters with one '='. Trimmed, that is 43 URL-safe characters.
    /// </summary>
    private static string Base64Url(byte[] value) =>
        Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// The prefix plus 32 hex digits without hyphens, e.g. "pcl_" followed by 32 characters.
    /// </summary>
    private static string NewId(string prefix) => prefix + Guid.NewGuid().ToString("N");

    /// <summary>Lowercase hex SHA-256, the form of every stored token hash.</summary>
    private static string HashToken(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    private async Task<CellDbContext> OpenAsync(CancellationToken cancellationToken) =>
        await contexts.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

    // ---- replay registry -------------------------------------------------------------------

    /// <summary>
    /// Records a signature until <paramref name="expiresAt"/>; false when it was seen before.
    /// Entries past their expiry are purged on the way.
    /// </summary>
    public async Task<bool> TryRegisterSignatureAsync(byte[] signature, DateTimeOffset expiresAt, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        return await TryRegisterSignatureAsync(db, signature, expiresAt, cancellationToken);
    }

    /// <summary>
    /// Uses the caller's context, so the nonce row is written by this method's own save.
    /// </summary>
    private static async Task<bool> TryRegisterSignatureAsync(CellDbContext db, byte[] signature, DateTimeOffset expiresAt, CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow;
        // The SHA-256 is stored rather than the signature, so every key is 44 characters whatever
        // the signature length.
        var hash = Convert.ToBase64String(SHA256.HashData(signature));
        // Times are stored as fixed-width UTC round-trip text, so the text comparison orders them.
        await db.AuthSignatureNonces.Where(n => n.ExpiresAt <= now).ExecuteDeleteAsync(cancellationToken);
        // Check-then-insert. A registration racing in between surfaces as a DbUpdateException
        // below and also counts as already seen.
        if (await db.AuthSignatureNonces.AnyAsync(n => n.SignatureHash == hash, cancellationToken)) return false;
        db.AuthSignatureNonces.Add(new CellAuthSignatureNonce
        {
            SignatureHash = hash,
            CreatedAt = now,
            ExpiresAt = expiresAt > now ? expiresAt : now.AddSeconds(1),
        });
        try
        {
            await db.SaveChangesAsync(cancellationToken);
            return true;
        }
        catch (DbUpdateException)
        {
            return false;
        }
    }

    // ---- principals and tokens ---------------------------------------------------------------

    public async Task<AuthenticatedPrincipal?> AuthenticatePrincipalAsync(byte[] signingPublicKey, string principalKind, string? label, CancellationToken cancellationToken)
    {
        // Stored keys are Base64Codec text, so the raw key is encoded before comparing.
        var key = Base64Codec.Encode(signingPublicKey);
        await using var db = await OpenAsync(cancellationToken);
        var principal = await db.AuthPrincipals
            .Include(p => p.ClientDevice)
            .Include(p => p.MachineMembership)
            .SingleOrDefaultAsync(p => p.SigningPublicKey == key && p.Kind == principalKind && p.RevokedAt == null, cancellationToken);
        if (principal is null) return null;
        principal.LastSeenAt = DateTimeOffset.UtcNow;
        // A blank label leaves the stored label unchanged. Labels apply only to client devices,
        // never to machines.
        var cleanLabel = string.IsNullOrWhiteSpace(label) ? null : label.Trim();
        if (cleanLabel is not null && principal.ClientDevice is { } device) device.Label = cleanLabel;
        // Saves on every authentication to record LastSeenAt.
        await db.SaveChangesAsync(cancellationToken);
        return new AuthenticatedPrincipal(
            principal.AccountId,
            principal.Id,
            principal.Kind,
            principal.ClientDevice?.Id ?? principal.MachineMembership?.Id);
    }

    public async Task<DeviceAuthClaims?> GetPrincipalClaimsAsync(string accountId, string principalId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var principal = await db.AuthPrincipals
            .Include(p => p.Account)
            .Include(p => p.ClientDevice)
            .Include(p => p.MachineMembership)
            .SingleOrDefaultAsync(p => p.AccountId == accountId && p.Id == principalId && p.RevokedAt == null, cancellationToken);
        // Returns null for a revoked or unknown principal, or one without its account row.
        if (principal?.Account is null) return null;
        string product;
        // A client needs its device row for the product. Machines always get the daemon product,
        // and any other kind yields no claims.
        if (principal.Kind == DevicePrincipalKinds.Client && principal.ClientDevice is not null) product = principal.ClientDevice.Product;
        else if (principal.Kind == DevicePrincipalKinds.Machine) product = PairingProducts.DramenexDaemon;
        else return null;
        return new DeviceAuthClaims(
            principal.AccountId,
            principal.Id,
            product,
            DeviceAuthScopes.ForProduct(product),
            principal.Kind,
            principal.ClientDevice?.Id,
            principal.MachineMembership?.Id,
            principal.Account.SecurityVersion,
            principal.CredentialVersion,
            principal.Account.PolicyVersion,
            ApplicationId: RegisteredApplications.ResolveId(product));
    }

    /// <summary>
    /// A token stays valid only while its principal is unrevoked and the account-security,
    /// credential and policy versions it was issued under are still current.
    /// </summary>
    public bool IsPrincipalActive(DeviceAuthClaims claims)
    {
        // Synchronous; opens its own context. The query does not filter on revocation; the pattern
        // below rejects a revoked principal.
        using var db = contexts.CreateDbContext();
        var principal = db.AuthPrincipals.Include(p => p.Account)
            .SingleOrDefault(p => p.AccountId == claims.AccountId && p.Id == claims.PrincipalId);
        // Any of the three versions moving on makes every token issued earlier inactive. Example:
        // a security-version bump during recovery.
        return principal is { RevokedAt: null, Account: not null } &&
            principal.CredentialVersion == claims.CredentialVersion &&
            principal.Account.SecurityVersion == claims.AccountSecurityVersion &&
            principal.Account.PolicyVersion == claims.PolicyVersion;
    }

    /// <summary>
    /// True when a live Workflow Creator activation of the principal bound this DPoP key. The
    /// activation stores the key as an Ed25519 JWK, whose x member is compared with the raw key.
    /// </summary>
    public bool IsWorkflowDpopKeyBound(string accountId, string principalId, byte[] dpopPublicKey)
    {
        // Activation expiry is stored as Unix milliseconds, so now is taken in the same unit.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        using var db = contexts.CreateDbContext();
        var bound = db.WorkflowCreatorActivations
            .Where(a => a.AccountId == accountId && a.WorkflowPrincipalId == principalId && a.RevokedAt == null && a.ExpiresAt > now)
            .Select(a => a.WorkflowDpopPublicKey)
            .ToList();
        // FixedTimeEquals returns false for keys of different length. An activation whose JWK does
        // not parse is skipped.
        return bound.Any(jwk => JwkPublicKey(jwk) is { } key && CryptographicOperations.FixedTimeEquals(key, dpopPublicKey));
    }

    private static byte[]? JwkPublicKey(string jwk)
    {
        try
        {
            using var document = JsonDocument.Parse(jwk);
            var x = document.RootElement.GetProperty("x").GetString() ?? string.Empty;
            // Converts base64url to standard base64 and re-pads it. A 32-byte Ed25519 key is 43
            // characters: (4 - 43 % 4) % 4 = 1, so one '=' is added.
            var standard = x.Replace('-', '+').Replace('_', '/').TrimEnd('=');
            return Convert.FromBase64String(standard.PadRight(standard.Length + (4 - standard.Length % 4) % 4, '='));
        }
        catch (Exception ex) when (ex is JsonException or FormatException or KeyNotFoundException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only the token's hash is stored. Each stored token starts a new family that later rotations
    /// carry forward.
    /// </summary>
    public async Task StoreRefreshTokenAsync(string accountId, string principalId, string refreshToken, string dpopJkt, DateTimeOffset expiresAt, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        db.RefreshSessions.Add(new CellRefreshSession
        {
            AccountId = accountId,
            PrincipalId = principalId,
            TokenHash = HashToken(refreshToken),
            DpopJkt = dpopJkt,
            FamilyId = NewId("fam_"),
            IssuedAt = DateTimeOffset.UtcNow,
            ExpiresAt = expiresAt,
        });
        await db.SaveChangesAsync(cancellationToken);
    }

    private static async Task<CellRefreshSession?> FindActiveRefreshAsync(CellDbContext db, string refreshToken, CancellationToken cancellationToken)
    {
        var hash = HashToken(refreshToken);
        var session = await db.RefreshSessions.SingleOrDefaultAsync(s => s.TokenHash == hash, cancellationToken);
        // A used, revoked or expired row is not returned. ExpiresAt equal to now already counts as
        // expired.
        return session is { ConsumedAt: null, RevokedAt: null } && session.ExpiresAt > DateTimeOffset.UtcNow ? session : null;
    }

    public async Task<string?> GetRefreshTokenDpopJktAsync(string refreshToken, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        return (await FindActiveRefreshAsync(db, refreshToken, cancellationToken))?.DpopJkt;
    }

    /// <summary>
    /// Consumes the refresh token and issues its successor in the same family and DPoP binding.
    /// Null when the token is unknown, used, revoked or expired, or its principal is gone.
    /// </summary>
    public async Task<(DeviceAuthClaims Claims, string RefreshToken)?> RotateRefreshTokenAsync(string refreshToken, DateTimeOffset expiresAt, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var current = await FindActiveRefreshAsync(db, refreshToken, cancellationToken);
        if (current is null) return null;
        // Claims are read through a separate context. A principal revoked since the token was
        // issued ends rotation here.
        var claims = await GetPrincipalClaimsAsync(current.AccountId, current.PrincipalId, cancellationToken);
        if (claims is null) return null;
        var next = CreateRefreshToken();
        var now = DateTimeOffset.UtcNow;
        db.RefreshSessions.Add(new CellRefreshSession
        {
            AccountId = current.AccountId,
            PrincipalId = current.PrincipalId,
            TokenHash = HashToken(next),
            DpopJkt = current.DpopJkt,
            FamilyId = current.FamilyId,
            IssuedAt = now,
            ExpiresAt = expiresAt,
        });
        // The old row is consumed and linked to its successor by hash in the same save as the
        // insert. A concurrency conflict returns null without handing out the new token.
        current.ConsumedAt = now;
        current.ReplacedByTokenHash = HashToken(next);
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateConcurrencyException)
        {
            return null;
        }
        // The claims carry the family's DPoP thumbprint, so the new access token stays bound to
        // the same key.
        return (claims with { DpopJwkThumbprint = current.DpopJkt }, next);
    }

    // ---- accounts and recovery ---------------------------------------------------------------

    private static (CellAuthPrincipal Principal, CellClientDevice Device) AddClient(
        CellDbContext db, string accountId, byte[] signingKey, byte[] exchangeKey, string product, string? label, DateTimeOffset now)
        => AddClient(db, accountId, Base64Codec.Encode(signingKey), Base64Codec.Encode(exchangeKey), product, null, label, now);

    /// <summary>
    /// Adds the principal and its device to the context without saving; the caller's save enrolls
    /// both. Labels are trimmed, and a blank one becomes null.
    /// </summary>
    private static (CellAuthPrincipal Principal, CellClientDevice Device) AddClient(
        CellDbContext db, string accountId, string signingKey, string exchangeKey, string product, string? platform, string? label, DateTimeOffset now)
    {
        var principal = new CellAuthPrincipal
        {
            Id = NewId("prn_"),
            AccountId = accountId,
            Kind = DevicePrincipalKinds.Client,
            SigningPublicKey = signingKey,
            KeyExchangePublicKey = exchangeKey,
            CreatedAt = now,
            LastSeenAt = now,
        };
        var device = new CellClientDevice
        {
            Id = NewId("dev_"),
            AccountId = accountId,
            PrincipalId = principal.Id,
            PrincipalKind = DevicePrincipalKinds.Client,
            Product = product,
            Platform = platform,
            Label = string.IsNullOrWhiteSpace(label) ? null : label.Trim(),
        };
        db.AuthPrincipals.Add(principal);
        db.ClientDevices.Add(device);
        return (principal, device);
    }

    /// <summary>
    /// Nothing is saved here. Account, recovery credential and first client go in with the caller's
    /// single save.
    /// </summary>
    private static (CellAuthPrincipal Principal, CellClientDevice Device) AddAccount(
        CellDbContext db, string accountName, byte[] signingKey, byte[] exchangeKey, string recoveryCredentialId,
        byte[] recoveryKey, int recoveryVersion, string product, string? label, DateTimeOffset now)
    {
        var account = new CellAccount { Id = NewId("acct_"), DisplayName = accountName, CreatedAt = now };
        db.Accounts.Add(account);
        db.RecoveryCredentials.Add(new CellRecoveryCredential
        {
            Id = recoveryCredentialId,
            AccountId = account.Id,
            SigningPublicKey = Base64Codec.Encode(recoveryKey),
            Version = recoveryVersion,
            CreatedAt = now,
        });
        return AddClient(db, account.Id, signingKey, exchangeKey, product, label, now);
    }

    public async Task<(string AccountId, string PrincipalId, string DeviceId)> CreateAccountAsync(
        string accountName, byte[] signingKey, byte[] exchangeKey, string recoveryCredentialId, byte[] recoveryKey,
        int recoveryVersion, string product, string? label, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var (principal, device) = AddAccount(db, accountName, signingKey, exchangeKey, recoveryCredentialId, recoveryKey, recoveryVersion, product, label, DateTimeOffset.UtcNow);
        // One save creates account, recovery credential and first client together. A duplicate key
        // fails all of them as enrollment_conflict.
        await SaveEnrollmentAsync(db, cancellationToken);
        return (principal.AccountId, principal.Id, device.Id);
    }

    /// <summary>A key that is already enrolled fails the unique indexes; that is reported, not thrown raw.</summary>
    private static async Task SaveEnrollmentAsync(CellDbContext db, CancellationToken cancellationToken)
    {
        // Every DbUpdateException becomes enrollment_conflict, with the provider's inner message
        // appended.
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException ex)
        {
            throw new DeviceAuthException("enrollment_conflict", "A key in this request is already enrolled. " + ex.InnerException?.Message);
        }
    }

    public async Task<RecoveryChallengeResponse> CreateRecoveryChallengeAsync(string accountId, string recoveryCredentialId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        // A revoked or foreign recovery credential cannot start a challenge.
        if (!await db.RecoveryCredentials.AnyAsync(c => c.AccountId == accountId && c.Id == recoveryCredentialId && c.RevokedAt == null, cancellationToken))
            throw new DeviceAuthException("recovery_not_available", "Recovery is not available for this account.");
        var now = DateTimeOffset.UtcNow;
        var challenge = new CellRecoveryChallenge
        {
            Id = NewId("rch_"),
            AccountId = accountId,
            RecoveryCredentialId = recoveryCredentialId,
            Value = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
            CreatedAt = now,
            ExpiresAt = now.Add(RecoveryChallengeLifetime),
        };
        db.RecoveryChallenges.Add(challenge);
        await db.SaveChangesAsync(cancellationToken);
        // The expiry is returned as Unix milliseconds.
        return new RecoveryChallengeResponse(challenge.Id, challenge.Value, challenge.ExpiresAt.ToUnixTimeMilliseconds());
    }

    private static async Task<CellRecoveryChallenge?> FindOpenChallengeAsync(CellDbContext db, string challengeId, string accountId, string recoveryCredentialId, CancellationToken cancellationToken)
    {
        var challenge = await db.RecoveryChallenges.SingleOrDefaultAsync(c => c.Id == challengeId && c.AccountId == accountId && c.RecoveryCredentialId == recoveryCredentialId, cancellationToken);
        // A consumed challenge, or one whose ExpiresAt has been reached, is not open.
        return challenge is { ConsumedAt: null } && challenge.ExpiresAt > DateTimeOffset.UtcNow ? challenge : null;
    }

    public async Task<string?> GetRecoveryChallengeAsync(string challengeId, string accountId, string recoveryCredentialId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        return (await FindOpenChallengeAsync(db, challengeId, accountId, recoveryCredentialId, cancellationToken))?.Value;
    }

    public async Task<RecoveryCredentialRecord?> GetRecoveryCredentialAsync(string accountId, string recoveryCredentialId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var credential = await db.RecoveryCredentials.SingleOrDefaultAsync(c => c.AccountId == accountId && c.Id == recoveryCredentialId && c.RevokedAt == null, cancellationToken);
        return credential is null ? null : new RecoveryCredentialRecord(Base64Codec.Decode(credential.SigningPublicKey), credential.Version);
    }

    /// <summary>Consumes the challenge; a challenge used or expired in the meantime is refused.</summary>
    private static async Task ConsumeChallengeAsync(CellDbContext db, string accountId, string recoveryCredentialId, string challengeId, CancellationToken cancellationToken)
    {
        var challenge = await FindOpenChallengeAsync(db, challengeId, accountId, recoveryCredentialId, cancellationToken)
            ?? throw new DeviceAuthException("invalid_recovery_challenge", "Recovery challenge is invalid, expired, or already used.");
        // Only marks the tracked row. The consumption is stored with the caller's next save,
        // together with whatever that save enrolls.
        challenge.ConsumedAt = DateTimeOffset.UtcNow;
    }

    public async Task<(string PrincipalId, string DeviceId)> CompleteRecoveryAsync(
        string accountId, string recoveryCredentialId, string challengeId, byte[] signingKey, byte[] exchangeKey,
        string product, string? label, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        await ConsumeChallengeAsync(db, accountId, recoveryCredentialId, challengeId, cancellationToken);
        var (principal, device) = AddClient(db, accountId, signingKey, exchangeKey, product, label, DateTimeOffset.UtcNow);
        // Challenge consumption and enrollment share this save. On an enrollment conflict neither
        // is stored and the challenge stays open.
        await SaveEnrollmentAsync(db, cancellationToken);
        return (principal.Id, device.Id);
    }

    /// <summary>Replaces the account's recovery key; the version must move forward.</summary>
    public async Task<bool> RotateRecoveryAsync(string accountId, string recoveryCredentialId, byte[] recoveryKey, int recoveryVersion, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var credentials = await db.RecoveryCredentials.Where(c => c.AccountId == accountId).ToListAsync(cancellationToken);
        // The new version must exceed every stored version, revoked ones included, and the id must
        // be unused. Example: with versions 1 and 2 stored, 3 is accepted and 2 is refused.
        if (credentials.Any(c => c.Version >= recoveryVersion || c.Id == recoveryCredentialId)) return false;
        var now = DateTimeOffset.UtcNow;
        // All live credentials are revoked and saved before the new one is added.
        foreach (var credential in credentials.Where(c => c.RevokedAt is null)) credential.RevokedAt = now;
        await db.SaveChangesAsync(cancellationToken);
        db.RecoveryCredentials.Add(new CellRecoveryCredential
        {
            Id = recoveryCredentialId,
            AccountId = accountId,
            SigningPublicKey = Base64Codec.Encode(recoveryKey),
            Version = recoveryVersion,
            CreatedAt = now,
        });
        await SaveEnrollmentAsync(db, cancellationToken);
        return true;
    }

    public async Task<string?> GetAccountDisplayNameAsync(string accountId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        return await db.Accounts.Where(a => a.Id == accountId).Select(a => a.DisplayName).SingleOrDefaultAsync(cancellationToken);
    }

    // ---- devices and machines ----------------------------------------------------------------

    public async Task<DeviceMeResponse?> GetDeviceAsync(string accountId, string deviceId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var device = await db.ClientDevices.Include(d => d.Principal)
            .SingleOrDefaultAsync(d => d.AccountId == accountId && d.Id == deviceId, cancellationToken);
        // A revoked device principal is reported as not found.
        if (device?.Principal is not { RevokedAt: null } principal) return null;
        return new DeviceMeResponse(accountId, principal.Id, device.Id, device.Product, device.Label ?? string.Empty,
            DeviceAuthScopes.ForProduct(device.Product), principal.LastSeenAt?.ToUnixTimeMilliseconds());
    }

    public async Task<IReadOnlyList<DeviceListItem>> ListDevicesAsync(string accountId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        // Revoked devices are listed too, carrying their RevokedAt.
        var devices = await db.ClientDevices.Include(d => d.Principal).Where(d => d.AccountId == accountId).ToListAsync(cancellationToken);
        return devices
            .OrderBy(d => d.Principal!.CreatedAt)
            .Select(d => new DeviceListItem(d.Id, d.Product, d.Label, d.Principal!.CreatedAt.ToUnixTimeMilliseconds(),
                d.Principal.LastSeenAt?.ToUnixTimeMilliseconds(), d.Principal.RevokedAt?.ToUnixTimeMilliseconds(), false))
            .ToArray();
    }

    public async Task<IReadOnlyList<MachineListItem>> ListMachinesAsync(string accountId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var machines = await db.MachineMemberships.Include(m => m.Principal).Where(m => m.AccountId == accountId).ToListAsync(cancellationToken);
        // Sorting runs in memory after loading. Machines without a priority sort after all
        // prioritised ones; ties go by principal creation time.
        return machines
            .Where(m => m.Principal is { RevokedAt: null })
            .OrderBy(m => m.Priority ?? int.MaxValue).ThenBy(m => m.Principal!.CreatedAt)
            .Select(m => new MachineListItem(m.Id, m.PrincipalId, m.Label ?? string.Empty, m.Principal!.CreatedAt.ToUnixTimeMilliseconds(),
                m.Principal.LastSeenAt?.ToUnixTimeMilliseconds(), null, m.ProjectRoot, m.Priority, m.Platform ?? string.Empty,
                m.CapabilitiesJson, m.Principal.SigningPublicKey, m.Principal.KeyExchangePublicKey, m.HostInstanceId))
            .ToArray();
    }

    private static Task<CellMachineMembership?> FindMachineAsync(CellDbContext db, string accountId, string machineId, CancellationToken cancellationToken) =>
        db.MachineMemberships.Include(m => m.Principal)
            .SingleOrDefaultAsync(m => m.AccountId == accountId && m.Id == machineId && m.Principal!.RevokedAt == null, cancellationToken);

    /// <summary>The key-exchange public key of a live client device or machine of the account; null when there is none.</summary>
    public async Task<string?> GetPeerExchangePublicKeyAsync(string accountId, string peerKind, string peerId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        // An unknown peer kind yields null without querying.
        return peerKind switch
        {
            DevicePrincipalKinds.Client => await db.ClientDevices
                .Where(d => d.AccountId == accountId && d.Id == peerId && d.Principal!.RevokedAt == null)
                .Select(d => d.Principal!.KeyExchangePublicKey).SingleOrDefaultAsync(cancellationToken),
            DevicePrincipalKinds.Machine => await db.MachineMemberships
                .Where(m => m.AccountId == accountId && m.Id == peerId && m.Principal!.RevokedAt == null)
                .Select(m => m.Principal!.KeyExchangePublicKey).SingleOrDefaultAsync(cancellationToken),
            _ => null,
        };
    }

    public async Task<bool> MachineBelongsToAccountAsync(string accountId, string machineId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        return await FindMachineAsync(db, accountId, machineId, cancellationToken) is not null;
    }

    /// <summary>Gives each listed machine its list position as priority; false if one is not the account's.</summary>
    public async Task<bool> SetMachinePriorityOrderAsync(string accountId, IReadOnlyList<string> machineIds, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var machines = await db.MachineMemberships.Include(m => m.Principal)
            .Where(m => m.AccountId == accountId && machineIds.Contains(m.Id) && m.Principal!.RevokedAt == null)
            .ToListAsync(cancellationToken);
        // A missing, revoked or foreign id leaves fewer rows than distinct ids, and nothing is
        // saved. Duplicate ids count once.
        if (machines.Count != machineIds.Distinct(StringComparer.Ordinal).Count()) return false;
        // Priority is the first position in the list. Example: ["b", "a", "b"] gives b = 0 and a =
        // 1. Unlisted machines keep their priority.
        foreach (var machine in machines) machine.Priority = machineIds.ToList().IndexOf(machine.Id);
        await db.SaveChangesAsync(cancellationToken);
        return true;
    }

    public async Task<bool> UpdateMachineSettingsAsync(string accountId, string machineId, string? displayName, string? projectRoot, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var machine = await FindMachineAsync(db, accountId, machineId, cancellationToken);
        if (machine is null) return false;
        // A blank value leaves the field unchanged; given values are trimmed.
        if (!string.IsNullOrWhiteSpace(displayName)) machine.Label = displayName.Trim();
        if (!string.IsNullOrWhiteSpace(projectRoot)) machine.ProjectRoot = projectRoot.Trim();
        await db.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// <summary>Revokes a principal with its refresh and browser sessions.</summary>
    private static async Task RevokePrincipalAsync(CellDbContext db, CellAuthPrincipal principal, DateTimeOffset now, CancellationToken cancellationToken)
    {
        // Only marks the tracked rows; the caller saves. Principal, refresh sessions and browser
        // sessions all share one revocation time.
        principal.RevokedAt = now;
        foreach (var session in await db.RefreshSessions.Where(s => s.AccountId == principal.AccountId && s.PrincipalId == principal.Id && s.RevokedAt == null).ToListAsync(cancellationToken))
            session.RevokedAt = now;
        foreach (var session in await db.BrowserSessions.Where(s => s.AccountId == principal.AccountId && s.PrincipalId == principal.Id && s.RevokedAt == null).ToListAsync(cancellationToken))
        {
            session.RevokedAt = now;
            session.RevocationReason = "principal-revoked";
        }
    }

    public async Task<bool> RevokeDeviceAsync(string accountId, string deviceId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var device = await db.ClientDevices.Include(d => d.Principal).SingleOrDefaultAsync(d => d.AccountId == accountId && d.Id == deviceId, cancellationToken);
        if (device?.Principal is not { RevokedAt: null } principal) return false;
        await RevokePrincipalAsync(db, principal, DateTimeOffset.UtcNow, cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
        return true;
    }

    public async Task<bool> RevokeMachineAsync(string accountId, string machineId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var machine = await FindMachineAsync(db, accountId, machineId, cancellationToken);
        if (machine is null) return false;
        await RevokePrincipalAsync(db, machine.Principal!, DateTimeOffset.UtcNow, cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// <summary>Revokes every other live machine of the account that runs on the same host instance.</summary>
    public async Task ReconcileHostInstanceMachinesAsync(string accountId, string hostInstanceId, string keepMachineId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var now = DateTimeOffset.UtcNow;
        // keepMachineId is excluded. All revocations share one time and one save.
        foreach (var machine in await db.MachineMemberships.Include(m => m.Principal)
            .Where(m => m.AccountId == accountId && m.HostInstanceId == hostInstanceId && m.Id != keepMachineId && m.Principal!.RevokedAt == null)
            .ToListAsync(cancellationToken))
            await RevokePrincipalAsync(db, machine.Principal!, now, cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task<string?> FindActiveMachineForHostInstanceAsync(string accountId, string hostInstanceId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        return await db.MachineMemberships
            .Where(m => m.AccountId == accountId && m.HostInstanceId == hostInstanceId && m.Principal!.RevokedAt == null)
            .Select(m => m.Id).FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>The replacement takes the replaced machine's place in the order; the replaced one is revoked.</summary>
    public async Task<bool> ReplaceBundledLocalMachineAsync(string accountId, string replacedMachineId, string replacementMachineId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var replaced = await FindMachineAsync(db, accountId, replacedMachineId, cancellationToken);
        var replacement = await FindMachineAsync(db, accountId, replacementMachineId, cancellationToken);
        if (replaced is null || replacement is null || replaced.Id == replacement.Id) return false;
        // The replacement keeps its own priority if it already has one.
        replacement.Priority ??= replaced.Priority;
        await RevokePrincipalAsync(db, replaced.Principal!, DateTimeOffset.UtcNow, cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
        return true;
    }

    public async Task<bool> RenameDeviceAsync(string accountId, string deviceId, string? label, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var device = await db.ClientDevices.Include(d => d.Principal).SingleOrDefaultAsync(d => d.AccountId == accountId && d.Id == deviceId, cancellationToken);
        if (device?.Principal is not { RevokedAt: null }) return false;
        // The label is stored as given, without trimming, and null is allowed.
        device.Label = label;
        await db.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// <summary>A null token or provider clears the push registration.</summary>
    public async Task<bool> SetDevicePushTokenAsync(string accountId, string deviceId, string? token, string? provider, CancellationToken cancellationToken)
    {
        // An unknown provider is refused before any lookup, but only when both token and provider
        // are given.
        if (token is not null && provider is not null && provider is not ("fcm" or "apns" or "expo")) return false;
        await using var db = await OpenAsync(cancellationToken);
        var device = await db.ClientDevices.Include(d => d.Principal).SingleOrDefaultAsync(d => d.AccountId == accountId && d.Id == deviceId, cancellationToken);
        if (device?.Principal is not { RevokedAt: null }) return false;
        // Token, provider and timestamp are set or cleared together, so a half registration is
        // never stored.
        var clear = token is null || provider is null;
        device.PushToken = clear ? null : token;
        device.PushProvider = clear ? null : provider;
        device.PushUpdatedAt = clear ? null : DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
        return true;
    }

    public async Task<IReadOnlyList<DevicePushTarget>> ListPushTargetsAsync(string accountId, IReadOnlyCollection<string> deviceIds, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        return await db.ClientDevices
            .Where(d => d.AccountId == accountId && deviceIds.Contains(d.Id) && d.PushToken != null && d.Principal!.RevokedAt == null)
            .Select(d => new DevicePushTarget(d.Id, d.PushToken!, d.PushProvider!))
            .ToListAsync(cancellationToken);
    }

    // ---- device pairing ----------------------------------------------------------------------

    private static DevicePairingRecord ToRecord(CellDevicePairing p) => new(
        p.Id, p.AccountId, p.ApprovingDeviceId, p.ClaimSecretHash, p.State, p.SigningPublicKey, p.KeyExchangePublicKey,
        p.Product, p.Platform, p.Label, p.EnrolledDeviceId, p.EncryptedContentKey, p.CreatedAt, p.ExpiresAt);

    public async Task<DevicePairingRecord> CreateDevicePairingAsync(string accountId, string approvingDeviceId, byte[] claimSecretHash, DateTimeOffset expiresAt, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var pairing = new CellDevicePairing
        {
            Id = NewId("pair_"),
            AccountId = accountId,
            ApprovingDeviceId = approvingDeviceId,
            ClaimSecretHash = Convert.ToBase64String(claimSecretHash),
            State = "waiting",
            CreatedAt = DateTimeOffset.UtcNow,
            ExpiresAt = expiresAt,
        };
        db.DevicePairings.Add(pairing);
        await db.SaveChangesAsync(cancellationToken);
        return ToRecord(pairing);
    }

    public async Task<DevicePairingRecord?> GetDevicePairingAsync(string pairingId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        // Read-only snapshot; changes to it are never saved.
        var pairing = await db.DevicePairings.AsNoTracking().SingleOrDefaultAsync(p => p.Id == pairingId, cancellationToken);
        return pairing is null ? null : ToRecord(pairing);
    }

    /// <summary>Only a waiting pairing can be claimed; false when another claim came first.</summary>
    public async Task<bool> ClaimDevicePairingAsync(string pairingId, string signingPublicKey, string keyExchangePublicKey, string product, string? platform, string? label, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        // The state condition is part of the UPDATE. Of concurrent claims only one changes a row
        // and sees 1.
        var updated = await db.DevicePairings
            .Where(p => p.Id == pairingId && p.State == "waiting")
            .ExecuteUpdateAsync(set => set
                .SetProperty(p => p.State, "claimed")
                .SetProperty(p => p.SigningPublicKey, signingPublicKey)
                .SetProperty(p => p.KeyExchangePublicKey, keyExchangePublicKey)
                .SetProperty(p => p.Product, product)
                .SetProperty(p => p.Platform, platform)
                .SetProperty(p => p.Label, label), cancellationToken);
        return updated == 1;
    }

    /// <summary>Enrolls the claimed keys as a new client device of the account and approves the pairing.</summary>
    public async Task CompleteDevicePairingAsync(DevicePairingRecord record, string encryptedContentKey, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        // Only a claimed pairing completes. Claiming stored the keys and product that the
        // null-forgiving reads below rely on.
        var pairing = await db.DevicePairings.SingleOrDefaultAsync(p => p.Id == record.Id && p.State == "claimed", cancellationToken)
            ?? throw new DevicePairingException("pairing_not_claimed", "The new device has not claimed this pairing.");
        var now = DateTimeOffset.UtcNow;
        var (_, device) = AddClient(db, pairing.AccountId, pairing.SigningPublicKey!, pairing.KeyExchangePublicKey!, pairing.Product!, pairing.Platform, pairing.Label, now);
        // Enrollment is saved before the pairing is approved. A key conflict throws and leaves the
        // pairing claimed.
        await SaveEnrollmentAsync(db, cancellationToken);
        pairing.State = "approved";
        pairing.ConsumedAt = now;
        pairing.EnrolledDeviceId = device.Id;
        pairing.EncryptedContentKey = encryptedContentKey;
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task<bool> CancelDevicePairingAsync(string pairingId, string accountId, string approvingDeviceId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var pairing = await db.DevicePairings.SingleOrDefaultAsync(p => p.Id == pairingId && p.AccountId == accountId && p.ApprovingDeviceId == approvingDeviceId, cancellationToken);
        // Only the approving device of the same account can cancel. Finished pairings stay as they
        // are.
        if (pairing is null || pairing.State is not ("waiting" or "claimed")) return false;
        pairing.State = "cancelled";
        pairing.ConsumedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
        return true;
    }

    public async Task ExpireDevicePairingAsync(string pairingId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var pairing = await db.DevicePairings.SingleOrDefaultAsync(p => p.Id == pairingId, cancellationToken);
        // Already finished pairings are left alone, so a late expiry cannot override approval or
        // cancellation.
        if (pairing is null || pairing.State is not ("waiting" or "claimed")) return;
        pairing.State = "expired";
        var now = DateTimeOffset.UtcNow;
        // ConsumedAt is never earlier than the pairing's expiry. Example: expiring 2 min early
        // stores ExpiresAt itself.
        pairing.ConsumedAt = now > pairing.ExpiresAt ? now : pairing.ExpiresAt;
        await db.SaveChangesAsync(cancellationToken);
    }

    // ---- machine pairing ---------------------------------------------------------------------

    private static MachinePairingRecord ToRecord(CellMachinePairing p) => new(
        p.Id, p.AccountId, p.ApprovingDeviceId, p.ClaimSecretHash, p.State, p.SigningPublicKey, p.KeyExchangePublicKey,
        p.Platform, p.Label, p.ProjectRoot, p.HostInstanceId, p.EnrolledMachineId, p.EncryptedContentKey, p.CreatedAt, p.ExpiresAt);

    public async Task<MachinePairingRecord> CreateMachinePairingAsync(
        byte[] claimSecretHash, string signingPublicKey, string keyExchangePublicKey, string? platform, string? label,
        string projectRoot, string? hostInstanceId, DateTimeOffset expiresAt, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        // The pairing is created without an account; the account and approving device are set when
        // it is claimed.
        var pairing = new CellMachinePairing
        {
            Id = NewId("mpair_"),
            ClaimSecretHash = Convert.ToBase64String(claimSecretHash),
            SigningPublicKey = signingPublicKey,
            KeyExchangePublicKey = keyExchangePublicKey,
            Platform = platform,
            Label = label,
            ProjectRoot = projectRoot,
            HostInstanceId = hostInstanceId,
            State = "waiting",
            CreatedAt = DateTimeOffset.UtcNow,
            ExpiresAt = expiresAt,
        };
        db.MachinePairings.Add(pairing);
        await db.SaveChangesAsync(cancellationToken);
        return ToRecord(pairing);
    }

    public async Task<MachinePairingRecord?> GetMachinePairingAsync(string pairingId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var pairing = await db.MachinePairings.AsNoTracking().SingleOrDefaultAsync(p => p.Id == pairingId, cancellationToken);
        return pairing is null ? null : ToRecord(pairing);
    }

    public async Task<bool> ClaimMachinePairingAsync(string pairingId, string accountId, string approvingDeviceId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        // Binds account and approving device in the same conditional UPDATE. Only one claimer can
        // win.
        var updated = await db.MachinePairings
            .Where(p => p.Id == pairingId && p.State == "waiting")
            .ExecuteUpdateAsync(set => set
                .SetProperty(p => p.State, "claimed")
                .SetProperty(p => p.AccountId, accountId)
                .SetProperty(p => p.ApprovingDeviceId, approvingDeviceId), cancellationToken);
        return updated == 1;
    }

    /// <summary>Enrolls the pairing's keys as a machine principal and membership of the claiming account.</summary>
    public async Task CompleteMachinePairingAsync(MachinePairingRecord record, string encryptedContentKey, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var pairing = await db.MachinePairings.SingleOrDefaultAsync(p => p.Id == record.Id && p.State == "claimed", cancellationToken)
            ?? throw new DevicePairingException("pairing_not_claimed", "The machine has not been claimed for this account.");
        var now = DateTimeOffset.UtcNow;
        var principal = new CellAuthPrincipal
        {
            Id = NewId("prn_"),
            AccountId = pairing.AccountId!,
            Kind = DevicePrincipalKinds.Machine,
            SigningPublicKey = pairing.SigningPublicKey,
            KeyExchangePublicKey = pairing.KeyExchangePublicKey,
            CreatedAt = now,
        };
        // The new machine starts without a priority, so it lists after prioritised machines, and
        // with empty capabilities.
        var machine = new CellMachineMembership
        {
            Id = NewId("mch_"),
            AccountId = principal.AccountId,
            PrincipalId = principal.Id,
            PrincipalKind = DevicePrincipalKinds.Machine,
            CapabilitiesJson = "{}",
            Label = pairing.Label,
            Platform = pairing.Platform,
            ProjectRoot = pairing.ProjectRoot,
            HostInstanceId = pairing.HostInstanceId,
        };
        db.AuthPrincipals.Add(principal);
        db.MachineMemberships.Add(machine);
        // Principal and membership are saved before the pairing is approved. A key conflict leaves
        // the pairing claimed.
        await SaveEnrollmentAsync(db, cancellationToken);
        pairing.State = "approved";
        pairing.ConsumedAt = now;
        pairing.EnrolledMachineId = machine.Id;
        pairing.EncryptedContentKey = encryptedContentKey;
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task<bool> CancelMachinePairingAsync(string pairingId, string accountId, string approvingDeviceId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var pairing = await db.MachinePairings.SingleOrDefaultAsync(p => p.Id == pairingId && p.AccountId == accountId && p.ApprovingDeviceId == approvingDeviceId, cancellationToken);
        if (pairing is null || pairing.State is not ("waiting" or "claimed")) return false;
        pairing.State = "cancelled";
        pairing.ConsumedAt = DateTimeOffset.UtcNow;
        await db.SaveChangesAsync(cancellationToken);
        return true;
    }

    public async Task ExpireMachinePairingAsync(string pairingId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var pairing = await db.MachinePairings.SingleOrDefaultAsync(p => p.Id == pairingId, cancellationToken);
        if (pairing is null || pairing.State is not ("waiting" or "claimed")) return;
        pairing.State = "expired";
        var now = DateTimeOffset.UtcNow;
        pairing.ConsumedAt = now > pairing.ExpiresAt ? now : pairing.ExpiresAt;
        await db.SaveChangesAsync(cancellationToken);
    }

    // ---- browser sessions --------------------------------------------------------------------

    private static async Task AddBrowserSessionAsync(
        CellDbContext db, string sessionIdHash, string accountId, string principalId, string deviceId, string proofPublicKey,
        DateTimeOffset now, DateTimeOffset idleExpiresAt, DateTimeOffset absoluteExpiresAt, int credentialVersion, CancellationToken cancellationToken)
    {
        // The local lookup finds an account added in this unsaved context, as AddAccount does. A
        // database query alone would not see it and would throw.
        var account = db.Accounts.Local.FirstOrDefault(a => a.Id == accountId)
            ?? await db.Accounts.SingleAsync(a => a.Id == accountId, cancellationToken);
        db.BrowserSessions.Add(new CellBrowserSession
        {
            SessionIdHash = sessionIdHash,
            AccountId = accountId,
            PrincipalId = principalId,
            ClientDeviceId = deviceId,
            ProofPublicKey = proofPublicKey,
            AccountSecurityVersion = account.SecurityVersion,
            CredentialVersion = credentialVersion,
            PolicyVersion = account.PolicyVersion,
            CreatedAt = now,
            LastSeenAt = now,
            IdleExpiresAt = idleExpiresAt,
            AbsoluteExpiresAt = absoluteExpiresAt,
        });
    }

    public async Task CreateBrowserSessionAsync(
        string sessionIdHash, AuthenticatedPrincipal principal, string deviceId, string proofPublicKey,
        DateTimeOffset now, DateTimeOffset idleExpiresAt, DateTimeOffset absoluteExpiresAt, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        // Throws when the principal row does not exist.
        var credentialVersion = await db.AuthPrincipals.Where(p => p.Id == principal.PrincipalId).Select(p => p.CredentialVersion).SingleAsync(cancellationToken);
        await AddBrowserSessionAsync(db, sessionIdHash, principal.AccountId, principal.PrincipalId, deviceId, proofPublicKey, now, idleExpiresAt, absoluteExpiresAt, credentialVersion, cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
    }

    public async Task<(string AccountId, string PrincipalId, string DeviceId)> CreateBrowserAccountAsync(
        string accountName, byte[] signingKey, byte[] exchangeKey, string recoveryCredentialId, byte[] recoveryKey, int recoveryVersion,
        string product, string? label, string sessionIdHash, string proofPublicKey, DateTimeOffset now,
        DateTimeOffset idleExpiresAt, DateTimeOffset absoluteExpiresAt, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var (principal, device) = AddAccount(db, accountName, signingKey, exchangeKey, recoveryCredentialId, recoveryKey, recoveryVersion, product, label, now);
        // The credential version is the new principal's initial value, saved with it in the same
        // enrollment.
        await AddBrowserSessionAsync(db, sessionIdHash, principal.AccountId, principal.Id, device.Id, proofPublicKey, now, idleExpiresAt, absoluteExpiresAt, principal.CredentialVersion, cancellationToken);
        await SaveEnrollmentAsync(db, cancellationToken);
        return (principal.AccountId, principal.Id, device.Id);
    }

    /// <summary>
    /// Consumes the challenge, enrolls the new client and opens its browser session. With
    /// <paramref name="revokeExistingSessions"/> the account's security version moves on and every
    /// older refresh and browser session is revoked first.
    /// </summary>
    public async Task<(string PrincipalId, string DeviceId)> CompleteBrowserRecoveryAsync(
        string accountId, string recoveryCredentialId, string challengeId, byte[] signingKey, byte[] exchangeKey, string product,
        string? label, string sessionIdHash, string proofPublicKey, DateTimeOffset now, DateTimeOffset idleExpiresAt,
        DateTimeOffset absoluteExpiresAt, bool revokeExistingSessions, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        // Consumption, revocations, enrollment and the new session are all stored by the one save
        // at the end.
        await ConsumeChallengeAsync(db, accountId, recoveryCredentialId, challengeId, cancellationToken);
        if (revokeExistingSessions)
        {
            var account = await db.Accounts.SingleAsync(a => a.Id == accountId, cancellationToken);
            // Raising the security version makes every token issued under the old version
            // inactive. The new session picks up the raised value, because it reads this tracked
            // account.
            account.SecurityVersion++;
            foreach (var session in await db.RefreshSessions.Where(s => s.AccountId == accountId && s.RevokedAt == null).ToListAsync(cancellationToken))
                session.RevokedAt = now;
            foreach (var session in await db.BrowserSessions.Where(s => s.AccountId == accountId && s.RevokedAt == null).ToListAsync(cancellationToken))
            {
                session.RevokedAt = now;
                session.RevocationReason = "account-recovered";
            }
        }
        var (principal, device) = AddClient(db, accountId, signingKey, exchangeKey, product, label, now);
        await AddBrowserSessionAsync(db, sessionIdHash, accountId, principal.Id, device.Id, proofPublicKey, now, idleExpiresAt, absoluteExpiresAt, principal.CredentialVersion, cancellationToken);
        await SaveEnrollmentAsync(db, cancellationToken);
        return (principal.Id, device.Id);
    }

    /// <summary>Null when the cookie is unknown or its principal is revoked; expiry is the caller's check.</summary>
    public async Task<BrowserSessionRecord?> GetBrowserSessionAsync(string sessionIdHash, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var session = await db.BrowserSessions.AsNoTracking().Include(s => s.Principal).Include(s => s.ClientDevice)
            .SingleOrDefaultAsync(s => s.SessionIdHash == sessionIdHash, cancellationToken);
        // A session whose device row is missing counts as unknown. Revoked and expired sessions
        // are still returned, for the caller to judge.
        if (session?.Principal is not { RevokedAt: null } || session.ClientDevice is null) return null;
        return new BrowserSessionRecord(session.SessionIdHash, session.AccountId, session.PrincipalId, session.ClientDeviceId,
            session.ClientDevice.Product, session.ProofPublicKey, session.AccountSecurityVersion, session.CredentialVersion,
            session.PolicyVersion, session.IdleExpiresAt, session.AbsoluteExpiresAt, session.RevokedAt);
    }

    public async Task<BrowserSessionAuthorizationWriteResult> TryAuthorizeBrowserSessionAsync(
        byte[] proofSignature, DateTimeOffset proofExpiresAt, string sessionIdHash, string accountId,
        DateTimeOffset now, DateTimeOffset idleExpiresAt, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        // The session must belong to the stated account; an unknown or revoked session never
        // spends a proof.
        var session = await db.BrowserSessions.SingleOrDefaultAsync(s => s.SessionIdHash == sessionIdHash && s.AccountId == accountId, cancellationToken);
        if (session is null || session.RevokedAt is not null) return BrowserSessionAuthorizationWriteResult.InvalidSession;
        // The proof signature is registered and saved before the session is touched. A replayed
        // proof leaves idle expiry unchanged.
        if (!await TryRegisterSignatureAsync(db, proofSignature, proofExpiresAt, cancellationToken))
            return BrowserSessionAuthorizationWriteResult.ReplayedProof;
        session.LastSeenAt = now;
        // Each authorized request moves the idle expiry to the value the caller computed; the
        // absolute expiry never moves.
        session.IdleExpiresAt = idleExpiresAt;
        await db.SaveChangesAsync(cancellationToken);
        return BrowserSessionAuthorizationWriteResult.Authorized;
    }

    public async Task<bool> RevokeBrowserSessionAsync(string sessionIdHash, string reason, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var session = await db.BrowserSessions.SingleOrDefaultAsync(s => s.SessionIdHash == sessionIdHash, cancellationToken);
        if (session is null || session.RevokedAt is not null) return false;
        session.RevokedAt = DateTimeOffset.UtcNow;
        // The reason is cut to its first 200 characters.
        session.RevocationReason = reason.Length > 200 ? reason[..200] : reason;
        await db.SaveChangesAsync(cancellationToken);
        return true;
    }

    // ---- audit -------------------------------------------------------------------------------

    /// <summary>Stores one authorization decision as a security audit event. Failures are swallowed: audit never blocks.</summary>
    public async Task WriteAuthorizationAuditAsync(AuthorizationAuditRecord record, CancellationToken cancellationToken)
    {
        try
        {
            await using var db = await OpenAsync(cancellationToken);
            // The operation is cut to 100 characters, so the event type is at most 114 with its
            // prefix.
            var operation = record.Operation.Length > 100 ? record.Operation[..100] : record.Operation;
            // An actor naming no principal row of the account (e.g. "provider-grant") is stored as
            // the system, its principal id and kind kept in the metadata.
            var principal = await db.AuthPrincipals.AnyAsync(p => p.AccountId == record.AccountId && p.Id == record.PrincipalId, cancellationToken);
            db.SecurityAuditEvents.Add(new CellSecurityAuditEvent
            {
                Id = NewId("aud_"),
                AccountId = record.AccountId,
                ActorKind = principal ? record.PrincipalKind : "system",
                ActorPrincipalId = principal ? record.PrincipalId : null,
                CreatedAt = DateTimeOffset.UtcNow,
                EventType = "authorization." + operation,
                MetadataJson = principal
                    ? JsonSerializer.Serialize(new { applicationId = record.ApplicationId, errorCode = record.ErrorCode })
                    : JsonSerializer.Serialize(new { applicationId = record.ApplicationId, errorCode = record.ErrorCode, principalId = record.PrincipalId, principalKind = record.PrincipalKind }),
                Outcome = record.Outcome,
                ResourceKind = record.ResourceKind,
                ResourceIdHash = record.ResourceIdHash,
            });
            // Only DbUpdateException and InvalidOperationException are swallowed. Cancellation and
            // other errors still reach the caller.
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is DbUpdateException or InvalidOperationException)
        {
        }
    }
}
