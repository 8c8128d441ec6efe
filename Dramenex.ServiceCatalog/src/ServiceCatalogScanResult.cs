using Dramenex.ControlPlane;

namespace Dramenex.ServiceCatalog;

/// <summary>One package manifest found in a catalog source, as ServiceCatalogScanner lists it.</summary>
public sealed record CatalogPackage(
    string Id,
    string Name,
    string Description,
    string Version,
    string SourceId,
    string SourceName,
    string SourceUrl,
    string ManifestPath,
    ModuleTrustLevel TrustLevel,
    IReadOnlyList<string> Capabilities,
    IReadOnlyList<string> Permissions,
    string? Icon,
    IReadOnlyList<ModuleImageAsset> Images,
    ModuleChangelog Changelog,
    string RuntimeKind,
    string? RuntimeVersion,
    string? UiSchema,
    int ArtifactCount,
    CatalogPackageStatus Status,
    IReadOnlyList<string> Diagnostics);

/// <summary>
/// One scan's result: the packages of every source in a single list, each naming its source by
/// SourceId, with the per-source summaries and the scan time.
/// </summary>
public sealed record ServiceCatalogScanResult(
    IReadOnlyList<CatalogPackage> Packages,
    IReadOnlyList<CatalogSourceScanSummary> Sources,
    DateTimeOffset ScannedAt);
