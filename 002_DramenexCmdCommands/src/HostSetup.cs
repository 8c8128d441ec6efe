using Dramenex.Daemon.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Dramenex.Cmd.Commands;

/// <summary>
/// The generic host the CLI verbs resolve their services from: paths, credentials, settings,
/// options, the status inspector and the server client, from the daemon core without any
/// background service. `config`, when given, is layered over the default configuration sources.
/// </summary>
internal static class HostSetup
{
    public static IHostBuilder Create(IConfiguration? config = null)
    {
        var builder = Host.CreateDefaultBuilder();
        if (config is not null)
        {
            builder.ConfigureAppConfiguration(configuration => configuration.AddConfiguration(config));
        }
        return builder.ConfigureServices((context, services) =>
            services.AddDramenexDaemonCore(context.Configuration, null, false));
    }
}
