using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Reads the enabled, unexpired account grants of one package digest and contribution.
/// </summary>
internal sealed class ExtensionCapabilityGrantReader(IDbContextFactory<CellDbContext> contextFactory) : IExtensionCapabilityGrantReader
{
    public async Task<IReadOnlyList<CellExtensionAccountGrant>> ListActiveAsync(string accountId, string packageId, string packageDigest, string contributionId, long now, CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // A grant that ends exactly at now counts as inactive, as in HasActiveGrant.
        var rows = await context.ExtensionAccountGrants.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.PackageId == packageId && row.PackageDigest == packageDigest
                && row.ContributionId == contributionId && row.Enabled)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        return rows.Where(row => row.ExpiresAt is null || row.ExpiresAt > now).ToList();
    }
}
