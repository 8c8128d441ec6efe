using Dramenex.Hosting.Abstractions;

namespace Dramenex.Daemon.Hosting;

public static partial class DramenexDaemonServiceCollectionExtensions
{
    public static IServiceCollection AddDramenexDaemonHost(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Uses resolved default paths with background services enabled.
        services.AddDramenexDaemonCore(configuration);
        services.AddSingleton<IDaemonHost, NativeDaemonHost>();
        services.AddHostedService<DramenexDaemonWorker>();
        return services;
    }
}
