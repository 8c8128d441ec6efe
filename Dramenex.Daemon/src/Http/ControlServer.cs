/*
 * Runs the daemon's local HTTP control server, protected by a bearer token that is generated at
 * construction and handed to LocalHttpServer. Routes are installed in the constructor, so they are
 * registered before StartAsync is called. The routes report control-plane snapshot data, list
 * registered sessions and stop the host application.
 */
using Dramenex.Daemon.ControlPlane;
using Dramenex.Daemon.Sessions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dramenex.Daemon.Http;

public sealed class ControlServer : IAsyncDisposable
{
    private readonly LocalHttpServer _server;
    private readonly SessionRegistry _registry;
    private readonly ControlPlaneSnapshotBuilder _controlPlaneSnapshotBuilder;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ILogger<ControlServer> _logger;
    /// <summary>
    /// Generated once per instance; the same value goes into the server options and is exposed
    /// through BearerToken.
    /// </summary>
    private readonly string _bearerToken;

    public ControlServer(SessionRegistry registry, ControlPlaneSnapshotBuilder controlPlaneSnapshotBuilder, IHostApplicationLifetime lifetime, ILogger<ControlServer> logger)
    {
        _registry = registry;
        _controlPlaneSnapshotBuilder = controlPlaneSnapshotBuilder;
        _lifetime = lifetime;
        _logger = logger;
        _bearerToken = GenerateBearerToken();

        _server = new LocalHttpServer(logger, new LocalHttpServerOptions(_bearerToken));
        InstallRoutes();
    }

    /// <summary>
    /// Reads straight through to the server instead of storing a value of its own.
    /// </summary>
    public int Port => _server.Port;
    public string BearerToken => _bearerToken;

    public Task StartAsync(CancellationToken ct)
    {
        return _server.StartAsync(0, ct);
    }

    public async ValueTask DisposeAsync()
    {
        await _server.DisposeAsync().ConfigureAwait(false);
    }

    private static string GenerateBearerToken()
    {
        var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        // 32 random bytes encode to 44 Base64 characters with one padding '='. Trimming the
        // padding and swapping '+' and '/' for '-' and '_' yields a 43-character URL-safe token.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private void InstallRoutes()
    {
        _server.Post("/ping", (_, _) => Task.FromResult<object>(new { success = true }));
        _server.Get("/control-plane/snapshot", async (_, ct) => await _controlPlaneSnapshotBuilder.BuildAsync(_registry, Port, ct).ConfigureAwait(false));
        // Each control-plane route rebuilds the full snapshot on every request and returns only
        // one section of it.
        _server.Get("/control-plane/machine", async (_, ct) => (await _controlPlaneSnapshotBuilder.BuildAsync(_registry, Port, ct).ConfigureAwait(false)).Machine);
        _server.Get("/control-plane/modules", async (_, ct) => (await _controlPlaneSnapshotBuilder.BuildAsync(_registry, Port, ct).ConfigureAwait(false)).Modules);
        _server.Get("/control-plane/updates", async (_, ct) => (await _controlPlaneSnapshotBuilder.BuildAsync(_registry, Port, ct).ConfigureAwait(false)).Update);
        _server.Get("/control-plane/diagnostics", async (_, ct) => (await _controlPlaneSnapshotBuilder.BuildAsync(_registry, Port, ct).ConfigureAwait(false)).Diagnostics);
        _server.Post("/list", (_, _) =>
        {
            var all = _registry.Snapshot();
            return Task.FromResult<object>(new
            {
                sessions = all.Select(s => new { launched_by = s.StartedBy, flavor = s.Flavor, session_id = s.SessionId, pid = s.Pid ?? 0 }).ToArray()
            });
        });
        _server.Post("/stop", (_, _) =>
        {
            _logger.LogInformation("Daemon stop requested via control server.");
            // Fire-and-forget: the response must reach the caller before the host
            // tears down the listener. Schedule-stop after a small delay so the
            // outgoing HTTP response flushes.
            _ = Task.Run(async () =>
            {
                await Task.Delay(100).ConfigureAwait(false);
                _lifetime.StopApplication();
            });
            // This reply is returned at once, while StopApplication runs later on a thread-pool
            // task.
            return Task.FromResult<object>(new { message = "stopping" });
        });
    }
}
