/*
 * Returns one account's recent usage totals per provider, model and day, taking tokens, known
 * costs and known and unknown cost counts from the usage events.
 */
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Analytics.Db;

public sealed partial class AnalyticsRollupReader
{
    public async Task<IReadOnlyList<ModelDailyTotal>> GetModelDailyTotalsAsync(string accountId, int days, CancellationToken ct)
    {
        // Days below 1 count as 1, so days = 0 still covers yesterday. Fixed-width yyyy-MM-dd text
        // compares in date order, and the cutoff day itself is included.
        var sinceDay = (DateTimeOffset.UtcNow.AddDays(-Math.Max(1, days))).ToString("yyyy-MM-dd");
        await using var db = await contextFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Providers without a known identity group as "unknown". Only known costs are summed.
        return await db.Events
            .Where(row => row.AccountId == accountId && row.Kind == UsageKind && string.Compare(row.Day, sinceDay) >= 0)
            .GroupBy(row => new
            {
                Provider = row.ProviderIdentityKnown ? row.Provider ?? "unknown" : "unknown",
                Model = row.Model ?? "",
                row.Day,
            })
            .Select(g => new ModelDailyTotal(g.Key.Provider, g.Key.Model, g.Key.Day,
                g.Sum(r => r.TotalTokens),
                g.Sum(r => r.CostKnown ? r.CostMicros : 0L),
                g.LongCount(r => r.CostKnown),
                g.LongCount(r => !r.CostKnown)))
            .ToListAsync(ct).ConfigureAwait(false);
    }
}
