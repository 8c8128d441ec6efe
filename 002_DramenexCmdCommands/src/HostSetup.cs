using Dramenex.Daemon.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Dramenex.Cmd.Commands;

/// <summary>
/// The generic host the CLI verbs resolve their services from: the daemon's core registrations
/// (paths, credentials, settings, options, status inspector, server API client) without its
/// background services. `config`, when given, is layered over the default configuration sources.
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
        // Positional: the third parameter switches the background services off.
        return builder.ConfigureServices((context, services) =>
            services.AddDramenexDaemonCore(context.Configuration, null, false));
    }
}
