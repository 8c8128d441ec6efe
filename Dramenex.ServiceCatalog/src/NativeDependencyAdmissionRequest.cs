using Dramenex.Extensions.Abstractions;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Input to NativeDependencyTrustPolicy.Evaluate; PackageClass decides whether the other fields are
/// examined at all.
/// </summary>
public readonly record struct NativeDependencyAdmissionRequest(
    NativeDependencyPackageClass PackageClass,
    ModuleManifest Manifest,
    string Rid,
    string ArtifactDigest,
    string VersionReference);
