/*
 * Mutable registry filled through fluent methods that return the same instance, so calls can be
 * chained, e.g. new InMemoryNativeDependencyApprovalRegistry().Approve("p", "a").RevokeDigest(d).
 * Approval is two-tiered. A publisher/package pair alone admits any artifact until an artifact is
 * pinned for that pair; after that, only pinned tuples pass. Revocations live in separate sets and
 * are never undone here. Evaluate consults them before approvals, so a revocation overrides any
 * approval.
 */
using Dramenex.Extensions.Abstractions;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Mutable in-memory registry. Each instance holds its own state.
/// </summary>
public sealed class InMemoryNativeDependencyApprovalRegistry : INativeDependencyApprovalRegistry
{
    /// <summary>
    /// Tuple equality uses default string equality, which is ordinal and case-sensitive, matching
    /// the explicit ordinal comparers on the revocation sets.
    /// </summary>
    private readonly HashSet<(string PublisherId, string PackageId)> _approved = [];
    private readonly HashSet<(string PublisherId, string PackageId, string Version, string Rid, string Digest)> _approvedArtifacts = [];
    private readonly HashSet<string> _revokedPublishers = new(StringComparer.Ordinal);
    private readonly HashSet<string> _revokedDigests = new(StringComparer.Ordinal);

    /// <summary>Marks a specific package publisher tuple as approved for native admission.</summary>
    public InMemoryNativeDependencyApprovalRegistry Approve(string publisherId, string packageId)
    {
        // Adding the same pair twice is a no-op.
        _approved.Add((publisherId, packageId));
        return this;
    }

    /// <summary>Revokes a publisher; subsequent admission is denied.</summary>
    public InMemoryNativeDependencyApprovalRegistry RevokePublisher(string publisherId)
    {
        _revokedPublishers.Add(publisherId);
        return this;
    }

    /// <summary>Revokes a digest; subsequent admission is denied.</summary>
    public InMemoryNativeDependencyApprovalRegistry RevokeDigest(PackageDigest digest)
    {
        _revokedDigests.Add(digest.Value);
        return this;
    }

    public InMemoryNativeDependencyApprovalRegistry ApproveArtifact(
        string publisherId,
        string packageId,
        string version,
        string rid,
        PackageDigest digest)
    {
        // Pinning an artifact also approves its pair, because Evaluate checks IsPublisherApproved
        // before IsArtifactApproved and would otherwise reject it first.
        _approved.Add((publisherId, packageId));
        _approvedArtifacts.Add((publisherId, packageId, version, rid, digest.Value));
        return this;
    }

    public bool IsPublisherApproved(string publisherId, string packageId) =>
        _approved.Contains((publisherId, packageId));

    public bool IsArtifactApproved(string publisherId, string packageId, string version, string rid, PackageDigest digest)
    {
        // Example: after Approve("p", "a") and ApproveArtifact("p", "b", "1.0", rid, d), package
        // "a" has no pins and falls back to pair approval, so any version, RID or digest passes.
        // Package "b" passes only for exactly ("1.0", rid, d).
        var requiresArtifactPin = _approvedArtifacts.Any(approval =>
            string.Equals(approval.PublisherId, publisherId, StringComparison.Ordinal)
            && string.Equals(approval.PackageId, packageId, StringComparison.Ordinal));
        return requiresArtifactPin
            ? _approvedArtifacts.Contains((publisherId, packageId, version, rid, digest.Value))
            : IsPublisherApproved(publisherId, packageId);
    }

    public bool IsPublisherRevoked(string publisherId) => _revokedPublishers.Contains(publisherId);

    public bool IsDigestRevoked(PackageDigest digest) => _revokedDigests.Contains(digest.Value);
}
