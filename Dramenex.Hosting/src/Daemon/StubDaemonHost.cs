/*
 * Provides a demo daemon host that registers fixed JSON routes on an in-memory route table and
 * then idles until cancellation. RunAsync installs the BrowserDemo routes, starts the server on
 * port 6090, records a DaemonHostState carrying the server's port, and waits. The route surface
 * answers health, capabilities and a simulated session spawn with canned data. No socket is
 * opened; callers reach the routes through the exposed Server's DispatchAsync.
 */
using Dramenex.Hosting.Abstractions;
using Dramenex.Hosting.Http;
using Microsoft.Extensions.Logging;

namespace Dramenex.Hosting.Daemon;

/// <summary>Runnable BrowserDemo stub daemon host.</summary>
public sealed class StubDaemonHost : IDaemonHost
{
    private readonly ILogger<StubDaemonHost> _logger;
    private readonly InMemoryLoopbackHttpServer _server;
    private readonly BrowserDemoDaemonLoopbackApiSurface _surface;

    public StubDaemonHost(ILogger<StubDaemonHost> logger, ILogger<InMemoryLoopbackHttpServer> serverLogger)
    {
        _logger = logger;
        _server = new InMemoryLoopbackHttpServer(serverLogger);
        _surface = new BrowserDemoDaemonLoopbackApiSurface();
    }

    public DaemonLoopbackApiProfile Profile => DaemonLoopbackApiProfile.BrowserDemo;
    /// <summary>
    /// State stays at its default until RunAsync has started the server.
    /// </summary>
    public DaemonHostState State { get; private set; }

    public InMemoryLoopbackHttpServer Server => _server;

    public async Task RunAsync(CancellationToken stoppingToken)
    {
        _surface.InstallRoutes(_server);
        await _server.StartAsync(6090, stoppingToken).ConfigureAwait(false);
        State = new DaemonHostState(
            Environment.ProcessId,
            0,
            null,
            _server.Port,
            null,
            DateTimeOffset.UtcNow,
            "browser-demo",
            null);

        _logger.LogInformation("Stub daemon host running (profile={Profile}, port={Port}).", Profile, _server.Port);

        try
        {
            // The infinite delay keeps RunAsync alive until stoppingToken fires. The cancellation
            // exception is caught, so stopping ends RunAsync normally instead of faulting it.
            await Task.Delay(Timeout.Infinite, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Stub daemon host stopping.");
        }
    }
}

public sealed class BrowserDemoDaemonLoopbackApiSurface : IDaemonLoopbackApiSurface
{
    public DaemonLoopbackApiProfile Profile => DaemonLoopbackApiProfile.BrowserDemo;

    public void InstallRoutes(ILoopbackHttpServer server)
    {
        // Each handler ignores the request body and token and returns a fixed object.
        server.Get("/health", static (_, _) => Task.FromResult<object>(new { ok = true, mode = "browser-demo" }));
        server.Get("/capabilities", static (_, _) => Task.FromResult<object>(new
        {
            protocol = "dramenex.machine.v1",
            profile = DaemonLoopbackApiProfile.BrowserDemo.ToString(),
            features = new[] { "health", "capabilities", "mock-spawn" },
        }));
        // Every call returns the same session id and one canned event; no session is started.
        server.Post("/spawn-dramenex-session", static (_, _) => Task.FromResult<object>(new
        {
            sessionId = "demo-session-1",
            mode = "simulated",
            events = new[]
            {
                new { type = "assistant", text = "Browser demo: agent turn simulated." },
            },
        }));
    }
}
