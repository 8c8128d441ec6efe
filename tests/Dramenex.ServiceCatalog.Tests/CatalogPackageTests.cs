using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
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
public sealed class CatalogPackageTests
{
    /// <summary>
    /// One root key pair is shared by the whole test assembly, so the environment variable and the
    /// signatures always agree.
    /// </summary>
    internal static readonly KeyPair Root = PublicKeyAuth.GenerateKeyPair();

    /// <summary>
    /// A module initializer runs when the assembly loads, so the variable is set before any test
    /// reaches the verifier.
    /// </summary>
    [ModuleInitializer]
    internal static void SetRoot() =>
        Environment.SetEnvironmentVariable("DRAMENEX_PUBLISHER_ROOT_PUBKEY", Convert.ToBase64String(Root.PublicKey));

    [Fact]
    public async Task Signed_package_from_a_served_catalog_is_verified_and_a_changed_artifact_is_refused()
    {
        var work = Directory.CreateTempSubdirectory("dramenex-catalog-").FullName;
        var package = await ZipAsync(Path.Combine(work, "pkg.zip"), ("main.js", "console.log('hi')"u8.ToArray()));
        // The digest is of the same bytes later packed into the catalog, so the hash should still
        // match after download.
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
        var catalog = await ZipAsync(Path.Combine(work, "catalog.zip"),
            ("test.signed/dramenex.module.json", JsonSerializer.SerializeToUtf8Bytes(manifest)),
            ("test.signed/pkg.zip", await File.ReadAllBytesAsync(package)));

        // The catalog host stand-in: one zip over loopback HTTP.
        using var listener = new HttpListener();
        // The port is found free, released, then bound by HttpListener.
        var port = FreePort();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        // Answers exactly one request, whatever its path, then finishes.
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            await using (var file = File.OpenRead(catalog)) await file.CopyToAsync(context.Response.OutputStream);
            context.Response.Close();
        });

        var source = CatalogSource.Create("test", $"http://localhost:{port}/catalog.zip", kind: "zip");
        var checkout = await new CatalogSourceMaterializer(Path.Combine(work, "cache")).MaterializeAsync(source);
        // Awaited after materializing so an error while serving still fails the test.
        await serve;
        var root = Path.Combine(checkout.LocalPath, "test.signed");
        var read = await ModuleManifestReader.ReadFileAsync(Path.Combine(root, "dramenex.module.json"));

        Assert.Equal(read.Artifacts[0].Sha256, (await PackageDigest.ComputeFileAsync(Path.Combine(root, "pkg.zip"))).Hex);
        Assert.Equal("verified", PublisherSignatureVerifier.Verify(read).Status);
        // Changing the hash after signing must break the publisher signature.
        var swapped = read with { Artifacts = [read.Artifacts[0] with { Sha256 = new string('a', 64) }] };
        Assert.Equal("bad", PublisherSignatureVerifier.Verify(swapped).Status);
        // A correct signature whose certificate another root signed is not anchored.
        var foreign = Sign(read with { PublisherSignature = null }, publisher, PublicKeyAuth.GenerateKeyPair());
        Assert.Equal("untrusted", PublisherSignatureVerifier.Verify(foreign).Status);
    }

    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    internal static async Task<string> ZipAsync(string path, params (string Name, byte[] Content)[] entries)
    {
        // The using block closes the archive before the path is returned, so the zip file is
        // complete when read.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            foreach (var (name, content) in entries)
            {
                await using var stream = zip.CreateEntry(name).Open();
                await stream.WriteAsync(content);
            }
        return path;
    }

    internal static ModuleManifest Sign(ModuleManifest manifest, KeyPair publisher, KeyPair root)
    {
        var cert = new ModulePublisherCert
        {
            PublisherId = "test-publisher",
            PublicKey = Convert.ToBase64String(publisher.PublicKey),
            IssuedAt = "2026-01-01T00:00:00Z",
        };
        // Two levels: the publisher signs the canonical manifest payload, and the root signs the
        // canonical certificate.
        var payload = PublisherSignatureVerifier.BuildCanonicalPayload(manifest, PublisherSignatureVerifier.CanonicalizationVersion);
        // The with expression returns a copy, so the manifest passed in keeps its old signature.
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
