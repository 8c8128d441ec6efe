/*
 * Builds and runs the daemon's local HTTP API on top of LocalHttpServer, protected by a random
 * Bearer token and a CORS allowlist limited to loopback origins. The constructor stores its
 * collaborators, opens the workflow run journal and the two turn ledgers under the home directory,
 * restores journalled workflow runs, builds the server and registers every route before StartAsync
 * binds the configured port. Each route handler takes the request body as JSON and returns an
 * object that the server serialises, and bad input is reported either by throwing
 * LocalHttpBadRequestException or by returning an ok=false result. DisposeAsync shuts down in a
 * fixed order: native sign-in first, then the tracked runs, the journal, the ledger and finally
 * the listener.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.CodeAgent.Runtime;
using Dramenex.Contracts.Extensions;
using Dramenex.Contracts.Workflow;
using Dramenex.Daemon.Api;
using Dramenex.Daemon.BackgroundTasks;
using Dramenex.Daemon.Browser;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Connect;
using Dramenex.Daemon.Http;
using Dramenex.Daemon.ManagedDependencies;
using Dramenex.Daemon.Media;
using Dramenex.Daemon.NativeApps;
using Dramenex.Daemon.Persistence;
using Dramenex.Daemon.Resume;
using Dramenex.Daemon.Screen;
using Dramenex.Daemon.Transport;
using Dramenex.ControlPlane;
using Dramenex.Daemon.Import;
using Dramenex.Daemon.Import.Distill;
using Dramenex.Daemon.Auth;
using Dramenex.Daemon.Mcp;
using Dramenex.Daemon.Sessions;
using Dramenex.Daemon.Sessions.Isolation;
using Dramenex.Daemon.ServerClient;
using Dramenex.Hosting.Abstractions;
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dramenex.Extensions.Abstractions;
using ModelContextProtocol.Protocol;
using Dramenex.LiteRt;
using Dramenex.ServiceCatalog;
using Dramenex.Crypto;
using System.Text;
using Dramenex.Wire;

namespace Dramenex.Daemon.Http;

/// <summary>
/// Long-lived loopback-only HTTP API that exposes the per-user daemon to local
/// clients. Requests are authenticated with a per-run random Bearer token, and
/// browser access is limited to the configured loopback origins.
/// </summary>
public sealed partial class DaemonLoopbackApiServer : IAsyncDisposable
{
    /// <summary>
    /// Body cap for the agent-event enqueue route: 256 * 1024 = 262,144 bytes.
    /// </summary>
    private const int MaximumWorkflowAgentEventRequestBodyBytes = 256 * 1024;
    /// <summary>
    /// Size limits for target-extension uploads: 24 MiB (25,165,824 bytes) compressed inside a 34
    /// MiB request body, with the extracted total held in a long so 128 MiB (134,217,728 bytes) is
    /// computed without int arithmetic.
    /// </summary>
    private const int MaximumTargetExtensionCompressedBytes = 24 * 1024 * 1024;
    private const int MaximumTargetExtensionRequestBodyBytes = 34 * 1024 * 1024;
    private const long MaximumTargetExtensionExtractedBytes = 128L * 1024 * 1024;
    private const int MaximumTargetExtensionArchiveEntries = 10_000;
    private const int MaximumTargetExtensionLogCharacters = 2 * 1024 * 1024;

    private readonly LocalHttpServer _server;
    private readonly SessionRegistry _sessions;
    private readonly SessionSpawner _spawner;
    private readonly SettingsStore _settingsStore;
    private readonly CredentialsStore _credentialsStore;
    private readonly ServerAuthTokenSource _serverCredentials;
    private readonly IOptions<DramenexOptions> _options;
    private readonly IHttpClientFactory _httpFactory;
    private readonly PermissionRoutingHub _permissionHub;
    private readonly CodeAgentCheckpointRegistry _checkpointRegistry;
    private readonly ResumableSessionResolver _resumableSessionResolver;
    private readonly CodeAgentTurnRouter _turnRouter;
    private readonly McpHostService _mcpHost;
    private readonly CiRunsController _ciRuns;
    private readonly ScreenRelayStreamManager _screenRelay;
    private readonly BrowserSessionManager _browserSessions;
    private readonly MediaStreamManager _mediaStreams;
    private readonly NativeDesktopAppCatalog _nativeApps;
    private readonly SessionEnvelopeBus _envelopeBus;
    private readonly DramenexPaths _paths;
    private readonly ILogger<DaemonLoopbackApiServer> _logger;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly ActiveWorkflowRunRegistry _activeRunRegistry;
    private readonly LlmCredentialCache _llmCache;
    private readonly IAccountNotificationEmitter _accountNotifications;
    private readonly AdapterRegistry _adapterRegistry;
    private readonly SessionImporter _importer;
    private readonly DistillOrchestrator _distiller;
    private readonly DaemonBackgroundTaskJournal _backgroundTasks;
    private readonly ManagedExecutionEnvironmentService _executionEnvironments;
    private readonly MachineControlEventBus? _controlEvents;
    private readonly ExecutionNativeWorkerHost _nativeWorkerHost;
    private readonly ExecutionNativeSourcePreparationHost _nativeSourcePreparationHost;
    private readonly ManagedCliProxyRuntime _managedCliProxy;
    private readonly ManagedCliProxyNativeSignIn _nativeCliProxySignIn;
    private readonly DaemonAccountContext _accountContext;
    private readonly WorkflowRunJournal _workflowRunJournal;
    private readonly WorkflowAgentEventTurnLedger _workflowAgentEventTurnLedger;
    private readonly WorkflowVNextSessionTurnLedger _workflowVNextSessionTurnLedger;
    /// <summary>
    /// Workflow runs keyed by run id with ordinal comparison; the constructor fills it from the
    /// journal and DisposeAsync cancels every entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, WorkflowRunState> _workflowRuns = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys compare case-insensitively on Windows and case-sensitively elsewhere, so on Windows two
    /// keys differing only in letter case share one semaphore.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _targetExtensionDeploymentGates = new(
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    /// <summary>
    /// Generated once per instance and passed to the server options, so a restarted daemon issues a
    /// new token that clients must fetch again.
    /// </summary>
    private readonly string _bearerToken;

    /// <summary>
    /// Per-run random Bearer token handed to the loopback HTTP server.
    /// </summary>
    public string BearerToken => _bearerToken;
    /// <summary>
    /// InstallRoutes reads this to decide whether to add the desktop route set.
    /// </summary>
    public DaemonLoopbackApiProfile Profile { get; set; }

    /// <summary>
    /// Desktop-only OpenAI OAuth authenticator handle; null on other hosts.
    /// </summary>
    public VendorAuthenticator? OpenAiOAuthAuthenticator { get; set; }

    /// <summary>The listen port (resolved after <see cref="StartAsync"/>).</summary>
    public int Port => _server.Port;

    /// <summary>
    /// Assignment order matters in a few places: the ledgers must exist before they are bound to
    /// the turn router, the journal must be open before snapshots are restored, and the token must
    /// exist before the server is built.
    /// </summary>
    public DaemonLoopbackApiServer(
        SessionRegistry sessions,
        SessionSpawner spawner,
        SettingsStore settingsStore,
        CredentialsStore credentialsStore,
        ServerAuthTokenSource serverCredentials,
        PermissionRoutingHub permissionHub,
        CodeAgentCheckpointRegistry checkpointRegistry,
        ResumableSessionResolver resumableSessionResolver,
        CodeAgentTurnRouter turnRouter,
        McpHostService mcpHost,
        CiRunsController ciRuns,
        ScreenRelayStreamManager screenRelay,
        BrowserSessionManager browserSessions,
        MediaStreamManager mediaStreams,
        NativeDesktopAppCatalog nativeApps,
        SessionEnvelopeBus envelopeBus,
        DramenexPaths paths,
        IOptions<DramenexOptions> options,
        IHttpClientFactory httpFactory,
        IHostApplicationLifetime lifetime,
        ActiveWorkflowRunRegistry activeRunRegistry,
        LlmCredentialCache llmCache,
        IAccountNotificationEmitter accountNotifications,
        AdapterRegistry adapterRegistry,
        SessionImporter importer,
        DistillOrchestrator distiller,
        DaemonBackgroundTaskJournal backgroundTasks,
        ManagedExecutionEnvironmentService executionEnvironments,
        ManagedCliProxyRuntime managedCliProxy,
        ILogger<DaemonLoopbackApiServer> logger,
        DaemonAccountContext accountContext,
        ExecutionNativeWorkerHost? nativeWorkerHost = null,
        ExecutionNativeSourcePreparationHost? nativeSourcePreparationHost = null,
        MachineControlEventBus? controlEvents = null)
    {
        _controlEvents = controlEvents;
        _adapterRegistry = adapterRegistry;
        _paths = paths;
        _sessions = sessions;
        _spawner = spawner;
        _settingsStore = settingsStore;
        _credentialsStore = credentialsStore;
        _serverCredentials = serverCredentials;
        _permissionHub = permissionHub;
        _checkpointRegistry = checkpointRegistry;
        _resumableSessionResolver = resumableSessionResolver;
        _turnRouter = turnRouter;
        _mcpHost = mcpHost;
        _ciRuns = ciRuns;
        _screenRelay = screenRelay;
        _browserSessions = browserSessions;
        _mediaStreams = mediaStreams;
        _nativeApps = nativeApps;
        _envelopeBus = envelopeBus;
        _options = options;
        _httpFactory = httpFactory;
        _lifetime = lifetime;
        _activeRunRegistry = activeRunRegistry;
        _llmCache = llmCache;
        _accountNotifications = accountNotifications;
        _importer = importer;
        _distiller = distiller;
        _backgroundTasks = backgroundTasks;
        _executionEnvironments = executionEnvironments;
        _nativeWorkerHost = nativeWorkerHost!;
        _nativeSourcePreparationHost = nativeSourcePreparationHost!;
        _managedCliProxy = managedCliProxy;
        _nativeCliProxySignIn = new ManagedCliProxyNativeSignIn(managedCliProxy);
        _logger = logger;
        _accountContext = accountContext;
        // Journal and ledgers all live under HomeDir, so their records outlive the process and are
        // read back when a new instance is constructed.
        _workflowRunJournal = new WorkflowRunJournal(paths.HomeDir, logger);
        _workflowAgentEventTurnLedger = new WorkflowAgentEventTurnLedger(paths.HomeDir, logger);
        _workflowVNextSessionTurnLedger = new WorkflowVNextSessionTurnLedger(paths.HomeDir);
        // The router receives the same ledger instance that the enqueue and status routes use, so
        // entries written from either side are visible to both.
        _turnRouter.BindWorkflowAgentEventLedger(_workflowAgentEventTurnLedger);
        _turnRouter.BindWorkflowVNextSessionTurnLedger(_workflowVNextSessionTurnLedger);
        // Each restored run gets PersistWorkflowRun as its callback so later state changes are
        // written back to the journal, and it is marked finished in the active-run registry
        // because it was loaded from disk rather than started by this instance.
        foreach (var snapshot in _workflowRunJournal.Snapshots)
        {
            var restored = WorkflowRunState.Restore(snapshot, PersistWorkflowRun);
            _workflowRuns[restored.RunId] = restored;
            _activeRunRegistry.MarkFinished(restored.RunId);
        }
        _bearerToken = GenerateBearerToken();
        _server = new LocalHttpServer(logger, new LocalHttpServerOptions(
            _bearerToken,
            ResolveAllowedCorsOrigins(_options.Value)));
        // Routes are registered during construction, so every route is in place before StartAsync
        // opens the port.
        InstallRoutes();
    }

    /// <summary>
    /// Binds the port taken from options; Port reports the bound value only after this completes.
    /// </summary>
    public Task StartAsync(CancellationToken ct) =>
        _server.StartAsync(_options.Value.DaemonLoopbackApiPort, ct);

    public async ValueTask DisposeAsync()
    {
        // Native CLI-proxy sign-in is stopped before anything else is torn down.
        await _nativeCliProxySignIn.StopAsync().ConfigureAwait(false);
        // Cancel tracked workflow runs so pollers observe a terminal status
        // before the listener goes away.
        foreach (var state in _workflowRuns.Values)
        {
            state.Cancel("Daemon shutting down.");
        }
        // The journal is disposed after the cancellations above, so any state they persist goes to
        // a journal that is still open.
        await _workflowRunJournal.DisposeAsync().ConfigureAwait(false);
        _workflowAgentEventTurnLedger.Dispose();
        // The listener goes last, so requests arriving during shutdown can still read the
        // cancelled run states.
        await _server.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Encodes 32 random bytes as unpadded base64url: 32 bytes give 44 base64 characters ending in
    /// one '=', leaving a 43-character token that uses '-' and '_' in place of '+' and '/'.
    /// </summary>
    private static string GenerateBearerToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    /// <summary>
    /// Origins compare case-insensitively, and when the web app and server URLs share an authority
    /// the set keeps a single entry.
    /// </summary>
    private static IReadOnlySet<string> ResolveAllowedCorsOrigins(DramenexOptions options)
    {
        // Trust only the loopback origins of the configured web app and server URL,
        // with their configured scheme/host/port.
        var origins = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddLoopbackOrigin(origins, options.WebappUrl);
        AddLoopbackOrigin(origins, options.EffectiveServerUrl);
        return origins;
    }

    private static void AddLoopbackOrigin(HashSet<string> origins, string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            return;
        // localhost is matched by name because IPAddress.TryParse cannot parse a host name.
        if (string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            origins.Add(uri.GetLeftPart(UriPartial.Authority));
            return;
        }
        if (!IPAddress.TryParse(uri.Host, out var address) || !IPAddress.IsLoopback(address))
            return;

        origins.Add(uri.GetLeftPart(UriPartial.Authority));
    }

    private void InstallRoutes()
    {
        // Case-insensitive deserialisation; malformed JSON becomes a 400, and a literal null body
        // deserialises to null and also becomes a 400 despite the null-forgiving operator.
        _server.Post("/workflow/agent-events/enqueue", async (body, ct) =>
        {
            WorkflowAgentEventTurnRequest request;
            try
            {
                request = JsonSerializer.Deserialize<WorkflowAgentEventTurnRequest>(body,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
            }
            catch (JsonException ex)
            {
                throw new LocalHttpBadRequestException("Malformed workflow agent-event request.", ex);
            }
            if (request is null)
            {
                throw new LocalHttpBadRequestException("Workflow agent-event request is required.");
            }
            return await _turnRouter.EnqueueWorkflowAgentEventTurnAsync(request, _workflowAgentEventTurnLedger, ct)
                .ConfigureAwait(false);
        }, maximumRequestBodyBytes: MaximumWorkflowAgentEventRequestBodyBytes);
        // Bodies are capped at 1024 bytes. The deliveryId must pass the ledger's canonical check
        // before any lookup, and an unset machine id is passed to the lookup as an empty string.
        _server.Post("/workflow/agent-events/status", async (body, ct) =>
        {
            WorkflowAgentEventStatusRequest? request;
            try
            {
                request = JsonSerializer.Deserialize<WorkflowAgentEventStatusRequest>(body,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (JsonException ex)
            {
                throw new LocalHttpBadRequestException("Malformed workflow agent-event status request.", ex);
            }
            if (request is null || !WorkflowAgentEventTurnLedger.IsCanonicalDeliveryId(request.DeliveryId))
            {
                throw new LocalHttpBadRequestException("A canonical workflow event deliveryId is required.");
            }
            var settings = await _settingsStore.ReadAsync(ct).ConfigureAwait(false);
            return _workflowAgentEventTurnLedger.GetStatus(request, settings.MachineId ?? string.Empty);
        }, maximumRequestBodyBytes: 1024);
        // Health check that reads no stores; it returns ok and the daemon version.
        _server.Get("/health", (_, _) =>
            Task.FromResult<object?>(new { ok = true, version = GetVersion() }));

        // Reports only whether credentials exist, never their contents, together with a snapshot
        // of the running sessions.
        _server.Get("/diagnostics", async (_, ct) =>
        {
            var settings = await _settingsStore.ReadAsync(ct).ConfigureAwait(false);
            var creds = await _credentialsStore.ReadAsync(ct).ConfigureAwait(false);
            return new
            {
                daemonVersion = GetVersion(),
                serverUrl = _options.Value.ServerUrl,
                effectiveServerUrl = _options.Value.EffectiveServerUrl,
                usingRelay = _options.Value.UsesRelayServer,
                cliProxyEndpoint = _options.Value.CliProxyBaseUrl,
                machineId = settings.MachineId,
                authTokenPresent = creds is not null,
                sessions = _sessions.Snapshot().Select(s => new
                {
                    id = s.SessionId,
                    vendor = s.Flavor,
                    startedBy = s.StartedBy,
                    pid = s.Pid,
                }).ToArray(),
            };
        });

        _server.Get("/capabilities", async (_, ct) =>
        {
            var settings = await _settingsStore.ReadAsync(ct).ConfigureAwait(false);
            var creds = await _credentialsStore.ReadAsync(ct).ConfigureAwait(false);
            // ConnectedToServer is null when no control event bus was injected, which keeps
            // "unknown" apart from "disconnected".
            return MachineCapabilityContract.Build(new MachineCapabilityInputs
            {
                MachineId = settings.MachineId,
                PtyAvailable = NativePtyBackend.IsAvailable(),
                ConfirmedByServer = settings.MachineIdConfirmedByServer == true,
                Authenticated = creds is not null,
                ServerUrl = _options.Value.EffectiveServerUrl,
                UsingRelay = _options.Value.UsesRelayServer,
                ConnectedToServer = _controlEvents?.IsConnected,
                HomeDir = _paths.HomeDir,
                DaemonLoopbackApiPort = Port,
                ActiveSessions = _sessions.Snapshot().Count(),
                DaemonVersion = GetVersion(),
                ScreenServerEnabled = _options.Value.ScreenServerEnabled,
            });
        });

        _server.Get("/settings", async (_, ct) =>
        {
            // Exposes the daemon's live, effective configuration.
            var settings = await _settingsStore.ReadAsync(ct).ConfigureAwait(false);
            // The CLI proxy key is reported only as a configured flag, and the loopback URL is a
            // fixed placeholder because only the port is known here.
            return new
            {
                machineId = settings.MachineId,
                onboardingCompleted = settings.OnboardingCompleted,
                schemaVersion = settings.SchemaVersion,
                configFilePath = ConfigFilePath,
                effective = new
                {
                    serverUrl = _options.Value.ServerUrl,
                    effectiveServerUrl = _options.Value.EffectiveServerUrl,
                    relayServerUrl = _options.Value.RelayServerUrl,
                    alwaysUseRelay = _options.Value.AlwaysUseRelay,
                    usesRelayServer = _options.Value.UsesRelayServer,
                    webappUrl = _options.Value.WebappUrl,
                    cliProxyEndpoint = _options.Value.CliProxyBaseUrl,
                    cliProxyApiKeyConfigured = !string.IsNullOrWhiteSpace(_options.Value.CliProxyApiKey),
                    daemonLoopbackApiUrl = "<resolved-per-request>",
                    daemonLoopbackApiPort = Port,
                    daemonLoopbackApiPortEffective = Port,
                    forcePolling = _options.Value.ForcePolling,
                },
                configSources = new[] { "code defaults", "~/.dramenex/config.json (per-machine + tray-patched)" },
                config = ReadConfigForSettings(),
            };
        });

        // The config patch runs synchronously, and its result is wrapped in a completed task.
        _server.Post("/settings/config", (body, _) =>
            Task.FromResult<object?>(PatchConfigSettings(body)));

        // Answers at once with "stopping" and asks the host to stop 100 ms later on a background
        // task.
        _server.Post("/stop", (_, _) =>
        {
            _logger.LogInformation("Daemon stop requested via daemon loopback API.");
            // Delayed exit so the response can flush before the listener is torn down.
            _ = Task.Run(async () =>
            {
                await Task.Delay(100).ConfigureAwait(false);
                _lifetime.StopApplication();
            });
            return Task.FromResult<object?>(new { status = "stopping" });
        });

        // Machine RPC over HTTP: only allowlisted methods are forwarded to the
        // execution environment service.
        _server.Post("/machine-rpc/invoke", async (body, ct) =>
        {
            // The object check here also protects the TryGetProperty calls below: a non-object
            // body yields a null method and returns before they run, because calling
            // TryGetProperty on a non-object element would throw.
            var method = body.ValueKind == JsonValueKind.Object
                         && body.TryGetProperty("method", out var mEl)
                         && mEl.ValueKind == JsonValueKind.String
                ? mEl.GetString()
                : null;
            // Validation failures on this route are returned as ok=false with a code instead of
            // being thrown. The checks run in order: allowlisted method, then environment id, then
            // workspace root, so a request failing several checks reports only the first.
            if (string.IsNullOrWhiteSpace(method) || !DaemonLoopbackMachineRpcAllowlist.Contains(method))
            {
                return new { ok = false, code = "machine_rpc_method_not_allowed" };
            }

            var executionEnvironmentId = body.TryGetProperty("executionEnvironmentId", out var eidEl)
                && eidEl.ValueKind == JsonValueKind.String
                    ? eidEl.GetString()
                    : null;
            var workspaceRoot = body.TryGetProperty("workspaceRoot", out var rootEl)
                                && rootEl.ValueKind == JsonValueKind.String
                    ? rootEl.GetString()
                    : null;
            if (string.IsNullOrWhiteSpace(executionEnvironmentId))
            {
                return new { ok = false, code = "execution_environment_id_required" };
            }

            if (string.IsNullOrWhiteSpace(workspaceRoot))
            {
                return new { ok = false, code = "workspace_root_required" };
            }

            // The params element is cloned so it remains valid apart from the request's JSON
            // document, and a missing params property becomes an empty object {}.
            var rpcParams = body.TryGetProperty("params", out var pEl)
                ? pEl.Clone()
                : JsonSerializer.SerializeToElement(new { }, JsonSerializerOptions.Default);

            return await _executionEnvironments.HandleRpcAsync(
                executionEnvironmentId!,
                workspaceRoot!,
                method,
                rpcParams,
                ct).ConfigureAwait(false);
        });

        // The desktop route set is added only when Profile equals FullDesktop at the moment routes
        // are installed.
        if (Profile == DaemonLoopbackApiProfile.FullDesktop)
        {
            InstallDesktopRoutes();
        }

        // Code routes are installed whatever the profile.
        InstallCodeRoutes();
    }
}
