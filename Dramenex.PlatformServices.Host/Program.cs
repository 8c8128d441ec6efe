using System.Diagnostics;
using Dramenex.Code.Server;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Hosting;
using Dramenex.Daemon.Screen;
using Dramenex.PlatformServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Dramenex.PlatformServices.Host;

/// <summary>
/// <c>dramenex-platform-service --module {id}</c>: runs the named module in this process until it
/// is stopped, recording its pid and ports in &lt;home&gt;/platform-services/{id}.json meanwhile.
/// dramenex.machine.remote is the daemon's WebRTC screen server; lanvedor.mcp.memory is the
/// memory MCP worker that <c>dramenex server</c> runs with DRAMENEX_MCP_TOOL_GROUP=memory.
/// </summary>
internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var index = Array.FindIndex(args, arg => arg is "--module" or "-m");
        var moduleId = index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
        if (moduleId is null || !PlatformServiceModuleIds.IsPlatformService(moduleId))
        {
            Console.Error.WriteLine($"Unknown platform service module: {moduleId}");
            Console.Error.WriteLine($"Supported: {string.Join(", ", PlatformServiceModuleIds.All)}");
            return 1;
        }

        var paths = DramenexPaths.Resolve();
        return string.Equals(moduleId, PlatformServiceModuleIds.MachineRemote, StringComparison.OrdinalIgnoreCase)
            ? await RunMachineRemoteAsync(paths)
            : await RunMemoryAsync(paths);
    }

    /// <summary>Both modules run until Ctrl-C or SIGTERM stops their host.</summary>
    private static async Task<int> RunMachineRemoteAsync(DramenexPaths paths)
    {
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder();
        builder.Configuration.AddDramenexHomeConfig();
        builder.Services.AddDramenexDaemonCore(builder.Configuration, paths, initializeNativeHost: false);
        using var host = builder.Build();
        await host.StartAsync();
        await using var screen = host.Services.GetRequiredService<WebRtcScreenServer>();
        await screen.StartAsync(host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping);
        await RecordAsync(paths, PlatformServiceModuleIds.MachineRemote, healthPort: null, screenPort: screen.Port);
        Console.WriteLine($"{PlatformServiceModuleIds.MachineRemote}: screen server on port {screen.Port}.");
        await host.WaitForShutdownAsync();
        PlatformServiceStateWriter.Delete(paths.HomeDir, PlatformServiceModuleIds.MachineRemote);
        return 0;
    }

    private static async Task<int> RunMemoryAsync(DramenexPaths paths)
    {
        using var lease = ExtensionStateMemoryWorkerLease.TryAcquire(paths.HomeDir);
        if (lease is null)
        {
            Console.Error.WriteLine("[extension-state] a recovery operation or memory worker already owns this home.");
            return 1;
        }
        // The worker CoreMcpMemoryHostedService starts: the code server in the memory tool group,
        // on 127.0.0.1:13050 unless ASPNETCORE_URLS names another address.
        Environment.SetEnvironmentVariable("DRAMENEX_MCP_TOOL_GROUP", "memory");
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("ASPNETCORE_URLS")))
            Environment.SetEnvironmentVariable("ASPNETCORE_URLS", "http://127.0.0.1:13050");
        var app = CellWebHost.Build([], CellHostOptions.CodeServer);
        await app.StartAsync();
        var port = new Uri(app.Urls.First().Replace("://+", "://localhost").Replace("://*", "://localhost")).Port;
        await RecordAsync(paths, PlatformServiceModuleIds.LanvedorMcpMemory, healthPort: port, screenPort: null);
        Console.WriteLine($"{PlatformServiceModuleIds.LanvedorMcpMemory}: listening on {string.Join(", ", app.Urls)}.");
        await app.WaitForShutdownAsync();
        PlatformServiceStateWriter.Delete(paths.HomeDir, PlatformServiceModuleIds.LanvedorMcpMemory);
        return 0;
    }

    /// <summary>The recorded start is the process's own, so PlatformServiceStateReader finds it alive.</summary>
    private static Task RecordAsync(DramenexPaths paths, string moduleId, int? healthPort, int? screenPort)
    {
        using var self = Process.GetCurrentProcess();
        return PlatformServiceStateWriter.WriteAsync(paths.HomeDir, new PlatformServiceRuntimeState(
            moduleId, Environment.ProcessId, healthPort, screenPort, null, new DateTimeOffset(self.StartTime.ToUniversalTime())));
    }
}
