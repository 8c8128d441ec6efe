/*
 * Builds the daemon's dependency-injection graph. The core method first settles the data paths and
 * the local model runtime home, then registers singletons that can be resolved in any mode. Hosted
 * services, OpenTelemetry and the server-backed middleware pipeline factory are added only when
 * initializeNativeHost is true. Background workers are registered as factories over their
 * singletons, so the running worker and the instance other services inject are one object.
 * Server-facing HTTP clients share one token source and one auth refresh handler type, and the
 * stub variant adds a stub host and its worker on top of the core.
 */
using Dramenex.Daemon.Api;
using Dramenex.Daemon.BackgroundTasks;
using Dramenex.Daemon.Browser;
using Microsoft.AspNetCore.SignalR.Client;
using Dramenex.Daemon.Connect;
using Dramenex.Daemon.ControlPlane;
using Dramenex.Daemon.Screen;
using Dramenex.Daemon.Screen.Headless;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Import;
using Dramenex.Daemon.Import.Distill;
using Dramenex.Daemon.Http;
using Dramenex.Daemon.Infra;
using Dramenex.Daemon.ManagedDependencies;
using Dramenex.Daemon.Media;
using Dramenex.Daemon.Mcp;
using Dramenex.Daemon.NativeApps;
using Dramenex.Daemon.Persistence;
using Dramenex.Daemon.Resume;
using Dramenex.Daemon.Sessions;
using Dramenex.Daemon.Sessions.Isolation;
using Dramenex.Daemon.Transport;
using Dramenex.Daemon.Tunnel;
using Dramenex.Daemon.Watch;
using Dramenex.Extensions.Abstractions.Llm;
using Dramenex.Extensions.Abstractions.Middleware;
using Dramenex.Extensions.Abstractions.Registry;
using Dramenex.CodeAgent.Runtime;
using Dramenex.Hosting.Abstractions;
using Dramenex.Hosting.Crypto;
using Dramenex.Hosting.Daemon;
using Dramenex.LiteRt.Models;
using Dramenex.LiteRt.Runtime;
using Microsoft.Agents.AI.Workflows;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.DependencyInjection.Extensions;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;
using Dramenex.LiteRt.Native;
using Dramenex.CodeAgent.Providers;
using Dramenex.ServiceCatalog;

namespace Dramenex.Daemon.Hosting;

public static partial class DramenexDaemonServiceCollectionExtensions
{
    /// <summary>
    /// Registers the daemon's services. With initializeNativeHost false, nothing is added as a
    /// hosted service, telemetry is skipped and the server-backed middleware pipeline factory is
    /// left out, but the same singletons can still be resolved. homeDir places the paths under a
    /// given home when no paths are passed; hostHomeDirectory is the local model runtime's home.
    /// </summary>
    public static IServiceCollection AddDramenexDaemonCore(
        this IServiceCollection services,
        IConfiguration configuration,
        DramenexPaths? pathsOverride = null,
        bool initializeNativeHost = true,
        string? hostHomeDirectory = null,
        string? homeDir = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);

        // Every background-only registration below checks this flag, which simply mirrors
        // initializeNativeHost.
        var startBackgroundServices = initializeNativeHost;
        var localLiteRtHostHomeDirectory = hostHomeDirectory;
        // An explicit paths object wins. Otherwise a null or blank homeDir falls back to
        // DramenexPaths.Resolve, and any other value roots the paths at that directory through
        // ForHomeDir.
        var paths = pathsOverride
            ?? (string.IsNullOrWhiteSpace(homeDir) ? DramenexPaths.Resolve() : DramenexPaths.ForHomeDir(homeDir));
        // The environment fallback applies only when no host home was passed and
        // DRAMENEX_MACHINE_MEMBERSHIP_RUNTIME is exactly "1" under ordinal comparison, so "true"
        // or " 1" leaves the host home unset.
        if (string.IsNullOrWhiteSpace(localLiteRtHostHomeDirectory)
            && string.Equals(
                Environment.GetEnvironmentVariable("DRAMENEX_MACHINE_MEMBERSHIP_RUNTIME"),
                "1",
                StringComparison.Ordinal))
        {
            localLiteRtHostHomeDirectory = Environment.GetEnvironmentVariable("DRAMENEX_LITERT_HOST_HOME_DIR");
        }

        // If both the argument and the environment variable are blank, the local runtime shares
        // the daemon's home directory. This call supplies the ILocalLiteRtRuntime that the
        // built-in LLM registry factory below resolves.
        LocalLiteRtHostRuntimeComposition.Add(
            services,
            string.IsNullOrWhiteSpace(localLiteRtHostHomeDirectory)
                ? paths.HomeDir
                : localLiteRtHostHomeDirectory);
        services.AddOptions<DramenexOptions>()
            .Bind(configuration.GetSection("Dramenex"));

        // The resolved paths instance is registered as-is, so consumers see the same home used
        // here for the modules root and the runtime fallback.
        services.AddSingleton(paths);
        services.AddSingleton<SettingsStore>();
        services.AddSingleton<CredentialsStore>();
        services.AddSingleton<MachineIdProvisioner>();
        services.AddSingleton<Dramenex.CodeAgent.Runtime.CodeAgentCheckpointRegistry>();
        services.AddSingleton<CodeAgentTurnRouter>();
        services.AddSingleton<ISessionIsolationProvider, OsSessionIsolationProvider>();
        services.AddSingleton<WindowsSandboxSetupService>();
        services.AddSingleton<LinuxSandboxSetupService>();
        services.AddSingleton<SessionEnvelopeBus>();
        services.AddSingleton<MachineControlEventBus>();
        services.AddSingleton<PermissionRoutingHub>();
        services.AddSingleton<McpHostService>();
        services.AddSingleton<LlmCredentialCache>();
        services.AddSingleton<ActiveWorkflowRunRegistry>();
        services.AddSingleton<ControlPlaneSnapshotBuilder>();
        services.AddSingleton<DaemonBackgroundTaskJournal>();
        services.AddSingleton<BackgroundCommandService>();
        services.AddSingleton<ManagedExecutionEnvironmentService>();
        // This named client gets a ten-minute timeout instead of HttpClient's default of 100
        // seconds.
        services.AddHttpClient(
            "ManagedCliProxyRuntime",
            client => client.Timeout = TimeSpan.FromMinutes(10));
        services.AddSingleton<ManagedCliProxyRuntime>();
        services.AddSingleton<BackgroundWatchService>();
        services.AddSingleton<CiRunsController>();
        // Each hosted service is added through a factory that returns the existing singleton.
        // AddHostedService<T>() would instead create a second, separate instance whose state other
        // services never see.
        if (startBackgroundServices)
        {
            AddAgentObservability(services, configuration);
            services.AddHostedService(sp => sp.GetRequiredService<DaemonBackgroundTaskJournal>());
            services.AddHostedService(sp => sp.GetRequiredService<BackgroundCommandService>());
            services.AddHostedService(sp => sp.GetRequiredService<ManagedExecutionEnvironmentService>());
            services.AddHostedService(sp => sp.GetRequiredService<ManagedCliProxyRuntime>());
            services.AddHostedService(sp => sp.GetRequiredService<BackgroundWatchService>());
        }
        services.AddSingleton<WebRtcScreenServer>();
        services.AddSingleton<HeadlessNativeAppRegistry>();
        services.AddSingleton<ScreenRelayStreamManager>();
        services.AddSingleton<MediaStreamManager>();
        services.AddSingleton<NativeDesktopAppCatalog>();
        services.AddSingleton<BrowserSessionManager>();
        // Registers IHttpClientFactory and the default unnamed client.
        services.AddHttpClient();
        services.AddHttpClient(
            "CliProxyClient",
            client => client.Timeout = TimeSpan.FromMinutes(10));
        // The built-in provider registry is created on first resolution, with the local model
        // runtime passed into the transport catalog. The adapter registry and the WASM
        // materializer both resolve this same instance.
        services.AddSingleton<IContributionRegistry<IDramenexLlmProvider>>(sp =>
            new BuiltInLlmContributionRegistry(
                BuiltInLlmTransportCatalog.Create(
                    localLiteRtRuntime: sp.GetRequiredService<ILocalLiteRtRuntime>())));
        // GetService returns null when no middleware pipeline factory is registered. With
        // background services off, this method registers none, so AdapterRegistry then receives
        // null unless another registration supplies one.
        services.AddSingleton(sp => new AdapterRegistry(
            sp.GetRequiredService<IContributionRegistry<IDramenexLlmProvider>>(),
            sp.GetService<IMessageMiddlewarePipelineFactory>()));
        if (startBackgroundServices)
        {
            // The middleware server client is a typed HTTP client whose requests pass through
            // ServerAuthRefreshHandler, which is registered in AddDaemonServerAuthClients. Because
            // TryAddSingleton is used, a factory registered earlier is kept.
            services.AddHttpClient<
                Dramenex.Daemon.Api.InstalledMessageMiddlewareServerClient>()
                .AddHttpMessageHandler<Dramenex.Daemon.Api.ServerAuthRefreshHandler>();
            services.TryAddSingleton<IMessageMiddlewarePipelineFactory>(sp => new Dramenex.Daemon.Api.ServerMessageMiddlewarePipelineFactory(
                sp.GetRequiredService<Dramenex.Daemon.Api.InstalledMessageMiddlewareServerClient>()));
        }

        // Installed WASM modules are read from the modules folder under the daemon home, with a
        // capability broker for that home. Their contributions go into the shared LLM provider
        // registry.
        services.TryAddSingleton(sp => new InstalledWasmContributionMaterializer(
            new InstalledWasmContributionOptions
            {
                ModulesRoot = Path.Combine(paths.HomeDir, "modules"),
                Broker = ExtensionCapabilityBrokers.ForHome(paths.HomeDir),
            },
            sp.GetRequiredService<IContributionRegistry<IDramenexLlmProvider>>(),
            null));
        // The coordinator interface maps to the same materializer instance rather than to a new
        // one.
        services.TryAddSingleton<IInstalledWasmContributionCoordinator>(sp =>
            sp.GetRequiredService<InstalledWasmContributionMaterializer>());
        if (startBackgroundServices)
        {
            // TryAddEnumerable skips this hosted service if that implementation type is already
            // registered as an IHostedService, so repeated calls do not start it twice.
            services.TryAddEnumerable(ServiceDescriptor.Singleton<
                Microsoft.Extensions.Hosting.IHostedService,
                InstalledWasmContributionHostedService>());
        }

        // These clients are registered in every mode. The gated middleware client above depends on
        // the handler they register.
        AddDaemonServerAuthClients(services);


        // The native worker host gets the same flag and decides on its own whether to add
        // background services.
        ExecutionNativeWorkerServices.AddExecutionNativeWorkerHost(
            services,
            configuration,
            startBackgroundServices);

        services.AddHttpClient<VendorAuthenticator>();

        services.AddHttpClient<InfraHealthDetector>();
        services.AddHttpClient<DaemonStatusInspector>();

        services.AddHttpClient<SignalingInvitationApiClient>();
        // The tunnel services use AddHostedService<T>, so each one gets its own instance rather
        // than a shared singleton.
        if (startBackgroundServices)
        {
            services.AddHostedService<ProtectedTunnelHostedService>();
            services.AddHostedService<PairedProtectedTunnelHostedService>();
        }

        // Several parsers share one service type. Resolving IEnumerable<IImportSourceParser>
        // yields all three in this order, while resolving a single IImportSourceParser yields the
        // last one, CursorParser.
        services.AddSingleton<IImportSourceParser, ClaudeCodeParser>();
        services.AddSingleton<IImportSourceParser, CodexParser>();
        services.AddSingleton<IImportSourceParser, CursorParser>();
        services.AddSingleton<SessionImporter>();
        // The LLM hook is optional. GetService gives null when no ILlmDistillHook is registered,
        // and this method registers none, so the extractor then receives null.
        services.AddSingleton<IDistillExtractor>(sp =>
            new HeuristicDistillExtractor(sp.GetService<ILlmDistillHook>()));
        services.AddSingleton<DistillOrchestrator>();

        services.AddSingleton<ICryptoProvider, SodiumCryptoProvider>();

        return services;
    }

    /// <summary>
    /// Registers the clients that call the server through ServerAuthRefreshHandler.
    /// ServerAuthTokenSource is a singleton, so every client shares one token source instance.
    /// </summary>
    internal static IServiceCollection AddDaemonServerAuthClients(this IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);

        services.AddSingleton<ServerAuthTokenSource>();
        // The handler is transient because IHttpClientFactory builds a fresh delegating handler
        // for each client pipeline, and one handler instance cannot sit in more than one pipeline.
        services.AddTransient<ServerAuthRefreshHandler>();
        // ServerApiClient's primary handler does not follow redirects and keeps no cookie
        // container. As a result, 3xx responses reach the caller, and no cookies are stored or
        // sent automatically.
        services.AddHttpClient<ServerApiClient>()
            .ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
            })
            .AddHttpMessageHandler<ServerAuthRefreshHandler>();
        services.AddHttpClient<SessionApiClient>()
            .AddHttpMessageHandler<ServerAuthRefreshHandler>();
        // Named clients are looked up by these exact strings through
        // IHttpClientFactory.CreateClient. A mismatched name gets an unconfigured client without
        // the auth handler.
        services.AddHttpClient("CodeAgentSessionHost")
            .AddHttpMessageHandler<ServerAuthRefreshHandler>();
        services.AddHttpClient<ResumableSessionResolver>()
            .AddHttpMessageHandler<ServerAuthRefreshHandler>();
        services.AddHttpClient("ProjectMemoryStore")
            .AddHttpMessageHandler<ServerAuthRefreshHandler>();
        services.AddHttpClient("ProjectIntelligenceMarkdownArtifactReporter")
            .AddHttpMessageHandler<ServerAuthRefreshHandler>();
        services.AddHttpClient("ProjectIntelligenceDecisionReporter")
            .AddHttpMessageHandler<ServerAuthRefreshHandler>();
        services.AddHttpClient("ProjectIntelligenceReleaseReporter")
            .AddHttpMessageHandler<ServerAuthRefreshHandler>();
        services.AddHttpClient("BackgroundWatchService")
            .AddHttpMessageHandler<ServerAuthRefreshHandler>();
        services.AddHttpClient("MachineSocket")
            .AddHttpMessageHandler<ServerAuthRefreshHandler>();
        services.AddHttpClient("AccountNotificationEmitter")
            .AddHttpMessageHandler<ServerAuthRefreshHandler>();
        services.AddHttpClient("DaemonBackgroundTaskJournal")
            .AddHttpMessageHandler<ServerAuthRefreshHandler>();
        services.AddHttpClient("ManagedExecutionEnvironmentService")
            .AddHttpMessageHandler<ServerAuthRefreshHandler>();
        return services;
    }

    private static void AddAgentObservability(
        IServiceCollection services,
        IConfiguration configuration)
    {
        // Traces come from the Dramenex.CodeAgent activity source and metrics from the meter of
        // the same name, both tagged with the service name dramenex-daemon.
        var openTelemetry = services.AddOpenTelemetry()
            .ConfigureResource(resource => resource.AddService("dramenex-daemon"))
            .WithTracing(builder => builder.AddSource("Dramenex.CodeAgent"))
            .WithMetrics(builder => builder.AddMeter("Dramenex.CodeAgent"));
        // An OTLP exporter is added only when OTEL_EXPORTER_OTLP_ENDPOINT has a non-blank
        // configuration value. The second WithTracing and WithMetrics calls add the exporter to
        // the same providers.
        if (!string.IsNullOrWhiteSpace(configuration["OTEL_EXPORTER_OTLP_ENDPOINT"]))
        {
            openTelemetry.WithTracing(builder => builder.AddOtlpExporter())
                .WithMetrics(builder => builder.AddOtlpExporter());
        }
    }

    /// <summary>
    /// Registers the full core with background services on, then runs StubDaemonHost through
    /// DramenexDaemonWorker.
    /// </summary>
    public static IServiceCollection AddDramenexStubDaemonHost(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Same wiring as AddDramenexDaemonHost except for the host implementation.
        services.AddDramenexDaemonCore(configuration);
        services.AddSingleton<IDaemonHost, StubDaemonHost>();
        services.AddHostedService<DramenexDaemonWorker>();
        return services;
    }
}
