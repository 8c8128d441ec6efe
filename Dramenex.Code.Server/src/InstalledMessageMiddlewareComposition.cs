/*
 * Registers singletons for the installed-message-middleware pipeline: host options built from the
 * home directory, a resolver, a guest invoker, an observer queue, and a pipeline factory assembled
 * from these. TryAdd calls leave any earlier registrations in place.
 */
using Dramenex.CodeAgent.Runtime.Middleware;
using Dramenex.Extensions.Abstractions.Middleware;
using Dramenex.ExtensionHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Dramenex.Code.Server;

/// <summary>Registers the installed-message-middleware pipeline.</summary>
public static class InstalledMessageMiddlewareComposition
{
    public static IServiceCollection AddInstalledMessageMiddleware(
        this IServiceCollection services,
        string homeDirectory)
    {
        ArgumentNullException.ThrowIfNull(services);
        // Throws before anything is registered if the home directory is null, empty or whitespace.
        ArgumentException.ThrowIfNullOrWhiteSpace(homeDirectory);

        // Because this is TryAdd, a second call with a different directory keeps the first
        // options.
        services.TryAddSingleton(new InstalledMessageMiddlewareHostOptions(homeDirectory));
        services.TryAddSingleton(sp =>
            new InstalledMessageMiddlewareResolver(
                sp.GetRequiredService<InstalledMessageMiddlewareHostOptions>(),
                sp.GetRequiredService<IInvocationCapabilityResolver>(),
                sp.GetRequiredService<IInvocationEntitlement>()));
        services.TryAddSingleton<IMessageMiddlewareGuestInvoker, InstalledMessageMiddlewareGuestInvoker>();
        services.TryAddSingleton<InstalledMessageMiddlewareObserverQueue>();
        // The interface maps to the same concrete singleton, so callers and the hosted service
        // share one queue instance.
        services.TryAddSingleton<IMessageMiddlewareObserverQueue>(sp =>
            sp.GetRequiredService<InstalledMessageMiddlewareObserverQueue>());
        services.AddHostedService(sp => sp.GetRequiredService<InstalledMessageMiddlewareObserverQueue>());
        services.TryAddSingleton<IMessageMiddlewarePipelineFactory>(sp =>
        {
            var resolver = sp.GetRequiredService<InstalledMessageMiddlewareResolver>();
            var invoker = sp.GetRequiredService<IMessageMiddlewareGuestInvoker>();
            var queue = sp.GetRequiredService<IMessageMiddlewareObserverQueue>();
            // The sink is optional, and GetService yields null when none is registered.
            var sink = sp.GetService<IMessageMiddlewareResultSink>();
            return new InstalledMessageMiddlewarePipelineFactory(resolver.ResolveAsync, invoker, queue, sink);
        });
        return services;
    }
}
