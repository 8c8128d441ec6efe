using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Dramenex.ServiceCatalog;
using Sodium;
using Xunit;

namespace Dramenex.ServiceCatalog.Tests;

/// <summary>
/// A package signed by a publisher whose certificate the test root signs; the root reaches the
/// verifier through DRAMENEX_PUBLISHER_ROOT_PUBKEY, as on a development machine.
/// </summary>
public sealed class PublisherSignatureTests
{
    private static readonly KeyPair Root = PublicKeyAuth.GenerateKeyPair();

    [ModuleInitializer]
    internal static void SetRoot() =>
        Environment.SetEnvironmentVariable("DRAMENEX_PUBLISHER_ROOT_PUBKEY", Convert.ToBase64String(Root.PublicKey));

    [Fact]
    public async Task Signed_package_read_from_its_manifest_is_verified_and_a_changed_artifact_is_refused()
    {
        var dir = Directory.CreateTempSubdirectory("dramenex-sig-").FullName;
        var package = Path.Combine(dir, "pkg.zip");
        using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("main.js").Open()))
            writer.Write("console.log('hi')");
        var digest = await PackageDigest.ComputeFileAsync(package);

        var publisher = PublicKeyAuth.GenerateKeyPair();
        var manifest = Sign(new ModuleManifest
        {
            Id = "test.signed",
            Name = "Signed",
            Version = "1.0.0",
            Kind = "extension",
            Runtime = new ModuleRuntime { Kind = "node" },
            Artifacts = [new ModuleArtifact { Rid = "any", Url = "pkg.zip", Sha256 = digest.Hex }],
        }, publisher, Root);
        var manifestPath = Path.Combine(dir, "dramenex.module.json");
        await File.WriteAllTextAsync(manifestPath, JsonSerializer.Serialize(manifest));

        var read = await ModuleManifestReader.ReadFileAsync(manifestPath);
        Assert.Equal("verified", PublisherSignatureVerifier.Verify(read).Status);

        var swapped = read with { Artifacts = [read.Artifacts[0] with { Sha256 = new string('a', 64) }] };
        Assert.Equal("bad", PublisherSignatureVerifier.Verify(swapped).Status);

        // A correct signature whose certificate another root signed is not anchored.
        var foreign = Sign(read with { PublisherSignature = null }, publisher, PublicKeyAuth.GenerateKeyPair());
        Assert.Equal("untrusted", PublisherSignatureVerifier.Verify(foreign).Status);
        Assert.Equal("unsigned", PublisherSignatureVerifier.Verify(read with { PublisherSignature = null }).Status);
    }

    private static ModuleManifest Sign(ModuleManifest manifest, KeyPair publisher, KeyPair root)
    {
        var cert = new ModulePublisherCert
        {
            PublisherId = "test-publisher",
            PublicKey = Convert.ToBase64String(publisher.PublicKey),
            IssuedAt = "2026-01-01T00:00:00Z",
        };
        var payload = PublisherSignatureVerifier.BuildCanonicalPayload(manifest, PublisherSignatureVerifier.CanonicalizationVersion);
        return manifest with
        {
            PublisherSignature = new ModulePublisherSignature
            {
                Alg = "ed25519",
                KeyId = "test-key",
                PublicKey = cert.PublicKey,
                Value = Convert.ToBase64String(PublicKeyAuth.SignDetached(Encoding.UTF8.GetBytes(payload), publisher.PrivateKey)),
                Cert = cert,
                CertSignature = Convert.ToBase64String(PublicKeyAuth.SignDetached(
                    Encoding.UTF8.GetBytes(PublisherSignatureVerifier.BuildCanonicalCert(cert)), root.PrivateKey)),
            },
        };
    }
}
