using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Analytics.Db;

/// <summary>
/// Admin read path over the stored analytics events — plain EF projection.
/// </summary>
public sealed partial class AnalyticsRollupReader
{
    /// <summary>
    /// One session's totals, built from its usage events. Reasoning and cache-read totals are
    /// null when any event in the session did not report them; cost counts priced calls only.
    /// </summary>
    public async Task<SessionBreakdown> GetSessionBreakdownAsync(
        string accountId, string sessionId, CancellationToken ct)
    {
        await using var db = await contextFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // Grouping on a constant folds every matching row into one group, so all totals come back
        // from a single query; a session with no usage events yields no group and a null result.
        var part = await db.Events
            .Where(row => row.AccountId == accountId && row.Kind == UsageKind && row.SessionId == sessionId)
            .GroupBy(_ => 1)
            .Select(g => new
            {
                Message = g.Sum(r => r.PromptTokens + r.CompletionTokens),
                Reasoning = g.LongCount(r => !r.ReasoningTokensKnown) == 0
                    ? (long?)g.Sum(r => r.ReasoningTokens)
                    : null,
                CacheRead = g.LongCount(r => !r.CacheReadTokensKnown) == 0
                    ? (long?)g.Sum(r => r.CacheReadTokens)
                    : null,
                Total = g.Sum(r => r.TotalTokens),
                Cost = g.Sum(r => r.CostKnown ? r.CostMicros : 0L),
                KnownCostCalls = g.LongCount(r => r.CostKnown),
                UnknownCostCalls = g.LongCount(r => !r.CostKnown),
            })
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        // Tool-end events have their own kind, so they are counted apart from the usage group.
        var tools = await db.Events
            .LongCountAsync(row => row.AccountId == accountId && row.Kind == ToolEndKind && row.SessionId == sessionId, ct)
            .ConfigureAwait(false);

        // With no usage events, totals and call counts fall to zero while reasoning and cache-read
        // stay null.
        return new SessionBreakdown(
            part?.Message ?? 0,
            part?.Reasoning,
            part?.CacheRead,
            tools,
            part?.Total ?? 0,
            part?.Cost ?? 0,
            part?.KnownCostCalls ?? 0,
            part?.UnknownCostCalls ?? 0);
    }
}
