using Dramenex.Extensions.Abstractions;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Release policy consumed by admission.
/// </summary>
public interface INativeDependencyApprovalRegistry
{
    /// <summary>True when the publisher is approved for native dependencies.</summary>
    bool IsPublisherApproved(string publisherId, string packageId);

    /// <summary>True when the exact package artifact tuple is pinned by release policy.</summary>
    bool IsArtifactApproved(string publisherId, string packageId, string version, string rid, PackageDigest digest);

    /// <summary>True when the publisher is administratively revoked.</summary>
    bool IsPublisherRevoked(string publisherId);

    /// <summary>True when the artifact digest is administratively revoked.</summary>
    bool IsDigestRevoked(PackageDigest digest);
}
