/*
 * Decides whether an installed product application can be launched on a host, returning a
 * VerifiedInstalledLaunchTarget or null with no reason given. ResolveAsync checks the registry
 * entry against the latest install receipt, verifies the installed directory again against the
 * signed attestation stored in that receipt, and checks the manifest's launch entry point and
 * launch artifact digest. Only when every check passes does it hash the agreed fields into an
 * identity digest for the target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.Auth;
using Dramenex.Cell.Db.Entities;
using Dramenex.Installation.Products;

namespace Dramenex.Code.Server;

public sealed class InstalledProductLaunchResolver : IInstalledApplicationLaunchResolver
{
    /// <summary>
    /// Ordinal set, so ids must match exactly in case; ExpectedProductId maps each one to its
    /// product id.
    /// </summary>
    private static readonly HashSet<string> SupportedApplications = new(StringComparer.Ordinal)
    {
        "app.dramenex-code",
        "app.dramenex-workflow-designer"
    };

    private readonly IInstalledApplicationRegistry _registry;
    private readonly ProductInstallAuthority _installAuthority;

    public InstalledProductLaunchResolver(IInstalledApplicationRegistry registry, ProductInstallAuthority installAuthority)
    {
        _registry = registry;
        _installAuthority = installAuthority;
    }

    public async Task<VerifiedInstalledLaunchTarget?> ResolveAsync(
        string hostInstanceId,
        string applicationId,
        CancellationToken cancellationToken = default)
    {
        if (HostInstanceIdentity.IsValid(hostInstanceId) == false || SupportedApplications.Contains(applicationId) == false)
        {
            return null;
        }

        var installed = await _registry.GetAsync(hostInstanceId, applicationId, cancellationToken).ConfigureAwait(false);
        // A product-origin entry must carry no package id or digest; the version is capped at 80
        // characters and may not hold control characters.
        if (installed is null
            || installed.Lifecycle != "installed"
            || installed.Origin != "product"
            || installed.PackageId is not null
            || installed.PackageDigest is not null
            || string.IsNullOrWhiteSpace(installed.ProductVersion)
            || installed.ProductVersion.Length > 80
            || installed.ProductVersion.Any(char.IsControl))
        {
            return null;
        }

        var receipts = await _installAuthority.LatestReceiptsAsync(hostInstanceId, cancellationToken).ConfigureAwait(false);
        // `VerifiedAt is not > 0` rejects both a null and a non-positive timestamp; the 64 KiB
        // attestation cap counts UTF-8 bytes, not characters.
        if (receipts.TryGetValue(applicationId, out var receipt) == false
            || receipt.Origin != "product"
            || receipt.ApplicationId != applicationId
            || receipt.Lifecycle != "installed"
            || receipt.ProductVersion != installed.ProductVersion
            || receipt.TrustedSigner != "dramenex-product"
            || IsSha256(receipt.AttestationIdentityDigest) == false
            || receipt.AttestationCanonicalizationVersion != 1
            || receipt.VerifiedAt is not > 0
            || string.IsNullOrWhiteSpace(receipt.InstalledRoot)
            || receipt.InstalledRoot.Length > 2048
            || Path.IsPathFullyQualified(receipt.InstalledRoot) == false
            || string.IsNullOrWhiteSpace(receipt.SignedAttestationJson)
            || Encoding.UTF8.GetByteCount(receipt.SignedAttestationJson) > 64 * 1024
            || IsArtifactDigest(receipt.ArtifactDigest) == false
            || receipt.InstallationGeneration < 1)
        {
            return null;
        }

        ProductInstallManifest manifest;
        VerifiedProductInstallBundleAttestation verified;
        try
        {
            // Reading and verification failures of the listed types become null; any other
            // exception type propagates.
            manifest = ProductInstallManifestReader.ReadJson(receipt.SignedAttestationJson);
            verified = ProductInstallBundleAttestationVerifier.VerifyInstalledDirectory(receipt.InstalledRoot, manifest);
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException or JsonException or CryptographicException)
        {
            return null;
        }

        // The receipt's identity digest must equal the digest of the manifest just verified, which
        // ties the receipt to that exact attestation.
        if (verified.PublisherId != "dramenex-product"
            || verified.ManifestDigest != receipt.AttestationIdentityDigest
            || verified.Manifest.Id != ExpectedProductId(applicationId)
            || verified.Manifest.Product != verified.Manifest.Id
            || verified.Manifest.Version != installed.ProductVersion)
        {
            return null;
        }

        var launch = manifest.LaunchEntryPoint;
        // The entry point's artifact must be declared in the manifest as a required WinUI
        // application.
        if (launch is null
            || launch.ApplicationId != applicationId
            || string.IsNullOrWhiteSpace(launch.LaunchEntryPointId)
            || string.IsNullOrWhiteSpace(launch.HandoffProtocol)
            || manifest.Artifacts.Any(artifact => artifact.Id == launch.ArtifactId
                && artifact.Kind == ProductArtifactKind.WinUiApplication
                && artifact.Required) == false)
        {
            return null;
        }

        var launchArtifact = verified.Artifacts.SingleOrDefault(artifact => artifact.ArtifactId == launch.ArtifactId
            && artifact.Kind == ProductArtifactKind.WinUiApplication);
        // The receipt stores the prefixed form, so a verified bare hash h must appear there as
        // "sha256:" + h.
        if (launchArtifact is null || receipt.ArtifactDigest != ("sha256:" + launchArtifact.Sha256))
        {
            return null;
        }

        // InstallationGeneration is included, so a reinstall of the same version and artifact
        // still produces a different identity digest.
        var identityDigest = ComputeIdentityDigest(
            hostInstanceId,
            applicationId,
            receipt.ArtifactDigest,
            receipt.AttestationIdentityDigest,
            installed.ProductVersion,
            receipt.InstallationGeneration,
            launch.LaunchEntryPointId,
            launch.HandoffProtocol);
        return new VerifiedInstalledLaunchTarget(
            applicationId,
            installed.Origin,
            null,
            receipt.ArtifactDigest,
            installed.ProductVersion,
            installed.UpdatedAt,
            launch.LaunchEntryPointId,
            launch.HandoffProtocol,
            identityDigest);
    }

    private static string ExpectedProductId(string applicationId) => applicationId switch
    {
        "app.dramenex-code" => "dramenex-code",
        "app.dramenex-workflow-designer" => "dramenex-workflow-designer",
        _ => string.Empty
    };

    /// <summary>
    /// 71 is the 7-character "sha256:" prefix plus 64 hex digits; only lowercase hex is accepted.
    /// </summary>
    private static bool IsArtifactDigest(string value) =>
        value.Length == 71
        && value.StartsWith("sha256:", StringComparison.Ordinal)
        && value.AsSpan(7).IndexOfAnyExcept("0123456789abcdef") < 0;

    /// <summary>
    /// A bare lowercase hex SHA-256 with no prefix, unlike IsArtifactDigest.
    /// </summary>
    private static bool IsSha256(string? value) =>
        value is { Length: 64 } && value.AsSpan().IndexOfAnyExcept("0123456789abcdef") < 0;

    private static string ComputeIdentityDigest(
        string hostInstanceId,
        string applicationId,
        string artifactDigest,
        string attestationIdentityDigest,
        string productVersion,
        long generation,
        string entryPointId,
        string protocol)
    {
        // Properties are serialized in declaration order with default options, so reordering or
        // renaming any of them changes every identity digest.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema = "dramenex.installed-product-launch-target.v1",
            hostInstanceId,
            applicationId,
            origin = "product",
            artifactDigest,
            attestationIdentityDigest,
            productVersion,
            generation,
            entryPointId,
            protocol
        });
        // Lowercased so the result matches the lowercase hex form used by the other digests here.
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }
}
