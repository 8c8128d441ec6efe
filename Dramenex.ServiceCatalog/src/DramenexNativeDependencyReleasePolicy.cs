/*
 * Answers the admission registry's four queries from fixed sets built at type initialization. As
 * built here, all three sets are empty, so every query returns false. Through
 * NativeDependencyTrustPolicy.Evaluate, this means the revocation checks pass and admission stops
 * at publisher_not_approved.
 */
using System.Collections.Frozen;
using Dramenex.Extensions.Abstractions;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Builtin release policy for Dramenex-owned native dependency packages. These allowlists are compile-time
/// release inputs and are intentionally empty until a first party native package is actually released.
/// </summary>
public sealed class DramenexNativeDependencyReleasePolicy : INativeDependencyApprovalRegistry
{
    /// <summary>
    /// Record value equality compares all five strings ordinally, so Contains matches only an exact
    /// tuple; the digest is held as its string Value.
    /// </summary>
    private sealed record ArtifactApproval(
        string PublisherId,
        string PackageId,
        string Version,
        string Rid,
        string ArtifactDigest);

    private static readonly FrozenSet<ArtifactApproval> ApprovedArtifacts = FrozenSet.ToFrozenSet(Array.Empty<ArtifactApproval>());
    /// <summary>
    /// Ordinal comparison makes publisher ids and digest strings case-sensitive.
    /// </summary>
    private static readonly FrozenSet<string> RevokedPublishers = FrozenSet.ToFrozenSet(Array.Empty<string>(), StringComparer.Ordinal);
    private static readonly FrozenSet<string> RevokedArtifactDigests = FrozenSet.ToFrozenSet(Array.Empty<string>(), StringComparer.Ordinal);

    /// <summary>
    /// Linear scan over the pinned artifacts: a publisher/package pair counts as approved only when
    /// at least one pinned artifact names it, since there is no separate publisher set.
    /// </summary>
    public bool IsPublisherApproved(string publisherId, string packageId) =>
        ApprovedArtifacts.Any(approval =>
            string.Equals(approval.PublisherId, publisherId, StringComparison.Ordinal)
            && string.Equals(approval.PackageId, packageId, StringComparison.Ordinal));

    public bool IsArtifactApproved(string publisherId, string packageId, string version, string rid, PackageDigest digest) =>
        ApprovedArtifacts.Contains(new ArtifactApproval(publisherId, packageId, version, rid, digest.Value));

    public bool IsPublisherRevoked(string publisherId) => RevokedPublishers.Contains(publisherId);

    public bool IsDigestRevoked(PackageDigest digest) => RevokedArtifactDigests.Contains(digest.Value);
}
