/*
 * Runs one desktop update check at startup and then one every 30 minutes until the host stops. A
 * packaged build with a newer version logs at Information level, other packaged builds log at
 * Debug, and unpackaged builds log nothing. A failed check is logged as a warning and swallowed,
 * so the loop keeps running.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.PlatformServices.Update;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
namespace Dramenex.Code.Server;

/// <summary>
/// Periodically checks for desktop updates and logs whether one is available.
/// </summary>
public sealed class DesktopUpdateMonitor : BackgroundService
{
    internal static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(30);
    private readonly UpdateStatusService _updates;
    private readonly ILogger<DesktopUpdateMonitor> _logger;

    public DesktopUpdateMonitor(UpdateStatusService updates, ILogger<DesktopUpdateMonitor> logger)
    {
        _updates = updates;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The first check runs before the timer starts, because the first PeriodicTimer tick
        // arrives only after a full interval.
        await RunCheckOnceAsync(stoppingToken).ConfigureAwait(false);
        using var timer = new PeriodicTimer(CheckInterval);
        try
        {
            // When shutdown is requested, the wait throws OperationCanceledException, which the
            // filter below absorbs.
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
                await RunCheckOnceAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Host shutdown is the normal way this monitor exits.
        }
    }

    internal async Task RunCheckOnceAsync(CancellationToken cancellationToken)
    {
        // Skips the check entirely once shutdown has begun. The token is not passed to the check
        // itself.
        if (cancellationToken.IsCancellationRequested) return;
        try
        {
            var status = await _updates.CheckForUpdatesAsync().ConfigureAwait(false);
            // Unpackaged builds return silently without logging.
            if (!status.Packaged) return;
            if (status.UpdateAvailable && !string.IsNullOrWhiteSpace(status.LatestVersion))
            {
                _logger.LogInformation("Desktop update {LatestVersion} is available for {CurrentVersion}.", status.LatestVersion, status.CurrentVersion);
                return;
            }
            _logger.LogDebug("Desktop update check completed for {CurrentVersion}.", status.CurrentVersion);
        }
        catch (Exception error)
        {
            // Catches every exception so that one failed check cannot end the background loop.
            _logger.LogWarning(error, "Desktop update check failed.");
        }
    }
}
