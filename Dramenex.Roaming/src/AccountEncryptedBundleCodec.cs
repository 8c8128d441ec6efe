using System.Security.Cryptography;
using Dramenex.Crypto;

namespace Dramenex.Roaming;

/// <summary>
/// Encrypts packed bundles to the account's content key pair (derived from the account content
/// key), so only a machine holding that account key can open them.
/// </summary>
public sealed class AccountEncryptedBundleCodec
{
    private readonly AgentSecretDerivation.ContentKeyPair keys;

    public AccountEncryptedBundleCodec(byte[] accountContentKey)
    {
        keys = AgentSecretDerivation.DeriveContentKeyPair(accountContentKey);
    }

    public async Task EncryptFileAsync(string sourceFile, string encryptedFile, CancellationToken ct)
    {
        var plaintext = await File.ReadAllBytesAsync(sourceFile, ct).ConfigureAwait(false);
        await File.WriteAllBytesAsync(encryptedFile, NaClCrypto.EncryptForPublicKey(plaintext, keys.PublicKey), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Throws when the file does not open with this account's key, e.g. another account's bundle
    /// or an altered one.
    /// </summary>
    public async Task DecryptFileAsync(string encryptedFile, string destinationFile, CancellationToken ct)
    {
        var encrypted = await File.ReadAllBytesAsync(encryptedFile, ct).ConfigureAwait(false);
        var plaintext = NaClCrypto.DecryptFromPublicKey(encrypted, keys.SecretKey)
            ?? throw new CryptographicException("bundle could not be decrypted with this account's key");
        await File.WriteAllBytesAsync(destinationFile, plaintext, ct).ConfigureAwait(false);
    }
}
