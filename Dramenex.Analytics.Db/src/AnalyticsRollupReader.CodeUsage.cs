/*
 * Sums token-usage events for one account, optionally one workspace, into one row per session,
 * provider and model, with grouping and totals computed by a single database query.
 */
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Analytics.Db;

/// <summary>
/// Read-only analytics rollups over the event log for dashboard and diagnostic callers.
/// </summary>
public sealed partial class AnalyticsRollupReader
{
    /// <summary>
    /// Returns per-session-model-provider rows for all token-usage events in the account,
    /// optionally narrowed to a single workspace.
    /// </summary>
    public async Task<IReadOnlyList<CodeUsageRow>> CodeUsageAsync(
        string accountId,
        string? workspaceId,
        CancellationToken ct)
    {
        // The context is disposed when the method returns, after the list has been materialized.
        await using AnalyticsDbContext db = await contextFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        IQueryable<AnalyticsEventRow> query = db.Events
            .Where(row => row.AccountId == accountId && row.Kind == UsageKind);
        // A null, empty or whitespace workspace id applies no workspace filter.
        if (!string.IsNullOrWhiteSpace(workspaceId))
        {
            query = query.Where(row => row.WorkspaceId == workspaceId);
        }

        // Unknown or null providers merge under "unknown" and null models under "". Reasoning and
        // cache-read totals become null if any row lacks a known value, so three rows with one
        // unknown give null, not a partial sum.
        return await query
            .GroupBy(row => new
            {
                row.SessionId,
                Provider = row.ProviderIdentityKnown ? row.Provider ?? "unknown" : "unknown",
                Model = row.Model ?? "",
            })
            .Select(g => new CodeUsageRow(
                g.Key.SessionId,
                g.Key.Provider,
                g.Key.Model,
                g.Sum(r => r.PromptTokens),
                g.Sum(r => r.CompletionTokens),
                g.Sum(r => r.TotalTokens),
                g.LongCount(r => !r.ReasoningTokensKnown) == 0 ? (long?)g.Sum(r => r.ReasoningTokens) : null,
                g.LongCount(r => !r.CacheReadTokensKnown) == 0 ? (long?)g.Sum(r => r.CacheReadTokens) : null,
                g.LongCount(),
                g.Max(r => r.WorkspaceId)))
            .ToListAsync(ct).ConfigureAwait(false);
    }
}
