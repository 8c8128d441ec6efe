using Dramenex.Crypto;

namespace Dramenex.Daemon.Persistence;

/// <summary>
/// Stores a machine's data key for one account: the content key pair derived from the account's
/// content root, a fresh machine key, and the machine's signing, exchange and DPoP secrets.
/// </summary>
public static class AgentAccessKeyProvisioner
{
    public static async Task ProvisionAsync(
        CredentialsStore store,
        string accessToken,
        byte[] contentRoot,
        CancellationToken cancellationToken,
        byte[]? signingSeed = null,
        string? refreshToken = null,
        byte[]? exchangePrivateKey = null,
        byte[]? dpopSigningSeed = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(contentRoot);
        var content = AgentSecretDerivation.DeriveContentKeyPair(contentRoot);
        var machineKey = NaClCrypto.RandomBytes(32);
        try
        {
            await store.WriteDataKeyAsync(
                accessToken,
                content.PublicKey,
                machineKey,
                cancellationToken,
                signingSeed,
                refreshToken,
                exchangePrivateKey,
                dpopSigningSeed,
                contentRoot).ConfigureAwait(false);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(machineKey);
        }
    }
}
