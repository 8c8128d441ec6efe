/*
 * Immutable records carrying a manifest, its digest, publisher and key identifiers, a root SHA-256
 * fingerprint, and the artifact list.
 */
namespace Dramenex.Installation.Products;

public sealed record VerifiedProductInstallBundleAttestation(
    ProductInstallManifest Manifest,
    string ManifestDigest,
    string PublisherId,
    string PublisherKeyId,
    string RootFingerprintSha256,
    IReadOnlyList<VerifiedProductArtifact> Artifacts);

/// <summary>
/// Holds the same fields as ProductArtifactAttestation, but as a separate type.
/// </summary>
public sealed record VerifiedProductArtifact(
    string ArtifactId,
    ProductArtifactKind Kind,
    string BundleRelativePath,
    string InstallRelativePath,
    string Sha256);
