using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dramenex.Code.Server;

/// <summary>
/// Runs extension event delivery once a second for as long as the host runs, and reaps idle event
/// sidecars after each pass.
/// </summary>
internal sealed class ExtensionEventDispatcher(
    ExtensionEventDispatchRuntime runtime,
    IExtensionSidecarProcessManager sidecars,
    ILogger<ExtensionEventDispatcher> logger) : BackgroundService
{
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(Interval);
        try
        {
            do
            {
                try
                {
                    await runtime.DispatchOnceAsync(stoppingToken).ConfigureAwait(false);
                    sidecars.ReapIdle();
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { throw; }
                // One failed pass must not stop later deliveries.
                catch (Exception error) { logger.LogWarning(error, "extension event dispatch pass failed"); }
            }
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }
}
