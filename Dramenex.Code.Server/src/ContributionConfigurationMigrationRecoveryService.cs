/*
 * Runs recovery of pending contribution configuration migrations once, when the host starts, by
 * handing off to the injected configuration service; stopping the host has no work to do.
 */
using Microsoft.Extensions.Hosting;

namespace Dramenex.Code.Server;

/// <summary>
/// Recovers pending contribution configuration migrations when the host starts.
/// </summary>
internal sealed class ContributionConfigurationMigrationRecoveryService : IHostedService
{
    private readonly ContributionConfigurationService _configurations;

    public ContributionConfigurationMigrationRecoveryService(ContributionConfigurationService configurations)
    {
        _configurations = configurations;
    }

    /// <summary>
    /// The recovery task is returned unchanged, so any failure or cancellation inside recovery
    /// reaches the host's startup.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
        => _configurations.RecoverPendingMigrationsAsync(cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken)
        => Task.CompletedTask;
}
