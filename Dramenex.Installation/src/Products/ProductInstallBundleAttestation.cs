/*
 * Immutable records describing an install bundle: a schema version, a publisher signature, and the
 * artifacts it lists.
 */
namespace Dramenex.Installation.Products;

public sealed record ProductInstallBundleAttestation(
    string SchemaVersion,
    IReadOnlyList<ProductArtifactAttestation> Artifacts,
    ServiceCatalog.ModulePublisherSignature PublisherSignature);

/// <summary>
/// Each artifact pairs its bundle path and install path with a SHA-256 string.
/// </summary>
public sealed record ProductArtifactAttestation(
    string ArtifactId,
    ProductArtifactKind Kind,
    string BundleRelativePath,
    string InstallRelativePath,
    string Sha256);
