using Dramenex.PlatformServices;

namespace Dramenex.Code.Server;

/// <summary>
/// Keeps the cell host's presence file beating while the cell runs, so a daemon that requires a
/// live cell host (CellHostPresenceStore.IsCellHostAlive) sees this one; the file is removed on stop.
/// </summary>
internal sealed class CellPresenceHeartbeatService : IHostedService, IDisposable
{
    private CellHostPresenceStore? _presence;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _presence ??= CellHostPresenceStore.Register();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        Dispose();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _presence?.Dispose();
        _presence = null;
    }
}
