using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dramenex.Code.Server;

/// <summary>
/// Delivers the actionable notification of every pending human task that has none yet, such as a
/// task whose node delivery failed or that was created before the cell restarted.
/// </summary>
internal sealed class WorkflowVNextHumanTaskNotificationDispatcher(
    WorkflowVNextStore store,
    ILogger<WorkflowVNextHumanTaskNotificationDispatcher> logger) : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await DispatchOnceAsync(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "The vNext human task notification pass failed.");
            }
            try { await Task.Delay(Interval, stoppingToken); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>Returns the number of notifications delivered.</summary>
    public async Task<int> DispatchOnceAsync(long now, CancellationToken cancellationToken)
    {
        var delivered = 0;
        foreach (var candidate in await store.ListHumanTaskNotificationCandidatesAsync(now, 32, cancellationToken))
        {
            var task = await store.GetHumanTaskAsync(candidate.AccountId, candidate.TaskId, cancellationToken);
            if (task is null) continue;
            var run = await store.GetRunAsync(candidate.AccountId, task.RunId, cancellationToken);
            var instance = await store.GetInstanceAsync(candidate.AccountId, task.InstanceId, cancellationToken);
            var version = run is null ? null : await store.GetVersionAsync(candidate.AccountId, run.VersionId, cancellationToken);
            if (run is null || instance is null || version is null) continue;
            var write = WorkflowVNextHumanTaskNotificationIdentity.CreateDelivery(candidate.AccountId, task, run, instance, version, now);
            if (write is null) continue;
            await store.DeliverHumanTaskNotificationAsync(write, now, cancellationToken);
            delivered++;
        }
        return delivered;
    }
}
