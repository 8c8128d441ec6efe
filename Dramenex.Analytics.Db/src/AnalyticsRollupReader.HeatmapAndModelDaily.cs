/*
 * Builds per-project, per-day usage totals for one account over a trailing window of days, and
 * passes per-model daily totals through from another reader method. Each heatmap call opens its
 * own database context from the factory and disposes it once the query completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Analytics.Db;

/// <summary>
/// Read-side queries on the events table.
/// </summary>
public sealed partial class AnalyticsRollupReader
{
    public async Task<IReadOnlyList<HeatDay>> HeatmapAsync(
        string accountId, int days, CancellationToken ct)
    {
        await using AnalyticsDbContext db = await contextFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // A days value of zero or below still looks back one day. The yyyy-MM-dd format sorts as
        // text in date order, which the string comparison in the filter depends on.
        string sinceDay = DateTimeOffset.UtcNow.AddDays(-Math.Max(1, days)).ToString("yyyy-MM-dd");

        // Events without a project are skipped. Unknown-cost events add zero to CostMicros but are
        // still counted in UnknownCostCalls, so callers can tell a partial cost sum from a
        // complete one.
        var rows = await db.Events
            .Where(row =>
                row.AccountId == accountId &&
                row.Kind      == UsageKind &&
                row.ProjectId != null &&
                string.Compare(row.Day, sinceDay) >= 0)
            .GroupBy(row => new { row.ProjectId, row.Day })
            .Select(g => new HeatDay(
                ProjectId:     g.Key.ProjectId!,
                Day:           g.Key.Day,
                TotalTokens:   g.Sum(r => r.TotalTokens),
                CostMicros:    g.Sum(r => r.CostKnown ? r.CostMicros : 0L),
                KnownCostCalls:   g.LongCount(r => r.CostKnown),
                UnknownCostCalls: g.LongCount(r => !r.CostKnown)))
            .ToListAsync(ct)
            .ConfigureAwait(false);

        return rows;
    }

    /// <summary>
    /// Forwards all arguments unchanged to GetModelDailyTotalsAsync.
    /// </summary>
    public Task<IReadOnlyList<ModelDailyTotal>> ModelDailyAsync(
        string accountId, int days, CancellationToken ct)
        => GetModelDailyTotalsAsync(accountId, days, ct);
}
