using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.EnvironmentVariables;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;

namespace Dramenex.Cmd.Commands;

/// <summary>
/// The generic host the CLI verbs resolve their services from: paths, credentials, settings,
/// options, the status inspector and the server client, from the daemon core without any
/// background service. `config`, when given, is layered over the default configuration sources;
/// DRAMENEX_HOME_DIR's config.json (a daemon's loopback POST /settings/config writes it) stands
/// under the environment. Logs go to stderr, so stdout carries
/// only a verb's own output.
/// </summary>
internal static class HostSetup
{
    public static IHostBuilder Create(IConfiguration? config = null) => Create(config, ResolveMachinePaths());

    public static IHostBuilder Create(IConfiguration? config, DramenexPaths paths)
    {
        var builder = Host.CreateDefaultBuilder();
        builder.ConfigureAppConfiguration(configuration =>
        {
            var environment = configuration.Sources.ToList().FindIndex(source => source is EnvironmentVariablesConfigurationSource);
            configuration.Sources.Insert(environment < 0 ? configuration.Sources.Count : environment, new DramenexHomeConfigSource());
            if (config is not null) configuration.AddConfiguration(config);
        });
        return builder.ConfigureServices((context, services) =>
        {
            services.Configure<ConsoleLoggerOptions>(options => options.LogToStandardErrorThreshold = LogLevel.Trace);
            services.AddDramenexDaemonCore(context.Configuration, paths, false);
        });
    }

    /// <summary>
    /// The home that holds this machine's credentials, settings and daemon state file: the one
    /// membership home `machine link` made under a linked home (its daemon runs there), else the
    /// home itself.
    /// </summary>
    public static DramenexPaths ResolveMachinePaths()
    {
        var paths = DramenexPaths.Resolve();
        if (string.Equals(Environment.GetEnvironmentVariable(MachineMembershipDaemonSupervisor.ChildRuntimeEnvironment), "1", StringComparison.Ordinal))
            return paths;
        var memberships = MachineMembershipDaemonSupervisor.DiscoverMembershipHomes(paths.HomeDir);
        return memberships.Count == 1 ? DramenexPaths.ForHomeDir(memberships[0]) : paths;
    }
}
