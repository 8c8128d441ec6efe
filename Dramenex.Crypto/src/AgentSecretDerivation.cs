/*
 * Derives a 32-byte key from an account content key through a chain of HMAC-SHA512 steps, then
 * turns one fixed derivation into a Curve25519 key pair. The master step is keyed by the usage
 * string and splits into a key and a chain code. Each path component is then hashed under the
 * current chain code. DeriveContentKeyPair runs that chain with the fixed content usage and path.
 * It keeps the first 32 bytes of a SHA-512 hash of the result as the secret scalar.
 */
using System.Security.Cryptography;
using System.Text;

namespace Dramenex.Crypto;

public static class AgentSecretDerivation
{
    public const string ContentUsage = "Dramenex EnCoder";
    public static readonly string[] ContentPath = ["content"];

    public static ContentKeyPair DeriveContentKeyPair(byte[] accountContentKey)
    {
        ArgumentNullException.ThrowIfNull(accountContentKey);
        if (accountContentKey.Length == 0)
        {
            throw new ArgumentException("Account content key must not be empty.", nameof(accountContentKey));
        }

        // Hashing the derived key and truncating matches NaClCrypto.PublicKeyFromSecretKeySeed, so
        // that method applied to the same derived key returns this public key.
        var secret = SHA512.HashData(DeriveKey(accountContentKey, ContentUsage, ContentPath)).AsSpan(0, 32).ToArray();
        var publicKey = Sodium.ScalarMult.Base(secret);
        return new ContentKeyPair(publicKey, secret);
    }

    public sealed record ContentKeyPair(byte[] PublicKey, byte[] SecretKey);

    public static byte[] DeriveKey(byte[] accountContentKey, string usage, IReadOnlyList<string> path)
    {
        ArgumentNullException.ThrowIfNull(accountContentKey);
        ArgumentException.ThrowIfNullOrEmpty(usage);
        ArgumentNullException.ThrowIfNull(path);

        // The account key is the HMAC message and the usage string the HMAC key; bytes 0–31 become
        // the key and 32–63 the chain code.
        var master = HmacSha512(Encoding.UTF8.GetBytes($"{usage} Master Seed"), accountContentKey);
        var key = master.AsSpan(0, 32).ToArray();
        var chainCode = master.AsSpan(32, 32).ToArray();

        // With an empty path the master key half is returned unchanged.
        foreach (var component in path)
        {
            var bytes = Encoding.UTF8.GetBytes(component);
            // Each component is prefixed with one zero byte, so "content" becomes 8 bytes; only
            // the last step's key is returned, while the chain code carries state between steps.
            var data = new byte[1 + bytes.Length];
            data[0] = 0;
            Buffer.BlockCopy(bytes, 0, data, 1, bytes.Length);
            var next = HmacSha512(chainCode, data);
            key = next.AsSpan(0, 32).ToArray();
            chainCode = next.AsSpan(32, 32).ToArray();
        }

        return key;
    }

    private static byte[] HmacSha512(byte[] key, byte[] data)
    {
        using var hmac = new HMACSHA512(key);
        return hmac.ComputeHash(data);
    }
}
