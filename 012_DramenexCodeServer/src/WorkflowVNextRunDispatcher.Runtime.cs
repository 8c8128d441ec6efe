using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dramenex.Code.Server;

/// <summary>
/// Runtime side of the vNext run dispatcher: the cell's hosted loop that executes queued runs.
/// Each pass hands the queue to the provider dispatcher, which claims one run of a provider job
/// graph under a lease, recovers lapsed claims, and records the outcome. It waits two seconds
/// only after a pass that claimed nothing.
/// </summary>
internal sealed partial class WorkflowVNextRunDispatcher(
    WorkflowVNextProviderDispatcher providers,
    ILogger<WorkflowVNextRunDispatcher> logger) : BackgroundService
{
    private static readonly TimeSpan IdleDelay = TimeSpan.FromSeconds(2);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var claimed = 0;
            try
            {
                claimed = await providers.DispatchOnceAsync(stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "The vNext run dispatch pass failed.");
            }
            if (claimed > 0) continue;
            try { await Task.Delay(IdleDelay, stoppingToken); }
            catch (OperationCanceledException) { return; }
        }
    }
}
