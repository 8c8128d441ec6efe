using Dramenex.Daemon.Sessions.Isolation;
using Microsoft.Extensions.Options;

namespace Dramenex.Daemon.Api;

/// <summary>Publishes the worker report at start and then every five minutes while the worker is enabled.</summary>
public sealed class ExecutionWorkerReportHostedService : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);
    private readonly ExecutionWorkerReportPublisher _publisher;
    private readonly IOptions<ExecutionMeasuredToolchainInventoryOptions> _options;
    private readonly ILogger<ExecutionWorkerReportHostedService> _logger;

    public ExecutionWorkerReportHostedService(
        ExecutionWorkerReportPublisher publisher,
        IOptions<ExecutionMeasuredToolchainInventoryOptions> options,
        ILogger<ExecutionWorkerReportHostedService> logger)
    {
        _publisher = publisher;
        _options = options;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The options are read once at start; a worker disabled then never publishes until the
        // service restarts.
        if (!_options.Value.Enabled) return;
        using var timer = new PeriodicTimer(Interval);
        // A do-while loop publishes once immediately and then waits five minutes between
        // publishes.
        do
        {
            try
            {
                var status = await _publisher.PublishAsync(stoppingToken).ConfigureAwait(false);
                _logger.LogDebug("Execution worker report: {Status}.", status);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Execution worker report could not be published.");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
    }
}
