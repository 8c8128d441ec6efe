/*
 * Registers the native execution worker host in a service collection and picks one of two binding
 * paths: an authenticated one or a fallback that never yields a binding. Options are bound from
 * the ExecutionNativeWorker configuration section only when a configuration is passed. The
 * authenticated path is taken only if every dependency checked by
 * HasAuthenticatedBindingDependencies is already registered, so those registrations must come
 * before this call. Hosted services are added only when startBackgroundServices is true. The
 * TryAdd calls leave any earlier registration of the same service in place.
 */
using System.Net.Http;
using Dramenex.Daemon.Api;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Persistence;
using Dramenex.Daemon.Sessions.Isolation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace Dramenex.Daemon.Hosting;

/// <summary>Opt-in native execution worker registration. The caller must explicitly start it.</summary>
public static class ExecutionNativeWorkerServices
{
    public static IServiceCollection AddExecutionNativeWorkerHost(
        this IServiceCollection services,
        IConfiguration? configuration = null,
        bool startBackgroundServices = false)
    {
        ArgumentNullException.ThrowIfNull(services);
        var optionsBuilder = services.AddOptions<ExecutionMeasuredToolchainInventoryOptions>();
        if (configuration is not null)
        {
            // With no configuration, the options are registered but nothing is bound into them.
            optionsBuilder.Bind(configuration.GetSection("ExecutionNativeWorker"));
        }

        services.TryAddSingleton<IExecutionMeasuredToolchainInventory, ExecutionMeasuredToolchainInventory>();
        // The named client's primary handler follows no redirects and keeps no cookies; the auth
        // refresh handler is chained onto it only on the authenticated path.
        var httpClient = services.AddHttpClient("ExecutionNativeMachine").ConfigurePrimaryHttpMessageHandler(() =>
            new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
        if (HasAuthenticatedBindingDependencies(services))
        {
            services.TryAddSingleton<IDurableNativeExecutionBindingSource, ExecutionNativeMachineBindingSource>();
            services.TryAddSingleton<ExecutionWorkerReportPublisher>();
            httpClient.AddHttpMessageHandler<ServerAuthRefreshHandler>();
            // Source preparation is registered only on Windows or Linux, and only when background
            // services are requested.
            if ((OperatingSystem.IsWindows() || OperatingSystem.IsLinux()) && startBackgroundServices)
            {
                services.TryAddSingleton<ExecutionNativeSourcePreparationHttpClient>();
                services.TryAddSingleton<ExecutionNativeSourcePreparationHost>();
                services.TryAddEnumerable(ServiceDescriptor.Singleton<IHostedService, ExecutionNativeSourcePreparationRefreshPublisher>());
            }

            // The report hosted service is platform-independent, so it needs only the flag.
            if (startBackgroundServices)
            {
                services.TryAddEnumerable(ServiceDescriptor.Singleton<IHostedService, ExecutionWorkerReportHostedService>());
            }
        }
        else
        {
            // When any dependency is missing, the binding source always answers that the reverse
            // control grant is unavailable.
            services.TryAddSingleton<IDurableNativeExecutionBindingSource, ReverseControlGrantUnavailableBindingSource>();
        }
        services.TryAddSingleton<ExecutionNativeWorkerHost>();
        return services;
    }

    /// <summary>
    /// Matches exact service types only (a closed generic also by the open generic AddOptions
    /// registers it under); an implementation registered under another interface does not count,
    /// and one missing type disables the whole authenticated path.
    /// </summary>
    private static bool HasAuthenticatedBindingDependencies(IServiceCollection services)
    {
        bool Has(IServiceCollection collection, Type serviceType) =>
            collection.Any(descriptor => descriptor.ServiceType == serviceType
                || serviceType.IsConstructedGenericType && descriptor.ServiceType == serviceType.GetGenericTypeDefinition());

        // Evaluation stops at the first type that is not registered.
        return Has(services, typeof(ServerAuthTokenSource))
            && Has(services, typeof(SettingsStore))
            && Has(services, typeof(ManagedExecutionEnvironmentService))
            && Has(services, typeof(ServerApiClient))
            && Has(services, typeof(ServerAuthRefreshHandler))
            && Has(services, typeof(DramenexPaths))
            && Has(services, typeof(IOptions<DramenexOptions>));
    }
}
