/*
 * Builds per-day usage rollups for one account from the Events table over a recent window of days.
 * Both methods open their own context from the factory and filter day strings against a UTC
 * "yyyy-MM-dd" cutoff. HeatAsync returns token and cost sums per day, and DailyTotalsAsync adds
 * turn-end durations, including days that have no usage rows.
 */
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Analytics.Db;

public sealed partial class AnalyticsRollupReader
{
    public async Task<IReadOnlyList<HeatDay>> HeatAsync(string accountId, int days = 366, CancellationToken ct = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // A days value below 1 is raised to 1, so 0 still covers from yesterday onward; the ISO
        // date text sorts lexically, which lets string.Compare act as a date comparison.
        var since = DateTimeOffset.UtcNow.AddDays(-Math.Max(1, days)).ToString("yyyy-MM-dd");

        var rows = await db.Events
            .Where(row => row.AccountId == accountId && row.Kind == UsageKind && string.Compare(row.Day, since) >= 0)
            .GroupBy(row => row.Day)
            .Select(g => new HeatDay(
                "",
                g.Key,
                g.Sum(r => r.TotalTokens),
                g.Sum(r => r.CostKnown ? r.CostMicros : 0),
                g.LongCount(r => r.CostKnown),
                g.LongCount(r => !r.CostKnown)))
            .ToListAsync(ct).ConfigureAwait(false);

        // Sorting happens in memory after the grouped query returns.
        return rows
            .OrderBy(row => row.Day)
            .ToList();
    }

    public async Task<IReadOnlyList<DailyTotal>> DailyTotalsAsync(string accountId, int days = 30, CancellationToken ct = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var since = DateTimeOffset.UtcNow.AddDays(-Math.Max(1, days)).ToString("yyyy-MM-dd");
        var usageRows = await db.Events
            .Where(row => row.AccountId == accountId && row.Kind == UsageKind && string.Compare(row.Day, since) >= 0)
            .GroupBy(row => row.Day)
            .Select(g => new
            {
                Day = g.Key,
                TotalTokens = g.Sum(r => r.TotalTokens),
                CostMicros = g.Sum(r => r.CostKnown ? r.CostMicros : 0),
                KnownCostCalls = g.LongCount(r => r.CostKnown),
                UnknownCostCalls = g.LongCount(r => !r.CostKnown),
            })
            .ToListAsync(ct).ConfigureAwait(false);
        var activeTimeRows = await db.Events
            .Where(row => row.AccountId == accountId && row.Kind == TurnEndKind
                && (row.MessageType == null || row.MessageType == "turn") && string.Compare(row.Day, since) >= 0)
            .GroupBy(row => row.Day)
            .Select(g => new { Day = g.Key, ActiveTimeMs = g.Sum(r => r.DurationMs ?? 0) })
            .ToListAsync(ct).ConfigureAwait(false);
        // Grouping by Day makes the keys unique, so ToDictionary cannot throw on duplicates.
        var activeTimeByDay = activeTimeRows.ToDictionary(row => row.Day, row => row.ActiveTimeMs);

        var usage = usageRows.Select(row => new DailyTotal(
                row.Day, row.TotalTokens, row.CostMicros, activeTimeByDay.GetValueOrDefault(row.Day), row.KnownCostCalls, row.UnknownCostCalls));
        // Days with active time but no usage get zero tokens, cost and call counts.
        var activeTimeOnlyDays = activeTimeRows
            .Where(row => usageRows.All(usageRow => usageRow.Day != row.Day))
            .Select(row => new DailyTotal(row.Day, 0, 0, row.ActiveTimeMs, 0, 0));

        return usage.Concat(activeTimeOnlyDays)
            .OrderBy(row => row.Day)
            .ToList();
    }
}
