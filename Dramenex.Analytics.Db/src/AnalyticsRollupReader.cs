using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Analytics.Db;

/// <summary>
/// Reads the account-analytics timeline fact table back as the bucketed aggregates the UI
/// renders — tokens by provider over time, per-agent utilization, and the composition
/// breakdown: how much of the context window is System prompt vs Tools vs History vs the
/// user's own input vs tool results, and (when the provider reports it) the share spent on
/// reasoning. Only `Usage` rows carry tokens. Turns without a known price are counted
/// separately instead of being summed as a zero cost.
/// </summary>
public sealed partial class AnalyticsRollupReader(IDbContextFactory<AnalyticsDbContext> contextFactory) {
    /// <summary>
    /// The kind constants are compared exactly with the stored Kind column. Any difference in
    /// spelling or case matches no rows.
    /// </summary>
    private const string UsageKind = "Usage";
    private const string ToolEndKind = "ToolCallEnded";
    private const string TurnEndKind = "AgentTurnEnded";

    /// <summary>
    /// Restricts a query to one analytics scope — a whole account, one project, or one session —
    /// without changing its bucketing. A project scope filters on the row's <c>ProjectId</c>, a
    /// session scope on its <c>SessionId</c>; anything unrecognized falls back to account.
    /// </summary>
    private static IQueryable<AnalyticsEventRow> Scoped(
        IQueryable<AnalyticsEventRow> query, string accountId, string scope, string scopeId)
        => scope switch {
            "project" => query.Where(row => row.AccountId == accountId && row.ProjectId == scopeId),
            "session" => query.Where(row => row.AccountId == accountId && row.SessionId == scopeId),
            _ => query.Where(row => row.AccountId == accountId),
        };

    /// <summary>
    /// Scoped Usage totals per provider and model; the one copy lives in UsageBucketsAsync.
    /// </summary>
    public Task<IReadOnlyList<UsageBucket>> SummaryAsync(string accountId, string scope, string scopeId, CancellationToken ct = default)
        => UsageBucketsAsync(accountId, scope, scopeId, ct);

    /// <summary>
    /// Home's fixed-window spend/token-by-provider story — the launcher console's landing view.
    /// Distinct from <see cref="SummaryAsync"/> (scoped, bucketed at session granularity, no
    /// fixed-window promise). The window is a rolling <c>days</c>-bucket span ending at
    /// <paramref name="asOfUnixMs"/> (default now), at hourly granularity for up to five days,
    /// daily otherwise. Providers are ordered by how many sessions used them.
    /// </summary>
    public async Task<HomeUsageOverview> HomeUsageAsync(
        string accountId,
        int days,
        long? asOfUnixMs = null,
        CancellationToken ct = default
    ) {
        // Days are kept between 1 and 30. Up to 5 days gives hourly slots (at most 120), and 6 to
        // 30 days gives daily slots.
        days = Math.Clamp(days, 1, 30);
        var hourly = days <= 5;
        var bucketMs = hourly ? 3_600_000L : 86_400_000L;
        var bucketCount = hourly ? days * 24 : days;
        // asOfUnixMs pins the window end, so two reads with the same value produce the same slots.
        var to = asOfUnixMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Align to bucket boundaries so one bucket is never split across a reload boundary.
        var firstBucket = to / bucketMs - bucketCount + 1;
        // Worked example with hourly buckets (bucketMs 3,600,000) and days = 1, so bucketCount =
        // 24. If to = 90,000,000, then to / bucketMs = 25 by integer division, firstBucket = 25 -
        // 24 + 1 = 2 and from = 7,200,000. The window covers slots 2 through 25, and the last slot
        // is the current, partial hour. Slots count from the Unix epoch, so a daily bucket is a
        // UTC day, not a local one.
        var from = firstBucket * bucketMs;
        await using var context = await contextFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var usage = context.Events
            .AsNoTracking()
            .Where(row => row.AccountId == accountId
                && row.Kind == UsageKind
                && row.AtUnixMs >= from
                && row.AtUnixMs <= to);
        // A row whose provider identity is not known is grouped as "unknown", even if it carries a
        // Provider value. A null Provider lands in the same group. Providers are ranked by
        // distinct sessions, and the group key breaks ties so the order is stable between reloads.
        // Reasoning is non-null only when no row in the group is unknown.
        var providers = await usage
            .GroupBy(row => row.ProviderIdentityKnown ? (row.Provider ?? "unknown") : "unknown")
            .OrderByDescending(g => g.Select(row => row.SessionId).Distinct().LongCount())
            .ThenBy(g => g.Key)
            .Select(g => new HomeUsageProvider(
                g.Key,
                g.Select(row => row.SessionId).Distinct().LongCount(),
                g.Sum(row => row.PromptTokens),
                g.Sum(row => row.CompletionTokens),
                g.Sum(row => row.TotalTokens),
                g.LongCount(row => !row.ReasoningTokensKnown) == 0
                    ? g.Sum(row => (long?)row.ReasoningTokens)
                    : null,
                g.Sum(row => row.CostKnown ? row.CostMicros : 0),
                g.LongCount(row => row.CostKnown),
                g.LongCount(row => !row.CostKnown)))
            .ToListAsync(ct).ConfigureAwait(false);
        // Dividing by bucketMs gives the slot index. Multiplying the key back by bucketMs yields
        // the slot's start, which is the same value computed at slot fill. That makes the
        // dictionary lookup exact.
        var bySlot = await usage
            .GroupBy(row => row.AtUnixMs / bucketMs)
            .Select(g => new HomeSpendBucket(
                g.Key * bucketMs,
                g.Sum(row => row.CostKnown ? row.CostMicros : 0),
                g.LongCount(row => row.CostKnown),
                g.LongCount(row => !row.CostKnown)))
            .ToListAsync(ct).ConfigureAwait(false);
        var byTime = bySlot.ToDictionary(row => row.AtUnixMs);
        // The result has exactly bucketCount entries, oldest first. A slot with no rows becomes a
        // zero bucket, so the chart never has gaps.
        var buckets = Enumerable.Range(0, bucketCount)
            .Select(index => {
                var slot = (firstBucket + index) * bucketMs;
                return byTime.GetValueOrDefault(slot) ?? new HomeSpendBucket(slot, 0, 0, 0);
            })
            .ToArray();
        // Every header total is summed in memory from the provider rows. It therefore always
        // equals the sum of the per-provider figures shown beside it.
        return new HomeUsageOverview(
            days,
            hourly ? "hour" : "day",
            from,
            to,
            providers.Sum(row => row.PromptTokens),
            providers.Sum(row => row.CompletionTokens),
            providers.Sum(row => row.TotalTokens),
            // A single untokened turn makes this exactly as untrustworthy as every other "unknown"
            // total in this report (`ReasoningTokensKnown`) — one known turn beside it must not be
            // allowed to read as "reasoning 0 of N tokens".
            providers.All(row => row.ReasoningTokens.HasValue)
                ? providers.Sum(row => row.ReasoningTokens.GetValueOrDefault())
                : null,
            providers.Sum(row => row.CostMicros),
            providers.Sum(row => row.KnownCostCalls),
            providers.Sum(row => row.UnknownCostCalls),
            buckets,
            providers);
    }

    /// <summary>
    /// Scoped per-tool totals: call count, failed calls and summed duration per tool name.
    /// </summary>
    public async Task<IReadOnlyList<ToolBucket>> ToolsAsync(string accountId, string scope, string scopeId, CancellationToken ct = default) {
        await using var context = await contextFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Tool-end rows without a tool name are removed before grouping, which keeps the ToolName!
        // key non-null. A missing duration adds 0 to the total.
        return await Scoped(context.Events.Where(row => row.Kind == ToolEndKind && row.ToolName != null), accountId, scope, scopeId)
            .GroupBy(row => row.ToolName!)
            .Select(g => new ToolBucket(
                g.Key,
                g.LongCount(),
                g.LongCount(r => r.IsError),
                g.Sum(r => r.DurationMs ?? 0)))
            .ToListAsync(ct).ConfigureAwait(false);
    }

    public Task<IReadOnlyList<ModelDailyTotal>> ModelDailyTotalsAsync(string accountId, int days, CancellationToken ct = default)
        => GetModelDailyTotalsAsync(accountId, days, ct);

    /// <summary>
    /// Context composition (System / Tools / History / User / ToolResults, plus reasoning when
    /// the provider reported it, and the committed completion) as one aggregate over the scope's
    /// `Usage` rows. Absence (no `Usage` rows in the scope) is a zero-filled result, not a null
    /// — the client can render "no composition reported yet" from `TotalTokens == 0`.
    /// </summary>
    public async Task<CompositionTotals> CompositionAsync(string accountId, string scope, string scopeId, CancellationToken ct = default) {
        await using var context = await contextFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Grouping on a constant collapses the scope into one aggregate row. Reasoning becomes
        // null as soon as one row lacks a reported value. For example, 3 rows with 1 unknown give
        // null, never the sum of the other 2. Cache-read follows the same rule.
        var totals = await Scoped(context.Events.Where(row => row.Kind == UsageKind), accountId, scope, scopeId)
            .GroupBy(_ => 1)
            .Select(g => new CompositionTotals(
                g.Sum(r => r.SystemTokens),
                g.Sum(r => r.ToolsTokens),
                g.Sum(r => r.HistoryTokens),
                g.Sum(r => r.UserTokens),
                g.Sum(r => r.ToolResultTokens),
                // null as soon as any row in the scope did not report reasoning.
                g.Any(r => !r.ReasoningTokensKnown)
                    ? null
                    : g.Sum(r => (long?)r.ReasoningTokens),
                g.Sum(r => r.CompletionTokens),
                g.Any(r => !r.CacheReadTokensKnown)
                    ? null
                    : g.Sum(r => (long?)r.CacheReadTokens),
                g.Sum(r => r.TotalTokens),
                g.Sum(r => r.CostKnown ? r.CostMicros : 0),
                g.LongCount(r => r.CostKnown),
                g.LongCount(r => !r.CostKnown)))
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);
        // An empty scope produces no group. The zero-filled result keeps reasoning and cache-read
        // as null, because nothing in it was reported.
        return totals ?? new CompositionTotals(0, 0, 0, 0, 0, null, 0, null, 0, 0, 0, 0);
    }

    /// <summary>
    /// Per-agent token totals (main + sub-agents) for a session. Main-agent `Usage` rows store
    /// `AgentId = ""`, so the main agent appears as the empty-string group; only rows without
    /// any agent id are left out.
    /// </summary>
    public async Task<IReadOnlyList<AgentBucket>> AgentsAsync(string accountId, string sessionId, CancellationToken ct = default) {
        await using var context = await contextFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Rows with a null AgentId are excluded here. They are not folded into the main agent's ""
        // group.
        return await context.Events
            .Where(row => row.AccountId == accountId && row.Kind == UsageKind && row.SessionId == sessionId && row.AgentId != null)
            .GroupBy(row => row.AgentId!)
            .Select(g => new AgentBucket(
                g.Key,
                g.Sum(r => r.PromptTokens),
                g.Sum(r => r.CompletionTokens),
                g.Sum(r => r.TotalTokens),
                // A multi-call sub-agent that ran some reporting-provider turns and some that did
                // not must stay "unknown" for the whole group, same rule as `CompositionAsync`.
                g.Any(r => !r.ReasoningTokensKnown) ? null : g.Sum(r => (long?)r.ReasoningTokens),
                g.Sum(r => r.CostKnown ? r.CostMicros : 0),
                g.LongCount(r => r.CostKnown),
                g.LongCount(r => !r.CostKnown)))
            .ToListAsync(ct).ConfigureAwait(false);
    }

    public Task<IReadOnlyList<TurnDurationBucket>> TurnDurationsAsync(string accountId, string scope, string scopeId, CancellationToken ct = default)
        => GetTurnDurationBucketsAsync(accountId, scope, scopeId, ct);

    public Task<IReadOnlyList<CodeUsageRow>> CodeUsageRowsAsync(string accountId, string? workspaceId, CancellationToken ct = default)
        => CodeUsageAsync(accountId, workspaceId, ct);

    public Task<SessionBreakdown> SessionBreakdownAsync(string accountId, string sessionId, CancellationToken ct = default)
        => GetSessionBreakdownAsync(accountId, sessionId, ct);

    /// <summary>
    /// A project's analytics overview; the caller owns which sessions and feature pins belong to
    /// the project. The one copy lives in ReadProjectOverviewAsync.
    /// </summary>
    public async Task<ProjectAnalyticsOverview> ProjectOverviewAsync(
        string accountId,
        string projectId,
        int days,
        IReadOnlyList<ProjectAnalyticsSessionState>? projectSessions = null,
        IReadOnlyList<ProjectAnalyticsFeatureWorkPin>? featureWorkPins = null,
        CancellationToken ct = default
    ) => (await ReadProjectOverviewAsync(accountId, projectId, days, ct, projectSessions, featureWorkPins).ConfigureAwait(false))!;

    /// <summary>
    /// Turns each session's start/end markers into intervals. A session still open at the end of
    /// its markers runs to now when it is active and not archived, otherwise to its last activity
    /// (never past now); an unknown session contributes nothing for its open tail.
    /// </summary>
    private static List<SessionInterval> BuildSessionIntervals(
        IEnumerable<SessionLifecyclePoint> lifecycle,
        IReadOnlyList<ProjectAnalyticsSessionState> projectSessions,
        long nowUnixMs
    ) {
        var sessionsById = projectSessions.ToDictionary(row => row.SessionId, StringComparer.Ordinal);
        var intervals = new List<SessionInterval>();
        foreach (var session in lifecycle.GroupBy(row => row.SessionId, StringComparer.Ordinal)) {
            long? openedAt = null;
            foreach (var point in session.OrderBy(row => row.AtUnixMs)) {
                if (point.Kind == "SessionStarted") {
                    // ??= keeps the earliest start when starts repeat without an end between them.
                    openedAt ??= point.AtUnixMs;
                } else if (point.Kind == "SessionEnded" && openedAt is { } start) {
                    // Math.Max stops an end stamped before its start from producing a negative
                    // interval. Such an interval becomes zero length and is dropped later.
                    intervals.Add(new SessionInterval(start, Math.Max(start, point.AtUnixMs)));
                    openedAt = null;
                }
            }
            if (openedAt is { } open) {
                // Example with now = 1,000, an open start at 400 and the last activity at 700. An
                // active, unarchived session runs to 1,000. Otherwise it runs to min(1,000,
                // max(400, 700)) = 700. A session missing from projectSessions ends at its start.
                var end = sessionsById.TryGetValue(session.Key, out var state)
                    ? state.Active && !state.Archived
                        ? nowUnixMs
                        : Math.Min(nowUnixMs, Math.Max(open, state.LastActiveAtUnixMs))
                    : open;
                // A zero-length tail adds nothing, so it is skipped.
                if (end > open) {
                    intervals.Add(new SessionInterval(open, end));
                }
            }
        }
        return intervals;
    }

    /// <summary>
    /// Merges overlapping or touching intervals, dropping empty ones; the result is ordered by start.
    /// </summary>
    private static List<SessionInterval> UnionIntervals(IEnumerable<SessionInterval> intervals) {
        // Empty or inverted intervals are dropped first. Sorting by start is what lets a single
        // forward pass merge everything.
        var ordered = intervals
            .Where(interval => interval.EndUnixMs > interval.StartUnixMs)
            .OrderBy(interval => interval.StartUnixMs)
            .ThenBy(interval => interval.EndUnixMs)
            .ToArray();
        if (ordered.Length == 0) {
            return [];
        }
        var merged = new List<SessionInterval>(ordered.Length);
        var current = ordered[0];
        for (var index = 1; index < ordered.Length; index++) {
            var next = ordered[index];
            // Touching intervals merge because the comparison is <=, so [0,10] and [10,20] become
            // [0,20]. Math.Max keeps a contained interval from shrinking the range, so [0,10] with
            // [5,8] stays [0,10].
            if (next.StartUnixMs <= current.EndUnixMs) {
                current = current with { EndUnixMs = Math.Max(current.EndUnixMs, next.EndUnixMs) };
            } else {
                merged.Add(current);
                current = next;
            }
        }
        merged.Add(current);
        return merged;
    }
}
