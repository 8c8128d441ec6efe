/*
 * Runs the registered IDaemonHost for the application's lifetime: ExecuteAsync returns the host's
 * RunAsync task, so stopping the application cancels the token passed to it.
 */
using Dramenex.Hosting.Abstractions;
using Microsoft.Extensions.Hosting;

namespace Dramenex.Daemon.Hosting;

public sealed class DramenexDaemonWorker : BackgroundService
{
    private readonly IDaemonHost _host;

    public DramenexDaemonWorker(IDaemonHost host)
    {
        _host = host;
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        return _host.RunAsync(stoppingToken);
    }
}
