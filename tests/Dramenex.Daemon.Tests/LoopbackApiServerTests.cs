using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Dramenex.Daemon.Auth;
using Dramenex.Daemon.Bootstrap;
using Dramenex.Daemon.Hosting;
using Dramenex.Daemon.Http;
using Dramenex.Daemon.Persistence;
using Dramenex.Daemon.Transport;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Dramenex.Daemon.Tests;

public class LoopbackApiServerTests
{
    [Fact]
    public async Task LoopbackApi_BuiltAsTheHostBuildsIt_AnswersAnAuthorizedRoute()
    {
        var home = Directory.CreateTempSubdirectory("dramenex-loopback-").FullName;
        try
        {
            var configuration = new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string?> { ["Dramenex:DaemonLoopbackApiPort"] = "0" })
                .Build();
            var services = new ServiceCollection().AddLogging();
            services.AddSingleton<IHostApplicationLifetime>(new Lifetime());
            services.AddDramenexDaemonCore(configuration, null, false, homeDir: home);
            // Using declarations dispose in reverse order: the server first, then the runtime,
            // then the container that built them.
            await using var sp = services.BuildServiceProvider();

            // The same construction NativeDaemonHost runs after sign-in.
            var creds = new Credentials { Token = "test-token", PublicKey = new byte[32], MachineKey = new byte[32] };
            var registration = MachineMembershipRegistration.Create(creds, "machine-1");
            // creds and registration are passed explicitly; ActivatorUtilities fills the remaining
            // constructor parameters from sp.
            await using var runtime = ActivatorUtilities.CreateInstance<DaemonRuntimeScope>(sp, creds, registration);
            var emitter = ActivatorUtilities.CreateInstance<AccountNotificationEmitter>(sp, creds);
            // The server is handed the runtime's sessions, spawner and permission hub, so both
            // work on the same instances.
            await using var loopbackApi = ActivatorUtilities.CreateInstance<DaemonLoopbackApiServer>(
                sp, runtime.Sessions, runtime.Spawner, runtime.PermissionHub, emitter, new DaemonAccountContext("account-1"));
            await loopbackApi.StartAsync(CancellationToken.None);

            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{loopbackApi.Port}/") };
            // Without the bearer token the route answers 401, even with a well-formed body.
            using var refused = await http.PostAsync("agent-sessions/mcp/status", new StringContent("{\"sessionId\":\"s1\"}"));
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);

            using var request = new HttpRequestMessage(HttpMethod.Post, "agent-sessions/mcp/status")
            {
                Content = new StringContent("{\"sessionId\":\"s1\"}")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", loopbackApi.BearerToken);
            using var answer = await http.SendAsync(request);
            // No session s1 was ever created, yet an authorized call still gets 200 and a JSON
            // object.
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            using var json = JsonDocument.Parse(await answer.Content.ReadAsStringAsync());
            Assert.Equal(JsonValueKind.Object, json.RootElement.ValueKind);
        }
        finally
        {
            Directory.Delete(home, recursive: true);
        }
    }

    [Fact]
    public async Task SettingsPatch_OnAMalformedConfigFile_LeavesTheFileAsItWas()
    {
        var home = Directory.CreateTempSubdirectory("dramenex-loopback-").FullName;
        try
        {
            var configuration = new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string?> { ["Dramenex:DaemonLoopbackApiPort"] = "0" })
                .Build();
            var services = new ServiceCollection().AddLogging();
            services.AddSingleton<IHostApplicationLifetime>(new Lifetime());
            services.AddDramenexDaemonCore(configuration, null, false, homeDir: home);
            await using var sp = services.BuildServiceProvider();
            var creds = new Credentials { Token = "test-token", PublicKey = new byte[32], MachineKey = new byte[32] };
            await using var runtime = ActivatorUtilities.CreateInstance<DaemonRuntimeScope>(sp, creds, MachineMembershipRegistration.Create(creds, "machine-1"));
            var emitter = ActivatorUtilities.CreateInstance<AccountNotificationEmitter>(sp, creds);
            await using var loopbackApi = ActivatorUtilities.CreateInstance<DaemonLoopbackApiServer>(
                sp, runtime.Sessions, runtime.Spawner, runtime.PermissionHub, emitter, new DaemonAccountContext("account-1"));
            await loopbackApi.StartAsync(CancellationToken.None);

            // A trailing comma is enough to make the file unreadable as JSON.
            var configPath = Path.Combine(home, "config.json");
            // serverUrl and the key make any rewrite of the file detectable by the exact
            // comparison below.
            const string config = "{ \"serverUrl\": \"https://dramenex.example\", \"cliProxyApiKey\": \"kept-key\", }";
            File.WriteAllText(configPath, config);

            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{loopbackApi.Port}/") };
            using var request = new HttpRequestMessage(HttpMethod.Post, "settings/config")
            {
                Content = new StringContent("{\"forcePolling\":true}")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", loopbackApi.BearerToken);
            using var answer = await http.SendAsync(request);
            using var json = JsonDocument.Parse(await answer.Content.ReadAsStringAsync());
            // The patch must report ok false and leave the file exactly as written. A patch
            // applied over a default or empty config would alter the file.
            Assert.False(json.RootElement.GetProperty("ok").GetBoolean());
            Assert.Equal(config, File.ReadAllText(configPath));
        }
        finally
        {
            Directory.Delete(home, recursive: true);
        }
    }

    /// <summary>
    /// Same inert lifetime stub as in the other tests.
    /// </summary>
    private sealed class Lifetime : IHostApplicationLifetime
    {
        public CancellationToken ApplicationStarted => CancellationToken.None;
        public CancellationToken ApplicationStopping => CancellationToken.None;
        public CancellationToken ApplicationStopped => CancellationToken.None;
        public void StopApplication() { }
    }
}
