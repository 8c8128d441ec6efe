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
    /// <summary>
    /// Per-project daily totals for the heatmap. Events with no project are left out.
    /// </summary>
    public async Task<IReadOnlyList<HeatDay>> HeatmapAsync(
        string accountId, int days, CancellationToken ct)
    {
        await using AnalyticsDbContext db = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Days below 1 count as 1. The bound is inclusive, so days = 7 covers today plus the seven
        // UTC days before it. The string comparison below relies on yyyy-MM-dd sorting in date
        // order.
        string sinceDay = DateTimeOffset.UtcNow.AddDays(-Math.Max(1, days)).ToString("yyyy-MM-dd");

        // Tokens include every event. Cost and EventCount cover only known-cost events, and
        // UnknownCount counts the rest.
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
                EventCount:    g.LongCount(r => r.CostKnown),
                UnknownCount:  g.LongCount(r => !r.CostKnown)))
            .ToListAsync(ct)
            .ConfigureAwait(false);

        return rows;
    }

    public async Task<IReadOnlyList<ModelDailyTotal>> ModelDailyAsync(
        string accountId, int days, CancellationToken ct)
    {
        await using AnalyticsDbContext db = await _factory.CreateDbContextAsync(ct).ConfigureAwait(false);
        string sinceDay = DateTimeOffset.UtcNow.AddDays(-Math.Max(1, days)).ToString("yyyy-MM-dd");

        // Unknown-cost events add tokens but no cost.
        var rows = await db.Events
            .Where(row =>
                row.AccountId == accountId &&
                row.Kind      == UsageKind &&
                row.Model     != null &&
                string.Compare(row.Day, sinceDay) >= 0)
            .GroupBy(row => new { row.Model, row.Day })
            .Select(g => new ModelDailyTotal(
                Model:        g.Key.Model!,
                Day:          g.Key.Day,
                TotalTokens:  g.Sum(r => r.TotalTokens),
                CostMicros:   g.Sum(r => r.CostKnown ? r.CostMicros : 0L)))
            .ToListAsync(ct)
            .ConfigureAwait(false);

        return rows;
    }
}
