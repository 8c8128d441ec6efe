/*
 * Polls on a timer and starts any default auto-start module whose process is not alive, but only
 * while external mode is on. The mode is read again from config.json and the environment on every
 * tick, so changing the flag takes effect without rebuilding the monitor. The timer fires once and
 * is re-armed only after each tick finishes, so timer callbacks never overlap. ServicesChanged is
 * raised once per tick when at least one module was reported started.
 */
using Microsoft.Extensions.Logging;

namespace Dramenex.PlatformServices;

/// <summary>
/// Keeps default platform services running while external mode is enabled.
/// </summary>
public sealed class PlatformServiceHealthMonitor : IDisposable
{
    private readonly string _homeDir;
    private readonly ILogger? _logger;
    private readonly TimeSpan _poll;
    private readonly Timer _timer;
    private volatile bool _disposed;

    public event Action? ServicesChanged;

    public PlatformServiceHealthMonitor(string homeDir, ILogger? logger = null, TimeSpan? interval = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(homeDir);
        _homeDir = homeDir;
        _logger = logger;
        _poll = interval ?? TimeSpan.FromSeconds(10);
        // An infinite period makes the timer fire once; TimerTick re-arms it after each tick.
        _timer = new Timer(_ => TimerTick(), null, _poll, Timeout.InfiniteTimeSpan);
    }

    private void TimerTick()
    {
        try
        {
            Tick();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Platform service health monitor tick failed.");
        }
        finally
        {
            // If Dispose is called while a tick is running, the timer is not re-armed, and a
            // Change that races with disposal is caught below.
            if (!_disposed)
            {
                try
                {
                    _timer.Change(_poll, Timeout.InfiniteTimeSpan);
                }
                catch (ObjectDisposedException)
                {
                    // Disposed while tick was completing; restart is skipped.
                }
            }
        }
    }

    /// <summary>
    /// Public, so it can also be run directly; the event then fires on the caller's thread and not
    /// the timer's.
    /// </summary>
    public void Tick()
    {
        if (_disposed)
            return;
        var deployment = PlatformServiceDeployment.ResolveFromHome(_homeDir);
        if (!deployment.ExternalMode)
            return;

        var started = false;
        foreach (var moduleId in PlatformServiceModuleIds.DefaultAutoStart)
        {
            if (PlatformServiceStateReader.IsProcessAlive(PlatformServiceStateReader.TryRead(_homeDir, moduleId)))
                continue;
            // A module counts as started only when EnsureModule returns true.
            if (PlatformServiceAutoStarter.EnsureModule(_homeDir, moduleId, _logger))
                started = true;
        }

        if (started)
            ServicesChanged?.Invoke();
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _timer.Dispose();
    }
}
