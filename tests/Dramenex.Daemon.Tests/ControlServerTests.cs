using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.ControlPlane;
using Dramenex.Daemon.Hosting;
using Dramenex.Daemon.Http;
using Dramenex.Daemon.Persistence;
using Dramenex.Daemon.Sessions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Dramenex.Daemon.Tests;

public class ControlServerTests
{
    [Fact]
    public async Task Ping_AnswersWithItsBearerToken_AndRefusesWithoutIt()
    {
        var home = Directory.CreateTempSubdirectory("dramenex-control-").FullName;
        try
        {
            var paths = DramenexPaths.ForHomeDir(home);
            var snapshots = new ControlPlaneSnapshotBuilder(
                paths,
                new SettingsStore(paths, NullLogger<SettingsStore>.Instance),
                NullLogger<ControlPlaneSnapshotBuilder>.Instance);
            await using var server = new ControlServer(new SessionRegistry(), snapshots, new Lifetime(), NullLogger<ControlServer>.Instance);
            await server.StartAsync(CancellationToken.None);
            // Port is read only after StartAsync, when the server is already listening.
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{server.Port}/") };

            // With no Authorization header at all, the request is refused with 401.
            using var refused = await http.PostAsync("ping", new StringContent("{}"));
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);

            // An HttpRequestMessage cannot be sent twice, so each request is built fresh.
            using var wrong = new HttpRequestMessage(HttpMethod.Post, "ping") { Content = new StringContent("{}") };
            wrong.Headers.Authorization = new AuthenticationHeaderValue("Bearer", "not-the-token");
            // A bearer token that does not match is refused the same way as no token.
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(wrong)).StatusCode);

            using var ping = new HttpRequestMessage(HttpMethod.Post, "ping") { Content = new StringContent("{}") };
            ping.Headers.Authorization = new AuthenticationHeaderValue("Bearer", server.BearerToken);
            using var answer = await http.SendAsync(ping);
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            // The body must parse as JSON and carry success: true, not just a 200 status.
            Assert.True(JsonDocument.Parse(await answer.Content.ReadAsStringAsync()).RootElement.GetProperty("success").GetBoolean());
        }
        finally
        {
            Directory.Delete(home, recursive: true);
        }
    }

    [Fact]
    public async Task StatusInspector_ReadsTheStateFileAndPingsTheControlServer()
    {
        var home = Directory.CreateTempSubdirectory("dramenex-status-").FullName;
        try
        {
            var paths = DramenexPaths.ForHomeDir(home);
            var snapshots = new ControlPlaneSnapshotBuilder(
                paths,
                new SettingsStore(paths, NullLogger<SettingsStore>.Instance),
                NullLogger<ControlPlaneSnapshotBuilder>.Instance);
            await using var server = new ControlServer(new SessionRegistry(), snapshots, new Lifetime(), NullLogger<ControlServer>.Instance);
            await server.StartAsync(CancellationToken.None);
            // The inspector as the daemon core registers it for the CLI (no background services).
            var services = new ServiceCollection().AddLogging();
            // Outside a generic host no IHostApplicationLifetime exists, so the stub supplies the
            // one the core depends on.
            services.AddSingleton<IHostApplicationLifetime>(new Lifetime());
            services.AddDramenexDaemonCore(new ConfigurationBuilder().Build(), null, false, homeDir: home);
            using var provider = services.BuildServiceProvider();
            var inspector = provider.GetRequiredService<DaemonStatusInspector>();

            // Before any state file exists, the inspector reports NotRunning.
            Assert.Equal(DaemonStatusKind.NotRunning, (await inspector.InspectAsync()).Kind);

            // The names the daemon host writes its state file under.
            Directory.CreateDirectory(Path.GetDirectoryName(paths.DaemonStateFile)!);
            // pid is this live test process, and httpPort and the token belong to the running
            // server. Both the process check and the ping can then succeed.
            File.WriteAllText(paths.DaemonStateFile, JsonSerializer.Serialize(new
            {
                pid = Environment.ProcessId,
                httpPort = server.Port,
                controlServerBearerToken = server.BearerToken,
            }));
            var status = await inspector.InspectAsync();
            Assert.Equal(DaemonStatusKind.Running, status.Kind);
            // HttpPort is read back from the state file written above.
            Assert.Equal(server.Port, status.State!.HttpPort);
        }
        finally
        {
            Directory.Delete(home, recursive: true);
        }
    }

    /// <summary>
    /// All three tokens never cancel and StopApplication does nothing, so nothing under test can
    /// stop itself through the lifetime.
    /// </summary>
    private sealed class Lifetime : IHostApplicationLifetime
    {
        public CancellationToken ApplicationStarted => CancellationToken.None;
        public CancellationToken ApplicationStopping => CancellationToken.None;
        public CancellationToken ApplicationStopped => CancellationToken.None;
        public void StopApplication() { }
    }
}
