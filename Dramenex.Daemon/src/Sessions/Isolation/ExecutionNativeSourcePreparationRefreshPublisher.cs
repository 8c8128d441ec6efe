namespace Dramenex.Daemon.Sessions.Isolation;

/// <summary>
/// Hosted with source preparation; publishes the worker report again when the preparation host
/// starts, so the server sees the machine's current toolchains.
/// </summary>
public sealed class ExecutionNativeSourcePreparationRefreshPublisher : IHostedService
{
    private readonly Dramenex.Daemon.Api.ExecutionWorkerReportPublisher _publisher;
    private readonly ILogger<ExecutionNativeSourcePreparationRefreshPublisher> _logger;

    public ExecutionNativeSourcePreparationRefreshPublisher(
        Dramenex.Daemon.Api.ExecutionWorkerReportPublisher publisher,
        ILogger<ExecutionNativeSourcePreparationRefreshPublisher> logger)
    {
        _publisher = publisher;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _publisher.PublishAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Execution worker report refresh failed.");
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
