using Dramenex.ServiceCatalog;

namespace Dramenex.Daemon.Hosting;

/// <summary>
/// Brings the installed Wasm contributions back at start (the materializer rehydrates every module
/// under its modules root) and releases them at stop.
/// </summary>
public sealed class InstalledWasmContributionHostedService : IHostedService
{
    private readonly InstalledWasmContributionMaterializer _materializer;
    private readonly ILogger<InstalledWasmContributionHostedService> _logger;

    public InstalledWasmContributionHostedService(
        InstalledWasmContributionMaterializer materializer,
        ILogger<InstalledWasmContributionHostedService> logger)
    {
        _materializer = materializer;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _materializer.RehydrateAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // One broken module must not keep the host from starting.
            _logger.LogWarning(ex, "Installed Wasm contributions could not be restored.");
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken) =>
        await _materializer.DisposeAsync().ConfigureAwait(false);
}
