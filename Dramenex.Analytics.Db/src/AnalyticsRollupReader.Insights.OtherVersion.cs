/*
 * Builds a project-analytics insights snapshot for one account and workspace over a resolved day
 * window, reading through EF Core. GetInsightsAsync first resolves the window and an effective
 * level count. It then builds composable "work pin" queries, which join rollup work rows to recent
 * sync levels, and fans them out into features, dimensions, model and provider detail lists,
 * totals and percentile durations. The per-item helpers share one pattern: keep source rows for
 * the given work ids whose day, grain and sequence match a sync level passing the caller's filter,
 * then key results by ItemUsageKey(day, workId) so callers can join them in memory. Code usage is
 * read separately, over a rolling window that ends at the current UTC time.
 */
using Microsoft.EntityFrameworkCore;

using System.Linq.Expressions;

namespace Dramenex.Analytics.Db;

public sealed partial class AnalyticsRollupReader(AnalyticsDbContext dbContext, IDbContextFactory<AnalyticsDbContext> dbContextFactory) {
    /// <summary>
    /// Returns null when the window cannot be resolved. Otherwise it resolves the effective level
    /// count before anything else, because every pin query and helper below takes it. Features,
    /// totals and details use the resolved window. Dimensions use a second window whose ActiveLevel
    /// and UnderlyingTrend come from the underlying-window lookup. The returned insight window is
    /// built from the first window, not the dimension one.
    /// </summary>
    public async Task<ProjectAnalyticsInsights?> GetInsightsAsync(
        string accountId,
        string workspaceId,
        string sinceDay,
        string toDay,
        int? levelCount = null,
        ProjectAnalyticsInsightFilters? filters = null,
        CancellationToken ct = default) {
        RollupWindow? window = await ResolveWindowAsync(accountId, workspaceId, sinceDay, toDay, ct);

        // An unresolvable window yields null rather than empty insights, so callers must handle
        // the null case separately from "no activity".
        if (window is null) {
            return null;
        }

        // This level filter keeps levels last observed at or after StartAt and sets no upper
        // bound. The dimension helpers further down also cap LastObservedAt at EndAt.
        int? effectiveLevelCount = await ResolveEffectiveLevelCountAsync(
            accountId,
            workspaceId,
            window.SinceDay,
            level => window.StartAt <= level.LastObservedAt,
            levelCount,
            ct);
        // workPins is an unexecuted query. Each SumAsync, MaxAsync and ToArrayAsync below runs it
        // again as a separate round trip, with identical filters each time.
        IQueryable<ProjectAnalyticsFeatureWorkPin> workPins = BuildFeatureWorkPins(accountId, workspaceId, window, effectiveLevelCount);
        // Only ActiveLevel and UnderlyingTrend are taken from the resulting insight window and
        // copied onto the rollup window for the dimension pins.
        ProjectAnalyticsInsightWindow dimensionWindow = ApplyUnderlyingTrend(
            window,
            await GetUnderlyingWindowAsync(accountId, workspaceId, window.SinceDay, window.ToDay, level => window.StartAt <= level.LastObservedAt, effectiveLevelCount, ct));
        // The with-expression changes only the two trend properties. The level filter inside
        // BuildFeatureWorkPins reads window.StartAt, which stays the same, so both pin queries
        // select the same levels.
        IQueryable<ProjectAnalyticsFeatureWorkPin> dimensionWorkPins = BuildFeatureWorkPins(
            accountId,
            workspaceId,
            window with { ActiveLevel = dimensionWindow.ActiveLevel, UnderlyingTrend = dimensionWindow.UnderlyingTrend },
            effectiveLevelCount);
        // These are the first MaxWorkIds distinct work ids in the database's string ordering, not
        // the busiest ones. They limit which item totals feed the cost columns of the model detail
        // entries.
        IReadOnlyList<string> topWorkIds = (await workPins
            .Select(x => x.WorkId)
            .Distinct()
            .OrderBy(x => x)
            .Take(ProjectAnalyticsInsightReadModel.MaxWorkIds)
            .ToArrayAsync(ct))
            .ToArray();
        IReadOnlyList<ProjectAnalyticsFeature> features = await BuildProjectAnalyticsFeaturesAsync(
            workPins,
            accountId,
            workspaceId,
            window,
            effectiveLevelCount,
            filters,
            ct);
        // Dimensions get their own pins and the insight-window form, whose EndAt lets the helpers
        // bound levels on both sides.
        IReadOnlyList<ProjectAnalyticsDimension> dimensions = await BuildProjectAnalyticsDimensionsAsync(
            dimensionWorkPins,
            accountId,
            workspaceId,
            dimensionWindow,
            filters,
            ct);
        // Provider details take no work-id list, so they cover every matching consumption row
        // rather than only topWorkIds.
        IReadOnlyList<ProjectAnalyticsModelDetailEntry> providerDetails = await BuildProviderModelDetailEntriesAsync(
            accountId,
            workspaceId,
            window.SinceDay,
            window.ToDay,
            level => window.StartAt <= level.LastObservedAt,
            effectiveLevelCount,
            filters,
            ct);
        // EF Core translates these sums to SQL SUM and yields 0 when no pins match.
        long activeDurationMs = await workPins.SumAsync(x => x.DurationMs, ct);
        long completedCount = await workPins.SumAsync(x => x.CompletedCount, ct);
        long failedCount = await workPins.SumAsync(x => x.FailedCount, ct);
        long rejectedCount = await workPins.SumAsync(x => x.RejectedCount, ct);
        // Only positive durations are averaged. The nullable projection makes an empty set give
        // null instead of throwing. The double result is truncated by the cast, e.g. durations
        // 100, 0 and 251 average 100 and 251 to 175.5, which becomes 175.
        long? averageDurationMs = (long?)await workPins
            .Where(x => x.DurationMs > 0)
            .Select(x => (long?)x.DurationMs)
            .AverageAsync(ct);
        // Each percentile call loads all positive-duration pins into memory and ranks them there.
        long p50DurationMs = await EstimatePercentileDurationMsAsync(workPins, .50, ct);
        long p95DurationMs = await EstimatePercentileDurationMsAsync(workPins, .95, ct);
        // The nullable cast lets Max over no rows return null, which becomes 0 instead of an
        // exception.
        long maxDurationMs = await workPins.MaxAsync(x => (long?)x.DurationMs, ct) ?? 0;
        IReadOnlyList<ProjectAnalyticsModelDetailEntry> details = await BuildModelDetailEntriesAsync(
            accountId,
            workspaceId,
            window.SinceDay,
            window.ToDay,
            level => window.StartAt <= level.LastObservedAt,
            topWorkIds,
            effectiveLevelCount,
            filters,
            ct);

        // MetricMode is fixed to the ExactFromSource name. CodeUsage is computed from WindowDays
        // counted back from the current time, not from the SinceDay–ToDay range.
        return new ProjectAnalyticsInsights(
            window.SinceDay,
            window.ToDay,
            MetricMode: nameof(DataSourceMetricMode.ExactFromSource),
            new ProjectAnalyticsInsightWindow(
                StartAt: window.StartAt,
                EndAt: window.EndAt,
                SinceDay: window.SinceDay,
                ToDay: window.ToDay,
                WindowDays: window.WindowDays,
                ActiveLevel: window.ActiveLevel,
                UnderlyingTrend: window.UnderlyingTrend),
            features,
            dimensions,
            activeDurationMs,
            completedCount,
            failedCount,
            rejectedCount,
            averageDurationMs,
            p50DurationMs,
            p95DurationMs,
            maxDurationMs,
            ProjectedUsage: ProjectProjectedUsage(features, activeDurationMs),
            CodeUsage: await GetCodeUsageAsync(accountId, workspaceId, window.WindowDays, ct),
            Details: details,
            ProviderDetails: providerDetails);
    }

    /// <summary>
    /// Looks back windowDays from now, with at least one day. For example, windowDays 0 or negative
    /// gives now minus 1 day, and 7 gives now minus 7 days. Rows are grouped per provider, model
    /// and backend. Null token counts add as 0. Groups are sorted by total tokens descending, then
    /// provider and model, in the database, and every summed value passes through Denormalize after
    /// loading. This overload uses the injected dbContext.
    /// </summary>
    public async ValueTask<IReadOnlyList<CodeUsageRow>> GetCodeUsageAsync(
        string accountId,
        string workspaceId,
        int windowDays,
        CancellationToken ct = default) {
        DateTime endAt = DateTime.UtcNow;
        // Math.Max keeps the window at least one day wide even when windowDays is zero or
        // negative.
        DateTime startAt = endAt.AddDays(-Math.Max(1, windowDays));
        var rows = await dbContext.CodeUsage
            .Where(x => x.AccountId == accountId)
            .Where(x => x.WorkspaceId == workspaceId)
            .Where(x => startAt <= x.LastObservedAt)
            .GroupBy(x => new { x.Provider, x.Model, x.BackendId })
            .Select(g => new
            {
                g.Key.Provider,
                g.Key.Model,
                g.Key.BackendId,
                PromptTokens = g.Sum(x => x.PromptTokens ?? 0L),
                CompletionTokens = g.Sum(x => x.CompletionTokens ?? 0L),
                ReasoningTokens = g.Sum(x => x.ReasoningTokens ?? 0L),
                TotalTokens = g.Sum(x => x.TotalTokens ?? 0L),
                CacheReadTokens = g.Sum(x => x.CacheReadTokens ?? 0L),
                CacheWriteTokens = g.Sum(x => x.CacheWriteTokens ?? 0L),
            })
            .OrderByDescending(x => x.TotalTokens)
            .ThenBy(x => x.Provider)
            .ThenBy(x => x.Model)
            .ToListAsync(ct);

        // Denormalize runs in memory on each summed total, after the grouped rows come back from
        // the database.
        return rows.Select(x => new CodeUsageRow(
            x.Provider,
            x.Model,
            x.BackendId,
            Denormalize(x.PromptTokens),
            Denormalize(x.CompletionTokens),
            Denormalize(x.ReasoningTokens),
            Denormalize(x.TotalTokens),
            Denormalize(x.CacheReadTokens),
            Denormalize(x.CacheWriteTokens))).ToArray();
    }

    /// <summary>
    /// Composes, but does not execute, a query that pairs each recent level with the rollup work
    /// rows sharing its day, grain and sequence for the same account and workspace. Each matching
    /// pair yields one pin, and the pin carries the level's day as UnderlyingDay. Only
    /// window.SinceDay and window.StartAt affect which levels are chosen.
    /// </summary>
    private IQueryable<ProjectAnalyticsFeatureWorkPin> BuildFeatureWorkPins(
        string accountId,
        string workspaceId,
        RollupWindow window,
        int? levelCount) {
        return GetRecentLevelsQuery(
                accountId,
                workspaceId,
                window.SinceDay,
                level => window.StartAt <= level.LastObservedAt,
                levelCount)
            .SelectMany(x => dbContext.RollupWorks
                .Where(work => work.AccountId == accountId)
                .Where(work => work.WorkspaceId == workspaceId)
                .Where(work => work.Day == x.Day && work.GrainMs == x.GrainMs && work.BriefSeq == x.BriefSeq)
                .Select(work => new ProjectAnalyticsFeatureWorkPin(
                    x.Day,
                    work.WorkId,
                    work.Provider,
                    work.Model,
                    work.DurationMs,
                    work.CompletedCount,
                    work.FailedCount,
                    work.RejectedCount)));
    }

    /// <summary>
    /// Materialises the pins, gathers their distinct work ids and loads three per-item lookups
    /// keyed by ItemUsageKey(day, workId): usage totals, durations and tool calls. Pins are then
    /// grouped per work id and provider, and each group sums the lookup values over its distinct
    /// day keys. Groups are ranked by ActiveDurationMs descending, then work id ordinal, and capped
    /// at MaxWorkIds.
    /// </summary>
    private async Task<IReadOnlyList<ProjectAnalyticsFeature>> BuildProjectAnalyticsFeaturesAsync(
        IQueryable<ProjectAnalyticsFeatureWorkPin> workPins,
        string accountId,
        string workspaceId,
        RollupWindow window,
        int? levelCount,
        ProjectAnalyticsInsightFilters? filters,
        CancellationToken ct) {
        #pragma warning disable CA1862
        // Null filters become an empty filter object here, whereas the dimension path passes null
        // straight to the helpers.
        ProjectAnalyticsInsightFilters normalizedFilters = filters ?? new ProjectAnalyticsInsightFilters();
        ProjectAnalyticsFeatureWorkPin[] pins = await workPins.ToArrayAsync(ct);
        // No pins means no helper queries run and an empty list is returned.
        if (pins.Length == 0) {
            return [];
        }

        string[] workIds = pins
            .Select(x => x.WorkId)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(x => x, StringComparer.Ordinal)
            .ToArray();
        (Dictionary<string, ItemUsageTotals> itemUsageById, _, _, _) = await GetItemUsageTotalsAsync(
            accountId,
            workspaceId,
            window.SinceDay,
            window.ToDay,
            level => window.StartAt <= level.LastObservedAt,
            workIds,
            levelCount,
            normalizedFilters,
            ct);
        (Dictionary<string, ItemUsageDuration> itemDurations, Dictionary<string, ItemUsageDuration> itemProviderDurations) =
            await GetItemUsageDurationsAsync(
                accountId,
                workspaceId,
                window.SinceDay,
                window.ToDay,
                level => window.StartAt <= level.LastObservedAt,
                workIds,
                levelCount,
                normalizedFilters,
                ct);
        Dictionary<string, LocalToolUsageTotals> itemTools = await GetMatchingLocalToolUsageTotalsAsync(
            accountId,
            workspaceId,
            window.SinceDay,
            window.ToDay,
            level => window.StartAt <= level.LastObservedAt,
            workIds,
            levelCount,
            normalizedFilters,
            ct);

        // Lookups are keyed by day and work id only. A work that appears under two providers forms
        // two groups, and both read the same per-day entries.
        return pins
            .GroupBy(x => (x.WorkId, x.Provider))
            .Select(group => {
                // Distinct keys make a day count once however many pins that work has on it. For
                // example, pins on days D1, D1 and D2 give the two keys for D1 and D2.
                string[] itemKeys = group
                    .Select(x => ItemUsageKey(x.UnderlyingDay, x.WorkId))
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(x => x, StringComparer.Ordinal)
                    .ToArray();
                // Keys with no usage entry are dropped rather than counted as zero.
                ItemUsageTotals[] usages = itemKeys
                    .Select(id => itemUsageById.GetValueOrDefault(id))
                    .Where(x => x is not null)
                    .Select(x => x!)
                    .ToArray();
                ItemUsageDuration[] durations = itemKeys
                    .Select(id => itemDurations.GetValueOrDefault(id))
                    .Where(x => x is not null)
                    .Select(x => x!)
                    .ToArray();
                ItemUsageDuration[] providerDurations = itemKeys
                    .Select(id => itemProviderDurations.GetValueOrDefault(id))
                    .Where(x => x is not null)
                    .Select(x => x!)
                    .ToArray();

                // CostWeightPerMinute is null if any usage lacks it. With no usages at all, All is
                // true and summing an empty nullable sequence gives 0. The two duration fields are
                // null when no duration entries matched, while their sample counts sum to 0.
                return new ProjectAnalyticsFeature(
                    group.Key.WorkId,
                    group.Key.Provider,
                    itemKeys,
                    usages.Sum(x => x.DurationMs),
                    itemKeys.Sum(id => itemTools.GetValueOrDefault(id)?.ToolCalls ?? 0L),
                    usages.Sum(x => x.CompletedCount),
                    usages.Sum(x => x.FailedCount),
                    usages.Sum(x => x.RejectedCount),
                    usages.All(x => x.CostWeightPerMinute is not null)
                        ? usages.Sum(x => x.CostWeightPerMinute)
                        : null,
                    usages.Sum(x => x.CostWeight),
                    usages.Sum(x => x.TotalTokens),
                    usages.Sum(x => x.RequestCount),
                    durations.Length > 0 ? durations.Sum(x => x.DurationMs) : null,
                    durations.Sum(x => x.SampleCount),
                    providerDurations.Length > 0 ? providerDurations.Sum(x => x.DurationMs) : null,
                    providerDurations.Sum(x => x.SampleCount));
            })
            .OrderByDescending(x => x.ActiveDurationMs)
            .ThenBy(x => x.WorkId, StringComparer.Ordinal)
            .Take(ProjectAnalyticsInsightReadModel.MaxWorkIds)
            .ToArray();
        #pragma warning restore CA1862
    }

    /// <summary>
    /// Works like the features builder but targets the insight window. Levels must fall between
    /// StartAt and EndAt, the level count is null so no count limit is passed to the helpers, and
    /// filters are passed as given. Each pin is expanded into the dimensions resolved from its
    /// work, provider and model, and grouped per cost class, model family and work id.
    /// </summary>
    private async Task<IReadOnlyList<ProjectAnalyticsDimension>> BuildProjectAnalyticsDimensionsAsync(
        IQueryable<ProjectAnalyticsFeatureWorkPin> workPins,
        string accountId,
        string workspaceId,
        ProjectAnalyticsInsightWindow window,
        ProjectAnalyticsInsightFilters? filters,
        CancellationToken ct) {
        // Pins are read once here, and an empty result skips all three lookups.
        ProjectAnalyticsFeatureWorkPin[] pins = await workPins.ToArrayAsync(ct);
        if (pins.Length == 0) {
            return [];
        }

        string[] workIds = pins
            .Select(x => x.WorkId)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(x => x, StringComparer.Ordinal)
            .ToArray();
        (Dictionary<string, ItemUsageTotals> itemUsageById, _, _, _) = await GetItemUsageTotalsAsync(
            accountId,
            workspaceId,
            window.SinceDay,
            window.ToDay,
            level => window.StartAt <= level.LastObservedAt && level.LastObservedAt <= window.EndAt,
            workIds,
            null,
            filters,
            ct);
        (Dictionary<string, ItemUsageDuration> itemDurations, Dictionary<string, ItemUsageDuration> itemProviderDurations) =
            await GetItemUsageDurationsAsync(
                accountId,
                workspaceId,
                window.SinceDay,
                window.ToDay,
                level => window.StartAt <= level.LastObservedAt && level.LastObservedAt <= window.EndAt,
                workIds,
                null,
                filters,
                ct);
        Dictionary<string, LocalToolUsageTotals> itemTools = await GetMatchingLocalToolUsageTotalsAsync(
            accountId,
            workspaceId,
            window.SinceDay,
            window.ToDay,
            level => window.StartAt <= level.LastObservedAt && level.LastObservedAt <= window.EndAt,
            workIds,
            null,
            filters,
            ct);

        // A pin that resolves to several dimensions adds its duration and counts to each of those
        // groups. Lookups run per distinct day of the group. Cost per minute is 0 when there are
        // no usages or any usage lacks it, unlike features, which use null. Results are ordered by
        // ProjectedConsumptionMs descending, then cost class and model family ordinal, and capped
        // at MaxWorkIds.
        return
            (from pin in pins
             from dimension in ProjectAnalyticsDimension.Resolve(pin.WorkId, pin.Provider, pin.Model)
             group pin by new { dimension!.CostClass, dimension.ModelFamily, pin.WorkId } into @group
             let days = @group.Select(x => x.UnderlyingDay).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToArray()
             let usages = days
                .Select(day => itemUsageById.GetValueOrDefault(ItemUsageKey(day, @group.Key.WorkId)))
                .Where(x => x is not null)
                .Cast<ItemUsageTotals>()
                .ToArray()
             let durationSum = days
                .Select(day => itemDurations.GetValueOrDefault(ItemUsageKey(day, @group.Key.WorkId)))
                .Where(x => x is not null)
                .Cast<ItemUsageDuration>()
                .Sum(x => x.DurationMs)
             let providerDurationSum = days
                .Select(day => itemProviderDurations.GetValueOrDefault(ItemUsageKey(day, @group.Key.WorkId)))
                .Where(x => x is not null)
                .Cast<ItemUsageDuration>()
                .Sum(x => x.DurationMs)
             let localToolCallCount = days.Sum(day => itemTools.GetValueOrDefault(ItemUsageKey(day, @group.Key.WorkId))?.ToolCalls ?? 0L)
             let costWeightPerMinute = usages.Length > 0 && usages.All(x => x.CostWeightPerMinute is not null)
                ? usages.Sum(x => x.CostWeightPerMinute!.Value)
                : 0d
             select new ProjectAnalyticsDimension(
                @group.Key.CostClass,
                @group.Key.ModelFamily,
                @group.Sum(x => x.DurationMs),
                durationSum,
                @group.Sum(x => x.CompletedCount),
                @group.Sum(x => x.FailedCount),
                @group.Sum(x => x.RejectedCount),
                localToolCallCount,
                costWeightPerMinute,
                usages.Sum(x => x.CostWeight),
                providerDurationSum))
            .OrderByDescending(x => x.ProjectedConsumptionMs)
            .ThenBy(x => x.CostClass, StringComparer.Ordinal)
            .ThenBy(x => x.ModelFamily, StringComparer.Ordinal)
            .Take(ProjectAnalyticsInsightReadModel.MaxWorkIds)
            .ToArray();
    }

    /// <summary>
    /// Uses a nearest-rank percentile over positive pin durations sorted ascending, and returns 0
    /// when there are none. With 10 durations, 0.50 gives ceil(5)−1 = 4, the 5th smallest. 0.95
    /// gives ceil(9.5)−1 = 9, the largest. The clamp keeps a percentile of 0 (index −1) and values
    /// above 1 inside the array.
    /// </summary>
    private async Task<long> EstimatePercentileDurationMsAsync(
        IQueryable<ProjectAnalyticsFeatureWorkPin> workPins,
        double percentile,
        CancellationToken ct) {
        ProjectAnalyticsFeatureWorkPin[] durations = await workPins
            .Where(x => x.DurationMs > 0)
            .OrderBy(x => x.DurationMs)
            .ToArrayAsync(ct);
        if (durations.Length == 0) {
            return 0;
        }

        int index = (int)Math.Ceiling(durations.Length * percentile) - 1;
        index = Math.Clamp(index, 0, durations.Length - 1);
        return durations[index].DurationMs;
    }

    /// <summary>
    /// Duration and counts come from breakdown rows grouped per provider and model over the day
    /// range. That query applies no work-id, level or filter restriction. Only the cost columns
    /// depend on workIds, through item totals whose Provider and Model match the row ordinally.
    /// CostWeightPerMinute is null unless matches exist and all carry it, and CostWeight is null
    /// when nothing matches.
    /// </summary>
    private async Task<IReadOnlyList<ProjectAnalyticsModelDetailEntry>> BuildModelDetailEntriesAsync(
        string accountId,
        string workspaceId,
        string sinceDay,
        string toDay,
        Expression<Func<RollupSyncLevel, bool>> levelDateFilter,
        IReadOnlyList<string> workIds,
        int? levelCount,
        ProjectAnalyticsInsightFilters? filters,
        CancellationToken ct) {
        // An empty work-id list returns no entries and skips the breakdown query as well.
        if (workIds.Count == 0) {
            return [];
        }

        (Dictionary<string, ItemUsageTotals> itemUsageById, _, _, _) =
            await GetItemUsageTotalsAsync(
                accountId,
                workspaceId,
                sinceDay,
                toDay,
                levelDateFilter,
                workIds,
                levelCount,
                filters,
                ct);

        // Rows are ranked by idle-adjusted duration, then completed count, both descending, then
        // provider and model, and capped at MaxWorkIds. The mapping to entries runs in a
        // continuation once the array has loaded.
        return await dbContext.SourceUsageBreakdowns
            .Where(x => x.AccountId == accountId)
            .Where(x => x.WorkspaceId == workspaceId)
            .Where(x => String.Compare(x.Day, sinceDay, StringComparison.Ordinal) >= 0)
            .Where(x => String.Compare(x.Day, toDay, StringComparison.Ordinal) <= 0)
            .GroupBy(x => new { x.Provider, x.Model })
            .Select(g => new {
                g.Key.Provider,
                g.Key.Model,
                DurationMs = g.Sum(x => x.IdleAdjustedDurationMs),
                CompletedCount = g.Sum(x => x.CompletedCount),
                FailedCount = g.Sum(x => x.FailedCount),
                RejectedCount = g.Sum(x => x.RejectedCount),
            })
            .OrderByDescending(x => x.DurationMs)
            .ThenByDescending(x => x.CompletedCount)
            .ThenBy(x => x.Provider)
            .ThenBy(x => x.Model)
            .Take(ProjectAnalyticsInsightReadModel.MaxWorkIds)
            .ToArrayAsync(ct)
            .ContinueWith(rows => rows.Result
                .Select(x => {
                    // Every item total is scanned for each row, comparing provider and model
                    // ordinally.
                    ItemUsageTotals[] sourceUsages = [
                        ..itemUsageById.Values.Where(y =>
                            string.Equals(y.Provider, x.Provider, StringComparison.Ordinal) &&
                            string.Equals(y.Model, x.Model, StringComparison.Ordinal))
                    ];

                    return new ProjectAnalyticsModelDetailEntry(
                        x.Provider,
                        x.Model,
                        x.DurationMs,
                        x.CompletedCount,
                        x.FailedCount,
                        x.RejectedCount,
                        sourceUsages.Length > 0 && sourceUsages.All(y => y.CostWeightPerMinute is not null)
                            ? sourceUsages.Sum(y => y.CostWeightPerMinute!.Value)
                            : null,
                        sourceUsages.Length > 0 ? sourceUsages.Sum(y => y.CostWeight) : null);
                })
                .ToArray(), ct);
    }

    /// <summary>
    /// Sums consumption durations per provider and model in memory. Rows whose model the family
    /// resolver returns null for are dropped, and a null provider is grouped under UnknownProvider.
    /// Counts are fixed at 0 and cost fields at null. Entries are ordered by duration descending,
    /// then provider and model ordinal, and capped at MaxWorkIds.
    /// </summary>
    private async Task<IReadOnlyList<ProjectAnalyticsModelDetailEntry>> BuildProviderModelDetailEntriesAsync(
        string accountId,
        string workspaceId,
        string sinceDay,
        string toDay,
        Expression<Func<RollupSyncLevel, bool>> levelDateFilter,
        int? levelCount,
        ProjectAnalyticsInsightFilters? filters,
        CancellationToken ct) {
        IReadOnlyList<ProviderModelDuration> rows = await GetProviderModelDurationsAsync(
            accountId,
            workspaceId,
            sinceDay,
            toDay,
            levelDateFilter,
            levelCount,
            filters,
            ct);

        return
            (from row in rows
             where ModelUsageFamilyResolver.Resolve(row.Model) is not null
             group row by new { Provider = row.Provider ?? ProjectAnalyticsInsightReadModel.UnknownProvider, row.Model } into @group
             select new ProjectAnalyticsModelDetailEntry(
                @group.Key.Provider,
                @group.Key.Model,
                @group.Sum(x => x.DurationMs),
                CompletedCount: 0,
                FailedCount: 0,
                RejectedCount: 0,
                CostWeightPerMinute: null,
                CostWeight: null))
            .OrderByDescending(x => x.DurationMs)
            .ThenBy(x => x.Provider, StringComparer.Ordinal)
            .ThenBy(x => x.Model, StringComparer.Ordinal)
            .Take(ProjectAnalyticsInsightReadModel.MaxWorkIds)
            .ToArray();
    }

    /// <summary>
    /// Loads the matching source breakdown rows and returns four views of them. It returns item
    /// totals keyed by ItemUsageKey, per-model totals, and two daily usage dictionaries. Every view
    /// is derived from the same accumulator list. With no work ids, all four come back empty and
    /// nothing is queried.
    /// </summary>
    private async Task<(
        Dictionary<string, ItemUsageTotals> ItemUsageById,
        IReadOnlyList<ModelUsageTotal> ModelUsageTotals,
        Dictionary<string, ModelUsageTotals> DailyProviderModelUsage,
        Dictionary<string, ModelUsageTotals> DailyModelUsage)> GetItemUsageTotalsAsync(
            string accountId,
            string workspaceId,
            string sinceDay,
            string toDay,
            Expression<Func<RollupSyncLevel, bool>> levelDateFilter,
            IReadOnlyList<string> workIds,
            int? levelCount,
            ProjectAnalyticsInsightFilters? filters,
            CancellationToken ct) {
        if (workIds.Count == 0) {
            return ([], [], [], []);
        }

        // A row is kept only if some sync level passes the caller's level filter and level count,
        // falls in the day range and has the same day, grain and sequence. Days are compared as ordinal strings, so
        // range checks order correctly only while all days share one fixed-width format.
        var recentLevels = GetRecentLevelsQuery(accountId, workspaceId, sinceDay, levelDateFilter, levelCount);
        IQueryable<SourceUsageBreakdownRow> query = GetFilteredSourceUsageQuery(
                accountId,
                workspaceId,
                sinceDay,
                toDay,
                filters)
            .Where(x => workIds.Contains(x.WorkId))
            .Where(x => dbContext.RollupSyncLevels.Where(levelDateFilter).Any(level =>
                level.AccountId == accountId &&
                level.WorkspaceId == workspaceId &&
                level.Day == x.Day &&
                String.Compare(level.Day, sinceDay, StringComparison.Ordinal) >= 0 &&
                String.Compare(level.Day, toDay, StringComparison.Ordinal) <= 0 &&
                level.GrainMs == x.GrainMs &&
                level.BriefSeq == x.BriefSeq &&
                recentLevels.Any(recent => recent.Day == level.Day && recent.GrainMs == level.GrainMs && recent.BriefSeq == level.BriefSeq)));

        // All matching rows are loaded before any aggregation, so grouping and summing happen in
        // memory.
        List<SourceUsageBreakdownRow> rows = await query.ToListAsync(ct);

        // Each row gets its own accumulator, and the value Add returns is what gets stored.
        List<ItemUsageAccumulator> accumulators = [];
        foreach (SourceUsageBreakdownRow row in rows) {
            ItemUsageAccumulator accumulator = new(row.Day, row.WorkId, row.IdleAdjustedDurationMs);
            accumulators.Add(accumulator.Add(row));
        }

        // One total per day and work. Provider comes from the first accumulator in the group, and
        // models are distinct and ordinal-sorted. Accumulators whose ToModelUsageTotals is null
        // are skipped. Credit per minute is null if none remain or any lacks it. For example, 1.5
        // and null give null, while credit itself still sums.
        ItemUsageTotals[] itemUsage = [
            ..accumulators.GroupBy(x => new { x.Day, x.WorkId }).Select(group => {
                List<ModelUsageTotals> modelUsages = [];
                foreach (ItemUsageAccumulator accumulator in group) {
                    ModelUsageTotals? usage = accumulator.ToModelUsageTotals();
                    if (usage is not null) {
                        modelUsages.Add(usage);
                    }
                }

                return new ItemUsageTotals(
                    group.Key.Day,
                    group.Key.WorkId,
                    group.First().Provider,
                    group.Select(x => x.Model).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToArray(),
                    modelUsages.Count > 0 && modelUsages.All(x => x.CreditPerMinute is not null)
                        ? modelUsages.Sum(x => x.CreditPerMinute!.Value)
                        : null,
                    modelUsages.Sum(x => x.Credit));
            }),
        ];

        // Null models are grouped under UnknownModel and mapped back to null on output. Duration
        // and counts sum across the group, but the usage totals come from the group's first
        // accumulator only.
        ModelUsageTotal[] modelUsageTotals = [
            ..accumulators.GroupBy(x => new { x.Day, x.WorkId, ModelKey = x.Model ?? ProjectAnalyticsInsightReadModel.UnknownModel })
                .Select(group => new ModelUsageTotal(
                    group.Key.Day,
                    group.Key.WorkId,
                    ModelKey: group.Key.ModelKey,
                    group.First().Provider,
                    group.Key.ModelKey == ProjectAnalyticsInsightReadModel.UnknownModel ? null : group.Key.ModelKey,
                    group.Sum(x => x.DurationMs),
                    group.Sum(x => x.CompletedCount),
                    group.Sum(x => x.FailedCount),
                    group.Sum(x => x.RejectedCount),
                    group.First().ToModelUsageTotals())),
        ];

        Dictionary<string, ModelUsageTotals> dailyProviderModelUsage = BuildDailyProviderModelUsage(accumulators);
        Dictionary<string, ModelUsageTotals> dailyModelUsage = BuildDailyModelUsage(accumulators);
        // Item totals are keyed by ItemUsageKey with ordinal comparison, matching the lookups done
        // by the feature and dimension builders.
        return (itemUsage.ToDictionary(x => ItemUsageKey(x.Day, x.WorkId), StringComparer.Ordinal), modelUsageTotals, dailyProviderModelUsage, dailyModelUsage);
    }

    /// <summary>
    /// Returns one provider, model and duration entry per matching consumption row, with no work-id
    /// filter and no grouping. Callers group the rows themselves.
    /// </summary>
    private async Task<IReadOnlyList<ProviderModelDuration>> GetProviderModelDurationsAsync(
            string accountId,
            string workspaceId,
            string sinceDay,
            string toDay,
            Expression<Func<RollupSyncLevel, bool>> levelDateFilter,
            int? levelCount,
            ProjectAnalyticsInsightFilters? filters,
            CancellationToken ct) {
        var recentLevels = GetRecentLevelsQuery(accountId, workspaceId, sinceDay, levelDateFilter, levelCount);
        return await GetFilteredConsumptionQuery(
                accountId,
                workspaceId,
                sinceDay,
                toDay,
                filters)
            .Where(x => dbContext.RollupSyncLevels.Where(levelDateFilter).Any(level =>
                level.AccountId == accountId &&
                level.WorkspaceId == workspaceId &&
                level.Day == x.Day &&
                String.Compare(level.Day, sinceDay, StringComparison.Ordinal) >= 0 &&
                String.Compare(level.Day, toDay, StringComparison.Ordinal) <= 0 &&
                level.GrainMs == x.GrainMs &&
                level.BriefSeq == x.BriefSeq &&
                recentLevels.Any(recent => recent.Day == level.Day && recent.GrainMs == level.GrainMs && recent.BriefSeq == level.BriefSeq)))
            .Select(x => new ProviderModelDuration(x.Provider, x.Model, x.DurationMs))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Groups consumption rows per day, work, provider and model in the database and orders them by
    /// summed duration descending, then provider. MaxWorkIds caps the total number of groups, not
    /// the number per work. ByItem sums each day and work, labelled with its first group.
    /// ByItemProvider keeps only that first, longest group. For example, P1/M1 = 300 and P2/M2 =
    /// 100 give ByItem 400 labelled P1/M1, and ByItemProvider 300.
    /// </summary>
    private async Task<(
        Dictionary<string, ItemUsageDuration> ByItem,
        Dictionary<string, ItemUsageDuration> ByItemProvider)> GetItemUsageDurationsAsync(
            string accountId,
            string workspaceId,
            string sinceDay,
            string toDay,
            Expression<Func<RollupSyncLevel, bool>> levelDateFilter,
            IReadOnlyList<string> workIds,
            int? levelCount,
            ProjectAnalyticsInsightFilters? filters,
            CancellationToken ct) {
        if (workIds.Count == 0) {
            return ([], []);
        }

        var recentLevels = GetRecentLevelsQuery(accountId, workspaceId, sinceDay, levelDateFilter, levelCount);
        ItemUsageDuration[] usageDurations = await GetFilteredConsumptionQuery(
                accountId,
                workspaceId,
                sinceDay,
                toDay,
                filters)
            .Where(x => workIds.Contains(x.WorkId))
            .Where(x => dbContext.RollupSyncLevels.Where(levelDateFilter).Any(level =>
                level.AccountId == accountId &&
                level.WorkspaceId == workspaceId &&
                level.Day == x.Day &&
                String.Compare(level.Day, sinceDay, StringComparison.Ordinal) >= 0 &&
                String.Compare(level.Day, toDay, StringComparison.Ordinal) <= 0 &&
                level.GrainMs == x.GrainMs &&
                level.BriefSeq == x.BriefSeq &&
                recentLevels.Any(recent => recent.Day == level.Day && recent.GrainMs == level.GrainMs && recent.BriefSeq == level.BriefSeq)))
            .GroupBy(x => new { x.Day, x.WorkId, x.Provider, x.Model })
            .OrderByDescending(x => x.Sum(y => y.DurationMs))
            .ThenBy(x => x.Key.Provider)
            .Take(ProjectAnalyticsInsightReadModel.MaxWorkIds)
            .Select(g => new ItemUsageDuration(g.Key.Day, g.Key.WorkId, g.Key.Provider, g.Key.Model, g.Sum(x => x.DurationMs)))
            .ToArrayAsync(ct);

        // In-memory GroupBy keeps the database order, so First() in both views is the
        // longest-duration provider and model for that day and work.
        return (
            usageDurations
                .GroupBy(x => new { x.Day, x.WorkId })
                .Select(group => new ItemUsageDuration(
                    group.Key.Day,
                    group.Key.WorkId,
                    group.First().Provider,
                    group.First().Model,
                    group.Sum(x => x.DurationMs)))
                .ToDictionary(x => ItemUsageKey(x.Day, x.WorkId), StringComparer.Ordinal),
            usageDurations
                .GroupBy(x => ItemUsageKey(x.Day, x.WorkId), StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal));
    }

    /// <summary>
    /// Sums tool call counts per day and work for the given work ids, in memory, and keys them by
    /// ItemUsageKey. An empty work-id list returns an empty dictionary without querying.
    /// </summary>
    private async Task<Dictionary<string, LocalToolUsageTotals>> GetMatchingLocalToolUsageTotalsAsync(
            string accountId,
            string workspaceId,
            string sinceDay,
            string toDay,
            Expression<Func<RollupSyncLevel, bool>> levelDateFilter,
            IReadOnlyList<string> workIds,
            int? levelCount,
            ProjectAnalyticsInsightFilters? filters,
            CancellationToken ct) {
        if (workIds.Count == 0) {
            return [];
        }

        var recentLevels = GetRecentLevelsQuery(accountId, workspaceId, sinceDay, levelDateFilter, levelCount);
        IQueryable<SourceToolUsageBreakdownRow> query = GetFilteredLocalToolUsageQuery(
                accountId,
                workspaceId,
                sinceDay,
                toDay,
                filters)
            .Where(x => workIds.Contains(x.WorkId))
            .Where(x => dbContext.RollupSyncLevels.Where(levelDateFilter).Any(level =>
                level.AccountId == accountId &&
                level.WorkspaceId == workspaceId &&
                level.Day == x.Day &&
                String.Compare(level.Day, sinceDay, StringComparison.Ordinal) >= 0 &&
                String.Compare(level.Day, toDay, StringComparison.Ordinal) <= 0 &&
                level.GrainMs == x.GrainMs &&
                level.BriefSeq == x.BriefSeq &&
                recentLevels.Any(recent => recent.Day == level.Day && recent.GrainMs == level.GrainMs && recent.BriefSeq == level.BriefSeq)));

        SourceToolUsageBreakdownRow[] rows = await query.ToArrayAsync(ct);

        return rows
            .GroupBy(x => new { x.Day, x.WorkId })
            .Select(group => new LocalToolUsageTotals(group.Key.Day, group.Key.WorkId, group.Sum(x => x.ToolCallCount)))
            .ToDictionary(x => ItemUsageKey(x.Day, x.WorkId), StringComparer.Ordinal);
    }

    /// <summary>
    /// Levels need only pass the date filter and match day, grain and sequence within the range. No
    /// recent-level or level-count restriction applies. Calls are summed per provider, model and
    /// tool type, ordered by count descending, then provider, model and tool type.
    /// </summary>
    private async Task<IReadOnlyList<LocalToolUsageSummary>> GetLocalToolUsageSummariesAsync(
            string accountId,
            string workspaceId,
            string sinceDay,
            string toDay,
            Expression<Func<RollupSyncLevel, bool>> levelDateFilter,
            ProjectAnalyticsInsightFilters? filters,
            CancellationToken ct) {
        return await GetFilteredLocalToolUsageQuery(
                accountId,
                workspaceId,
                sinceDay,
                toDay,
                filters)
            .Where(x => dbContext.RollupSyncLevels.Where(levelDateFilter).Any(level =>
                level.AccountId == accountId &&
                level.WorkspaceId == workspaceId &&
                level.Day == x.Day &&
                String.Compare(level.Day, sinceDay, StringComparison.Ordinal) >= 0 &&
                String.Compare(level.Day, toDay, StringComparison.Ordinal) <= 0 &&
                level.GrainMs == x.GrainMs &&
                level.BriefSeq == x.BriefSeq))
            .GroupBy(x => new { x.Provider, x.Model, x.ToolType })
            .OrderByDescending(x => x.Sum(y => y.ToolCallCount))
            .ThenBy(x => x.Provider)
            .ThenBy(x => x.Model)
            .ThenBy(x => x.ToolType)
            .Select(g => new LocalToolUsageSummary(
                g.Key.Provider,
                g.Key.Model,
                g.Key.ToolType,
                g.Sum(x => x.ToolCallCount)))
            .ToArrayAsync(ct);
    }

    /// <summary>
    /// Sums token counts per provider, model and backend with no time bound, treating null counts
    /// as 0. Groups are ordered by total tokens descending, then provider and model. Denormalize
    /// sits in the final projection, so EF Core applies it on the client after the sums are
    /// returned.
    /// </summary>
    private async Task<IReadOnlyList<CodeUsageRow>> GetCodeUsageAsync(
        string accountId,
        string workspaceId,
        CancellationToken ct) {
        // A separate context is created from the factory and disposed when the method returns, so
        // this query does not touch the injected dbContext.
        await using AnalyticsDbContext context = await dbContextFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        List<CodeUsageRow> codeUsage = await context.CodeUsage
            .Where(x => x.AccountId == accountId)
            .Where(x => x.WorkspaceId == workspaceId)
            .GroupBy(x => new { x.Provider, x.Model, x.BackendId })
            .OrderByDescending(g => g.Sum(x => x.TotalTokens ?? 0L))
            .ThenBy(g => g.Key.Provider)
            .ThenBy(g => g.Key.Model)
            .Select(g => new CodeUsageRow(
                g.Key.Provider,
                g.Key.Model,
                g.Key.BackendId,
                Denormalize(g.Sum(x => x.PromptTokens ?? 0L)),
                Denormalize(g.Sum(x => x.CompletionTokens ?? 0L)),
                Denormalize(g.Sum(x => x.ReasoningTokens ?? 0L)),
                Denormalize(g.Sum(x => x.TotalTokens ?? 0L)),
                Denormalize(g.Sum(x => x.CacheReadTokens ?? 0L)),
                Denormalize(g.Sum(x => x.CacheWriteTokens ?? 0L))))
            .ToListAsync(ct)
            .ConfigureAwait(false);

        return codeUsage;
    }
}
