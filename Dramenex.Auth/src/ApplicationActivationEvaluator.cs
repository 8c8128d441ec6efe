/*
 * Decides whether an account may activate a package capability for an application on a host, by
 * checking layers in a fixed order. The order is contribution scope, host installation, digest
 * installed, digest active or authoritative, account grant, and application entitlement. The first
 * failing layer ends the check with a denial naming its code and layer.
 */
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Auth;

public sealed class ApplicationActivationEvaluator : IApplicationActivationEvaluator
{
    private readonly CellDatabaseOptions options;
    private readonly IInstalledApplicationRegistry registry;
    private readonly IInstalledPackageDigestLookup digests;
    private readonly IAppEntitlementStore entitlements;
    /// <summary>
    /// This is optional. When null, the authoritative-digest check is skipped and only the
    /// lifecycle must be "active".
    /// </summary>
    private readonly IPackageDigestAuthority? authority;
    public ApplicationActivationEvaluator(
        CellDatabaseOptions options,
        IInstalledApplicationRegistry registry,
        IInstalledPackageDigestLookup digests,
        IAppEntitlementStore entitlements,
        IPackageDigestAuthority? authority = null)
    {
        this.options = options;
        this.registry = registry;
        this.digests = digests;
        this.entitlements = entitlements;
        this.authority = authority;
    }

    public async Task<ApplicationActivationDecision> EvaluateAsync(string hostInstanceId,
        string accountId, string applicationId, string packageId, string packageDigest,
        string capability, string? contributionId = null, long? now = null,
        CancellationToken cancellationToken = default)
    {
        // Both a digest and a contribution are required up front, matching the rule in
        // IsEntitledAsync that rejects blank values.
        if (string.IsNullOrWhiteSpace(packageDigest) || string.IsNullOrWhiteSpace(contributionId))
            return Denied("digest_or_contribution_required", "contribution-scope");
        var installed = await registry.GetAsync(hostInstanceId, applicationId, cancellationToken)
            .ConfigureAwait(false);
        if (installed is null || !string.Equals(installed.Lifecycle, "installed", StringComparison.Ordinal))
            return Denied("host_not_activated", "host-activated");
        // For extension packages, the host's installed digest must equal the requested one. A
        // different digest counts as the host not being activated.
        if (string.Equals(installed.Origin, "extension-package", StringComparison.Ordinal) &&
            !string.Equals(installed.PackageDigest, packageDigest, StringComparison.Ordinal))
            return Denied("host_not_activated", "host-activated");
        if (!await digests.IsDigestInstalledAsync(packageId, packageDigest, cancellationToken)
            .ConfigureAwait(false))
            return Denied("digest_not_installed", "digest-installed");
        if (!string.Equals(await digests.GetLifecycleAsync(packageId, packageDigest, cancellationToken)
            .ConfigureAwait(false), "active", StringComparison.Ordinal) ||
            (authority is not null && !authority.IsAuthoritative(packageId, packageDigest)))
            return Denied("digest_not_active", "digest-active");
        // The clock is read once and reused for both the grant and entitlement checks, so both
        // judge expiry at the same instant.
        var clock = now ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (!await HasAccountGrantAsync(accountId, packageId, packageDigest, capability,
            contributionId, clock, cancellationToken).ConfigureAwait(false))
            return Denied("account_not_enabled", "account-enabled");
        if (!await entitlements.IsEntitledAsync(accountId, applicationId, packageId, capability,
            packageDigest, contributionId, clock, cancellationToken).ConfigureAwait(false))
            return Denied("application_mismatch", "app-entitled");
        // On allow, FailedLayer still carries "contribution-scope". Callers should read Allow
        // rather than the layer.
        return new ApplicationActivationDecision(true, "allow", "contribution-scope");
    }

    private async Task<bool> HasAccountGrantAsync(string accountId, string packageId,
        string packageDigest, string capability, string contributionId, long now,
        CancellationToken cancellationToken)
    {
        await using var context = new CellDbContext(CellDbContextFactory.CreateOptions(options));
        // The contribution id can match either the grant's ContributionId or its EventType. Expiry
        // is inclusive, as in the entitlement store.
        return await context.ExtensionAccountGrants.AnyAsync(row =>
            row.AccountId == accountId && row.PackageId == packageId &&
            row.PackageDigest == packageDigest && row.Capability == capability &&
            row.Enabled && (row.ContributionId == contributionId || row.EventType == contributionId) &&
            (row.ExpiresAt == null || row.ExpiresAt >= now), cancellationToken);
    }

    private static ApplicationActivationDecision Denied(string code, string layer) =>
        new(false, code, layer);
}
