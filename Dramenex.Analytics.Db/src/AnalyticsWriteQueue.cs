/*
 * Buffers analytics rows between any number of producers and one background consumer, counts rows
 * turned away when full, and after a batch is persisted tells subscribers which accounts changed.
 */
using System.Threading.Channels;

namespace Dramenex.Analytics.Db;

public sealed class AnalyticsWriteQueue
{
	private readonly Channel<AnalyticsEventRow> _channel = Channel.CreateBounded<AnalyticsEventRow>(
		new BoundedChannelOptions(10000)
		{
			FullMode = BoundedChannelFullMode.Wait,
			SingleReader = true,
			SingleWriter = false,
		});

	private long _dropped;

	/// <summary>
	/// Fires after each successful batch write with the account ids whose rows were just persisted.
	/// </summary>
	public event Action<IReadOnlySet<string>>? BatchPersisted;

	internal ChannelReader<AnalyticsEventRow> Reader => _channel.Reader;

	public long Dropped => Interlocked.Read(ref _dropped);

	public void TryEnqueue(AnalyticsEventRow row)
	{
		// TryWrite never waits: once 10000 rows are queued it returns false and the row is only
		// counted.
		if (!_channel.Writer.TryWrite(row)) Interlocked.Increment(ref _dropped);
	}

	internal void NotifyBatchPersisted(IEnumerable<AnalyticsEventRow> rows)
	{
		var ids = rows
			.Select(row => row.AccountId)
			.Where(accountId => !string.IsNullOrWhiteSpace(accountId))
			.ToHashSet(StringComparer.Ordinal);
		if (ids.Count == 0) return;

		var handlers = BatchPersisted;
		if (handlers is null) return;
		// Each handler runs on its own, so one that throws still lets the rest see the ids.
		foreach (var handler in handlers.GetInvocationList().Cast<Action<IReadOnlySet<string>>>())
		{
			try { handler(ids); } catch { /* side-channel never throws into the writer */ }
		}
	}
}
