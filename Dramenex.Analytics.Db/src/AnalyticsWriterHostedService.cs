/*
 * Drains the write queue in batches of at most 500 rows, inserts each batch through a fresh
 * context, then reports the persisted accounts back to the queue.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dramenex.Analytics.Db;

public sealed class AnalyticsWriterHostedService(
	AnalyticsWriteQueue queue,
	IDbContextFactory<AnalyticsDbContext> contextFactory,
	ILogger<AnalyticsWriterHostedService> logger) : BackgroundService
{
	protected override async Task ExecuteAsync(CancellationToken stoppingToken)
	{
		var reader = queue.Reader;
		var batch = new List<AnalyticsEventRow>(512);
		while (!stoppingToken.IsCancellationRequested)
		{
			try
			{
				// False means the channel was completed with no rows left, so the loop ends.
				if (!await reader.WaitToReadAsync(stoppingToken).ConfigureAwait(false)) break;
				batch.Clear();
				while (batch.Count < 500 && reader.TryRead(out var row)) batch.Add(row);
				if (batch.Count == 0) continue;

				await using var context = await contextFactory.CreateDbContextAsync(stoppingToken).ConfigureAwait(false);
				context.Events.AddRange(batch);
				await context.SaveChangesAsync(stoppingToken).ConfigureAwait(false);
				queue.NotifyBatchPersisted(batch);
			}
			catch (OperationCanceledException)
			{
				break;
			}
			catch (Exception ex)
			{
				// The failed batch is not retried, since the next pass clears the list; the
				// half-second pause keeps a failing database from being hit in a tight loop.
				logger.LogWarning(ex, "analytics batch write failed (best-effort, {Count} rows dropped).", batch.Count);
				try { await Task.Delay(500, stoppingToken).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
			}
		}
	}
}
