using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dramenex.Code.Server;

/// <summary>
/// Wakes the background service runtime once per tick for as long as the host runs.
/// </summary>
internal sealed class BackgroundServiceDispatcher(
    BackgroundServiceRuntime runtime,
    BackgroundServiceRuntimeOptions options,
    ILogger<BackgroundServiceDispatcher> logger) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(options.TickIntervalMs));
        try
        {
            do
            {
                try { await runtime.RunDueAsync(stoppingToken).ConfigureAwait(false); }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { throw; }
                // One failed pass must not stop later ticks.
                catch (Exception error) { logger.LogWarning(error, "background service pass failed"); }
            }
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }
}
