using System.Linq;
using Microsoft.EntityFrameworkCore;
using Dramenex.Protocol;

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
    /// Returns Usage buckets for the account (not just one session): filtered by <paramref name="scope"/>
    /// ("account", "project", or "session"; anything unrecognized falls back to account), keyed by
    /// provider identity first then the original session-bucket granularity — so one provider's
    /// keys sit next to one another in the chart regardless of which session they came from. For a
    /// single session's breakdown under a project scope, use <see cref="SessionBreakdownAsync"/>
    /// instead; this method's narrower filter (no per-agent/per-model dimension) is enough for the
    /// fleet/provider timeline chart and not for the drill-down.
    /// </summary>
    public async Task<IReadOnlyList<UsageBucket>> SummaryAsync(string accountId, string scope, string scopeId, CancellationToken ct = default) {
        await using var context = await contextFactory.CreateDbContextAsync(ct);
        // A null Provider merges with rows whose provider is literally "unknown". There are two
        // cost columns. The first counts unpriced rows as 0. The second sums only priced rows, and
        // it is null when no row in the group has a known cost.
        return await Scoped(context.Events, accountId, scope, scopeId)
            .GroupBy(row => new { row.SessionId, row.Bucket, Provider = row.Provider ?? "unknown" })
            .Select(g => new UsageBucket(
                g.Key.SessionId,
                g.Key.Bucket,
                g.Key.Provider,
                g.Sum(r => r.PromptTokens),
                g.Sum(r => r.CompletionTokens),
                g.Sum(r => r.TotalTokens),
                // NULL for a session/account that never reported reasoning — same rule as
                // `SessionBreakdownAsync`/`CompositionAsync` (`ReasoningTokensKnown`): a turn from a
                // provider that does not report a reasoning breakdown must stay "unknown", not
                // collapse to 0 once added to a legitimately-reporting session.
                g.Where(r => r.ReasoningTokensKnown).Sum(r => (long?)r.ReasoningTokens),
                g.Sum(r => r.CostKnown ? r.CostMicros : 0),
                g.Where(r => r.CostKnown).Sum(r => (long?)r.CostMicros)))
            .OrderByDescending(row => row.Bucket)
            .ThenBy(row => row.SessionId)
            .ThenBy(row => row.Provider)
            .ToListAsync(ct);
    }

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

    /// <summary>
    /// Activity on each of the last <paramref name="days"/> days (oldest first, zero-filled): one
    /// entry per local day, whether or not that day has a stored row.
    /// </summary>
    public async Task<IReadOnlyList<HeatDay>> HeatmapAsync(string accountId, int days, CancellationToken ct = default) {
        var since = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - (long)days * (long)AnalyticsBuckets.Day.Duration.TotalMilliseconds;
        await using var context = await contextFactory.CreateDbContextAsync(ct);
        // The lower bound is a string comparison on the day key. It only acts as a date range if
        // the key's format sorts in date order.
        var byDay = await context.Dailies
            .Where(row => row.AccountId == accountId && row.LocalDay >= AnalyticsBuckets.Day.Format(since))
            .ToListAsync(ct);
        // ToDictionary throws on a duplicate LocalDay. This read assumes at most one daily row per
        // account per day.
        var byKey = byDay.ToDictionary(row => row.LocalDay);
        // The output follows the generated day keys, not the stored rows. Missing days are
        // zero-filled, and stored rows outside those keys are not returned.
        return [.. AnalyticsBuckets.LocalDayKeys(DateTimeOffset.UtcNow, days)
            .Select(day => byKey.TryGetValue(day, out var row)
                ? new HeatDay(row.LocalDay, row.Turns, row.Failed, row.Prompt, row.Completion, row.ToolCalls)
                : new HeatDay(day, 0, 0, 0, 0, 0))];
    }

    /// <summary>
    /// Context the model WAS SENT each (local) day, across all projects — completions excluded so
    /// a generation render (text + reasoning character volume) can't swamp the prompt truth the
    /// chart exists to show. Zero-filled like <see cref="HeatmapAsync"/>.
    /// </summary>
    public async Task<IReadOnlyList<DailyTotal>> DailyTotalsAsync(string accountId, int days, CancellationToken ct = default) {
        var since = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - (long)days * (long)AnalyticsBuckets.Day.Duration.TotalMilliseconds;
        await using var context = await contextFactory.CreateDbContextAsync(ct);
        var byDay = await context.Dailies
            .Where(row => row.AccountId == accountId && row.LocalDay >= AnalyticsBuckets.Day.Format(since))
            .ToListAsync(ct);
        var byKey = byDay.ToDictionary(row => row.LocalDay);
        return [.. AnalyticsBuckets.LocalDayKeys(DateTimeOffset.UtcNow, days)
            .Select(day => byKey.TryGetValue(day, out var row)
                ? new DailyTotal(row.LocalDay, row.Prompt, row.Completion, row.SystemTokens, row.ToolsTokens,
                    row.HistoryTokens, row.UserTokens, row.ToolResultTokens, row.ReasoningTokens ?? 0)
                : new DailyTotal(day, 0, 0, 0, 0, 0, 0, 0, 0))];
    }

    /// <summary>
    /// Context the model WAS SENT each (local) day per MODEL, across all projects — the same
    /// completions-excluded prompt truth as <see cref="DailyTotalsAsync"/>, rows present where the
    /// model was used and ordered heaviest-first per day: a persistent model is one wide
    /// silhouette, a retiring model's band decays to nothing.
    /// </summary>
    public async Task<IReadOnlyList<ModelDailyTotal>> ModelDailyTotalsAsync(string accountId, int days, CancellationToken ct = default) {
        var since = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - (long)days * (long)AnalyticsBuckets.Day.Duration.TotalMilliseconds;
        await using var context = await contextFactory.CreateDbContextAsync(ct);
        // This series is not zero-filled. A day on which a model was not used has no row for that
        // model.
        return await context.ModelDailies
            .Where(row => row.AccountId == accountId && row.LocalDay >= AnalyticsBuckets.Day.Format(since))
            .OrderBy(row => row.LocalDay)
            .ThenByDescending(row => row.Prompt)
            .Select(row => new ModelDailyTotal(row.LocalDay, row.Model, row.Prompt))
            .ToListAsync(ct);
    }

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

    /// <summary>
    /// Turn durations in turn-end order (oldest first): "how long do turns take now" and "is this
    /// session slowing down" are both reads of the same timeline slice.
    /// </summary>
    public async Task<IReadOnlyList<TurnDurationBucket>> TurnDurationsAsync(string accountId, string scope, string scopeId, CancellationToken ct = default) {
        await using var context = await contextFactory.CreateDbContextAsync(ct);
        // A turn end without a recorded duration reports 0 ms. It is still listed, so counts of
        // turns stay complete.
        return await Scoped(context.Events.Where(row => row.Kind == TurnEndKind), accountId, scope, scopeId)
            .OrderBy(row => row.AtUnixMs)
            .Select(row => new TurnDurationBucket(row.AtUnixMs, row.SessionId, row.DurationMs ?? 0, row.IsError))
            .ToListAsync(ct);
    }

    /// <summary>
    /// `Usage` rows for turns whose recorded `WorkspaceId` matches — the raw material
    /// `CodeUsage.Build` joins against a workspace-composition snapshot to attribute cost per
    /// code entity. Every turn keeps its own full request volume.
    /// </summary>
    public async Task<IReadOnlyList<CodeUsageRow>> CodeUsageRowsAsync(string accountId, string workspaceId, CancellationToken ct = default) {
        await using var context = await contextFactory.CreateDbContextAsync(ct);
        // An unpriced turn carries a cost of 0 together with CostKnown = false. The caller can
        // then keep it out of priced totals rather than reading it as free.
        return await context.Events
            .Where(row => row.AccountId == accountId && row.Kind == UsageKind && row.WorkspaceId == workspaceId)
            .Select(row => new CodeUsageRow(
                row.AtUnixMs,
                row.TotalTokens,
                row.CostKnown ? row.CostMicros : 0,
                row.CostKnown))
            .ToListAsync(ct);
    }

    /// <summary>
    /// One session's `Usage` rows grouped by agent AND model in one relational query. Only
    /// <c>Usage</c> rows are touched — each row already carries the model it named in its own
    /// `Model` column. Rows are emitted agent-major, model-minor — a stable order a reader should
    /// not rely on beyond "grouped".
    /// </summary>
    public async Task<SessionBreakdown> SessionBreakdownAsync(string accountId, string sessionId, CancellationToken ct = default) {
        // A null AgentId groups together with "", and a null Model groups together with "". A row
        // without an agent is therefore merged into the main agent's group.
        await using var context = await contextFactory.CreateDbContextAsync(ct);
        var rows = await context.Events
            .Where(row => row.AccountId == accountId && row.Kind == UsageKind && row.SessionId == sessionId)
            .GroupBy(row => new { Agent = row.AgentId ?? "", Model = row.Model ?? "" })
            .Select(g => new SessionBreakdownRow(
                g.Key.Agent,
                g.Key.Model,
                g.Sum(r => r.PromptTokens),
                g.Sum(r => r.CompletionTokens),
                g.Sum(r => r.CacheReadTokens),
                g.Sum(r => r.CacheWriteTokens),
                g.Sum(r => r.TotalTokens),
                g.Any(r => !r.ReasoningTokensKnown)
                    ? null
                    : g.Sum(r => (long?)r.ReasoningTokens),
                g.Any(r => !r.CacheReadTokensKnown)
                    ? null
                    : g.Sum(r => (long?)r.CacheReadTokens),
                g.Sum(r => r.SystemTokens),
                g.Sum(r => r.ToolsTokens),
                g.Sum(r => r.HistoryTokens),
                g.Sum(r => r.UserTokens),
                g.Sum(r => r.ToolResultTokens),
                g.Sum(r => r.CostKnown ? r.CostMicros : 0),
                g.LongCount(r => r.CostKnown),
                g.LongCount(r => !r.CostKnown),
                g.Sum(r => (long?)r.CostMicros)))
            .OrderBy(row => row.Agent)
            .ThenBy(row => row.Model)
            .ToListAsync(ct);
        return new SessionBreakdown(rows);
    }

    /// <summary>
    /// A project's analytics overview. The caller still owns which project's sessions the server
    /// reports (`projectSessions`), but the rollup — an activity mix, daily/hourly spend series,
    /// per-(agent,model) totals, the busiest-session list, and active time — is computed here,
    /// against the relational table.
    /// </summary>
    public async Task<ProjectAnalyticsOverview> ProjectOverviewAsync(
        string accountId,
        string projectId,
        int days,
        IReadOnlyList<ProjectAnalyticsSessionState>? projectSessions = null,
        IReadOnlyList<ProjectAnalyticsFeatureWorkPin>? featureWorkPins = null,
        CancellationToken ct = default
    ) {
        days = Math.Clamp(days, 1, 365);
        var hourly = days <= 7;
        var bucketMs = hourly ? 3_600_000L : 86_400_000L;
        var bucketCount = hourly ? days * 24 : days;
        const int topSessionsTake = 1000;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var to = now;
        // Aligned to bucket boundaries, so one bucket is never split across a reload —
        // same convention as `HomeUsageAsync`.
        var firstBucket = to / bucketMs - bucketCount + 1;
        // Same arithmetic as HomeUsageAsync. With days = 7 the series is hourly with 168 slots;
        // with days = 8 it switches to daily with 8 slots. The upper bound `to` is inclusive in
        // every window filter below.
        var from = firstBucket * bucketMs;
        // A null session or pin list is treated as empty, so every later join and projection works
        // on a list.
        var sessions = projectSessions ?? [];
        var pins = featureWorkPins ?? [];
        await using var context = await contextFactory.CreateDbContextAsync(ct);
        var usage = context.Events
            .AsNoTracking()
            .Where(row => row.AccountId == accountId
                && row.ProjectId == projectId
                && row.Kind == AnalyticsKinds.Usage
                && row.AtUnixMs >= from
                && row.AtUnixMs <= to);
        // The constant key yields at most one group. An empty window yields no group, so
        // SingleOrDefault returns null and every total falls back to 0 in the result. KnownAll
        // counts the rows that did NOT report reasoning. For example, 10 rows with 2 unknown give
        // KnownAll = 2, and the reported reasoning total becomes null.
        var totals = await usage
            .GroupBy(_ => 1)
            .Select(g => new {
                Prompt = g.Sum(row => (long?)row.PromptTokens),
                Completion = g.Sum(row => (long?)row.CompletionTokens),
                Total = g.Sum(row => (long?)row.TotalTokens),
                // Any untokened turn makes this total NULL, and a genuinely zero sum (every
                // turn known, none burned) stays 0, not null.
                KnownAll = g.Sum(row => row.ReasoningTokensKnown ? 0 : 1),
                ReasoningTokens = g.Sum(row => (long?)row.ReasoningTokens),
                Cost = g.Sum(row => (long?)(row.CostKnown ? row.CostMicros : 0)),
                Known = g.LongCount(row => row.CostKnown),
                Unknown = g.LongCount(row => !row.CostKnown),
            })
            .SingleOrDefaultAsync(ct);
        // The (agent, model) grid reports how many of its calls knew their reasoning count, so a
        // group whose provider never reports reasoning stays distinct from a real 0.
        var agents = await usage
            .GroupBy(row => new { row.AgentId, row.Model })
            .Select(g => new {
                g.Key.AgentId,
                g.Key.Model,
                Count = g.LongCount(),
                PromptTokens = g.Sum(row => (long?)row.PromptTokens),
                OutputTokens = g.Sum(row => (long?)row.CompletionTokens),
                TotalTokens = g.Sum(row => (long?)row.TotalTokens),
                ReasoningTokens = g.Sum(row => (long?)row.ReasoningTokens),
                KnownReasoning = g.LongCount(row => row.ReasoningTokensKnown),
                FallbackText = g.Sum(row => (long?)row.FallbackTextTokens),
                Cost = g.Sum(row => (long?)(row.CostKnown ? row.CostMicros : 0)),
                KnownCalls = g.LongCount(row => row.CostKnown),
                UnknownCalls = g.LongCount(row => !row.CostKnown),
            })
            .OrderByDescending(r => r.Count)
            .ThenByDescending(r => r.TotalTokens)
            .ThenBy(r => r.AgentId)
            .ThenBy(r => r.Model)
            .ToListAsync(ct);
        var bySlot = await usage
            .GroupBy(row => row.AtUnixMs / bucketMs)
            .Select(g => new {
                Slot = g.Key,
                Cost = g.Sum(row => (long?)(row.CostKnown ? row.CostMicros : 0)),
                KnownCalls = g.LongCount(row => row.CostKnown),
                UnknownCalls = g.LongCount(row => !row.CostKnown),
            })
            .ToListAsync(ct);
        var byTime = bySlot.ToDictionary(row => row.Slot);
        // A fixed 365-day daily billing series, independent of `days`.
        const int billingDays = 365;
        const long billingBucketMs = 86_400_000L;
        var billingBucketCount = billingDays;
        var billingTo = now;
        var billingFirstBucket = billingTo / billingBucketMs - billingBucketCount + 1;
        // The billing series always has 365 daily UTC slots ending at today's slot, whatever
        // `days` is. This holds even when the main series is hourly. from = (now / 86,400,000 -
        // 364) * 86,400,000.
        var billingFrom = billingFirstBucket * billingBucketMs;
        var billingBucketRows = await context.Events
            .AsNoTracking()
            .Where(row => row.AccountId == accountId
                && row.ProjectId == projectId
                && row.Kind == AnalyticsKinds.Usage
                && row.AtUnixMs >= billingFrom
                && row.AtUnixMs <= billingTo)
            .GroupBy(row => row.AtUnixMs / billingBucketMs)
            .Select(g => new {
                Slot = g.Key,
                Cost = g.Sum(row => (long?)(row.CostKnown ? row.CostMicros : 0)),
                KnownCalls = g.LongCount(row => row.CostKnown),
                UnknownCalls = g.LongCount(row => !row.CostKnown),
            })
            .ToListAsync(ct);
        var billingByTime = billingBucketRows.ToDictionary(row => row.Slot);
        var billingBuckets = Enumerable.Range(0, billingBucketCount)
            .Select(index => {
                var slot = (billingFirstBucket + index) * billingBucketMs;
                if (!billingByTime.TryGetValue(slot, out var hit)) {
                    return new ProjectAnalyticsBillingBucket(slot, 0, 0, 0);
                }
                return new ProjectAnalyticsBillingBucket(slot, hit.Cost ?? 0, hit.KnownCalls, hit.UnknownCalls);
            })
            .ToArray();
        var by = await usage
            .GroupBy(row => row.AtUnixMs / bucketMs)
            .Select(g => new {
                Slot = g.Key,
                KnownCalls = g.LongCount(row => row.CostKnown),
                UnknownCalls = g.LongCount(row => !row.CostKnown),
            })
            .ToListAsync(ct);
        var byBucketTime = by.ToDictionary(row => row.Slot);
        var buckets = Enumerable.Range(0, bucketCount)
            .Select(index => {
                var slot = (firstBucket + index) * bucketMs;
                if (!byTime.TryGetValue(slot, out var hit)) {
                    return new ProjectAnalyticsCostBucket(slot, 0, 0, 0);
                }
                return new ProjectAnalyticsCostBucket(
                    slot,
                    hit.Cost ?? 0,
                    hit.KnownCalls,
                    hit.UnknownCalls);
            })
            .ToArray();
        var bucketStates = Enumerable.Range(0, bucketCount)
            .Select(index => {
                var slot = (firstBucket + index) * bucketMs;
                if (!byBucketTime.TryGetValue(slot, out var hit)) {
                    return new ProjectAnalyticsCostBucketState(slot, 0, 0);
                }
                return new ProjectAnalyticsCostBucketState(
                    slot,
                    hit.KnownCalls,
                    hit.UnknownCalls);
            })
            .ToArray();
        // Agent-store and knowledge-store usage, grouped per project, session, backing kind and model.
        var backing = await context.Events
            .AsNoTracking()
            .Where(row => row.AccountId == accountId
                && row.Kind == AnalyticsKinds.Usage
                && (row.BackingKind == AnalyticsKinds.BackingKindAgentStore || row.BackingKind == AnalyticsKinds.BackingKindKnowledgeStore)
                && row.AtUnixMs >= from
                && row.AtUnixMs <= to)
            .GroupBy(row => new { row.ProjectId, row.SessionId, row.BackingKind, row.Model })
            .Select(g => new {
                g.Key.ProjectId,
                g.Key.SessionId,
                g.Key.BackingKind,
                g.Key.Model,
                Actions = g.LongCount(),
                TotalCost = g.Sum(row => (long?)(row.CostKnown ? row.CostMicros : 0)),
                KnownCost = g.LongCount(row => row.CostKnown),
                UnknownCost = g.LongCount(row => !row.CostKnown),
            })
            .ToListAsync(ct);
        // Per-turn durations stay server-side as one SQL range read over the turn-end markers.
        var durationsFilter = context.Events
            .AsNoTracking()
            .Where(row => row.AccountId == accountId
                && row.ProjectId == projectId
                && row.Kind == AnalyticsKinds.AgentTurnEnded
                && row.AtUnixMs >= from
                && row.AtUnixMs <= to);
        // A turn end without a duration counts as 0 ms. The outer ?? keeps an empty range at 0
        // instead of null.
        var activeMs = durationsFilter.Sum(row => (long?)(row.DurationMs ?? 0L)) ?? 0L;
        var durationTurns = await durationsFilter.LongCountAsync(ct);
        var modelCalls = await context.Events
            .AsNoTracking()
            .Where(row => row.AccountId == accountId
                && row.ProjectId == projectId
                && row.Kind == AnalyticsKinds.ModelCall
                && row.AtUnixMs >= from
                && row.AtUnixMs <= to)
            .LongCountAsync(ct);
        var toolCalls = await context.Events
            .AsNoTracking()
            .Where(row => row.AccountId == accountId
                && row.ProjectId == projectId
                && row.Kind == AnalyticsKinds.ToolCallEnded
                && row.AtUnixMs >= from
                && row.AtUnixMs <= to)
            .LongCountAsync(ct);
        // Failures count errored turn ends and errored tool ends together. A turn that failed
        // because its tool failed is counted once for each.
        var failures = await context.Events
            .AsNoTracking()
            .Where(row => row.AccountId == accountId
                && row.ProjectId == projectId
                && (row.Kind == AnalyticsKinds.AgentTurnEnded || row.Kind == AnalyticsKinds.ToolCallEnded)
                && row.AtUnixMs >= from
                && row.AtUnixMs <= to
                && row.IsError)
            .LongCountAsync(ct);
        // One entry is kept per applied-edit event. Count gives the number of events, and Sum
        // gives the number of edits.
        var codeEdits = await context.Events
            .AsNoTracking()
            .Where(row => row.AccountId == accountId
                && row.ProjectId == projectId
                && row.Kind == AnalyticsKinds.CodeEditsApplied
                && row.AtUnixMs >= from
                && row.AtUnixMs <= to)
            .Select(row => row.CodeEditCount)
            .ToListAsync(ct);
        var deletions = await context.Events
            .AsNoTracking()
            .Where(row => row.AccountId == accountId
                && row.ProjectId == projectId
                && row.Kind == AnalyticsKinds.CodeEditsApplied
                && row.AtUnixMs >= from
                && row.AtUnixMs <= to)
            .SumAsync(row => (long?)row.CodeEditDeletions, ct) ?? 0L;
        var reverts = await context.Events
            .AsNoTracking()
            .Where(row => row.AccountId == accountId
                && row.ProjectId == projectId
                && row.Kind == AnalyticsKinds.CodeEditsReverted
                && row.AtUnixMs >= from
                && row.AtUnixMs <= to)
            .Select(row => row.CodeEditCount)
            .ToListAsync(ct);
        // Only calls with a positive character count are kept. Unreported or empty calls therefore
        // do not drag the average toward 0, and an empty list averages to 0.
        var promptChars = await context.Events
            .AsNoTracking()
            .Where(row => row.AccountId == accountId
                && row.ProjectId == projectId
                && row.Kind == AnalyticsKinds.ModelCall
                && row.AtUnixMs >= from
                && row.AtUnixMs <= to
                && row.PromptChars > 0)
            .Select(row => row.PromptChars)
            .ToListAsync(ct);
        var responseChars = await context.Events
            .AsNoTracking()
            .Where(row => row.AccountId == accountId
                && row.ProjectId == projectId
                && row.Kind == AnalyticsKinds.ModelCall
                && row.AtUnixMs >= from
                && row.AtUnixMs <= to
                && row.ResponseChars > 0)
            .Select(row => row.ResponseChars)
            .ToListAsync(ct);
        // These rows come only from the caller's session list. Their counters are fixed at 0, and
        // only the last-active time is real.
        var sessionRows = sessions.Select(s => new {
            s.SessionId,
            Prompt = (long?)0L,
            ToolCalls = (long?)0L,
            Failures = (long?)0L,
            LastUnixMs = (long?)s.LastActiveAtUnixMs,
        });
        var sessionDurations = await context.Events
            .AsNoTracking()
            .Where(row => row.AccountId == accountId
                && row.ProjectId == projectId
                && row.Kind == AnalyticsKinds.AgentTurnEnded
                && row.AtUnixMs >= from
                && row.AtUnixMs <= to)
            .GroupBy(row => row.SessionId)
            .Select(g => new {
                SessionId = g.Key,
                ActiveMs = g.Sum(row => (long?)(row.DurationMs ?? 0L)),
            })
            .ToListAsync(ct);
        var sessionFailures = await context.Events
            .AsNoTracking()
            .Where(row => row.AccountId == accountId
                && row.ProjectId == projectId
                && (row.Kind == AnalyticsKinds.AgentTurnEnded || row.Kind == AnalyticsKinds.ToolCallEnded)
                && row.AtUnixMs >= from
                && row.AtUnixMs <= to
                && row.IsError)
            .GroupBy(row => row.SessionId)
            .Select(g => new { SessionId = g.Key, Failures = (long?)g.LongCount() })
            .ToListAsync(ct);
        // This read has no time bound, so it ranks the project's whole history. The ordering is
        // tokens, then Usage count, then recency, then SessionId descending, which makes ties
        // deterministic before the cap of topSessionsTake rows.
        var topSessions = await context.Events
            .AsNoTracking()
            .Where(row => row.AccountId == accountId
                && row.ProjectId == projectId)
            .GroupBy(row => row.SessionId)
            .Select(g => new {
                SessionId = g.Key,
                Tokens = g.Where(row => row.Kind == AnalyticsKinds.Usage).Sum(row => (long?)row.TotalTokens),
                Cost = g.Where(row => row.Kind == AnalyticsKinds.Usage && row.CostKnown).Sum(row => (long?)row.CostMicros),
                UsageCount = g.LongCount(row => row.Kind == AnalyticsKinds.Usage),
                ToolCalls = g.LongCount(row => row.Kind == AnalyticsKinds.ToolCallEnded),
                Failures = g.LongCount(row => (row.Kind == AnalyticsKinds.AgentTurnEnded || row.Kind == AnalyticsKinds.ToolCallEnded) && row.IsError),
                ActiveMs = g.Where(row => row.Kind == AnalyticsKinds.AgentTurnEnded).Sum(row => (long?)(row.DurationMs ?? 0L)),
                LastUnixMs = (long?)g.Max(row => row.AtUnixMs),
            })
            .OrderByDescending(s => s.Tokens ?? 0L)
            .ThenByDescending(s => s.UsageCount)
            .ThenByDescending(s => s.LastUnixMs ?? 0)
            .ThenByDescending(s => s.SessionId)
            .Take(topSessionsTake)
            .ToListAsync(ct);
        // The failure and duration indexes come only from rows inside the window. They override
        // the lifetime figures in topSessions for any session that has windowed rows. A session
        // with no windowed rows falls back to its lifetime count. Keys are unique because each
        // index comes from a GroupBy on SessionId.
        var failureIndex = sessionFailures.ToDictionary(r => r.SessionId, r => (long)r.Failures);
        var durationIndex = sessionDurations.ToDictionary(r => r.SessionId, r => r.ActiveMs);
        var sessionOrganizations = sessions
            .Select(s => new ProjectAnalyticsSessionOrganization(s.SessionId))
            .ToArray();
        // The list holds the top sessions first. After them come the caller's sessions that are
        // not in the top list, with zero tokens and cost. Matching on SessionId is ordinal, so ids
        // differing only in case count as different sessions.
        var sessionStates = topSessions
            .Select(row => new {
                row.SessionId,
                Tokens = row.Tokens ?? 0L,
                Cost = row.Cost ?? 0L,
                Prompt = 0L,
                ToolCalls = row.ToolCalls,
                Failures = failureIndex.GetValueOrDefault(row.SessionId, row.Failures),
                row.LastUnixMs,
                ActiveMs = durationIndex.GetValueOrDefault(row.SessionId, row.ActiveMs),
            })
            .Concat(sessions
                .Where(state => !topSessions.Any(row => string.Equals(row.SessionId, state.SessionId, StringComparison.Ordinal)))
                .Select(state => new {
                    state.SessionId,
                    Tokens = 0L,
                    Cost = 0L,
                    Prompt = 0L,
                    ToolCalls = 0L,
                    Failures = failureIndex.GetValueOrDefault(state.SessionId, 0L),
                    LastUnixMs = (long?)state.LastActiveAtUnixMs,
                    ActiveMs = durationIndex.GetValueOrDefault(state.SessionId, 0L),
                }));
        // Rows whose agent id is recognized as a judge go to "Judge", and all others go to "Main".
        // Ordinal ordering puts "Judge" first.
        var rolePanels = await context.Events
            .AsNoTracking()
            .Where(row => row.AccountId == accountId
                && row.ProjectId == projectId
                && (row.Kind == AnalyticsKinds.Usage || row.Kind == AnalyticsKinds.ToolCallEnded))
            .GroupBy(row => AnalyticsKinds.IsJudgeAgentId(row.AgentId) ? "Judge" : "Main")
            .Select(g => new {
                Role = g.Key,
                Calls = g.Where(row => row.Kind == AnalyticsKinds.Usage).LongCount(),
                Tokens = g.Where(row => row.Kind == AnalyticsKinds.Usage).Sum(row => (long?)row.TotalTokens) ?? 0L,
                Cost = g.Where(row => row.Kind == AnalyticsKinds.Usage && row.CostKnown).Sum(row => (long?)row.CostMicros),
                Tools = g.Where(row => row.Kind == AnalyticsKinds.ToolCallEnded).LongCount(),
                Failures = g.Where(row => row.Kind == AnalyticsKinds.ToolCallEnded && row.IsError).LongCount(),
                ActiveMs = g.Where(row => row.Kind == AnalyticsKinds.AgentTurnEnded).Sum(row => (long?)row.DurationMs) ?? 0L,
            })
            .OrderBy(r => r.Role)
            .ToListAsync(ct);
        // Unlike the window reads, this read has no time bound. The code panel covers the
        // project's full edit history.
        var codeEventsForPanel = await context.Events
            .AsNoTracking()
            .Where(row => row.AccountId == accountId
                && row.ProjectId == projectId
                && (row.Kind == AnalyticsKinds.CodeEditsApplied || row.Kind == AnalyticsKinds.CodeEditsReverted))
            .ToListAsync(ct);
        var codePanel = CodePanel.Build(codeEventsForPanel);
        var events = await context.Events
            .AsNoTracking()
            .Where(row => row.AccountId == accountId
                && row.ProjectId == projectId
                && row.Kind == AnalyticsKinds.Usage
                && row.AtUnixMs >= from
                && row.AtUnixMs <= to)
            .ToListAsync(ct);
        var costState = ProjectAnalyticsCostReportsProjection.ComputeEffectiveCostState(events);
        // The tool-end rows are not time-bounded, while the Usage events passed beside them are
        // limited to the window.
        var toolEvents = await context.Events
            .AsNoTracking()
            .Where(row => row.AccountId == accountId
                && row.ProjectId == projectId
                && row.Kind == AnalyticsKinds.ToolCallEnded)
            .Select(row => new {
                row.SessionId,
                row.ToolTokensKnown,
                row.ToolUseTokens,
                row.ToolResultTokens,
            })
            .ToListAsync(ct);
        var toolValueCost = ProjectAnalyticsCostReportsProjection.ComputeToolValueCost(events, toolEvents.Select(r => (r.SessionId, r.ToolTokensKnown, r.ToolUseTokens, r.ToolResultTokens)));
        // A null agent or model becomes "", and null sums become 0. KnownReasoningCalls lets the
        // UI tell a group that never reported reasoning from a real 0.
        var overviewRows = agents
            .Select(r => new ProjectAnalyticsCallGroup(
                r.AgentId ?? "",
                r.Model ?? "",
                r.Count,
                r.OutputTokens ?? 0L,
                r.TotalTokens ?? 0L,
                r.ReasoningTokens ?? 0L,
                r.Cost ?? 0L,
                r.KnownCalls,
                r.UnknownCalls,
                KnownReasoningCalls: r.KnownReasoning,
                PromptTokens: r.PromptTokens ?? 0L,
                FallbackTextTokens: r.FallbackText ?? 0L));
        var turnDurations = await durationsFilter
            .OrderBy(row => row.AtUnixMs)
            .Select(row => new ProjectAnalyticsTurnDuration(row.AtUnixMs, row.SessionId, row.DurationMs ?? 0L, row.IsError))
            .ToListAsync(ct);
        // Only groups with counted fallback tokens take part. When no group has any, the Fallback
        // section is null rather than zero.
        var fallbacks = overviewRows.Where(r => r.FallbackTextTokens > 0).ToArray();
        var fallbackPrompt = fallbacks.Sum(r => r.FallbackTextTokens);
        // Reasoning is passed on only when every Usage row in the window reported it, or when no
        // row was left unknown. With no Usage rows at all, totals is null and reasoning is null
        // too.
        return new ProjectAnalyticsOverview(
            days,
            hourly ? "hour" : "day",
            from,
            to,
            totals?.Prompt ?? 0L,
            totals?.Completion ?? 0L,
            totals?.Total ?? 0L,
            totals is not null && totals.KnownAll == 0 ? totals.ReasoningTokens : null,
            totals?.Cost ?? 0L,
            totals?.Known ?? 0L,
            totals?.Unknown ?? 0L,
            modelCalls,
            toolCalls,
            failures,
            codeEdits.Count,
            codeEdits.Sum() + reverts.Sum(),
            deletions,
            reverts.Count,
            promptChars.Count == 0 ? 0 : promptChars.Average(c => (double)c),
            responseChars.Count == 0 ? 0 : responseChars.Average(c => (double)c),
            buckets,
            OrganizeSessions: sessionOrganizations,
            Agents: overviewRows,
            sessionStates,
            durationTurns,
            activeMs,
            turnDurations,
            InvalidationRecords: sessionRows,
            BackingRows: backing.Select(b => new ProjectAnalyticsBackingDestinationRow(
                b.ProjectId,
                b.SessionId,
                b.BackingKind,
                b.Model ?? "",
                b.Actions,
                b.TotalCost ?? 0L,
                b.KnownCost,
                b.UnknownCost
            )),
            AggregateBillingBuckets: billingBuckets,
            AggregateBuckets: bucketStates,
            Fallback: fallbacks.Any()
                ? new ProjectAnalyticsContextFallback(
                    fallbackPrompt,
                    fallbackPrompt + costState.TextTokens,
                    costState.TextTokens,
                    // The fallback portion is split per agent by that agent's own counted fallback
                    // tokens against the group total; the residual stays a positive bucket.
                    (IReadOnlyList<ProjectAnalyticsAttributedCost>)fallbacks
                        .Select(r => new ProjectAnalyticsAttributedCost(r.AgentId, -ProjectAnalyticsCostReportsProjection.QuotaFloor(fallbackPrompt, r.FallbackTextTokens, r.PromptTokens), r.Model))
                        .ToArray())
                : null,
            ToolValue: toolValueCost.HasAttributedCost
                ? new ProjectAnalyticsToolValueCost(
                    toolValueCost.AttributedMicros,
                    toolValueCost.ToolTokens,
                    (IReadOnlyList<ProjectAnalyticsAttributedCost>)toolValueCost.ByClass.Select(row => new ProjectAnalyticsAttributedCost(row.Class, row.AttributedMicros, "")).ToArray())
                : null,
            CostEligibility: ProjectAnalyticsCostReportsProjection.ComputeCostEligibility(costState, toolValueCost),
            Panels: rolePanels
                .Select(r => new ProjectAnalyticsRolePanel(
                    r.Role,
                    r.Calls,
                    r.Tokens,
                    r.Cost ?? 0L,
                    r.Tools,
                    r.Failures,
                    r.ActiveMs))
                .ToArray(),
            FeatureWorkPins: pins
                .Select(p => new ProjectAnalyticsFeatureWorkPin(p.SessionId))
                .ToArray(),
            CodeSummary: new ProjectAnalyticsCodeSummary(
                (int)codePanel.TotalEvents,
                (int)codePanel.TotalEdits,
                codePanel.TotalAdditions,
                codePanel.TotalDeletions,
                (int)(codePanel.WorkspacesWithRevertedEdits)));
    }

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
