/*
 * Runs one machine daemon for a Dramenex home directory from start to shutdown. RunAsync takes a
 * per-home instance lock, runs several startup gates (desktop cell host, machine membership
 * binding, credentials) and records the confirmed machine id. It then starts the control server,
 * loopback API and optional WebRTC screen server, and writes a JSON discovery file. Next it
 * installs RPC handlers on the machine socket and waits for the stop token. Shutdown waits for the
 * socket and presence tasks, stops all sessions and deletes the discovery file. Resources declared
 * with await using are disposed in reverse order after that cleanup.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dramenex.CodeAgent;
using Dramenex.Daemon.Api;
using Dramenex.Daemon.Auth;
using Dramenex.Daemon.Bootstrap;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Connect;
using Dramenex.Daemon.Http;
using Dramenex.Daemon.Infra;
using Dramenex.Daemon.Mcp;
using Dramenex.Daemon.Persistence;
using Dramenex.Daemon.Screen;
using Dramenex.Daemon.Sessions;
using Dramenex.Daemon.Sessions.Isolation;
using Dramenex.Daemon.Transport;
using Dramenex.Hosting.Abstractions;
using Dramenex.PlatformServices;

namespace Dramenex.Daemon.Hosting;

/// <summary>
/// Platform implementation of <c>IDaemonHost</c>. Hosts the native machine daemon runtime.
/// </summary>
public sealed class NativeDaemonHost : IDaemonHost
{
    /// <summary>
    /// Scoped services are resolved from a new async scope inside RunAsync, not directly from this
    /// root provider.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly IOptions<DramenexOptions> _options;
    private readonly ILogger<NativeDaemonHost> _logger;

    public NativeDaemonHost(IServiceProvider services, IHostApplicationLifetime lifetime, IOptions<DramenexOptions> options, ILogger<NativeDaemonHost> logger)
    {
        _services = services;
        _lifetime = lifetime;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Assigned partway through RunAsync, so callers reading it before startup reaches that point
    /// see the unassigned value.
    /// </summary>
    public DaemonLoopbackApiProfile Profile { get; private set; }
    /// <summary>
    /// Filled only after every server has started and the discovery file has been written, and
    /// mirrors that file's contents.
    /// </summary>
    public DaemonHostState State { get; private set; }

    public async Task RunAsync(CancellationToken stoppingToken)
    {
        await using var scope = _services.CreateAsyncScope();
        var sp = scope.ServiceProvider;
        var paths = sp.GetRequiredService<DramenexPaths>();
        // The lock is taken before anything else touches the home, so a duplicate process never
        // deletes the running daemon's discovery file or refreshes its credentials.
        await using var daemonLock = DaemonInstanceLock.TryAcquire(paths.DaemonLockFile);
        if (daemonLock is null)
        {
            _logger.LogWarning("A daemon already owns home {Home}; refusing a duplicate runtime before credential refresh.", paths.HomeDir);
            _lifetime.StopApplication();
            return;
        }

        try
        {
            // An old discovery file could point clients at dead ports, so it is removed first; a
            // missing file does not throw, while a locked or protected one stops startup.
            File.Delete(paths.DaemonStateFile);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogError(exception,
                "Could not clear the prior daemon state for home {Home}; refusing to start.", paths.HomeDir);
            _lifetime.StopApplication();
            return;
        }
        var credStore = sp.GetRequiredService<CredentialsStore>();
        var settingsStore = sp.GetRequiredService<SettingsStore>();
        var machineIdProvisioner = sp.GetRequiredService<MachineIdProvisioner>();
        var api = sp.GetRequiredService<ServerApiClient>();

        _logger.LogInformation("Dramenex daemon starting. home={Home} server={Server} effectiveServer={EffectiveServer} relay={Relay} bundledLocal={BundledLocal}.",
            paths.HomeDir, _options.Value.ServerUrl, _options.Value.EffectiveServerUrl, _options.Value.UsesRelayServer, BundledLocalMode.IsEnabled(_options.Value, paths));

        // On a desktop GUI session the daemon must run under a live cell host, which hosts
        // the daemon together with the loopback REST API and Web UI; a standalone daemon refuses to start.
        if (DesktopDaemonPolicy.RequiresCellHostForDaemon() && !CellHostPresenceStore.IsCellHostAlive())
        {
            _logger.LogError(
                "Dramenex daemon cannot start standalone on a desktop GUI session.\n" +
                "  Start Dramenex from the desktop app, or run:  dramenex cell\n" +
                "  (the cell hosts the daemon + REST + Web UI in one supervised process).\n" +
                "  On headless servers (no GUI), run:  dramenex daemon start");
            _lifetime.StopApplication();
            return;
        }

        var machineMembershipAccountId = _options.Value.MachineMembershipAccountId;
        // The membership runtime is on when an account id is configured or the variable is exactly
        // "1" (ordinal, so "true" or " 1" do not count).
        var machineMembershipRuntime = !string.IsNullOrWhiteSpace(machineMembershipAccountId)
            || string.Equals(
                Environment.GetEnvironmentVariable("DRAMENEX_MACHINE_MEMBERSHIP_RUNTIME"),
                "1",
                StringComparison.Ordinal);
        // If only the environment variable turns the runtime on and no account id is set, there is
        // nothing to check the token against, so startup stops here.
        if (machineMembershipRuntime && string.IsNullOrWhiteSpace(machineMembershipAccountId))
        {
            _logger.LogError("The supervised machine runtime is missing its trusted account binding.");
            _lifetime.StopApplication();
            return;
        }

        // Machine ID: read or generate-and-persist.
        var machineId = await machineIdProvisioner.GetOrCreateAsync(stoppingToken).ConfigureAwait(false);
        // A null result means no usable credentials exist, and the next check stops the host.
        var creds = await BundledLocalCredentialsBootstrap
            .TryEnsureCredentialsAsync(
                credStore,
                api,
                paths,
                _logger,
                stoppingToken,
                machineId,
                _options.Value.MachineMembershipAccountId)
            .ConfigureAwait(false);

        if (creds is null)
        {
            _logger.LogError(
                "No credentials in {Path}. Link this machine with `dramenex machine link` before starting the daemon.",
                paths.CredentialsFile);
            _lifetime.StopApplication();
            return;
        }

        // The account id from the credential token must match the configured binding exactly. A
        // mismatch marks repair state before the host stops, so the mismatch is recorded before
        // shutdown.
        if (machineMembershipRuntime
            && !string.Equals(
                CoreAuthTokenContextParser.ParseToken(creds.Token).AccountId,
                machineMembershipAccountId,
                StringComparison.Ordinal))
        {
            await MachineMembershipRepairState.TryMarkAsync(paths, stoppingToken).ConfigureAwait(false);
            _logger.LogError("Auth V3 account identity does not match the trusted machine membership.");
            _lifetime.StopApplication();
            return;
        }

        var platformServiceDeployment = PlatformServiceDeployment.Resolve(_options.Value.PlatformServicesExternal);
        var accountContext = new DaemonAccountContext(machineMembershipAccountId);

        // Profile drives which handlers are live: BundledLocal for local single-user mode,
        // otherwise FullDesktop.
        Profile = BundledLocalMode.IsEnabled(_options.Value, paths)
            ? DaemonLoopbackApiProfile.BundledLocal
            : DaemonLoopbackApiProfile.FullDesktop;

        // Record the machine membership id in settings as confirmed by the server.
        var registration = MachineMembershipRegistration.Create(creds, machineId);
        // The settings update runs after the credential and membership checks pass, so a failed
        // start never marks the id as confirmed.
        await settingsStore.UpdateAsync(s =>
        {
            s.MachineId = registration.Id;
            s.MachineIdConfirmedByServer = true;
            return s;
        }, stoppingToken).ConfigureAwait(false);
        _logger.LogInformation(
            "Auth V3 machine membership {MachineId} initialized; daemon presence is carried by the authenticated control hub.",
            registration.Id);

        // Created first among the await using resources, so it is disposed last, after the servers
        // that take its sessions, spawner and permission hub.
        await using var runtime = ActivatorUtilities.CreateInstance<DaemonRuntimeScope>(sp, creds, registration);
        if (platformServiceDeployment.ExternalMode)
        {
            _logger.LogInformation(
                "Thin daemon: machine remote (screen) runs out-of-process — start `dramenex platform-service start --module dramenex.machine.remote`.");
        }
        await using var controlServer = ActivatorUtilities.CreateInstance<ControlServer>(sp, runtime.Sessions);
        await controlServer.StartAsync(stoppingToken).ConfigureAwait(false);
        var emitter = ActivatorUtilities.CreateInstance<AccountNotificationEmitter>(sp, creds);
        // Receives the same account context used later to resolve the memory account id, so
        // loopback handlers and RPC memory writes share one account binding.
        await using var loopbackApi = ActivatorUtilities.CreateInstance<DaemonLoopbackApiServer>(sp, runtime.Sessions, runtime.Spawner, runtime.PermissionHub, emitter, accountContext);
        loopbackApi.Profile = Profile;
        // Wire the OpenAI OAuth broker into the loopback API.
        loopbackApi.OpenAiOAuthAuthenticator = sp.GetRequiredService<VendorAuthenticator>();
        await loopbackApi.StartAsync(stoppingToken).ConfigureAwait(false);
        // The port and bearer token are read only after StartAsync, so the execution environment
        // gets the values the running API uses.
        sp.GetRequiredService<ManagedExecutionEnvironmentService>().ConfigureLoopbackApi(loopbackApi.Port, loopbackApi.BearerToken);

        if (platformServiceDeployment.ExternalMode)
        {
            await PlatformServiceAutoStarter
                .EnsureDefaultsAsync(paths.HomeDir, _logger, stoppingToken)
                .ConfigureAwait(false);
        }

        // WebRTC screen-share server; started in-process only when the daemon runs the machine-remote module.
        await using var screenServer = sp.GetRequiredService<WebRtcScreenServer>();
        string? screenShareUrl = null;
        // Three outcomes: started in-process, skipped because the module runs externally, or
        // disabled by configuration. A start failure is only logged, leaving screenShareUrl null
        // so sharing is reported as unavailable.
        if (platformServiceDeployment.RunMachineRemoteInDaemon && _options.Value.ScreenServerEnabled)
        {
            try
            {
                await screenServer.StartAsync(stoppingToken).ConfigureAwait(false);
                // Built from the LAN address, so the URL is meant for other machines on the
                // network rather than loopback only.
                screenShareUrl = $"http://{screenServer.LanIp}:{screenServer.Port}";
                _logger.LogInformation("WebRTC screen share advertised at {Url}.", screenShareUrl);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "WebRTC screen server failed to start on port {Port}; share-screen will be unavailable.",
                    _options.Value.ScreenServerPort);
            }
        }
        else if (!platformServiceDeployment.RunMachineRemoteInDaemon)
        {
            _logger.LogDebug(
            "WebRTC screen server skipped — external platform-service mode.");
        }
        else
        {
            _logger.LogDebug("WebRTC screen server disabled by Dramenex:ScreenServerEnabled.");
        }

        // Discovery file: lets local clients find the ephemeral ports without
        // a fixed registry port. Written as a single JSON blob.
        var stateFile = paths.DaemonStateFile;
        var startedAt = DateTimeOffset.UtcNow;
        // Written only after every listener is up, so a client never reads ports for servers that
        // are not accepting yet. The file holds both bearer tokens, so anyone who can read it can
        // call those servers.
        await File.WriteAllTextAsync(
            stateFile,
            JsonSerializer.Serialize(new
            {
                pid = Environment.ProcessId,
                httpPort = controlServer.Port,
                controlServerBearerToken = controlServer.BearerToken,
                daemonLoopbackApiPort = loopbackApi.Port,
                daemonLoopbackApiBearerToken = loopbackApi.BearerToken,
                startTime = startedAt.ToString("o"),
                startedWithCliVersion = MachineMetadata.Build(paths).DramenexCmdVersion,
                // Null when the screen server is not running — callers then
                // treat screen/share as unavailable for this machine.
                screenUrl = screenShareUrl,
                capabilities = BuildMachineCapabilityContract(
                    registration.Id,
                    paths,
                    loopbackApi.Port,
                    runtime.Sessions.Snapshot().Count(),
                    screenShareUrl is not null,
                    confirmedByServer: true)
            }),
            stoppingToken).ConfigureAwait(false);

        // Holds the same values as the discovery file, except ScreenUrl becomes an empty string
        // instead of null when no screen server runs.
        State = new DaemonHostState(
            ProcessId: Environment.ProcessId,
            HttpPort: controlServer.Port,
            ControlServerBearerToken: controlServer.BearerToken,
            DaemonLoopbackApiPort: loopbackApi.Port,
            DaemonLoopbackApiBearerToken: loopbackApi.BearerToken,
            StartTime: startedAt,
            CliVersion: MachineMetadata.Build(paths).DramenexCmdVersion,
            ScreenUrl: screenShareUrl ?? "");

        // Created after the discovery file exists, and its connection does not start until all
        // handlers below are installed.
        await using var machineSocket = ActivatorUtilities.CreateInstance<MachineSocket>(
            sp, creds, registration);

        var infraDetector = sp.GetRequiredService<InfraHealthDetector>();
        var mcpHost = sp.GetRequiredService<McpHostService>();

        MachineRpcHandlers.Install(
            machineSocket.Rpc,
            runtime.Spawner,
            _lifetime,
            infraDetector,
            mcpHost,
            sp.GetRequiredService<IHttpClientFactory>(),
            sp.GetRequiredService<VendorAuthenticator>(),
            _options,
            _logger);
        // The token is parsed again here to resolve the memory account, which must not be blank.
        // Failing this throws out of RunAsync instead of calling StopApplication.
        var currentAuthContext = CoreAuthTokenContextParser.ParseToken(creds.Token);
        var memoryAccountId = accountContext.ResolveMemoryAccountId(currentAuthContext);
        if (string.IsNullOrWhiteSpace(memoryAccountId))
            throw new InvalidOperationException("A trusted account identity is required for local memory writes.");
        var machineRpcRoot = ResolveMachineRpcRoot(paths);
        var gitAuthority = new GitOperationAuthority(
            memoryAccountId,
            registration.Id,
            creds.MachineExchangePrivateKey ?? []);
        // Kept in a using variable so the subscriptions are released at the end of RunAsync,
        // before the socket itself is disposed.
        using var commonRpcSubscriptions = CommonRpcHandlers.Install(
            machineSocket.Rpc,
            machineRpcRoot,
            true,
            _logger,
            machineSocket.EmitFileSystemChange,
            machineSocket.EmitPtyEvent,
            gitOperationAuthority: gitAuthority);
        // The execution environment emits file-system and PTY events through the same socket
        // callbacks as the common RPC handlers, so both paths reach clients on one connection.
        sp.GetRequiredService<ManagedExecutionEnvironmentService>().ConfigureEventSinks(
            machineSocket.EmitFileSystemChange,
            machineSocket.EmitPtyEvent);
        sp.GetRequiredService<ManagedExecutionEnvironmentService>()
            .ConfigureGitOperationAuthority(gitAuthority);
        MemoryPackRpcHandlers.Install(
            machineSocket.Rpc,
            paths,
            memoryAccountId,
            _logger);
        AgentMemoryRpcHandlers.Install(
            machineSocket.Rpc,
            paths,
            _options.Value.EffectiveServerUrl,
            creds.Token,
            new CodeAgentMemoryOptions(),
            _logger);
        _logger.LogInformation("Machine RPC handlers installed; starting shared machine control connection.");

        // Started without awaiting, so the connection runs alongside the wait below. Any fault it
        // raises is only observed when the finally block awaits it.
        var runTask = machineSocket.ConnectAsync(stoppingToken);
        var cellPresenceTask = StartCellHostPresenceMonitor(_lifetime, _logger, stoppingToken);
        try
        {
            // Blocks until the stop token is cancelled; the presence monitor can end this early
            // only by stopping the application.
            await Task.Delay(Timeout.Infinite, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Dramenex daemon stopping.");
        }
        finally
        {
            try
            {
                // Cancellation while stopping is expected. Any other transport failure is logged
                // at debug level, so shutdown still reaches session cleanup.
                await runTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Expected — the stop signal cancels the transport.
            }
            catch (Exception ex)
            {
                // Other control-connection faults are surfaced at debug level rather than swallowed silently.
                _logger.LogDebug(ex, "Machine control connection stopped.");
            }

            try
            {
                // Uses CancellationToken.None and a 2-second cap, so an already-cancelled stop
                // token cannot skip the wait and a stuck monitor cannot block shutdown. The bare
                // catch also absorbs the timeout and a task cancelled before it ran.
                await cellPresenceTask.WaitAsync(TimeSpan.FromSeconds(2), CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                // Shutdown already owns the host lifetime; the background observer cannot report
                // a faulted task if it has not completed within the bound cleanup window.
            }

            // CancellationToken.None is used because the stop token is already cancelled at this
            // point and would otherwise cut session shutdown short.
            await runtime.Sessions.StopAllAsync(CancellationToken.None).ConfigureAwait(false);

            // Removing the file tells local clients the ports are gone. Failure is ignored so
            // cleanup can finish and the await using disposals still run.
            try { File.Delete(stateFile); } catch { /* best effort */ }
        }
    }

    /// <summary>
    /// Returns at once when the desktop policy does not require a cell host. Otherwise it checks
    /// every 5 seconds and stops the application on the first tick that finds no live cell host.
    /// For example, if the cell host exits 3 seconds after a tick, the daemon stops about 2 seconds
    /// later.
    /// </summary>
    private static Task StartCellHostPresenceMonitor(
        IHostApplicationLifetime lifetime,
        ILogger logger,
        CancellationToken ct) =>
        Task.Run(async () =>
        {
            if (!DesktopDaemonPolicy.RequiresCellHostForDaemon())
                return;

            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
            try
            {
                // WaitForNextTickAsync throws OperationCanceledException when the token is
                // cancelled, which ends the loop through the catch below.
                while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
                {
                    if (CellHostPresenceStore.IsCellHostAlive())
                        continue;

                    logger.LogWarning("Dramenex cell host stopped; stopping the daemon (desktop GUI sessions require a supervised cell host).");
                    lifetime.StopApplication();
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                // Host stopping.
            }
        }, ct);

    // Machine capability snapshot written into the discovery file.
    private object BuildMachineCapabilityContract(
        string machineId,
        DramenexPaths paths,
        int daemonLoopbackApiPort,
        int activeSessions,
        bool screenAvailable,
        bool confirmedByServer) =>
        MachineCapabilityContract.Build(new()
        {
            MachineId = machineId,
            ConfirmedByServer = confirmedByServer,
            Authenticated = true,
            ServerUrl = _options.Value.EffectiveServerUrl,
            UsingRelay = _options.Value.UsesRelayServer,
            HomeDir = paths.HomeDir,
            DaemonLoopbackApiPort = daemonLoopbackApiPort,
            ActiveSessions = activeSessions,
            DaemonVersion = MachineMetadata.Build(paths).DramenexCmdVersion,
            ScreenServerEnabled = screenAvailable,
            PtyAvailable = NativePtyBackend.IsAvailable()
        });

    /// <summary>
    /// The RPC file root is the OS user profile of the process account. The daemon home is used
    /// only when that lookup returns blank or whitespace.
    /// </summary>
    private static string ResolveMachineRpcRoot(DramenexPaths paths)
    {
        // Anchored to the daemon user's home; falls back to the daemon home directory.
        var userHome = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(userHome))
            return userHome;
        return paths.HomeDir;
    }
}
