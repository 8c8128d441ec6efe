/*
 * Moves a bundle directory to and from a backend through two temporary files. Publishing packs the
 * directory into a staging file, encrypts it into a ".enc" file and uploads that. Fetching
 * reverses the steps: it downloads into ".enc", decrypts into staging and unpacks into the
 * destination. Both paths delete their temporary files in finally blocks, so they are removed
 * whether a step succeeds or throws.
 */
namespace Dramenex.Roaming;

/// <summary>
/// Bundle-scale <see cref="IReplicationBackend"/> + encryption orchestration: packs, encrypts and
/// uploads a bundle directory, or downloads, decrypts and unpacks it.
/// </summary>
public sealed class ReplicationService
{
    private readonly IReplicationBackend backend;
    private readonly AccountEncryptedBundleCodec encryption;

    public ReplicationService(IReplicationBackend backend, AccountEncryptedBundleCodec encryption)
    {
        this.backend = backend;
        this.encryption = encryption;
    }

    public async Task PublishAsync(string bundleDirectory, string bundleId, CancellationToken ct)
    {
        // A fresh GUID gives each call its own temporary paths, so concurrent publishes do not
        // overwrite each other.
        var staging = Path.Combine(Path.GetTempPath(), $"lanvedor-pub-{Guid.NewGuid():N}.glxbundle");
        var encrypted = staging + ".enc";
        try
        {
            BundlePackager.Pack(bundleDirectory, staging);
            await encryption.EncryptFileAsync(staging, encrypted, ct).ConfigureAwait(false);
            // Only the encrypted file is uploaded, so the backend receives ciphertext and never
            // the packed bundle.
            await using var file = File.OpenRead(encrypted);
            await backend.PutAsync(bundleId, file, ct).ConfigureAwait(false);
        }
        finally
        {
            if (File.Exists(staging)) File.Delete(staging);
            if (File.Exists(encrypted)) File.Delete(encrypted);
        }
    }

    public async Task<bool> FetchAsync(string bundleId, string destBundleDirectory, CancellationToken ct)
    {
        await using var stream = await backend.GetAsync(bundleId, ct).ConfigureAwait(false);
        // A missing bundle yields false, and nothing is written to the destination.
        if (stream is null) return false;

        var encrypted = Path.Combine(Path.GetTempPath(), $"lanvedor-fetch-{Guid.NewGuid():N}.glxbundle.enc");
        // Drops the ".enc" suffix, so the decrypted copy sits beside it as
        // "lanvedor-fetch-<guid>.glxbundle".
        var staging = encrypted[..^".enc".Length];
        try
        {
            // The using block closes the downloaded file before decryption opens the same path.
            await using (var file = File.Create(encrypted))
                await stream.CopyToAsync(file, ct).ConfigureAwait(false);

            await encryption.DecryptFileAsync(encrypted, staging, ct).ConfigureAwait(false);
            BundlePackager.Unpack(staging, destBundleDirectory);
            // True is returned only after unpacking finishes. Exceptions still propagate after the
            // temporary files are cleaned up.
            return true;
        }
        finally
        {
            if (File.Exists(staging)) File.Delete(staging);
            if (File.Exists(encrypted)) File.Delete(encrypted);
        }
    }
}
