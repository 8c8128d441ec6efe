using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using System.Text.Json;
using Dramenex.ServiceCatalog;
using Sodium;
using Xunit;
using static Dramenex.ServiceCatalog.Tests.CatalogPackageTests;

namespace Dramenex.ServiceCatalog.Tests;

/// <summary>
/// Packages listed in a catalog that a loopback HTTPS stand-in host serves, their artifacts downloaded
/// by ModuleInstallRunner from the same host; the publisher root comes from DRAMENEX_PUBLISHER_ROOT_PUBKEY.
/// </summary>
public sealed class ModuleInstallTests : IAsyncLifetime
{
    /// <summary>
    /// Each test gets its own temporary root, because xUnit creates a new class instance per test.
    /// </summary>
    private readonly string _work = Directory.CreateTempSubdirectory("dramenex-install-").FullName;
    private readonly Dictionary<string, byte[]> _files = new();
    private readonly KeyPair _publisher = PublicKeyAuth.GenerateKeyPair();
    private readonly X509Certificate2 _certificate = SelfSigned();
    private WebApplication? _host;
    private HttpClient _http = null!;
    private string _baseUrl = "";

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS pick a free loopback port. The port is read back from the host's URLs
        // after start.
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(_certificate)));
        _host = builder.Build();
        // The file table is read on every request, so packages published after StartAsync are
        // still served. Unknown names answer 404.
        _host.MapGet("/{name}", (string name) => _files.TryGetValue(name, out var body) ? Results.Bytes(body) : Results.NotFound());
        await _host.StartAsync();
        _baseUrl = $"https://localhost:{new Uri(_host.Urls.First()).Port}/";
        // Only this host's own certificate is trusted.
        _http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, cert, _, _) => cert?.Thumbprint == _certificate.Thumbprint });
    }

    public async Task DisposeAsync()
    {
        if (_host is not null) await _host.DisposeAsync();
        _http.Dispose();
    }

    private static X509Certificate2 SelfSigned()
    {
        using var key = RSA.Create(2048);
        // The subject alternative name matches the localhost host name used in every URL.
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        // Validity runs from one day before to one day after now.
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Reloading through a PFX export gives a certificate whose private key SslStream can use.
        // The ephemeral key from CreateSelfSigned cannot serve TLS on Windows.
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }

    private string Modules => Path.Combine(_work, "modules");

    /// <summary>Publishes a package version on the stand-in host and materializes the catalog that lists it.</summary>
    private async Task<string> PublishAsync(string version, Func<ModuleManifest, ModuleManifest>? tamper = null, string? v2Manifest = null)
    {
        // main.js holds "// " plus the version, so tests can tell which version's files were
        // unpacked. A v2 manifest is added only when one is given.
        var package = await ZipAsync(Path.Combine(_work, $"pkg-{version}.zip"), [("main.js", System.Text.Encoding.UTF8.GetBytes("// " + version)),
            .. v2Manifest is null ? Array.Empty<(string, byte[])>() : [("dramenex.extension.json", System.Text.Encoding.UTF8.GetBytes(v2Manifest))]]);
        _files[$"pkg-{version}.zip"] = await File.ReadAllBytesAsync(package);
        // Signed with the publisher key pair this test generated. The artifact digest is taken
        // from the zip exactly as the host serves it.
        var manifest = Sign(new ModuleManifest
        {
            Id = "test.signed",
            Name = "Signed",
            Version = version,
            Kind = "extension",
            Runtime = new ModuleRuntime { Kind = "node" },
            Entry = new ModuleEntry { Command = "main.js" },
            Artifacts = [new ModuleArtifact { Rid = "any", Url = _baseUrl + $"pkg-{version}.zip", Sha256 = (await PackageDigest.ComputeFileAsync(package)).Hex }],
        }, _publisher, Root);
        // tamper runs after signing, so any field it changes no longer matches the signature. Null
        // leaves the signed manifest as it is.
        manifest = tamper?.Invoke(manifest) ?? manifest;
        var catalog = await ZipAsync(Path.Combine(_work, $"catalog-{version}.zip"), ("test.signed/dramenex.module.json", JsonSerializer.SerializeToUtf8Bytes(manifest)));
        _files[$"catalog-{version}.zip"] = await File.ReadAllBytesAsync(catalog);
        // Each version gets its own cache directory, so publishing 1.1.0 does not reuse the 1.0.0
        // checkout.
        var checkout = await new CatalogSourceMaterializer(Path.Combine(_work, "cache-" + version), http: _http)
            .MaterializeAsync(CatalogSource.Create("test", _baseUrl + $"catalog-{version}.zip", kind: "zip"));
        return Path.Combine(checkout.LocalPath, "test.signed", "dramenex.module.json");
    }

    private async Task<ModuleInstallResult> InstallAsync(string manifestPath, bool update = false)
    {
        var preview = await new PackageInstallPreviewPlanner(Modules, Path.Combine(_work, "staging")).PreviewAsync(manifestPath);
        // Preview must be preparable before a request can be built. Its errors become the failure
        // message.
        Assert.True(preview.CanPrepare, string.Join("; ", preview.Errors));
        var request = new ModuleInstallRequest(preview, manifestPath, "test", _baseUrl, "zip");
        // update selects UpdateAsync, which runs over an existing install rather than a fresh one.
        return update ? await new ModuleInstallRunner(_http).UpdateAsync(request) : await new ModuleInstallRunner(_http).InstallAsync(request);
    }

    [Fact]
    public async Task Signed_package_is_downloaded_checked_unzipped_and_recorded_as_verified()
    {
        var result = await InstallAsync(await PublishAsync("1.0.0"));

        Assert.True(result.Succeeded, string.Join("; ", result.Errors));
        Assert.Equal("// 1.0.0", await File.ReadAllTextAsync(Path.Combine(result.InstallDirectory, "main.js")));
        var state = JsonSerializer.Deserialize<ModuleInstallState>(ModuleInstallStateFile.ReadAllText(result.StatePath))!;
        Assert.Equal("verified", state.Artifact.TrustStatus);
        Assert.Equal("installed-not-active", state.Status);
    }

    [Fact]
    public async Task Package_whose_signed_fields_changed_after_signing_is_refused_and_nothing_stays()
    {
        // Channel is changed after signing, so publisher verification must fail.
        var result = await InstallAsync(await PublishAsync("1.0.0", manifest => manifest with { Channel = "beta" }));

        Assert.False(result.Succeeded);
        Assert.Contains(result.Errors, error => error.StartsWith("Publisher signature verification failed", StringComparison.Ordinal));
        // A refused install must leave no install directory behind.
        Assert.False(Directory.Exists(result.InstallDirectory));
    }

    [Fact]
    public async Task Installed_module_activates_is_quarantined_and_rolls_back_to_the_previous_digest()
    {
        var first = await InstallAsync(await PublishAsync("1.0.0"));
        Assert.True(first.Succeeded, string.Join("; ", first.Errors));
        var lifecycle = new ModuleLifecycleManager(Modules);

        // The runtime policy has to be accepted before activation.
        await lifecycle.AcceptRuntimePolicyAsync("test.signed", version: "1.0.0");
        var active = await lifecycle.ActivateAsync("test.signed", "1.0.0");
        Assert.True(active.Errors.Count == 0, string.Join("; ", active.Errors));
        Assert.Equal("configured", active.Status);
        var second = await InstallAsync(await PublishAsync("1.1.0"), update: true);
        Assert.True(second.Succeeded, string.Join("; ", second.Errors));

        // Quarantining 1.1.0 must make its recorded state non-activatable.
        var quarantined = await lifecycle.QuarantineAsync("test.signed", "crashed on start", "1.1.0");
        Assert.Equal("quarantined", quarantined.Status);
        var state = JsonSerializer.Deserialize<ModuleInstallState>(ModuleInstallStateFile.ReadAllText(quarantined.StatePath))!;
        Assert.False(InstalledPackageAuthority.IsActivatable(state));

        // Rollback returns to the digest installed before the update, which is 1.0.0, and leaves
        // it configured.
        var rolledBack = await lifecycle.RollbackToPreviousDigestAsync("test.signed", "1.1.0");
        Assert.True(rolledBack.Errors.Count == 0, string.Join("; ", rolledBack.Errors));
        Assert.Equal("1.0.0", rolledBack.Version);
        Assert.Equal("configured", rolledBack.Status);
    }

    [Fact]
    public async Task Shipped_v2_manifest_becomes_the_manifest_of_record_and_an_edit_after_install_blocks_activation()
    {
        // The package ships its own v2 manifest, which becomes the recorded manifest origin.
        var result = await InstallAsync(await PublishAsync("1.0.0", v2Manifest: """{"schemaVersion":2,"id":"test.signed","version":"1.0.0"}"""));
        Assert.True(result.Succeeded, string.Join("; ", result.Errors));
        var state = JsonSerializer.Deserialize<ModuleInstallState>(ModuleInstallStateFile.ReadAllText(result.StatePath))!;
        Assert.Equal(ManifestOrigins.ShippedV2, state.ManifestOrigin);
        Assert.False(InstalledManifestOfRecord.Inspect(state, result.InstallDirectory).Blocks);

        // Adding a permissions member changes the installed file after install. Inspect must then
        // report Tampered, and activation must refuse.
        await File.WriteAllTextAsync(Path.Combine(result.InstallDirectory, InstalledManifestOfRecord.FileName), """{"schemaVersion":2,"id":"test.signed","version":"1.0.0","permissions":{}}""");
        Assert.Equal(ManifestAuthorityKind.Tampered, InstalledManifestOfRecord.Inspect(state, result.InstallDirectory).Kind);
        var lifecycle = new ModuleLifecycleManager(Modules);
        await lifecycle.AcceptRuntimePolicyAsync("test.signed", version: "1.0.0");
        var refused = await lifecycle.ActivateAsync("test.signed", "1.0.0");
        Assert.Contains(refused.Errors, error => error.StartsWith("manifest-of-record-tampered", StringComparison.Ordinal));
    }
}
