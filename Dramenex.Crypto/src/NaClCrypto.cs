/*
 * Wraps symmetric and public-key encryption for the library. JSON values are sealed with AES-GCM
 * under a 32-byte data key into a versioned bundle. Raw bytes are boxed to a recipient's public
 * key using a fresh sender key pair. Decryption methods return default or null on malformed or
 * unauthentic input rather than throwing. A seed can also produce a signed random challenge.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Dramenex.Crypto;

public static class NaClCrypto
{
    public const int BoxNonceLength = 24;
    public const int AesGcmNonceLength = 12;
    public const int AesGcmTagLength = 16;

    public static byte[] RandomBytes(int size) => RandomNumberGenerator.GetBytes(size);

    /// <summary>
    /// Bundle layout is version byte 0, a 12-byte nonce, ciphertext as long as the JSON, then a
    /// 16-byte tag; a 10-byte JSON value gives 1 + 12 + 10 + 16 = 39 bytes.
    /// </summary>
    public static byte[] EncryptWithDataKey<T>(T value, byte[] dataKey)
    {
        ArgumentNullException.ThrowIfNull(dataKey);
        if (dataKey.Length != 32)
        {
            throw new ArgumentException("data key must be 32 bytes", nameof(dataKey));
        }

        var plaintext = JsonSerializer.SerializeToUtf8Bytes(value, EncryptionJson.Default);
        // The data key is reused across calls, so each call draws a fresh random nonce.
        var nonce = RandomBytes(AesGcmNonceLength);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[AesGcmTagLength];
        using var aes = new AesGcm(dataKey, AesGcmTagLength);
        aes.Encrypt(nonce, plaintext, ciphertext, tag);

        var output = new byte[1 + nonce.Length + ciphertext.Length + tag.Length];
        output[0] = 0;
        Buffer.BlockCopy(nonce, 0, output, 1, nonce.Length);
        Buffer.BlockCopy(ciphertext, 0, output, 1 + nonce.Length, ciphertext.Length);
        Buffer.BlockCopy(tag, 0, output, 1 + nonce.Length + ciphertext.Length, tag.Length);
        return output;
    }

    public static T? DecryptWithDataKey<T>(byte[] bundle, byte[] dataKey)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        ArgumentNullException.ThrowIfNull(dataKey);
        // The shortest accepted bundle is 29 bytes, holding an empty ciphertext; a wrong key
        // length, a short bundle or an unknown version byte yields default.
        if (dataKey.Length != 32 || bundle.Length < 1 + AesGcmNonceLength + AesGcmTagLength || bundle[0] != 0)
        {
            return default(T);
        }

        var nonce = bundle.AsSpan(1, AesGcmNonceLength).ToArray();
        // The tag is read from the end because the ciphertext length varies.
        var tag = bundle.AsSpan(bundle.Length - AesGcmTagLength).ToArray();
        var ciphertextLength = bundle.Length - 1 - AesGcmNonceLength - AesGcmTagLength;
        var ciphertext = bundle.AsSpan(1 + AesGcmNonceLength, ciphertextLength).ToArray();
        var plaintext = new byte[ciphertextLength];

        try
        {
            using var aes = new AesGcm(dataKey, AesGcmTagLength);
            aes.Decrypt(nonce, ciphertext, tag, plaintext);
            return JsonSerializer.Deserialize<T>(plaintext, EncryptionJson.Default);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            return default;
        }
    }

    /// <summary>
    /// Uses the same hash-then-truncate scalar as AgentSecretDerivation, so a derived seed yields
    /// the matching public key.
    /// </summary>
    public static byte[] PublicKeyFromSecretKeySeed(byte[] seed)
    {
        ArgumentNullException.ThrowIfNull(seed);
        return Sodium.ScalarMult.Base(SHA512.HashData(seed).AsSpan(0, 32).ToArray());
    }

    /// <summary>
    /// Output is the 32-byte one-time sender public key, the 24-byte nonce, then the box
    /// ciphertext. The one-time secret key is discarded, so only the recipient's secret key opens
    /// it.
    /// </summary>
    public static byte[] EncryptForPublicKey(byte[] data, byte[] recipientPublicKey)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(recipientPublicKey);
        var keyPair = Sodium.PublicKeyBox.GenerateKeyPair();
        var nonce = RandomBytes(BoxNonceLength);
        var ciphertext = Sodium.PublicKeyBox.Create(data, nonce, keyPair.PrivateKey, recipientPublicKey);

        var output = new byte[keyPair.PublicKey.Length + nonce.Length + ciphertext.Length];
        Buffer.BlockCopy(keyPair.PublicKey, 0, output, 0, keyPair.PublicKey.Length);
        Buffer.BlockCopy(nonce, 0, output, keyPair.PublicKey.Length, nonce.Length);
        Buffer.BlockCopy(ciphertext, 0, output, keyPair.PublicKey.Length + nonce.Length, ciphertext.Length);
        return output;
    }

    public static byte[]? DecryptFromPublicKey(byte[] bundle, byte[] recipientSecretKey)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        ArgumentNullException.ThrowIfNull(recipientSecretKey);
        // The minimum is 32 + 24 + 17 = 73 bytes.
        if (bundle.Length < 32 + BoxNonceLength + 17)
        {
            return null;
        }

        var senderPublicKey = bundle.AsSpan(0, 32).ToArray();
        var nonce = bundle.AsSpan(32, BoxNonceLength).ToArray();
        var ciphertext = bundle.AsSpan(32 + BoxNonceLength).ToArray();

        try
        {
            return Sodium.PublicKeyBox.Open(ciphertext, nonce, recipientSecretKey, senderPublicKey);
        }
        catch
        {
            return null;
        }
    }

    public sealed record AuthChallenge(byte[] Challenge, byte[] PublicKey, byte[] Signature);

    /// <summary>
    /// The same seed always gives the same signing key pair. Each call signs a new random 32-byte
    /// challenge with a detached signature that a verifier checks against PublicKey.
    /// </summary>
    public static AuthChallenge BuildAuthChallenge(byte[] seed)
    {
        ArgumentNullException.ThrowIfNull(seed);
        var keys = Sodium.PublicKeyAuth.GenerateKeyPair(seed);
        var challenge = RandomBytes(32);
        var signature = Sodium.PublicKeyAuth.SignDetached(challenge, keys.PrivateKey);
        return new AuthChallenge(challenge, keys.PublicKey, signature);
    }
}
