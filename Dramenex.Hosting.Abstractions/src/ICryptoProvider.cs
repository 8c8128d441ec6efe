/*
 * Abstracts random byte generation and encryption to a public key, decrypted with the matching
 * secret key.
 */
namespace Dramenex.Hosting.Abstractions;

public interface ICryptoProvider
{
    byte[] RandomBytes(int size);
    byte[] EncryptForPublicKey(byte[] plaintext, byte[] recipientPublicKey);
    byte[] DecryptFromPublicKey(byte[] bundle, byte[] recipientSecretKey);
}
