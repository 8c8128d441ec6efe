using Dramenex.Crypto;
using Xunit;

public class SealedBoxTests
{
    [Fact]
    public void SealedBoxOpensWithTheAccountKeyAndRefusesTampering()
    {
        var keys = AgentSecretDerivation.DeriveContentKeyPair("account-key"u8.ToArray());
        var sealedBox = NaClCrypto.EncryptForPublicKey("hello"u8.ToArray(), keys.PublicKey);

        Assert.Equal("hello"u8.ToArray(), NaClCrypto.DecryptFromPublicKey(sealedBox, keys.SecretKey));

        // Flipping one bit in the last byte must make opening return null rather than throw.
        sealedBox[^1] ^= 1;
        Assert.Null(NaClCrypto.DecryptFromPublicKey(sealedBox, keys.SecretKey));
        var other = AgentSecretDerivation.DeriveContentKeyPair("other-account"u8.ToArray());
        // The flip is undone first, so the refusal below comes from the wrong key alone and not
        // from tampering.
        sealedBox[^1] ^= 1;
        Assert.Null(NaClCrypto.DecryptFromPublicKey(sealedBox, other.SecretKey));
    }

    [Fact]
    public void DataKeyBundleRoundTripsAndRefusesTampering()
    {
        var key = NaClCrypto.RandomBytes(32);
        var bundle = NaClCrypto.EncryptWithDataKey(new[] { "a", "b" }, key);
        Assert.Equal(new[] { "a", "b" }, NaClCrypto.DecryptWithDataKey<string[]>(bundle, key));

        // A one-bit change at byte 5 must make decryption return null, not throw or hand back
        // altered data.
        bundle[5] ^= 1;
        Assert.Null(NaClCrypto.DecryptWithDataKey<string[]>(bundle, key));
    }
}
