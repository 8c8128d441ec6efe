/*
 * Loads or creates a ring of P-256 ECDSA keys for signing server JWTs, kept in a secrets folder
 * under the given home directory. ResolvePersistentRing reads the stored document or builds a new
 * one, and rotates the active key once it reaches the rotation age. It then drops retired public
 * keys whose grace window has ended, validates the ring and rewrites the file only when something
 * changed. On Windows the JSON is wrapped with DPAPI for the current user; elsewhere it is stored
 * as is, in a file only its owner can read and write.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace Dramenex.Auth;

public static class ServerJwtKeyResolver
{
    public const string KeyFileName = "server-jwt-key-ring-v3.key";
    /// <summary>
    /// Extra DPAPI entropy; protected files can only be unprotected with these same bytes, so
    /// changing them makes existing key files unreadable on Windows.
    /// </summary>
    private static readonly byte[] Entropy = "dramenex-auth-v3-server-key-ring"u8.ToArray();
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Serializes resolution within this process, so two callers cannot create or rotate the ring
    /// at the same time.
    /// </summary>
    private static readonly object Gate = new();

    public static ServerJwtKeyRing ResolvePersistentRing(
        string homeDirectory,
        DateTimeOffset? now = null,
        TimeSpan? rotationAge = null,
        TimeSpan? verificationGrace = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(homeDirectory);
        var effectiveNow = now ?? DateTimeOffset.UtcNow;
        var effectiveRotationAge = rotationAge ?? TimeSpan.FromDays(90);
        var effectiveGrace = verificationGrace ?? TimeSpan.FromHours(24);
        // Rotation age must be positive and the grace period at least 15 minutes; the defaults are
        // 90 days and 24 hours.
        if (effectiveRotationAge <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(rotationAge));
        if (effectiveGrace < TimeSpan.FromMinutes(15))
            throw new ArgumentOutOfRangeException(nameof(verificationGrace));

        lock (Gate)
        {
            var secretsDirectory = Path.Combine(homeDirectory, "secrets");
            var path = Path.Combine(secretsDirectory, KeyFileName);
            Directory.CreateDirectory(secretsDirectory);
            // A missing file yields a newly generated ring, while an existing file that cannot be
            // decoded, unprotected or parsed throws instead of being replaced.
            var document = File.Exists(path) ? Read(path) : CreateInitial(effectiveNow);
            var changed = false;
            // Example with the defaults: a key created on day 0 is still active on day 89. On day
            // 90 it moves to VerificationKeys with VerifyUntil set to day 90 plus 24 hours, and a
            // new key created now takes over.
            if (effectiveNow - document.ActiveCreatedAt >= effectiveRotationAge)
            {
                document.VerificationKeys.Add(new VerificationKeyDocument(
                    document.ActiveKeyId,
                    ExportPublic(document.ActivePrivateKeyPkcs8),
                    effectiveNow.Add(effectiveGrace)));
                var replacement = CreateSigningKey(effectiveNow);
                document.ActiveKeyId = replacement.KeyId;
                document.ActivePrivateKeyPkcs8 = replacement.PrivateKey;
                document.ActiveCreatedAt = effectiveNow;
                changed = true;
            }

            // Entries whose VerifyUntil is at or before now are removed, so a retired key stops
            // being offered for verification exactly when its grace ends.
            var expired = document.VerificationKeys.RemoveAll(key => key.VerifyUntil <= effectiveNow);
            changed |= expired > 0;
            // Validation runs before any write, so an invalid ring is never persisted; a newly
            // created ring is checked as well.
            Validate(document);
            // A new ring is written even when nothing changed, so the generated identity and room
            // key persist across calls.
            if (!File.Exists(path) || changed)
            {
                WriteAtomically(path, document);
            }
            return ToKeyRing(document);
        }
    }

    private static KeyRingDocument CreateInitial(DateTimeOffset now)
    {
        var signing = CreateSigningKey(now);
        // ServerIdentity is srv_ followed by the 64 lowercase hex digits of the SHA-256 of the
        // first key's SubjectPublicKeyInfo; rotation leaves it unchanged.
        var publicKey = Convert.FromBase64String(ExportPublic(signing.PrivateKey));
        return new KeyRingDocument
        {
            Version = 1,
            ServerIdentity = "srv_" + Convert.ToHexString(SHA256.HashData(publicKey)).ToLowerInvariant(),
            ActiveKeyId = signing.KeyId,
            ActivePrivateKeyPkcs8 = signing.PrivateKey,
            ActiveCreatedAt = now,
            SignalingRoomKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
            VerificationKeys = []
        };
    }

    private static (string KeyId, string PrivateKey) CreateSigningKey(DateTimeOffset now)
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (NewKeyId(now), Convert.ToBase64String(ecdsa.ExportPkcs8PrivateKey()));
    }
    /// <summary>
    /// Key ids take the form auth-v3-yyyyMMdd-xxxxxxxx: the creation date plus eight lowercase hex
    /// digits from four random bytes.
    /// </summary>
    private static string NewKeyId(DateTimeOffset now) => $"auth-v3-{now:yyyyMMdd}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant()}";

    private static string ExportPublic(string privateKey)
    {
        using var ecdsa = ECDsa.Create();
        var bytes = Convert.FromBase64String(privateKey);
        ecdsa.ImportPkcs8PrivateKey(bytes, out var read);
        // Rejects trailing bytes after the PKCS#8 structure and any key that is not 256 bits.
        if (read != bytes.Length || ecdsa.KeySize != 256)
            throw new CryptographicException("JWT key is not P-256 PKCS#8.");
        return Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
    }

    private static void Validate(KeyRingDocument document)
    {
        if (document.Version != 1 || string.IsNullOrWhiteSpace(document.ServerIdentity) || string.IsNullOrWhiteSpace(document.ActiveKeyId))
            throw new CryptographicException("Stored server JWT key ring is invalid.");
        ValidatePrivateKey(document.ActivePrivateKeyPkcs8);
        // The room key must decode to exactly 32 bytes, the length CreateInitial generates.
        var roomKeyLength = Convert.FromBase64String(document.SignalingRoomKey).Length;
        if (roomKeyLength != 32)
            throw new CryptographicException("Stored signaling room key is invalid.");
        foreach (var key in document.VerificationKeys)
        {
            using var ecdsa = ECDsa.Create();
            var spki = Convert.FromBase64String(key.PublicKeySpki);
            ecdsa.ImportSubjectPublicKeyInfo(spki, out var read);
            if (read != spki.Length || ecdsa.KeySize != 256)
                throw new CryptographicException("Stored JWT verification key is invalid.");
        }
    }

    private static void ValidatePrivateKey(string encoded)
    {
        using var ecdsa = ECDsa.Create();
        var bytes = Convert.FromBase64String(encoded);
        ecdsa.ImportPkcs8PrivateKey(bytes, out var read);
        if (read != bytes.Length || ecdsa.KeySize != 256)
            throw new CryptographicException("Stored server JWT key is not P-256 PKCS#8.");
    }

    private static ServerJwtKeyRing ToKeyRing(KeyRingDocument document)
    {
        var verification = document.VerificationKeys.ToDictionary(
            key => key.KeyId,
            key => key.PublicKeySpki,
            StringComparer.Ordinal);
        // The active key's public half is always included and overwrites any retired entry with
        // the same id; duplicate ids among retired keys make ToDictionary throw.
        verification[document.ActiveKeyId] = ExportPublic(document.ActivePrivateKeyPkcs8);
        return new ServerJwtKeyRing(
            document.ServerIdentity,
            document.ActiveKeyId,
            document.ActivePrivateKeyPkcs8,
            verification,
            document.SignalingRoomKey);
    }

    private static KeyRingDocument Read(string path)
    {
        // Surrounding whitespace is trimmed before base64 decoding, and the decrypted JSON bytes
        // are zeroed after parsing whether or not parsing succeeds.
        var protectedBytes = Convert.FromBase64String(File.ReadAllText(path).Trim());
        var bytes = Unprotect(protectedBytes);
        try { return JsonSerializer.Deserialize<KeyRingDocument>(bytes, JsonOptions) ?? throw new CryptographicException("Stored server JWT key ring is empty."); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    private static void WriteAtomically(string path, KeyRingDocument document)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions);
        var protectedBytes = Protect(bytes);
        CryptographicOperations.ZeroMemory(bytes);
        // A uniquely named staging file in the same directory is written in full first and then
        // moved over the target, rather than writing the target in place.
        var staging = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
            // On Unix the staging file is created with owner read and write only, and the same
            // permissions are applied again after the move.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var writer = new StreamWriter(staging, options))
                writer.Write(Convert.ToBase64String(protectedBytes));
            TryRestrict(staging);
            File.Move(staging, path, overwrite: true);
            TryRestrict(path);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(protectedBytes);
            // If writing or moving fails, the leftover staging file is deleted; after a successful
            // move it no longer exists.
            if (File.Exists(staging)) File.Delete(staging);
        }
    }

    /// <summary>
    /// Off Windows, Protect and Unprotect only copy the bytes, so the file holds base64 of the
    /// plain JSON.
    /// </summary>
    private static byte[] Protect(byte[] value) => RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
        ? ProtectedData.Protect(value, Entropy, DataProtectionScope.CurrentUser)
        : value.ToArray();
    private static byte[] Unprotect(byte[] value) => RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
        ? ProtectedData.Unprotect(value, Entropy, DataProtectionScope.CurrentUser)
        : value.ToArray();
    private static void TryRestrict(string path)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    private sealed class KeyRingDocument
    {
        public int Version { get; set; }
        public string ServerIdentity { get; set; } = string.Empty;
        public string ActiveKeyId { get; set; } = string.Empty;
        public string ActivePrivateKeyPkcs8 { get; set; } = string.Empty;
        public DateTimeOffset ActiveCreatedAt { get; set; }
        public string SignalingRoomKey { get; set; } = string.Empty;
        public List<VerificationKeyDocument> VerificationKeys { get; set; } = [];
    }

    /// <summary>
    /// A retired key id with its base64 SPKI public key, accepted for verification until
    /// VerifyUntil.
    /// </summary>
    private sealed record VerificationKeyDocument(string KeyId, string PublicKeySpki, DateTimeOffset VerifyUntil);
}
