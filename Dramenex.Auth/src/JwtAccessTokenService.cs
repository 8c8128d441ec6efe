/*
 * Issues and validates ES256-signed JWTs for three uses: API access tokens, signaling tickets and
 * control-hub tokens. All three are signed with one P-256 private key loaded from options, and the
 * matching public keys are published as a JWKS. The constructor imports the signing key and builds
 * the verification key list, with the signing key's public half first, then any extra configured
 * SPKI keys. It also fixes the HMAC key that derives signaling room ids. Each issuer stamps
 * ServerIdentity as issuer plus its own typ header. Each validator checks issuer, audience,
 * algorithm, lifetime and typ before reading claims, and Dispose releases all key material.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace Dramenex.Auth;

public sealed class JwtAccessTokenService : IDisposable
{
    /// <summary>
    /// Audience that IssueAccessToken writes and ValidateAccessToken requires, so control-hub or
    /// signaling tokens signed with the same key fail the audience check there.
    /// </summary>
    private const string Audience = "dramenex-api";
    /// <summary>
    /// Shared by IssueControlHubToken and ValidateControlHubToken, so these tokens are refused
    /// wherever Audience is required, and the reverse.
    /// </summary>
    private const string ControlHubAudience = "dramenex-control-hub";
    private readonly DeviceAuthOptions _options;
    /// <summary>
    /// Holds the private signing key; disposed by Dispose, or by the constructor when a later step
    /// fails.
    /// </summary>
    private readonly ECDsa _ecdsa;
    private readonly ECDsaSecurityKey _signingKey;
    /// <summary>
    /// 32-byte HMAC key behind GetSignalingRoomId; Dispose zeroes it.
    /// </summary>
    private readonly byte[] _signalingRoomKey;
    /// <summary>
    /// Kept in step with _verificationKeys by AddVerificationKey; these are the ECDsa instances
    /// wrapped by those keys, held here so they can be disposed.
    /// </summary>
    private readonly List<ECDsa> _verificationAlgorithms = [];
    /// <summary>
    /// Passed as IssuerSigningKeys to both validators and exported by GetPublicJwks, so a key
    /// listed here is both trusted and published.
    /// </summary>
    private readonly List<SecurityKey> _verificationKeys = [];

    public JwtAccessTokenService(IOptions<DeviceAuthOptions> options)
    {
        _options = options.Value;
        if (string.IsNullOrWhiteSpace(_options.JwtSigningKeyPkcs8))
        {
            throw new InvalidOperationException("DeviceAuth:JwtSigningKeyPkcs8 is required.");
        }

        byte[] signingKey;
        try
        {
            signingKey = Convert.FromBase64String(_options.JwtSigningKeyPkcs8);
        }
        catch (FormatException ex)
        {
            throw new InvalidOperationException("DeviceAuth:JwtSigningKeyPkcs8 must be base64 PKCS#8.", ex);
        }
        _ecdsa = ECDsa.Create();
        // Comparing bytesRead with the input length rejects data trailing the PKCS#8 structure,
        // and the KeySize check rejects keys that are not 256-bit.
        _ecdsa.ImportPkcs8PrivateKey(signingKey, out var bytesRead);
        if (bytesRead != signingKey.Length || _ecdsa.KeySize != 256)
        {
            _ecdsa.Dispose();
            throw new InvalidOperationException("DeviceAuth JWT key must be a P-256 PKCS#8 private key.");
        }

        _signingKey = new ECDsaSecurityKey(_ecdsa) { KeyId = _options.JwtSigningKeyId };
        // The signing key's own public half is always added, so tokens this instance issues
        // validate here and appear in the JWKS under JwtSigningKeyId.
        AddVerificationKey(_options.JwtSigningKeyId, _ecdsa.ExportSubjectPublicKeyInfo());
        // Extra configured public keys become trusted and published; an entry whose id equals the
        // signing key id is skipped, so that id maps only to the signing key's public half.
        foreach (var verificationKey in _options.JwtVerificationKeysSpki)
        {
            if (string.Equals(verificationKey.Key, _options.JwtSigningKeyId, StringComparison.Ordinal))
            {
                continue;
            }
            try
            {
                AddVerificationKey(verificationKey.Key, Convert.FromBase64String(verificationKey.Value));
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException)
            {
                // A bad entry makes the constructor dispose the keys added so far and the private
                // key before throwing with the offending key id.
                foreach (var algorithm in _verificationAlgorithms)
                {
                    algorithm.Dispose();
                }
                _verificationAlgorithms.Clear();
                _verificationKeys.Clear();
                _ecdsa.Dispose();
                throw new InvalidOperationException($"DeviceAuth verification key '{verificationKey.Key}' is not a base64 P-256 SPKI key.", ex);
            }
        }
        // Resolved last because the fallback derives the room key from the already imported
        // private key.
        _signalingRoomKey = ResolveSignalingRoomKey(_options.SignalingRoomKey, _ecdsa);
    }

    /// <summary>
    /// Uses the configured value, or else "srv_" plus the lowercase hex SHA-256 of the public key's
    /// SPKI (64 hex chars). Both issuers and validators use it, so changing the configured identity
    /// or the key (when unconfigured) makes outstanding tokens fail issuer validation.
    /// </summary>
    public string ServerIdentity => string.IsNullOrWhiteSpace(_options.ServerIdentity)
        ? "srv_" + Convert.ToHexString(SHA256.HashData(_ecdsa.ExportSubjectPublicKeyInfo())).ToLowerInvariant()
        : _options.ServerIdentity;

    public (string Token, int ExpiresInSeconds) IssueAccessToken(DeviceAuthClaims claims)
    {
        var expires = DateTime.UtcNow.Add(_options.AccessTokenLifetime);
        // The application is resolved before any claim is built. Its Id fills both azp and
        // client_id, which ValidateAccessToken requires to agree, and its Audience becomes
        // app_audience, compared again on validation.
        var application = RegisteredApplications.Resolve(claims.Product, claims.ApplicationId);
        // Versions are written with the invariant culture so ParseVersion (digits only) can read
        // them back; scopes are joined with single spaces and split again on validation.
        var jwtClaims = new List<Claim>
        {
            new("sub", claims.PrincipalId),
            new("jti", Guid.NewGuid().ToString("N")),
            new("account_id", claims.AccountId),
            new("principal_id", claims.PrincipalId),
            new("product", claims.Product),
            new("azp", application.Id),
            new("client_id", application.Id),
            new("app_audience", application.Audience),
            new("principal_kind", claims.PrincipalKind),
            new("account_security_version", claims.AccountSecurityVersion.ToString(CultureInfo.InvariantCulture)),
            new("credential_version", claims.CredentialVersion.ToString(CultureInfo.InvariantCulture)),
            new("policy_version", claims.PolicyVersion.ToString(CultureInfo.InvariantCulture)),
            new("scope", string.Join(' ', claims.Scopes)),
        };
        // A client principal must carry a device id or issuing fails; a machine principal gets
        // machine_id only when one is present; other kinds get neither claim.
        if (string.Equals(claims.PrincipalKind, "client", StringComparison.Ordinal))
        {
            if (string.IsNullOrWhiteSpace(claims.ClientDeviceId))
            {
                throw new InvalidOperationException("client principal is missing client device id.");
            }
            jwtClaims.Add(new Claim("device_id", claims.ClientDeviceId));
        }
        if (string.Equals(claims.PrincipalKind, "machine", StringComparison.Ordinal) &&
            !string.IsNullOrWhiteSpace(claims.MachineId))
        {
            jwtClaims.Add(new Claim("machine_id", claims.MachineId));
        }
        if (!string.IsNullOrWhiteSpace(claims.DpopJwkThumbprint))
        {
            // cnf must be a JSON object. Never serialise it as an escaped string
            // or JWT consumers will fail to recognise proof-of-possession.
            jwtClaims.Add(new Claim("cnf",
                JsonSerializer.Serialize(new { jkt = claims.DpopJwkThumbprint }), "JSON"));
        }
        // notBefore is the current time; ValidateAccessToken allows 30 seconds of clock skew
        // around it and the expiry.
        var token = new JwtSecurityToken(
            issuer: ServerIdentity,
            audience: Audience,
            claims: jwtClaims,
            notBefore: DateTime.UtcNow,
            expires: expires,
            signingCredentials: new SigningCredentials(_signingKey, SecurityAlgorithms.EcdsaSha256));
        // ValidateAccessToken accepts only this typ, which keeps the other token kinds signed with
        // the same key out.
        token.Header["typ"] = "at+jwt";
        // The lifetime in seconds is truncated by the cast, e.g. 15 minutes gives 900.
        return (new JwtSecurityTokenHandler().WriteToken(token), (int)_options.AccessTokenLifetime.TotalSeconds);
    }

    public (string Token, DateTimeOffset ExpiresAt, string Jti) IssueSignalingTicket(
        SignalingTicketDescriptor ticket, TimeSpan lifetime)
    {
        ArgumentNullException.ThrowIfNull(ticket);
        // Lifetime must lie in (0, 5 minutes]: 5 minutes passes, while zero, negative values or 5
        // minutes 1 second throw.
        if (lifetime <= TimeSpan.Zero || lifetime > TimeSpan.FromMinutes(5))
        {
            throw new ArgumentOutOfRangeException(nameof(lifetime));
        }
        var issuedAt = DateTimeOffset.UtcNow;
        var expiresAt = issuedAt.Add(lifetime);
        // Returned with the token so the caller holds the same id that is written inside it.
        var jti = Guid.NewGuid().ToString("N");
        var claims = new List<Claim>
        {
            new("sub", ticket.PrincipalId),
            new("jti", jti),
            new("account_id", ticket.AccountId),
            new("principal_id", ticket.PrincipalId),
            new("principal_kind", ticket.PrincipalKind),
            new("source_peer_kind", ticket.SourcePeerKind),
            new("source_peer_id", ticket.SourcePeerId),
            new("target_peer_kind", ticket.TargetPeerKind),
            new("target_peer_id", ticket.TargetPeerId),
            new("room_id", ticket.RoomId),
            new("protocol_version", ticket.ProtocolVersion.ToString(CultureInfo.InvariantCulture)),
            new("capabilities", string.Join(' ', ticket.Capabilities)),
            new("nonce", Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant()),
            new("cnf", JsonSerializer.Serialize(new { jkt = ticket.ProofKeyThumbprint }), "JSON"),
        };
        // The signaling audience and typ are literals here; no validator for them appears in this
        // class.
        var token = new JwtSecurityToken(
            issuer: ServerIdentity,
            audience: "dramenex-signaling",
            claims: claims,
            notBefore: issuedAt.UtcDateTime,
            expires: expiresAt.UtcDateTime,
            signingCredentials: new SigningCredentials(_signingKey, SecurityAlgorithms.EcdsaSha256));
        token.Header["typ"] = "dramenex-signaling+jwt";
        return (new JwtSecurityTokenHandler().WriteToken(token), expiresAt, jti);
    }

    /// <summary>
    /// Issues a short-lived token accepted only by the control hub.
    /// </summary>
    public (string Token, DateTimeOffset ExpiresAt) IssueControlHubToken(
        DeviceAuthClaims claims, TimeSpan lifetime)
    {
        ArgumentNullException.ThrowIfNull(claims);
        if (lifetime <= TimeSpan.Zero || lifetime > TimeSpan.FromMinutes(5)) {
            throw new ArgumentOutOfRangeException(nameof(lifetime));
        }
        // ?? only replaces null: with ClientDeviceId "c1" and MachineId "m1" the device_id is
        // "c1", while an empty ClientDeviceId is kept and then rejected below.
        var deviceId = claims.ClientDeviceId ?? claims.MachineId;
        if (string.IsNullOrWhiteSpace(deviceId)) {
            throw new InvalidOperationException(
                "Realtime connections require a client-device or machine identity.");
        }
        var issuedAt = DateTimeOffset.UtcNow;
        var expiresAt = issuedAt.Add(lifetime);
        var claimList = new List<Claim>
        {
            new("sub", claims.PrincipalId),
            new("jti", Guid.NewGuid().ToString("N")),
            new("account_id", claims.AccountId),
            new("principal_id", claims.PrincipalId),
            new("principal_kind", claims.PrincipalKind),
            new("device_id", deviceId),
            new("token_use", "control_hub"),
            new("azp", claims.ResolvedApplicationId),
        };
        // machine_id is added whenever present, whatever the principal kind, unlike in
        // IssueAccessToken.
        if (!string.IsNullOrWhiteSpace(claims.MachineId)) {
            claimList.Add(new Claim("machine_id", claims.MachineId));
        }
        var token = new JwtSecurityToken(
            issuer: ServerIdentity,
            audience: ControlHubAudience,
            claims: claimList,
            notBefore: issuedAt.UtcDateTime,
            expires: expiresAt.UtcDateTime,
            signingCredentials: new SigningCredentials(_signingKey, SecurityAlgorithms.EcdsaSha256));
        token.Header["typ"] = "dramenex-control-hub+jwt";
        return (new JwtSecurityTokenHandler().WriteToken(token), expiresAt);
    }

    public ControlHubClaims ValidateControlHubToken(string token)
    {
        var handler = new JwtSecurityTokenHandler();
        // Same keys, issuer and algorithm rules as ValidateAccessToken, but with a tighter
        // 15-second clock skew.
        var principal = handler.ValidateToken(token, new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidIssuer = ServerIdentity,
            ValidateAudience = true,
            ValidAudience = ControlHubAudience,
            ValidateIssuerSigningKey = true,
            IssuerSigningKeys = _verificationKeys,
            ValidAlgorithms = [SecurityAlgorithms.EcdsaSha256],
            ValidateLifetime = true,
            ClockSkew = TimeSpan.FromSeconds(15),
        }, out var validatedToken);
        // A token with the right audience but the wrong typ or a missing token_use is refused
        // before any claim is read.
        if (validatedToken is not JwtSecurityToken jwt ||
            !string.Equals(jwt.Header.Typ, "dramenex-control-hub+jwt",
                StringComparison.Ordinal) ||
            !string.Equals(principal.FindFirst("token_use")?.Value, "control_hub",
                StringComparison.Ordinal)) {
            throw new SecurityTokenException("token_type_not_allowed");
        }
        var accountId = principal.FindFirst("account_id")?.Value;
        var principalId = principal.FindFirst("principal_id")?.Value;
        var principalKind = principal.FindFirst("principal_kind")?.Value;
        var deviceId = principal.FindFirst("device_id")?.Value;
        // Every identity claim must be non-blank; a ValidTo of DateTime.MinValue is treated as a
        // missing expiry.
        if (string.IsNullOrWhiteSpace(accountId) ||
            string.IsNullOrWhiteSpace(principalId) ||
            string.IsNullOrWhiteSpace(principalKind) ||
            string.IsNullOrWhiteSpace(deviceId) ||
            jwt.ValidTo == DateTime.MinValue) {
            throw new SecurityTokenException("token_missing_principal_claims");
        }
        // ValidTo is re-tagged as UTC for the DateTimeOffset; azp may come back null when the
        // claim is absent.
        return new ControlHubClaims(
            accountId,
            principalId,
            principalKind,
            deviceId,
            new DateTimeOffset(DateTime.SpecifyKind(jwt.ValidTo, DateTimeKind.Utc)),
            principal.FindFirst("azp")?.Value);
    }

    public string GetSignalingRoomId(
        string accountId, string sourcePeerKind, string sourcePeerId,
        string targetPeerKind, string targetPeerId)
    {
        // Ordinal ordering of the kind:id pairs makes the room id independent of direction.
        // ("machine","a") to ("client","b") swaps to "client:b","machine:a", the same order a call
        // with the roles reversed produces.
        var source = sourcePeerKind + ":" + sourcePeerId;
        var target = targetPeerKind + ":" + targetPeerId;
        if (string.CompareOrdinal(source, target) > 0) {
            (source, target) = (target, source);
        }
        // A versioned label, the account and both peers are newline-joined and HMAC-ed under the
        // room key. The 32-byte MAC is base64url-encoded without padding into 43 chars, so the id
        // changes whenever the room key does.
        var value = Encoding.UTF8.GetBytes(
            $"dramenex-signaling-room-v1\n{accountId}\n{source}\n{target}");
        return Base64UrlEncoder.Encode(HMACSHA256.HashData(_signalingRoomKey, value));
    }

    public JsonWebKeySet GetPublicJwks()
    {
        // Every entry in _verificationKeys is an ECDsaSecurityKey, so each trusted key is
        // published. ExportParameters(false) exports only the public point, written as x and y
        // with kty EC, crv P-256, use sig, alg ES256 and the key id.
        return new JsonWebKeySet(_verificationKeys
            .OfType<ECDsaSecurityKey>()
            .Select(key =>
            {
                var parameters = key.ECDsa.ExportParameters(false);
                return new JsonWebKeyDocument(
                    "EC",
                    "P-256",
                    Base64UrlEncoder.Encode(parameters.Q.X),
                    Base64UrlEncoder.Encode(parameters.Q.Y),
                    "sig",
                    SecurityAlgorithms.EcdsaSha256,
                    key.KeyId);
            })
            .ToArray());
    }

    public DeviceAuthClaims ValidateAccessToken(string bearerToken)
    {
        var handler = new JwtSecurityTokenHandler();
        var validation = new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidIssuer = ServerIdentity,
            ValidateAudience = true,
            ValidAudience = Audience,
            ValidateIssuerSigningKey = true,
            IssuerSigningKeys = _verificationKeys,
            ValidAlgorithms = [SecurityAlgorithms.EcdsaSha256],
            ValidateLifetime = true,
            ClockSkew = TimeSpan.FromSeconds(30),
        };
        // ValidateToken throws on a bad signature, issuer, audience, algorithm or lifetime; the
        // typ check only runs on tokens that pass all of those.
        var principal = handler.ValidateToken(bearerToken, validation, out var validated);
        if (validated is not JwtSecurityToken jwt || jwt.Header.Typ != "at+jwt")
        {
            throw new SecurityTokenException("token_type_not_allowed");
        }
        var accountId = principal.FindFirst("account_id")?.Value;
        var principalId = principal.FindFirst("principal_id")?.Value;
        var product = principal.FindFirst("product")?.Value;
        var principalKind = principal.FindFirst("principal_kind")?.Value;
        var tokenAudience = principal.FindFirst("azp")?.Value;
        var clientIdentity = principal.FindFirst("client_id")?.Value;
        // azp is preferred over client_id. If both are present they must match exactly, and if
        // neither is present the token is refused.
        var applicationId = tokenAudience ?? clientIdentity;
        if (string.IsNullOrWhiteSpace(applicationId) ||
            (tokenAudience is not null && clientIdentity is not null &&
             !string.Equals(tokenAudience, clientIdentity, StringComparison.Ordinal))) {
            throw new SecurityTokenException("token_application_identity_invalid");
        }
        RegisteredApplication application;
        try
        {
            // Only the two listed resolution codes are rethrown as SecurityTokenException with the
            // same code; any other exception propagates unchanged.
            application = RegisteredApplications.Resolve(product, applicationId);
        }
        catch (AccountAuthorizationException ex) when (
            ex.Code is "forged_application_identity" or "unknown_application")
        {
            throw new SecurityTokenException(ex.Code);
        }
        // app_audience must equal the application's currently registered audience, so changing a
        // registration invalidates tokens already issued for it.
        if (!string.Equals(principal.FindFirst("app_audience")?.Value, application.Audience, StringComparison.Ordinal))
        {
            throw new SecurityTokenException("token_application_audience_invalid");
        }
        var machineId = principal.FindFirst("machine_id")?.Value;
        var deviceId = principal.FindFirst("device_id")?.Value;
        // A missing scope claim yields an empty scopes array rather than an error.
        var scope = principal.FindFirst("scope")?.Value ?? string.Empty;
        // cnf is parsed before the principal checks, so a malformed cnf is reported first.
        var proofThumbprint = ReadConfirmationThumbprint(principal.FindFirst("cnf")?.Value);
        if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(principalId) ||
            string.IsNullOrWhiteSpace(product) || string.IsNullOrWhiteSpace(principalKind))
        {
            throw new SecurityTokenException("token_missing_principal_claims");
        }
        // Scopes are split, trimmed and de-duplicated ordinally: "read  write read" becomes [read,
        // write].
        var scopes = scope.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return new DeviceAuthClaims(
            accountId,
            principalId,
            product,
            scopes,
            principalKind,
            deviceId,
            machineId,
            ParseVersion(principal, "account_security_version"),
            ParseVersion(principal, "credential_version"),
            ParseVersion(principal, "policy_version"),
            proofThumbprint,
            application.Id,
            jwt.ValidTo == default
                ? null
                : new DateTimeOffset(DateTime.SpecifyKind(jwt.ValidTo, DateTimeKind.Utc)));
    }

    /// <summary>
    /// Returns jkt when cnf holds it as a string, and null when cnf is blank or jkt is absent or
    /// not a string. Unparseable JSON raises token_confirmation_invalid.
    /// </summary>
    private static string? ReadConfirmationThumbprint(string? confirmation)
    {
        if (string.IsNullOrWhiteSpace(confirmation))
        {
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(confirmation);
            return document.RootElement.TryGetProperty("jkt", out var jkt) &&
                jkt.ValueKind == JsonValueKind.String
                ? jkt.GetString()
                : null;
        }
        catch (JsonException)
        {
            throw new SecurityTokenException("token_confirmation_invalid");
        }
    }

    /// <summary>
    /// NumberStyles.None accepts only plain digits and the value must be positive: "3" gives 3,
    /// while "0", "-1", " 3" or a missing claim throw with the claim name in the code.
    /// </summary>
    private static int ParseVersion(ClaimsPrincipal principal, string name)
    {
        if (!int.TryParse(principal.FindFirst(name)?.Value, NumberStyles.None,
                CultureInfo.InvariantCulture, out var version) || version <= 0)
        {
            throw new SecurityTokenException($"token_missing_or_invalid_claim:{name}");
        }
        return version;
    }

    /// <summary>
    /// Applies the same whole-input and 256-bit checks as the signing key, then appends to both
    /// lists together so their entries stay paired.
    /// </summary>
    private void AddVerificationKey(string keyId, byte[] spki)
    {
        var algorithm = ECDsa.Create();
        algorithm.ImportSubjectPublicKeyInfo(spki, out var bytesRead);
        if (bytesRead != spki.Length || algorithm.KeySize != 256)
        {
            algorithm.Dispose();
            throw new CryptographicException("JWT verification key must be a P-256 SPKI public key.");
        }
        _verificationAlgorithms.Add(algorithm);
        _verificationKeys.Add(new ECDsaSecurityKey(algorithm) { KeyId = keyId });
    }

    /// <summary>
    /// A configured key must decode to exactly 32 bytes, and a wrong-length buffer is zeroed before
    /// throwing. Otherwise the key is HMAC-SHA256 of a fixed label keyed by the private scalar D,
    /// so it stays the same for a given signing key.
    /// </summary>
    private static byte[] ResolveSignalingRoomKey(string? encodedKey, ECDsa signingAlgorithm)
    {
        if (!string.IsNullOrWhiteSpace(encodedKey))
        {
            var decoded = Convert.FromBase64String(encodedKey);
            if (decoded.Length != 32)
            {
                CryptographicOperations.ZeroMemory(decoded);
                throw new InvalidOperationException("DeviceAuth:SignalingRoomKey must be a base64 256-bit key.");
            }
            return decoded;
        }
        var parameters = signingAlgorithm.ExportParameters(true);
        return HMACSHA256.HashData(
            parameters.D,
            "dramenex-signaling-room-key-v1"u8);
    }

    /// <summary>
    /// Zeroes the room key, then disposes every verification ECDsa and the private key; the signing
    /// and verification operations rely on these instances.
    /// </summary>
    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(_signalingRoomKey);
        foreach (var algorithm in _verificationAlgorithms)
        {
            algorithm.Dispose();
        }
        _verificationAlgorithms.Clear();
        _verificationKeys.Clear();
        _ecdsa.Dispose();
    }
}
