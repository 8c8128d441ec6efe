/*
 * Creates and checks DPoP proofs: compact JWS tokens signed with Ed25519. Each proof carries its
 * public key as a JWK in the header and binds one HTTP method, target URI, issue time and,
 * optionally, an access-token hash. Create and ValidateAsync share the same URI normalization,
 * base64url helpers and SHA-256 ath encoding, so a proof made here verifies here. Validation stops
 * at the first failed check with a DeviceAuthException. Only a proof that passes every check is
 * recorded in the database, where a repeated signature is reported as a replay.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Sodium;

namespace Dramenex.Auth;

/// <summary>Validates the compact EdDSA DPoP proofs sent by native executors.</summary>
public sealed class DpopProofService(DeviceAuthDatabase database)
{
    /// <summary>
    /// Tolerance applied on both sides of the server clock when checking iat, and also the extra
    /// time a used signature is kept for replay detection.
    /// </summary>
    static readonly TimeSpan ProofClockSkew = TimeSpan.FromSeconds(60);

    /// <summary>Builds and signs one compact EdDSA DPoP proof.</summary>
    public static string Create(string httpMethod, Uri targetUri, string? accessToken, byte[] publicKey, byte[] privateKey)
    {
        // Ed25519 public keys are 32 bytes; the 64-byte private key checked next is the libsodium
        // secret-key form that SignDetached takes.
        if (publicKey.Length != 32)
        {
            throw new ArgumentException("DPoP public key must be 32 bytes.", nameof(publicKey));
        }

        if (privateKey.Length != 64)
        {
            throw new ArgumentException("DPoP private key must be 64 bytes.", nameof(privateKey));
        }

        // The header embeds the public key, so a verifier needs no prior key lookup; ValidateAsync
        // ties that key to the token binding through JwkThumbprint.
        var header = JsonSerializer.SerializeToUtf8Bytes(new
        {
            typ = "dpop+jwt",
            alg = "EdDSA",
            jwk = new { kty = "OKP", crv = "Ed25519", x = Base64UrlEncode(publicKey) },
        });

        // Authorization request proofs may omit ath. Protected-resource proofs
        // always bind the returned access token.
        var payload = string.IsNullOrWhiteSpace(accessToken)
            ? JsonSerializer.SerializeToUtf8Bytes(new
            {
                jti = Guid.NewGuid().ToString("N"),
                htm = httpMethod.Trim().ToUpperInvariant(),
                htu = NormalizeTargetUri(targetUri),
                iat = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            })
            : JsonSerializer.SerializeToUtf8Bytes(new
            {
                jti = Guid.NewGuid().ToString("N"),
                htm = httpMethod.Trim().ToUpperInvariant(),
                htu = NormalizeTargetUri(targetUri),
                iat = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ath = Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(accessToken))),
            });
        // The signature covers the base64url header and payload joined by a dot, as ASCII bytes,
        // which are exactly the bytes ValidateAsync rebuilds from the first two segments.
        var signingInput = Base64UrlEncode(header) + "." + Base64UrlEncode(payload);
        var signature = PublicKeyAuth.SignDetached(Encoding.ASCII.GetBytes(signingInput), privateKey);
        return $"{signingInput}.{Base64UrlEncode(signature)}";
    }

    /// <summary>Calculates the JWK thumbprint used by token binding.</summary>
    public static string JwkThumbprint(byte[] publicKey)
    {
        if (publicKey.Length != 32)
        {
            throw new ArgumentException("DPoP public key must be 32 bytes.", nameof(publicKey));
        }

        // RFC 7638 requires the required members in lexicographic order with no
        // insignificant whitespace or extra members.
        var canonical = "{\"crv\":\"Ed25519\",\"kty\":\"OKP\",\"x\":\"" + Base64UrlEncode(publicKey) + "\"}";
        // The result is the unpadded base64url form of a 32-byte SHA-256 digest, so it is always
        // 43 characters.
        return Base64UrlEncode(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }

    /// <summary>Normalizes a target URI without query or fragment material.</summary>
    internal static string NormalizeTargetUri(Uri targetUri)
    {
        ArgumentNullException.ThrowIfNull(targetUri);
        if (!targetUri.IsAbsoluteUri)
        {
            throw new ArgumentException("DPoP target URI must be absolute.", nameof(targetUri));
        }

        var builder = new UriBuilder(targetUri)
        {
            Query = string.Empty,
            Fragment = string.Empty,
        };
        if (builder.Scheme == Uri.UriSchemeHttps && builder.Port == 443 ||
            builder.Scheme == Uri.UriSchemeHttp && builder.Port == 80)
        {
            builder.Port = -1;
        }

        return builder.Uri.GetComponents(
            UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path,
            UriFormat.UriEscaped);
    }

    /// <summary>Validates one proof bound to a single target URI.</summary>
    public async Task ValidateAsync(
        string proofJwt,
        string httpMethod,
        Uri targetUri,
        string? accessToken,
        string? expectedJwkThumbprint,
        CancellationToken cancellationToken = default)
    {
        // Wraps the single URI in a collection and defers to the multi-target overload, so both
        // paths run one set of checks.
        await ValidateAsync(
            proofJwt,
            httpMethod,
            [targetUri],
            accessToken,
            expectedJwkThumbprint,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Validates one proof whose target can appear in multiple network namespaces.</summary>
    public async Task ValidateAsync(
        string proofJwt,
        string httpMethod,
        IReadOnlyCollection<Uri> targetUris,
        string? accessToken,
        string? expectedJwkThumbprint,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(targetUris);
        if (targetUris.Count == 0)
        {
            throw new ArgumentException("At least one DPoP target URI is required.", nameof(targetUris));
        }

        if (string.IsNullOrWhiteSpace(proofJwt))
        {
            throw Invalid("A DPoP proof is required.");
        }

        // A compact JWS has exactly three non-empty dot-separated parts, so a token with an empty
        // signature part is rejected here.
        var segments = proofJwt.Split('.');
        if (segments.Length != 3 || segments.Any(string.IsNullOrWhiteSpace))
        {
            throw Invalid("The DPoP proof is not a compact JWS.");
        }

        JsonElement header, payload;
        byte[] signature;
        try
        {
            using var headerDocument = JsonDocument.Parse(Base64UrlDecode(segments[0]));
            using var payloadDocument = JsonDocument.Parse(Base64UrlDecode(segments[1]));
            // Clone copies the root elements out so they stay usable after the using declarations
            // dispose both documents at the end of the try block.
            header = headerDocument.RootElement.Clone();
            payload = payloadDocument.RootElement.Clone();
            signature = Base64UrlDecode(segments[2]);
        }
        catch (Exception exception) when (exception is FormatException or JsonException)
        {
            throw Invalid("The DPoP proof contains malformed JSON or base64url.");
        }

        // typ is compared case-insensitively but alg exactly, so only EdDSA is accepted and the
        // sender cannot pick another algorithm.
        if (!string.Equals(ReadString(header, "typ"), "dpop+jwt", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(ReadString(header, "alg"), "EdDSA", StringComparison.Ordinal))
        {
            throw Invalid("The DPoP proof type or algorithm is not allowed.");
        }

        // A jwk carrying the private member d is refused, so the header may hold only public key
        // material.
        if (!header.TryGetProperty("jwk", out var jwk) || jwk.ValueKind != JsonValueKind.Object
            || jwk.TryGetProperty("d", out _)
            || !string.Equals(ReadString(jwk, "kty"), "OKP", StringComparison.Ordinal)
            || !string.Equals(ReadString(jwk, "crv"), "Ed25519", StringComparison.Ordinal))
        {
            throw Invalid("The DPoP proof must contain a public Ed25519 JWK.");
        }

        var encodedPublicKey = ReadString(jwk, "x") ?? throw Invalid("The DPoP JWK is missing its public key.");
        byte[] publicKey;
        try
        {
            publicKey = Base64UrlDecode(encodedPublicKey);
        }
        catch (FormatException)
        {
            throw Invalid("The DPoP public key is malformed.");
        }

        // Ed25519 uses 32-byte public keys and 64-byte signatures; wrong lengths are rejected
        // before any thumbprint or signature work.
        if (publicKey.Length != 32 || signature.Length != 64)
        {
            throw Invalid("The DPoP proof key or signature has an invalid length.");
        }

        // The key is matched against the expected binding before the signature is checked, so a
        // valid signature made with a different key still fails.
        if (!FixedTimeEquals(JwkThumbprint(publicKey), expectedJwkThumbprint))
        {
            throw Invalid("The DPoP proof key does not match the token binding.");
        }

        // Verification uses the segment text as received rather than re-encoding the parsed JSON,
        // since any re-serialization could change the signed bytes.
        var signingInput = Encoding.ASCII.GetBytes(segments[0] + "." + segments[1]);
        if (!PublicKeyAuth.VerifyDetached(signature, signingInput, publicKey))
        {
            throw Invalid("The DPoP signature is invalid.");
        }

        // Each allowed target is normalized the same way Create builds htu, and htu must equal one
        // of them exactly. htm is compared against the upper-cased expected method, so the proof
        // itself must carry it in upper case.
        var normalizedTargets = targetUris.Select(NormalizeTargetUri)
            .ToHashSet(StringComparer.Ordinal);
        if (!string.Equals(ReadString(payload, "htm"), httpMethod.Trim().ToUpperInvariant(), StringComparison.Ordinal)
            || ReadString(payload, "htu") is not { } htu || !normalizedTargets.Contains(htu))
        {
            throw Invalid("The DPoP proof is bound to a different HTTP request.");
        }

        if (!payload.TryGetProperty("iat", out var issuedAt) || !issuedAt.TryGetInt64(out var issuedAtSeconds))
        {
            throw Invalid("The DPoP proof is missing its issuance time.");
        }

        DateTimeOffset issued;
        try
        {
            // Values outside the DateTimeOffset range throw here and are reported as an invalid
            // proof rather than escaping as a framework exception.
            issued = DateTimeOffset.FromUnixTimeSeconds(issuedAtSeconds);
        }
        catch (ArgumentOutOfRangeException)
        {
            throw Invalid("The DPoP proof issuance time is invalid.");
        }

        var now = DateTimeOffset.UtcNow;
        // With 60 seconds of skew, a proof issued at now-60 or now+60 passes, while one issued at
        // now-61 or now+61 fails.
        if (issued < now.Subtract(ProofClockSkew) || issued > now.Add(ProofClockSkew))
        {
            throw Invalid("The DPoP proof is outside the accepted time window.");
        }

        var jti = ReadString(payload, "jti");
        // The jti must hold 16 to 200 characters; a Guid in N format, as Create writes it, has 32.
        if (string.IsNullOrWhiteSpace(jti) || jti.Length is < 16 or > 200)
        {
            throw Invalid("The DPoP proof identifier is invalid.");
        }

        // Resource/session proofs commit to the Bearer token. The token endpoint
        // has no access token yet, so that proof correctly omits ath.
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            var expectedHash = Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(accessToken)));
            if (!FixedTimeEquals(ReadString(payload, "ath"), expectedHash))
            {
                throw Invalid("The DPoP proof is bound to a different access token.");
            }
        }
        else if (payload.TryGetProperty("ath", out _))
        {
            throw Invalid("A token-endpoint DPoP proof must not contain an access-token hash.");
        }

        // Retention runs 60 seconds past the later of issue time and now. A proof issued 30
        // seconds ahead is kept until now+90, which covers the whole span in which the time check
        // above would still accept it.
        var retainUntil = (issued > now ? issued : now).Add(ProofClockSkew);
        // Registration comes last, so only proofs that pass every check consume a slot. The
        // signature bytes serve as the replay key, and false means they were already stored.
        var registered = await database.TryRegisterSignatureAsync(
            signature,
            retainUntil,
            cancellationToken).ConfigureAwait(false);
        if (!registered)
        {
            throw new DeviceAuthException("dpop_proof_replayed", "The DPoP proof has already been used.");
        }
    }

    /// <summary>
    /// Returns null when the member is absent or not a JSON string, so a numeric typ or htu fails
    /// every comparison that uses it.
    /// </summary>
    static string? ReadString(JsonElement value, string name) =>
        value.TryGetProperty(name, out var item) && item.ValueKind == JsonValueKind.String
            ? item.GetString()
            : null;

    static DeviceAuthException Invalid(string message) => new("invalid_dpop_proof", message);

    /// <summary>
    /// Compares byte content without an early exit on the first difference when lengths match; a
    /// null left side, such as a missing ath claim, yields false.
    /// </summary>
    static bool FixedTimeEquals(string? left, string? right)
    {
        if (left is null)
        {
            return false;
        }

        var leftBytes = Encoding.UTF8.GetBytes(left);
        var rightBytes = Encoding.UTF8.GetBytes(right!);
        return leftBytes.Length == rightBytes.Length
               && CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }

    /// <summary>
    /// Produces standard base64 with the padding stripped and + and / swapped for - and _, as JWS
    /// segments require.
    /// </summary>
    static string Base64UrlEncode(byte[] value) =>
        Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    static byte[] Base64UrlDecode(string value)
    {
        // JWT segments intentionally omit padding.
        var normalized = value.Replace('-', '+').Replace('_', '/');
        // Padding is restored to a multiple of four, so a 43-character segment gets one '=' to
        // reach 44; characters outside the alphabet raise FormatException, which callers turn into
        // an invalid-proof error.
        return Convert.FromBase64String(normalized.PadRight((normalized.Length + 3) / 4 * 4, '='));
    }
}
