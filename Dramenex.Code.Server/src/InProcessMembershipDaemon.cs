/*
 * Runs a nested daemon host for a machine membership inside the current process, and only while an
 * exclusive maintenance lease on the membership's home directory is held. RunAsync validates its
 * inputs and hands RunOwnedAsync to RunWithMaintenanceLeaseAsync, which takes the lease, runs the
 * work and releases the lease afterwards. RunOwnedAsync builds a generic host whose configuration
 * puts fixed overrides over the member's config.json, and registers the daemon core and a native
 * daemon host. It then starts the host and runs the daemon until the caller's token or the host's
 * stopping token fires, stopping the host once it has started.
 */
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Hosting;
using Dramenex.Extensions.Abstractions.Middleware;
using Dramenex.Hosting.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

internal static class InProcessMembershipDaemon
{
    public static Task RunAsync(
        BundledMachineMembership membership,
        string serverUrl,
        bool lanvedorMcpMemoryEnabled,
        string lanvedorMcpMemoryUrl,
        IMessageMiddlewarePipelineFactory messageMiddlewarePipelines,
        string hostHomeDirectory,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(membership);
        ArgumentException.ThrowIfNullOrWhiteSpace(serverUrl);
        ArgumentNullException.ThrowIfNull(messageMiddlewarePipelines);
        ArgumentException.ThrowIfNullOrWhiteSpace(hostHomeDirectory);

        // The lambda defers RunOwnedAsync, so no host is built or started unless the lease is
        // acquired first.
        return RunWithMaintenanceLeaseAsync(
            membership.HomeDirectory,
            () => RunOwnedAsync(
                membership,
                serverUrl,
                lanvedorMcpMemoryEnabled,
                lanvedorMcpMemoryUrl,
                messageMiddlewarePipelines,
                hostHomeDirectory,
                cancellationToken));
    }

    internal static async Task RunWithMaintenanceLeaseAsync(
        string membershipHome,
        Func<Task> runAsync)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(membershipHome);
        ArgumentNullException.ThrowIfNull(runAsync);

        // A null lease means the home is already held elsewhere; the throw sits inside the try, so
        // the finally still runs and the null-conditional dispose covers that case.
        var maintenanceLease = ExtensionStateMaintenanceLease.TryAcquire(membershipHome);
        try
        {
            if (maintenanceLease is null)
            {
                throw new InvalidOperationException(
                    $"The membership home '{Path.GetFullPath(membershipHome)}' is owned by another host or maintenance operation.");
            }

            // Awaiting inside the try keeps the lease held through the whole run, including host
            // shutdown, and releases it whether runAsync completes or throws.
            await runAsync().ConfigureAwait(false);
        }
        finally
        {
            maintenanceLease?.Dispose();
        }
    }

    private static async Task RunOwnedAsync(
        BundledMachineMembership membership,
        string serverUrl,
        bool lanvedorMcpMemoryEnabled,
        string lanvedorMcpMemoryUrl,
        IMessageMiddlewarePipelineFactory messageMiddlewarePipelines,
        string hostHomeDirectory,
        CancellationToken cancellationToken)
    {
        var paths = DramenexPaths.ForHomeDir(membership.HomeDirectory);
        // This sets a process-wide variable, so it is visible to everything in the process, not
        // only to this host.
        Environment.SetEnvironmentVariable("DRAMENEX_STACK_MANAGED_SPAWN", "1");

        var builder = Host.CreateApplicationBuilder();
        // The member's config.json (the loopback POST /settings/config writes it) stands under the
        // fixed entries below.
        builder.Configuration.AddDramenexHomeConfig(Path.Combine(paths.HomeDir, "config.json"));
        // Later configuration sources win per key, so a Dramenex:ServerUrl in config.json is
        // replaced by the serverUrl argument.
        builder.Configuration.AddInMemoryCollection(
            BuildConfigurationOverrides(
                serverUrl,
                lanvedorMcpMemoryEnabled,
                lanvedorMcpMemoryUrl,
                membership.AccountId));
        AddNestedDaemonCore(
            builder.Services,
            builder.Configuration,
            paths,
            messageMiddlewarePipelines,
            hostHomeDirectory);
        // Registered after the daemon core, so if the core also registers an IDaemonHost, this
        // later registration is the one GetRequiredService resolves.
        builder.Services.AddSingleton<IDaemonHost, Dramenex.Daemon.Hosting.NativeDaemonHost>();

        using var host = builder.Build();
        await host.StartAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var daemon = host.Services.GetRequiredService<IDaemonHost>();
            var lifetime = host.Services.GetRequiredService<IHostApplicationLifetime>();
            // Returns when the daemon finishes or when either the caller's token or
            // ApplicationStopping cancels it.
            await RunDaemonAsync(daemon, cancellationToken, lifetime.ApplicationStopping)
                .ConfigureAwait(false);
        }
        finally
        {
            // CancellationToken.None is passed because the caller's token may already be cancelled
            // here, and passing it would cut the stop short.
            await host.StopAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    internal static void AddNestedDaemonCore(
        IServiceCollection services,
        IConfiguration configuration,
        DramenexPaths paths,
        IMessageMiddlewarePipelineFactory messageMiddlewarePipelines,
        string? hostHomeDirectory = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(messageMiddlewarePipelines);

        // The caller's pipeline factory instance is shared as a singleton across the nested host's
        // services.
        services.AddSingleton(messageMiddlewarePipelines);
        // When no host home is given, the member's own home directory is used.
        services.AddDramenexDaemonCore(
            configuration,
            paths,
            initializeNativeHost: true,
            hostHomeDirectory: hostHomeDirectory ?? paths.HomeDir);
    }

    internal static IReadOnlyDictionary<string, string> BuildConfigurationOverrides(
        string serverUrl,
        bool lanvedorMcpMemoryEnabled,
        string? lanvedorMcpMemoryUrl,
        string? accountId = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serverUrl);

        // The bundled member runs without relay or screen server. The memory URL is trimmed, and
        // null becomes empty, so " u " becomes "u".
        return new Dictionary<string, string>
        {
            ["Dramenex:ServerUrl"] = serverUrl,
            ["Dramenex:AlwaysUseRelay"] = "false",
            ["Dramenex:RelayServerUrl"] = string.Empty,
            ["Dramenex:DaemonLoopbackApiPort"] = "0",
            ["Dramenex:ScreenServerEnabled"] = "false",
            ["Dramenex:BundledLocalMode"] = "true",
            ["Dramenex:LanvedorMcpMemoryEnabled"] = lanvedorMcpMemoryEnabled ? "true" : "false",
            ["Dramenex:LanvedorMcpMemoryUrl"] = lanvedorMcpMemoryUrl?.Trim() ?? string.Empty,
            ["Dramenex:MachineMembershipAccountId"] = accountId,
        };
    }

    internal static async Task RunDaemonAsync(
        IDaemonHost daemon,
        CancellationToken supervisorStopping,
        CancellationToken applicationStopping)
    {
        // The linked source cancels when either token fires, so either stop request ends the
        // daemon run.
        using var runtimeCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            supervisorStopping,
            applicationStopping);
        try
        {
            // Only cancellations from these tokens are swallowed; an OperationCanceledException
            // raised while neither token is cancelled still propagates.
            await daemon.RunAsync(runtimeCancellation.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (runtimeCancellation.IsCancellationRequested)
        {
            // Hosted service and nogui supervision have separate stop requests. The
            // user-facing application stop is the terminal command.
        }
    }
}
