/*
 * Builds one project's analytics overview from the ingested event rows of a single account and
 * project. One call opens its own database context and runs a series of grouped aggregate queries,
 * one after another, over a shared filtered query. It then joins their results in memory into
 * totals, a per-day series, and per-model, per-agent, per-work-item and per-feature rows. Day
 * buckets cover a clamped window that ends today in UTC, while totals and breakdowns take every
 * matching row up to the current instant. Caller-supplied session states add to the session count
 * and busy intervals, and caller-supplied pins are the only source of feature rows.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Analytics.Db;

/// <summary>
/// Project analytics from queryable ingestion rows.
/// </summary>
public sealed partial class AnalyticsRollupReader
{
    /// <summary>
    /// Returns the overview built below; the shown body always produces a value, even when no rows
    /// match. The two optional lists default to empty when null, so omitting them gives zero active
    /// sessions, no extra intervals and no features.
    /// </summary>
    public async Task<ProjectAnalyticsOverview?> ReadProjectOverviewAsync(string accountId, string projectId, int days, CancellationToken ct,
        IReadOnlyList<ProjectAnalyticsSessionState>? projectSessions = null,
        IReadOnlyList<ProjectAnalyticsFeatureWorkPin>? featureWorkPins = null)
    {
        // The clock is read once, and every bound below derives from this instant, so the totals,
        // the day window and the returned timestamp agree.
        var utcNow = DateTimeOffset.UtcNow;
        var nowUnixMs = utcNow.ToUnixTimeMilliseconds();
        var today = DateOnly.FromDateTime(utcNow.UtcDateTime);
        // Keeps the window between 1 and 365 days: 0 or a negative value gives today only, and
        // 1000 gives 365. With days = 7, firstDay is today minus 6, and the loop below emits 7
        // entries.
        var safeDays = Math.Clamp(days, 1, 365);
        var firstDay = today.AddDays(-(safeDays - 1));
        // yyyy-MM-dd keys sort as text in the same order as dates, which is why the daily queries
        // below can compare Day strings against this key.
        var firstDayKey = firstDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var afterLastDay = today.AddDays(1);
        // Midnight UTC at the start of the window and at the start of tomorrow; they bound the
        // per-day busy-time measurement.
        var firstDayUnixMs = new DateTimeOffset(firstDay.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
        var afterLastDayUnixMs = new DateTimeOffset(afterLastDay.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc)).ToUnixTimeMilliseconds();

        // The context is created for this call and disposed when it returns. Every query awaits
        // the previous one, because a single context cannot run them concurrently.
        await using var db = await contextFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // The only time bound here is the upper one, events at or before now. The totals and the
        // model, agent and work-item breakdowns therefore include all earlier history, and only
        // the daily queries add the Day >= firstDayKey filter.
        var modelUsageInWindow = db.Events
            .AsNoTracking()
            .Where(row => row.AccountId == accountId && row.ProjectId == projectId && row.AtUnixMs <= nowUnixMs);
        var modelCalls = modelUsageInWindow.Where(row => row.Kind == UsageKind);

        // Grouping on a constant folds every model call into one group, so this yields a single
        // totals row, or null when there are no calls. That is why each later use falls back with
        // ?? 0. ReasoningTokens stays null unless every call has ReasoningTokensKnown: three calls
        // with one unknown give null, not a partial sum. CostMicros adds only known-cost calls,
        // and the known and unknown call counts show how complete that cost is.
        var projectTotalsRaw = await modelCalls
            .GroupBy(_ => 1)
            .Select(g => new
            {
                ModelCalls = g.LongCount(),
                PromptTokens = g.Sum(row => row.PromptTokens),
                CompletionTokens = g.Sum(row => row.CompletionTokens),
                TotalTokens = g.Sum(row => row.TotalTokens),
                ReasoningTokens = g.LongCount(row => !row.ReasoningTokensKnown) == 0 ? (long?)g.Sum(row => row.ReasoningTokens) : null,
                CostMicros = g.Sum(row => row.CostKnown ? row.CostMicros : 0),
                KnownCostCalls = g.LongCount(row => row.CostKnown),
                UnknownCostCalls = g.LongCount(row => !row.CostKnown)
            })
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);

        // One row per provider and model pair. A provider counts as "unknown" when its identity is
        // flagged unknown or it is null, and a null model becomes an empty string, so such calls
        // merge into a shared bucket instead of splitting per null.
        var usageRows = await modelCalls
            .GroupBy(row => new
            {
                Provider = row.ProviderIdentityKnown ? row.Provider ?? "unknown" : "unknown",
                Model = row.Model ?? ""
            })
            .Select(g => new
            {
                g.Key.Provider,
                g.Key.Model,
                ModelCalls = g.LongCount(),
                PromptTokens = g.Sum(row => row.PromptTokens),
                CompletionTokens = g.Sum(row => row.CompletionTokens),
                TotalTokens = g.Sum(row => row.TotalTokens),
                ReasoningTokens = g.LongCount(row => !row.ReasoningTokensKnown) == 0 ? (long?)g.Sum(row => row.ReasoningTokens) : null,
                CostMicros = g.Sum(row => row.CostKnown ? row.CostMicros : 0),
                KnownCostCalls = g.LongCount(row => row.CostKnown),
                UnknownCostCalls = g.LongCount(row => !row.CostKnown)
            })
            .ToListAsync(ct).ConfigureAwait(false);

        // Tool counts come from ToolEndKind rows in the full event set, not from model calls.
        // Errors are the subset with IsError set.
        var projectToolCalls = await modelUsageInWindow
            .Where(row => row.Kind == ToolEndKind)
            .LongCountAsync(ct).ConfigureAwait(false);
        var projectToolErrors = await modelUsageInWindow
            .Where(row => row.Kind == ToolEndKind && row.IsError)
            .LongCountAsync(ct).ConfigureAwait(false);
        // Session ids are read from every event kind, so a session with only tool or lifecycle
        // events still counts.
        var sessionsWithEvents = await modelUsageInWindow
            .Select(row => row.SessionId)
            .Distinct()
            .ToListAsync(ct).ConfigureAwait(false);
        // Merges event session ids with the supplied session states under ordinal comparison, so a
        // session seen in both is counted once. For example, events {a, b} and states {b, c} give
        // 3.
        var projectSessionsActivityCount = sessionsWithEvents
            .Concat((projectSessions ?? Array.Empty<ProjectAnalyticsSessionState>()).Select(session => session.SessionId))
            .Distinct(StringComparer.Ordinal)
            .LongCount();

        // Calls with no agent are grouped under "unattributed" instead of being dropped.
        var agentUsageRows = await modelCalls
            .GroupBy(row => row.AgentId ?? "unattributed")
            .Select(g => new
            {
                AgentId = g.Key,
                ModelCalls = g.LongCount(),
                PromptTokens = g.Sum(row => row.PromptTokens),
                CompletionTokens = g.Sum(row => row.CompletionTokens),
                TotalTokens = g.Sum(row => row.TotalTokens),
                ReasoningTokens = g.LongCount(row => !row.ReasoningTokensKnown) == 0 ? (long?)g.Sum(row => row.ReasoningTokens) : null,
                CostMicros = g.Sum(row => row.CostKnown ? row.CostMicros : 0),
                KnownCostCalls = g.LongCount(row => row.CostKnown),
                UnknownCostCalls = g.LongCount(row => !row.CostKnown)
            })
            .ToListAsync(ct).ConfigureAwait(false);

        var agentToolRows = await modelUsageInWindow
            .Where(row => row.Kind == ToolEndKind)
            .GroupBy(row => row.AgentId ?? "unattributed")
            .Select(g => new { AgentId = g.Key, ToolCalls = g.LongCount(), ToolErrors = g.LongCount(row => row.IsError) })
            .ToDictionaryAsync(row => row.AgentId, ct).ConfigureAwait(false);

        // Local turn timing counts only agent-type TurnEndKind rows that carry a DurationMs and no
        // ProviderDurationMs, so a turn with a provider timing is never counted in both sums.
        // Unlike the tool and provider groups, rows with no agent are excluded here rather than
        // put under "unattributed".
        var agentDurationRows = await modelUsageInWindow
            .Where(row => row.Kind == TurnEndKind
                && row.MessageType == "agent"
                && row.AgentId != null
                && row.DurationMs != null
                && row.ProviderDurationMs == null)
            .GroupBy(row => row.AgentId)
            .Select(g => new { AgentId = g.Key!, DurationMs = g.Sum(row => row.DurationMs ?? 0), Calls = g.LongCount() })
            .ToDictionaryAsync(row => row.AgentId, ct).ConfigureAwait(false);

        // Provider timing takes any event kind that carries ProviderDurationMs, grouped with the
        // same "unattributed" fallback as tool rows.
        var agentProviderDurationRows = await modelUsageInWindow
            .Where(row => row.ProviderDurationMs != null)
            .GroupBy(row => row.AgentId ?? "unattributed")
            .Select(g => new { AgentId = g.Key, DurationMs = g.Sum(row => row.ProviderDurationMs ?? 0), Calls = g.LongCount() })
            .ToDictionaryAsync(row => row.AgentId, ct).ConfigureAwait(false);

        // Work-item groups skip rows with no WorkItemId, so calls outside any work item appear
        // only in the totals, the model rows and the agent rows.
        var itemUsageRows = await modelCalls
            .Where(row => row.WorkItemId != null)
            .GroupBy(row => row.WorkItemId)
            .Select(g => new
            {
                WorkItemId = g.Key!,
                ModelCalls = g.LongCount(),
                PromptTokens = g.Sum(row => row.PromptTokens),
                CompletionTokens = g.Sum(row => row.CompletionTokens),
                TotalTokens = g.Sum(row => row.TotalTokens),
                ReasoningTokens = g.LongCount(row => !row.ReasoningTokensKnown) == 0 ? (long?)g.Sum(row => row.ReasoningTokens) : null,
                CostMicros = g.Sum(row => row.CostKnown ? row.CostMicros : 0),
                KnownCostCalls = g.LongCount(row => row.CostKnown),
                UnknownCostCalls = g.LongCount(row => !row.CostKnown)
            })
            .ToListAsync(ct).ConfigureAwait(false);

        var itemToolRows = await modelUsageInWindow
            .Where(row => row.Kind == ToolEndKind && row.WorkItemId != null)
            .GroupBy(row => row.WorkItemId)
            .Select(g => new { WorkItemId = g.Key!, ToolCalls = g.LongCount(), ToolErrors = g.LongCount(row => row.IsError) })
            .ToDictionaryAsync(row => row.WorkItemId, ct).ConfigureAwait(false);

        var itemDurationRows = await modelUsageInWindow
            .Where(row => row.Kind == TurnEndKind
                && row.MessageType == "agent"
                && row.WorkItemId != null
                && row.DurationMs != null
                && row.ProviderDurationMs == null)
            .GroupBy(row => row.WorkItemId)
            .Select(g => new { WorkItemId = g.Key!, DurationMs = g.Sum(row => row.DurationMs ?? 0), Calls = g.LongCount() })
            .ToDictionaryAsync(row => row.WorkItemId, ct).ConfigureAwait(false);

        var itemProviderDurationRows = await modelUsageInWindow
            .Where(row => row.ProviderDurationMs != null && row.WorkItemId != null)
            .GroupBy(row => row.WorkItemId)
            .Select(g => new { WorkItemId = g.Key!, DurationMs = g.Sum(row => row.ProviderDurationMs ?? 0), Calls = g.LongCount() })
            .ToDictionaryAsync(row => row.WorkItemId, ct).ConfigureAwait(false);

        // Daily groups apply the window's lower bound on the Day text; the upper bound comes from
        // the AtUnixMs cap. Any group outside firstDay..today is never looked up by the loop
        // below.
        var dailyUsageRows = await modelCalls
            .Where(row => string.Compare(row.Day, firstDayKey) >= 0)
            .GroupBy(row => row.Day)
            .Select(g => new
            {
                Day = g.Key,
                ModelCalls = g.LongCount(),
                PromptTokens = g.Sum(row => row.PromptTokens),
                CompletionTokens = g.Sum(row => row.CompletionTokens),
                TotalTokens = g.Sum(row => row.TotalTokens),
                ReasoningTokens = g.LongCount(row => !row.ReasoningTokensKnown) == 0 ? (long?)g.Sum(row => row.ReasoningTokens) : null,
                CostMicros = g.Sum(row => row.CostKnown ? row.CostMicros : 0),
                KnownCostCalls = g.LongCount(row => row.CostKnown),
                UnknownCostCalls = g.LongCount(row => !row.CostKnown)
            })
            .ToDictionaryAsync(row => row.Day, ct).ConfigureAwait(false);

        var dailyToolRows = await modelUsageInWindow
            .Where(row => row.Kind == ToolEndKind
                && string.Compare(row.Day, firstDayKey) >= 0)
            .GroupBy(row => row.Day)
            .Select(g => new
            {
                Day = g.Key,
                ToolCalls = g.LongCount(),
                ToolErrors = g.LongCount(row => row.IsError)
            })
            .ToDictionaryAsync(row => row.Day, ct).ConfigureAwait(false);

        var dailyLocalDurations = await modelUsageInWindow
            .Where(row => row.Kind == TurnEndKind
                && row.MessageType == "agent"
                && row.DurationMs != null
                && row.ProviderDurationMs == null
                && string.Compare(row.Day, firstDayKey) >= 0)
            .GroupBy(row => row.Day)
            .Select(g => new { Day = g.Key, DurationMs = g.Sum(row => row.DurationMs ?? 0), Calls = g.LongCount() })
            .ToDictionaryAsync(row => row.Day, ct).ConfigureAwait(false);

        var dailyProviderDurations = await modelUsageInWindow
            .Where(row => row.ProviderDurationMs != null
                && string.Compare(row.Day, firstDayKey) >= 0)
            .GroupBy(row => row.Day)
            .Select(g => new { Day = g.Key, DurationMs = g.Sum(row => row.ProviderDurationMs ?? 0), Calls = g.LongCount() })
            .ToDictionaryAsync(row => row.Day, ct).ConfigureAwait(false);

        // Session start and end events are replayed in time order, together with the supplied
        // session states, into activity intervals. Each interval has a StartUnixMs and an
        // EndUnixMs, and the current instant is passed in for the interval building.
        var activityReplayRows = await modelUsageInWindow
            .Where(row => row.Kind == "SessionStarted" || row.Kind == "SessionEnded")
            .OrderBy(row => row.AtUnixMs)
            .Select(row => new SessionLifecyclePoint(row.SessionId, row.Kind, row.AtUnixMs))
            .ToListAsync(ct).ConfigureAwait(false);
        var activityIntervals = UnionIntervals(BuildSessionIntervals(
            activityReplayRows,
            projectSessions ?? Array.Empty<ProjectAnalyticsSessionState>(),
            nowUnixMs));
        // Active time spans from the first interval's start to the last interval's end, while busy
        // time adds up the length of each interval. For intervals [0,10] and [20,25], active is 25
        // and busy is 15. Both stay null, not zero, when there are no intervals. Negative lengths
        // are clamped to 0.
        var projectActiveAgentTime = activityIntervals.Count == 0 ? null : (long?)Math.Max(0, activityIntervals[^1].EndUnixMs - activityIntervals[0].StartUnixMs);
        var projectBusyAgentTime = activityIntervals.Count == 0 ? null : (long?)activityIntervals.Sum(interval => Math.Max(0, interval.EndUnixMs - interval.StartUnixMs));

        // Emits one entry for every day from firstDay through today, which is exactly safeDays
        // entries. Days with no rows still appear, with zero counts and null reasoning and
        // durations.
        var daily = new List<ProjectAnalyticsDaily>(safeDays);
        for (var day = firstDay; day <= today; day = day.AddDays(1))
        {
            // A check on each iteration lets cancellation stop the in-memory build between days,
            // not only inside the awaited queries.
            ct.ThrowIfCancellationRequested();
            var dayKey = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // A missing key leaves the anonymous-type variable null, which the ?. and ?? fallbacks
            // in the constructor call turn into zeros or nulls.
            dailyUsageRows.TryGetValue(dayKey, out var usage);
            dailyToolRows.TryGetValue(dayKey, out var tool);
            dailyProviderDurations.TryGetValue(dayKey, out var providerDuration);
            dailyLocalDurations.TryGetValue(dayKey, out var localDuration);
            var dayStartUnixMs = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc)).ToUnixTimeMilliseconds();
            // The day's bounds are clipped to the window's bounds before the activity intervals
            // are measured within them.
            var dayEndUnixMs = Math.Min(afterLastDayUnixMs, new DateTimeOffset(day.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc)).ToUnixTimeMilliseconds());
            // The busy value is kept only when intervals exist; otherwise each day reports null,
            // the same as the project-level busy time.
            var busyMs = IntersectedUnionDurationMs(activityIntervals, Math.Max(dayStartUnixMs, firstDayUnixMs), dayEndUnixMs);
            daily.Add(new ProjectAnalyticsDaily(
                dayKey,
                usage?.ModelCalls ?? 0,
                tool?.ToolCalls ?? 0,
                tool?.ToolErrors ?? 0,
                usage?.PromptTokens ?? 0,
                usage?.CompletionTokens ?? 0,
                usage?.TotalTokens ?? 0,
                usage?.ReasoningTokens,
                usage?.CostMicros ?? 0,
                usage?.KnownCostCalls ?? 0,
                usage?.UnknownCostCalls ?? 0,
                activityIntervals.Count == 0 ? null : busyMs,
                localDuration?.DurationMs,
                localDuration?.Calls ?? 0,
                providerDuration?.DurationMs,
                providerDuration?.Calls ?? 0));
        }

        // Project-wide local and provider timing repeat the filters of the per-agent queries
        // without grouping, so they also cover rows with no agent. Each yields null when nothing
        // matches.
        var localDurationRows = await modelUsageInWindow
            .Where(row => row.Kind == TurnEndKind
                && row.MessageType == "agent"
                && row.DurationMs != null
                && row.ProviderDurationMs == null)
            .GroupBy(_ => 1)
            .Select(g => new { DurationMs = g.Sum(row => row.DurationMs ?? 0), Calls = g.LongCount() })
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);
        var providerDurationRows = await modelUsageInWindow
            .Where(row => row.ProviderDurationMs != null)
            .GroupBy(_ => 1)
            .Select(g => new { DurationMs = g.Sum(row => row.ProviderDurationMs ?? 0), Calls = g.LongCount() })
            .FirstOrDefaultAsync(ct).ConfigureAwait(false);

        // The active-session count uses only the supplied states, counting those marked Active and
        // not Archived. With no states supplied it is 0.
        var totals = new ProjectAnalyticsTotals(
            projectSessionsActivityCount,
            (projectSessions ?? Array.Empty<ProjectAnalyticsSessionState>()).LongCount(session => session.Active && !session.Archived),
            projectTotalsRaw?.ModelCalls ?? 0,
            projectToolCalls,
            projectToolErrors,
            projectTotalsRaw?.PromptTokens ?? 0,
            projectTotalsRaw?.CompletionTokens ?? 0,
            projectTotalsRaw?.TotalTokens ?? 0,
            projectTotalsRaw?.ReasoningTokens,
            projectTotalsRaw?.CostMicros ?? 0,
            projectTotalsRaw?.KnownCostCalls ?? 0,
            projectTotalsRaw?.UnknownCostCalls ?? 0,
            projectActiveAgentTime,
            projectBusyAgentTime,
            localDurationRows?.DurationMs,
            localDurationRows?.Calls ?? 0,
            providerDurationRows?.DurationMs,
            providerDurationRows?.Calls ?? 0);

        // Models are ordered by call count descending, then by provider and model name, so equal
        // counts keep a stable order.
        var models = usageRows
            .Select(row => new ProjectAnalyticsModel(
                row.Provider,
                row.Model,
                row.ModelCalls,
                row.PromptTokens,
                row.CompletionTokens,
                row.TotalTokens,
                row.ReasoningTokens,
                row.CostMicros,
                row.KnownCostCalls,
                row.UnknownCostCalls))
            .OrderByDescending(row => row.ModelCalls)
            .ThenBy(row => row.Provider, StringComparer.Ordinal)
            .ThenBy(row => row.Model, StringComparer.Ordinal)
            .ToArray();

        // Agents form the ordinal union of ids seen in model calls, tool calls, local turn timing
        // and provider timing. An agent with only tool events still gets a row, with zero model
        // calls and null reasoning.
        var agentUsageById = agentUsageRows.ToDictionary(row => row.AgentId, StringComparer.Ordinal);
        var agents = agentUsageRows
            .Select(row => row.AgentId)
            .Concat(agentToolRows.Keys)
            .Concat(agentDurationRows.Keys)
            .Concat(agentProviderDurationRows.Keys)
            .Distinct(StringComparer.Ordinal)
            .Select(agentId => new ProjectAnalyticsAgent(
                agentId,
                agentUsageById.TryGetValue(agentId, out var usage) ? usage.ModelCalls : 0,
                agentToolRows.TryGetValue(agentId, out var tool) ? tool.ToolCalls : 0,
                agentToolRows.TryGetValue(agentId, out tool) ? tool.ToolErrors : 0,
                usage?.PromptTokens ?? 0,
                usage?.CompletionTokens ?? 0,
                usage?.TotalTokens ?? 0,
                usage?.ReasoningTokens,
                usage?.CostMicros ?? 0,
                usage?.KnownCostCalls ?? 0,
                usage?.UnknownCostCalls ?? 0,
                agentDurationRows.TryGetValue(agentId, out var duration) ? duration.DurationMs : null,
                agentDurationRows.TryGetValue(agentId, out duration) ? duration.Calls : 0,
                agentProviderDurationRows.TryGetValue(agentId, out var providerDuration) ? providerDuration.DurationMs : null,
                agentProviderDurationRows.TryGetValue(agentId, out providerDuration) ? providerDuration.Calls : 0))
            .OrderByDescending(row => row.ModelCalls + row.ToolCalls)
            .ThenBy(row => row.AgentId, StringComparer.Ordinal)
            .ToArray();

        // Work items follow the same union-and-lookup pattern as agents. They never include a null
        // id, because every source query filtered those out.
        var itemUsageById = itemUsageRows.ToDictionary(row => row.WorkItemId, StringComparer.Ordinal);
        var workItems = itemUsageRows
            .Select(row => row.WorkItemId)
            .Concat(itemToolRows.Keys)
            .Concat(itemDurationRows.Keys)
            .Concat(itemProviderDurationRows.Keys)
            .Distinct(StringComparer.Ordinal)
            .Select(workItemId => new ProjectAnalyticsWorkItem(
                workItemId,
                itemUsageById.TryGetValue(workItemId, out var usage) ? usage.ModelCalls : 0,
                itemToolRows.TryGetValue(workItemId, out var tool) ? tool.ToolCalls : 0,
                itemToolRows.TryGetValue(workItemId, out tool) ? tool.ToolErrors : 0,
                usage?.PromptTokens ?? 0,
                usage?.CompletionTokens ?? 0,
                usage?.TotalTokens ?? 0,
                usage?.ReasoningTokens,
                usage?.CostMicros ?? 0,
                usage?.KnownCostCalls ?? 0,
                usage?.UnknownCostCalls ?? 0,
                itemDurationRows.TryGetValue(workItemId, out var duration) ? duration.DurationMs : null,
                itemDurationRows.TryGetValue(workItemId, out duration) ? duration.Calls : 0,
                itemProviderDurationRows.TryGetValue(workItemId, out var providerDuration) ? providerDuration.DurationMs : null,
                itemProviderDurationRows.TryGetValue(workItemId, out providerDuration) ? providerDuration.Calls : 0))
            .OrderByDescending(row => row.ModelCalls + row.ToolCalls)
            .ThenBy(row => row.WorkItemId, StringComparer.Ordinal)
            .ToArray();

        // Features come only from the supplied pins, grouped per (FeatureId, Name) pair, and sum
        // the work items pinned to them. One id pinned under two names gives two rows. With no
        // pins the list is empty.
        var pinRows = featureWorkPins ?? Array.Empty<ProjectAnalyticsFeatureWorkPin>();
        // workItems is already distinct by id, so this dictionary cannot meet a duplicate key.
        var workItemsById = workItems.ToDictionary(row => row.WorkItemId, StringComparer.Ordinal);
        var features = pinRows
            .GroupBy(pin => (pin.FeatureId, pin.Name))
            .Select(group =>
            {
                // A work item pinned twice in the same group is listed once. Pinned ids with no
                // analytics row stay in the id list but add nothing to the sums.
                var ids = group.Select(pin => pin.WorkItemId).Distinct(StringComparer.Ordinal).ToArray();
                var items = ids.Where(workItemsById.ContainsKey).Select(id => workItemsById[id]).ToArray();
                return new ProjectAnalyticsFeature(
                    group.Key.FeatureId,
                    group.Key.Name,
                    ids,
                    items.Sum(item => item.ModelCalls),
                    items.Sum(item => item.ToolCalls),
                    items.Sum(item => item.PromptTokens),
                    items.Sum(item => item.CompletionTokens),
                    items.Sum(item => item.TotalTokens),
                    items.All(item => item.ReasoningTokens.HasValue) ? items.Sum(item => item.ReasoningTokens) : null,
                    items.Sum(item => item.CostMicros),
                    items.Sum(item => item.KnownCostCalls),
                    items.Sum(item => item.UnknownCostCalls),
                    items.Any(item => item.AgentTurnDurationMs.HasValue) ? items.Sum(item => item.AgentTurnDurationMs) : null,
                    items.Sum(item => item.AgentTurnDurationCalls),
                    items.Any(item => item.ProviderDurationMs.HasValue) ? items.Sum(item => item.ProviderDurationMs) : null,
                    items.Sum(item => item.ProviderDurationCalls));
            })
            .OrderByDescending(row => row.ModelCalls + row.ToolCalls)
            .ThenBy(row => row.Name, StringComparer.Ordinal)
            .ThenBy(row => row.FeatureId, StringComparer.Ordinal)
            .ToArray();

        // The overview carries the same nowUnixMs that capped every query, together with the fixed
        // string "catalog_estimate" and the assembled sections.
        return new ProjectAnalyticsOverview(
            projectId,
            nowUnixMs,
            "catalog_estimate",
            totals,
            daily,
            models,
            agents,
            workItems,
            features);
    }
}
