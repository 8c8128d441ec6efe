/*
 * Reads usage rollups for an account within a scope: usage-kind events are grouped by provider and
 * model into token and cost totals, and turn-duration buckets come from another method. Each query
 * opens and disposes its own context.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Analytics.Db;

public sealed partial class AnalyticsRollupReader
{
    /// <summary>Usage events grouped by provider and model. Reasoning and cache-read sums are only
    /// reported for a group in which every row carries a known value; otherwise they are <c>null</c>.</summary>
    public async Task<IReadOnlyList<UsageBucket>> UsageBucketsAsync(
        string accountId,
        string scope,
        string scopeId,
        CancellationToken ct)
    {
        // A fresh context per call, disposed on return, so no context state is shared between
        // calls.
        await using var db = await contextFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // Null providers, and rows whose provider identity is unknown, share the "unknown" group,
        // and null models group under "". Unknown-cost rows add nothing to the cost sum, and the
        // two counts split the group: for example, 5 rows with 2 of unknown cost give counts of 3
        // and 2.
        return await Scoped(db.Events.Where(row => row.Kind == UsageKind), accountId, scope, scopeId)
            .GroupBy(row => new { Provider = row.ProviderIdentityKnown ? row.Provider ?? "unknown" : "unknown", Model = row.Model ?? "" })
            .Select(g => new UsageBucket(
                g.Key.Provider,
                g.Key.Model,
                g.LongCount(),
                g.Sum(r => r.PromptTokens),
                g.Sum(r => r.CompletionTokens),
                g.Sum(r => r.TotalTokens),
                g.LongCount(r => !r.ReasoningTokensKnown) == 0 ? g.Sum(r => r.ReasoningTokens) : (long?)null,
                g.LongCount(r => !r.CacheReadTokensKnown) == 0 ? g.Sum(r => r.CacheReadTokens) : (long?)null,
                g.Sum(r => r.CostKnown ? r.CostMicros : 0L),
                g.LongCount(r => r.CostKnown),
                g.LongCount(r => !r.CostKnown)))
            .ToListAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Forwards its arguments unchanged to GetTurnDurationBucketsAsync.
    /// </summary>
    public Task<IReadOnlyList<TurnDurationBucket>> TurnDurationBucketsAsync(
        string accountId,
        string scope,
        string scopeId,
        CancellationToken ct)
        => GetTurnDurationBucketsAsync(accountId, scope, scopeId, ct);
}
