using Dramenex.Cell.Db;
using Dramenex.ExtensionHost;
using Dramenex.Extensions.Abstractions.Events;
using Dramenex.Extensions.Broker;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace Dramenex.Code.Server;

/// <summary>
/// Registers extension event delivery: the event sidecar manager, the installed component resolver,
/// the sidecar router and the dispatch runtime the hosted ExtensionEventDispatcher drives.
/// </summary>
internal static class ExtensionEventComposition
{
    public static IServiceCollection Add(IServiceCollection services, string homeDir)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentException.ThrowIfNullOrWhiteSpace(homeDir);
        services.TryAddSingleton<IExtensionEventComponentResolver>(_ => new InstalledExtensionEventComponentResolver(homeDir));
        services.TryAddSingleton<IExtensionSidecarProcessManager>(sp =>
        {
            // The manager shares the per-home sidecar registry, and the subscription materializer
            // evicts its sidecars when a package is deactivated.
            var manager = new ExtensionSidecarProcessManager(
                sp.GetRequiredService<IExtensionCapabilityBroker>(),
                sidecars: sp.GetRequiredService<ExtensionSidecarRegistry>(),
                modulesRoot: Path.Combine(homeDir, "modules"));
            sp.GetRequiredService<ExtensionEventSubscriptionMaterializer>().Sidecars = manager;
            return manager;
        });
        services.TryAddSingleton<IExtensionEventDeliveryRouter>(sp => new SidecarExtensionEventDeliveryRouter(
            sp.GetRequiredService<IExtensionEventComponentResolver>(),
            sp.GetRequiredService<IExtensionSidecarProcessManager>()));
        services.TryAddSingleton(sp => new ExtensionEventDispatchRuntime(
            sp.GetRequiredService<IDbContextFactory<CellDbContext>>(),
            sp.GetRequiredService<DomainEventStore>(),
            sp.GetRequiredService<IExtensionEventDeliveryRouter>(),
            sp.GetRequiredService<IExtensionCapabilityBroker>(),
            sp.GetService<ILogger<ExtensionEventDispatchRuntime>>(),
            sp.GetRequiredService<IExtensionAccountGrantStore>()));
        return services;
    }
}
