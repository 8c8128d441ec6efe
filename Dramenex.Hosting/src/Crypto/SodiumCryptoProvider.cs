/*
 * Implements ICryptoProvider for the module host by forwarding random byte generation and
 * public-key encryption and decryption straight to NaClCrypto, adding no argument checks,
 * buffering or state of its own.
 */
using Dramenex.Crypto;
using Dramenex.Hosting.Abstractions;

namespace Dramenex.Hosting.Crypto;

/// <summary>Module-host crypto provider backed by NaClCrypto.</summary>
public sealed class SodiumCryptoProvider : ICryptoProvider
{
    public byte[] RandomBytes(int size) => NaClCrypto.RandomBytes(size);

    public byte[] EncryptForPublicKey(byte[] plaintext, byte[] recipientPublicKey) =>
        NaClCrypto.EncryptForPublicKey(plaintext, recipientPublicKey);

    public byte[] DecryptFromPublicKey(byte[] bundle, byte[] recipientSecretKey) =>
        NaClCrypto.DecryptFromPublicKey(bundle, recipientSecretKey);
}
