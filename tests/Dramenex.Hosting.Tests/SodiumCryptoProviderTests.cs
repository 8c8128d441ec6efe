using System.Security.Cryptography;
using System.Text;
using Dramenex.Crypto;
using Dramenex.Hosting.Crypto;
using Xunit;

namespace Dramenex.Hosting.Tests;

public sealed class SodiumCryptoProviderTests
{
    [Fact]
    public void A_bundle_sealed_for_a_public_key_opens_only_with_its_secret_key_and_unaltered()
    {
        var crypto = new SodiumCryptoProvider();
        var seed = crypto.RandomBytes(32);
        // The secret key is the first 32 bytes of the seed's SHA-512, the form
        // DecryptFromPublicKey takes here.
        var secretKey = SHA512.HashData(seed).AsSpan(0, 32).ToArray();
        var message = Encoding.UTF8.GetBytes("machine secret");

        var bundle = crypto.EncryptForPublicKey(message, NaClCrypto.PublicKeyFromSecretKeySeed(seed));

        Assert.Equal(message, crypto.DecryptFromPublicKey(bundle, secretKey));
        // A wrong key yields null rather than an exception.
        Assert.Null(crypto.DecryptFromPublicKey(bundle, SHA512.HashData(crypto.RandomBytes(32)).AsSpan(0, 32).ToArray()));
        // Flipping one bit of the last byte must make opening fail.
        bundle[^1] ^= 1;
        Assert.Null(crypto.DecryptFromPublicKey(bundle, secretKey));
    }
}
