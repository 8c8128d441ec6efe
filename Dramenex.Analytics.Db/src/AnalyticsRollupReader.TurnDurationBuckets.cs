using Microsoft.EntityFrameworkCore;

namespace Dramenex.Analytics.Db;

public sealed partial class AnalyticsRollupReader
{
	/// <summary>
	/// Null durations count as zero in sum, min and max, so 100, null and 300 give count 3, sum
	/// 400, min 0, max 300. Rows without a known provider identity group under "unknown" even when
	/// Provider is set.
	/// </summary>
	public async Task<IReadOnlyList<TurnDurationBucket>> GetTurnDurationBucketsAsync(
		string? accountId,
		string scope,
		string? scopeId,
		CancellationToken ct)
	{
		await using var db = await contextFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

		// Same shape for both scopes: group by the row's provider identity snapshot, only
		// counting turn-end rows (of the turn message type, or with no message type).
		var bucketsQuery = Scoped(
				db.Events.Where(row =>
					row.Kind == TurnEndKind
					&& (row.MessageType == null || row.MessageType == "turn")),
				accountId,
				scope,
				scopeId)
			.GroupBy(row => new
			{
				Provider = row.ProviderIdentityKnown ? (row.Provider ?? "unknown") : "unknown",
				Model = row.Model ?? "",
			})
			.Select(g => new TurnDurationBucket(
				g.Key.Provider,
				g.Key.Model,
				g.LongCount(),
				g.Sum(r => r.DurationMs ?? 0L),
				g.Min(r => r.DurationMs ?? 0L),
				g.Max(r => r.DurationMs ?? 0L)))
			.ToListAsync(ct);

		var buckets = await bucketsQuery.ConfigureAwait(false);

		return buckets;
	}
}
