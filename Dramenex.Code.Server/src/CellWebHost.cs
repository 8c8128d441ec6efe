/*
 * Builds the ASP.NET Core web application for this process. It resolves and exports a home
 * directory, prepares the cell database and JWT key material, and registers services in the
 * container. It then forwards data-store and analytics change events to control-event
 * invalidations, installs the CORS, authentication and authorization middleware, and maps the HTTP
 * and SignalR endpoints. When DRAMENEX_MCP_TOOL_GROUP is "memory", a much smaller worker app is
 * built and returned early instead. CellHostOptions.WithDaemon adds daemon services and endpoints,
 * and ServeWebUi serves a static UI with an HTML fallback. The remaining static helpers decide
 * which CORS origins are accepted and locate and serve the browser sandbox bundle with a
 * containment check.
 */
using System.Linq;
using System.Text.Json;
using Dramenex.Analytics.Db;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.ControlPlane;
using Dramenex.Code.Server;
using Dramenex.Code.Server.Git;
using Dramenex.Code.Server.Push;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Hosting;
using Dramenex.Extensions.Abstractions.Git;
using Dramenex.Extensions.Broker;
using Dramenex.Extensions.Abstractions.Registry;
using Dramenex.Extensions.Abstractions.Storage;
using Dramenex.PlatformServices.Update;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using McpRegistryProposer = Dramenex.ServiceCatalog.McpRegistryProposer;

namespace Dramenex.Code.Server;

public static class CellWebHost
{
    /// <summary>
    /// Name of the second CORS policy, used only by the browser sandbox download routes. Unlike the
    /// default policy it does not allow credentials, and it uses IsAllowedCorsOrigin, so it also
    /// admits the literal origin "null".
    /// </summary>
    internal const string SandboxRuntimeCorsPolicy = "dramenex-sandbox-runtime";

    /// <summary>
    /// The order of steps matters. The home directory is resolved first because it exports
    /// DRAMENEX_HOME_DIR. Database bootstrap runs before registration. Every registration must
    /// precede builder.Build(), and middleware is added before routes. The returned app has not
    /// been started; the caller runs it.
    /// </summary>
    public static WebApplication Build(string[] args, CellHostOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var builder = WebApplication.CreateBuilder(args);

        // Every later path (database, key ring, registries, artifact store) is derived from this
        // absolute path. The directory exists once this returns.
        var homeDir = ResolveHomeDir();
        var memoryMcpWorker = IsMemoryMcpWorker();
        // An ES256 private key in the environment takes precedence. The persistent key ring under
        // the home directory is only resolved when this variable is null, empty or whitespace.
        // Otherwise jwtKeyRing stays null and the device-auth settings fall back to environment
        // variables.
        var jwtSigningKey = Environment.GetEnvironmentVariable("DRAMENEX_AUTH_ES256_PRIVATE_KEY")?.Trim();
        var jwtKeyRing = string.IsNullOrWhiteSpace(jwtSigningKey)
            ? ServerJwtKeyResolver.ResolvePersistentRing(homeDir)
            : null;
        // The options are resolved in both modes, but only the full cell bootstraps the database.
        // The worker reaches the same options through configureDeviceAuth and
        // AddDramenexCellDatabase.
        var cellOptions = CellDatabaseOptions.Resolve(homeDir);
        if (!memoryMcpWorker)
        {
            // Runs before any service is registered, so the database schema is in place before
            // anything built from the container can use it.
            CellDatabaseBootstrap.Ensure(cellOptions);
            // Build is synchronous, so these async startup steps are blocked on with
            // GetAwaiter().GetResult(). Each must finish, or throw and abort the build, before the
            // next step starts.
            new ProductInstallAuthority(cellOptions)
                .ReconcileStartupAsync(homeDir)
                .GetAwaiter()
                .GetResult();
            new ProviderApplicationGrantStore(cellOptions)
                .SeedLegacyCompatibilityGrantsAsync(homeDir)
                .GetAwaiter()
                .GetResult();
            // Local approvals of user MCP servers are signed with this key (mcp-local-approval.key).
            LocalApprovalKey.LoadOrCreate(homeDir);
        }
        // Registered in both modes, because this line runs before the worker branch returns.
        builder.Services.AddDramenexCellDatabase(cellOptions);
        // This delegate is not run here. The options system invokes it when DeviceAuthOptions is
        // first read, so the blocking HostInstanceIdentity call below happens then. Both build
        // paths pass the same delegate, so the worker and the full cell get identical auth
        // settings.
        Action<DeviceAuthOptions> configureDeviceAuth = deviceAuth =>
        {
            // Each setting prefers the key ring and falls back to the environment. With the
            // environment key set, no ring exists and the key id chain ends in the literal
            // "auth-v3-external" when DRAMENEX_AUTH_ES256_KEY_ID is also unset.
            deviceAuth.JwtSigningKeyPkcs8 = jwtKeyRing?.ActivePrivateKeyPkcs8 ?? jwtSigningKey;
            deviceAuth.JwtSigningKeyId = jwtKeyRing?.ActiveKeyId
                ?? Environment.GetEnvironmentVariable("DRAMENEX_AUTH_ES256_KEY_ID")?.Trim()
                ?? "auth-v3-external";
            deviceAuth.ServerIdentity = jwtKeyRing?.ServerIdentity
                ?? Environment.GetEnvironmentVariable("DRAMENEX_SERVER_IDENTITY")?.Trim();
            deviceAuth.SignalingRoomKey = jwtKeyRing?.SignalingRoomKey
                ?? Environment.GetEnvironmentVariable("DRAMENEX_SIGNALING_ROOM_KEY")?.Trim();
            // No ring value exists for the signaling endpoint, so it comes only from the
            // environment and stays null when the variable is unset.
            deviceAuth.SignalingEndpoint = Environment.GetEnvironmentVariable("DRAMENEX_SIGNALING_ENDPOINT")?.Trim();
            // Only the exact string "1", after trimming, enables this flag. Values such as "true"
            // or "yes" leave it false.
            deviceAuth.EnableExactPeerTransport = string.Equals(
                Environment.GetEnvironmentVariable("DRAMENEX_ENABLE_EXACT_PEER_TRANSPORT")?.Trim(),
                "1",
                StringComparison.Ordinal);
            // ParseDpopAllowedOrigins throws on any malformed entry. A bad variable therefore
            // surfaces when the options are first resolved, not at this line.
            deviceAuth.DpopAllowedOrigins = ParseDpopAllowedOrigins(
                Environment.GetEnvironmentVariable("DRAMENEX_DPOP_ALLOWED_ORIGINS"));
            if (jwtKeyRing is not null)
            {
                // The ring's SPKI verification keys are copied into a new dictionary with an
                // ordinal comparer, so key-id lookups are case-sensitive. Without a ring this
                // property is not assigned here.
                deviceAuth.JwtVerificationKeysSpki = jwtKeyRing.VerificationKeysSpki
                    .ToDictionary(
                        static entry => entry.Key,
                        static entry => entry.Value,
                        StringComparer.Ordinal);
            }
            deviceAuth.DatabasePath = cellOptions.DatabasePath;
            // This is a blocking call to an async method, made inside the options callback. It
            // runs once, when the options value is first built.
            deviceAuth.HostInstanceId = HostInstanceIdentity
                .GetOrCreateAsync(homeDir)
                .GetAwaiter()
                .GetResult();
            // Any provider other than Postgres maps to "sqlite". The Postgres connection string is
            // passed through in either case.
            deviceAuth.DatabaseProvider = cellOptions.Provider == CellDatabaseProviderKind.Postgres ? "postgres" : "sqlite";
            deviceAuth.DatabaseConnectionString = cellOptions.PostgresConnectionString;
        };

        // Worker mode leaves here. None of the registrations below, including analytics, CORS,
        // middleware or web UI, apply to it.
        if (memoryMcpWorker)
        {
            return BuildMemoryMcpWorker(builder, homeDir, configureDeviceAuth);
        }

        // Analytics is optional. Any exception from resolving, bootstrapping or registering it is
        // logged to stderr and the build continues. Code further down checks for the write queue
        // with GetService rather than requiring it.
        try
        {
            var analyticsOpts = AnalyticsDatabaseOptions.Resolve(homeDir);
            AnalyticsDatabaseBootstrap.Ensure(analyticsOpts);
            builder.Services.AddDramenexAnalyticsDatabase(analyticsOpts);
            builder.Services.AddSingleton<AnalyticsScopeResolver>();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[analytics] init failed (analytics disabled, non-fatal): {ex.Message}");
        }

        // These two registries are constructed immediately with the home directory, not lazily by
        // the container.
        builder.Services.AddSingleton(new InstalledLlmProviderRegistry(homeDir, true));
        builder.Services.AddSingleton(new InstalledStorageProviderRegistry(homeDir));
        builder.Services.AddSingleton<GitHubGitProvider>();
        builder.Services.AddSingleton<GitLabGitProvider>();
        builder.Services.AddSingleton<InstalledGitProviderInvocationContextAccessor>();
        // The factory wraps the root service provider, so installed git providers are created per
        // descriptor on demand. They use the shared contribution invoker and invocation-context
        // accessor singletons.
        builder.Services.AddSingleton(sp => new InstalledWasmGitProviderFactory(
            homeDir,
            sp.GetRequiredService<IInstalledContributionInvoker>(),
            sp.GetRequiredService<InstalledGitProviderInvocationContextAccessor>()));
        // The registry receives the two built-in providers in a fixed order, GitHub then GitLab.
        // It also receives a callback that delegates any other descriptor to the
        // installed-provider factory.
        builder.Services.AddSingleton(sp => new InstalledGitProviderRegistry(
            homeDir,
            new IDramenexGitProvider[]
            {
                sp.GetRequiredService<GitHubGitProvider>(),
                sp.GetRequiredService<GitLabGitProvider>(),
            },
            installedProviderFactory: descriptor => sp.GetRequiredService<InstalledWasmGitProviderFactory>()
                .Create(descriptor)));
        // Adapters are keyed by the strings "builtin.git.github/github" and
        // "builtin.git.gitlab/gitlab". Register returns the registry itself, which lets the calls
        // chain.
        builder.Services.AddSingleton(_ => new GitProviderAuthorizationRegistry()
            .Register(
                "builtin.git.github/github",
                new GitHubAuthorizationAdapter())
            .Register(
                "builtin.git.gitlab/gitlab",
                new GitLabAuthorizationAdapter()));
        builder.Services.AddSingleton<GitProviderAccountService>();
        builder.Services.AddSingleton(sp => new LocalPgVectorMemoryStore(
            homeDir,
            sp.GetRequiredService<ILogger<LocalPgVectorMemoryStore>>()));
        // WithDaemon is passed into the sidecar service, so its behaviour can differ between cell
        // and code-server roles.
        builder.Services.AddSingleton(sp => new CorePgliteSidecarHostedService(
            homeDir,
            options.WithDaemon,
            sp.GetRequiredService<ILogger<CorePgliteSidecarHostedService>>()));
        // The hosted service is resolved from the singleton rather than added with
        // AddHostedService<T>. This way the instance the host starts and the instance injected
        // elsewhere are the same object. The same forwarding pattern repeats for the other hosted
        // singletons below.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<CorePgliteSidecarHostedService>());
        // These named HttpClient registrations only configure names for IHttpClientFactory; no
        // custom handlers or timeouts are attached to them.
        builder.Services.AddHttpClient("AccountMemoryService");
        builder.Services.AddHttpClient("Dramenex.StorageProviders");
        // The storage contribution registry is created from the built-in defaults when first
        // resolved. StorageAdapterRegistry wraps that same instance.
        builder.Services.AddSingleton<IContributionRegistry<IDramenexStorageProvider>>(_ =>
            BuiltInStorageContributionRegistry.CreateDefault());
        builder.Services.AddSingleton(sp => new StorageAdapterRegistry(
            sp.GetRequiredService<IContributionRegistry<IDramenexStorageProvider>>()));
        builder.Services.AddSingleton<UpdateStatusService>();
        // The local data store combines the snapshot store with the three provider registries and
        // the home directory.
        builder.Services.AddSingleton(sp => new BundledLocalDataStore(
            sp.GetRequiredService<CellSnapshotStore>(),
            homeDir,
            sp.GetRequiredService<InstalledLlmProviderRegistry>(),
            sp.GetRequiredService<InstalledStorageProviderRegistry>(),
            sp.GetRequiredService<InstalledGitProviderRegistry>()));
        // Forwarding the interface to the concrete singleton means callers of either type share
        // one store and one EntityChanged event.
        builder.Services.AddSingleton<IMachineBoundIntegrationAccountStore>(sp =>
            sp.GetRequiredService<BundledLocalDataStore>());
        builder.Services.AddSingleton<AccountMemoryService>();
        builder.Services.AddSingleton<MemoryReceiptReconciliationService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<MemoryReceiptReconciliationService>());
        builder.Services.AddSingleton<CellCoordinationStore>();
        // SignalR is configured with the JSON hub protocol; its hub is mapped at /hubs/control
        // further down.
        builder.Services.AddSignalR().AddJsonProtocol();
        // This replaces the default handler that the authorization middleware calls to turn an
        // authorization result into a response.
        builder.Services.AddSingleton<Microsoft.AspNetCore.Authorization.IAuthorizationMiddlewareResultHandler, CellAuthorizationResultHandler>();
        builder.Services.AddSingleton<ControlEventPublisher>();
        builder.Services.AddSingleton<ControlConnectionRegistry>();
        builder.Services.AddSingleton<BackgroundTaskStore>();
        builder.Services.AddSingleton<DurableExecutionStore>();
        // Execution foundation services are added with the home directory and the builder's
        // configuration, which at this point does not yet include the daemon sources added in the
        // WithDaemon branch.
        builder.Services.AddExecutionFoundation(homeDir, builder.Configuration);
        builder.Services.AddSingleton<DomainEventStore>();
        builder.Services.AddSingleton<ProjectIntelligenceStore>();
        builder.Services.AddSingleton<ProjectIntelligencePublicationService>();
        builder.Services.AddSingleton<ProjectIntelligenceProcessService>();
        builder.Services.AddSingleton<ProjectIntelligenceWorkflowService>();
        builder.Services.AddSingleton<ProjectIntelligenceMaintenanceService>();
        builder.Services.AddSingleton<ProjectIntelligenceProjectStateService>();
        builder.Services.AddSingleton<ProjectIntelligenceReadGrantService>();
        builder.Services.AddSingleton<ProjectIntelligenceSessionExecutionGrantService>();
        builder.Services.AddSingleton<ProjectIntelligenceGrantRenewalService>();
        builder.Services.AddSingleton<SessionDigestCandidateClaimStore>();
        builder.Services.AddSingleton<WorkflowCatalogStore>();
        builder.Services.AddSingleton<WorkflowVNextInputAuthorityFactory>();
        builder.Services.AddSingleton<WorkflowVNextWorkspaceFoldersService>();
        builder.Services.AddSingleton<WorkflowVNextStore>();
        builder.Services.AddSingleton<WorkflowVNextMafGraphRunner>();
        builder.Services.AddSingleton<WorkflowVNextRunCancellationSignals>();
        builder.Services.AddSingleton<IWorkflowVNextHumanTaskNodeExecutor, WorkflowVNextHumanTaskNodeExecutor>();
        // Resolve() runs now, at registration time, so the runtime options are read once when the
        // host is built.
        builder.Services.AddSingleton(WorkflowVNextTypeScriptRuntimeOptions.Resolve());
        builder.Services.AddHostedService<WorkflowVNextTypeScriptHostReadinessService>();
        builder.Services.AddSingleton<WorkflowVNextRunDispatcher>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<WorkflowVNextRunDispatcher>());
        builder.Services.AddSingleton<SandboxedTypeScriptRuntime>();
        // Compiled workflow code artifacts are kept under the home directory in
        // "workflow-code-artifacts".
        builder.Services.AddSingleton(new WorkflowVNextCodeArtifactStore(Path.Combine(homeDir, "workflow-code-artifacts")));
        builder.Services.AddSingleton<WorkflowVNextTypeScriptToolchain>();
        // The interface resolves to the toolchain singleton. The compiler seen through the
        // interface and the concrete toolchain therefore share state.
        builder.Services.AddSingleton<IWorkflowVNextTypeScriptCompiler>(sp =>
            sp.GetRequiredService<WorkflowVNextTypeScriptToolchain>());
        builder.Services.AddSingleton<WorkflowVNextTypeScriptPublication>();
        builder.Services.AddSingleton<WorkflowVNextTypeScriptRuntime>();
        builder.Services.AddSingleton<IWorkflowVNextTypeScriptRuntime>(sp =>
            sp.GetRequiredService<WorkflowVNextTypeScriptRuntime>());
        builder.Services.AddSingleton<WorkflowStateStore>();
        builder.Services.AddSingleton<ExecutionEnvironmentStore>();
        // Three providers are registered for the same interface. Resolving
        // IEnumerable<IExecutionTargetProvider> yields all of them in this order (host, sandbox,
        // browser). Resolving a single IExecutionTargetProvider yields the last one registered.
        builder.Services.AddSingleton<IExecutionTargetProvider, HostExecutionTargetProvider>();
        builder.Services.AddSingleton<IExecutionTargetProvider, SandboxExecutionTargetProvider>();
        builder.Services.AddSingleton<IExecutionTargetProvider, BrowserExecutionTargetProvider>();
        builder.Services.AddSingleton<ExecutionTargetRegistry>();
        builder.Services.AddSingleton<WorkflowVNextRunCapabilityAuthority>();
        builder.Services.AddSingleton<IWorkflowRunCapabilityAuthority>(sp =>
            sp.GetRequiredService<WorkflowVNextRunCapabilityAuthority>());
        builder.Services.AddSingleton<WorkflowVNextSessionAdmissionService>();
        builder.Services.AddSingleton<RemoteDaemonControlBroker>();
        builder.Services.AddSingleton<DaemonControlRouter>();
        // Runtime options are built directly from the home directory rather than from
        // configuration.
        builder.Services.AddSingleton(new WorkflowRuntimeOptions(homeDir));
        // These interface bindings connect workflow execution to machine-level services: gateway,
        // MCP inventory, MCP collection observer, MCP invoker and session spawner.
        builder.Services.AddSingleton<IWorkflowMachineGateway, DaemonWorkflowMachineGateway>();
        builder.Services.AddSingleton<IWorkflowMcpInventory, MachineWorkflowMcpInventory>();
        builder.Services.AddSingleton<IMcpCollectionObserver, MachineMcpCollectionObserver>();
        builder.Services.AddSingleton<IWorkflowMcpInvoker, MachineWorkflowMcpInvoker>();
        builder.Services.AddSingleton<IWorkflowSessionSpawner, MachineWorkflowSessionSpawner>();
        builder.Services.AddSingleton<WorkflowRunExecutor>();
        builder.Services.AddSingleton<WorkflowTriggerRuntime>();
        builder.Services.AddSingleton<WorkflowRunDispatcher>();
        // The run dispatcher is both injectable and started by the host, using the same forwarding
        // pattern as above.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<WorkflowRunDispatcher>());
        builder.Services.AddSingleton<WorkflowVNextProviderDispatcher>();
        builder.Services.AddSingleton<WorkflowVNextLlmNodeExecutor>();
        builder.Services.AddSingleton<IWorkflowVNextLlmNodeExecutor>(sp =>
            sp.GetRequiredService<WorkflowVNextLlmNodeExecutor>());
        builder.Services.AddSingleton<WorkflowVNextSdkActionExecutor>();
        builder.Services.AddSingleton<WorkflowVNextHttpCredentialService>();
        builder.Services.AddSingleton<IWorkflowVNextSdkActionExecutor>(sp =>
            sp.GetRequiredService<WorkflowVNextSdkActionExecutor>());
        builder.Services.AddSingleton<WorkflowVNextScheduleDispatcher>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<WorkflowVNextScheduleDispatcher>());
        builder.Services.AddSingleton<WorkflowVNextEventSourceCatalog>();
        builder.Services.AddSingleton<WorkflowVNextSubworkflowExecutor>();
        builder.Services.AddSingleton<IWorkflowVNextSubworkflowNodeExecutor>(sp =>
            sp.GetRequiredService<WorkflowVNextSubworkflowExecutor>());
        builder.Services.AddSingleton<WorkflowVNextEventNodeExecutor>();
        builder.Services.AddSingleton<IWorkflowVNextEventNodeExecutor>(sp =>
            sp.GetRequiredService<WorkflowVNextEventNodeExecutor>());
        builder.Services.AddSingleton<WorkflowVNextControlNodeExecutor>();
        builder.Services.AddSingleton<IWorkflowVNextControlNodeExecutor>(sp =>
            sp.GetRequiredService<WorkflowVNextControlNodeExecutor>());
        builder.Services.AddSingleton<WorkflowVNextHumanTaskNodeExecutor>();
        builder.Services.AddSingleton<IWorkflowVNextHumanTaskNodeExecutor>(sp =>
            sp.GetRequiredService<WorkflowVNextHumanTaskNodeExecutor>());
        builder.Services.AddSingleton<WorkflowVNextHumanTaskNotificationDispatcher>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<WorkflowVNextHumanTaskNotificationDispatcher>());
        builder.Services.AddSingleton<WorkflowVNextMcpObserver>();
        builder.Services.AddSingleton<WorkflowVNextServiceSupervisorHost>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<WorkflowVNextServiceSupervisorHost>());
        builder.Services.AddSingleton<WorkflowVNextExtensionEventDispatcher>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<WorkflowVNextExtensionEventDispatcher>());
        builder.Services.AddSingleton<WorkflowVNextAgentEventSubscriptionService>();
        builder.Services.AddSingleton<IWorkflowVNextAgentEventGateway, WorkflowVNextAgentEventGateway>();
        builder.Services.AddSingleton<WorkflowVNextAgentEventDispatcher>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<WorkflowVNextAgentEventDispatcher>());
        builder.Services.AddSingleton<ExtensionEventSubscriptionMaterializer>();
        // The publisher is given the domain event store, the cell DbContext factory and the
        // control event publisher. Extension events can therefore be persisted and pushed to
        // control connections.
        builder.Services.AddSingleton<IExtensionEventPublisher>(sp =>
            new ExtensionEventPublisher(
                sp.GetRequiredService<DomainEventStore>(),
                sp.GetRequiredService<IDbContextFactory<CellDbContext>>(),
                sp.GetRequiredService<ControlEventPublisher>()));
        // The broker for this home is created and wired with the event publisher and subscription
        // observer before it is returned. Every consumer therefore receives an already-wired
        // broker. Resolving it also resolves those two dependencies.
        builder.Services.AddSingleton<IExtensionCapabilityBroker>(sp =>
        {
            var broker = Dramenex.ServiceCatalog.ExtensionCapabilityBrokers.ForHome(homeDir);
            broker.SetEventPublisher(sp.GetRequiredService<IExtensionEventPublisher>());
            broker.SetSubscriptionObserver(sp.GetRequiredService<ExtensionEventSubscriptionMaterializer>());
            return broker;
        });
        // These composition helpers add their own registrations for installed WASM contributions,
        // background services and extension events, each rooted at the home directory.
        InstalledWasmContributionComposition.Add(builder.Services, homeDir);
        InstalledBackgroundServiceComposition.Add(builder.Services, homeDir);
        ExtensionEventComposition.Add(builder.Services, homeDir);
        builder.Services.AddSingleton<ExtensionEventAdministration>();
        // Host secrets are stored by a contribution secret store rooted at the home directory. The
        // account data and the MCP server service below share this singleton.
        builder.Services.AddSingleton<IHostSecretService>(_ => new HostContributionSecretStore(homeDir));
        builder.Services.AddSingleton<WorkflowVNextInputSecretService>();
        builder.Services.AddSingleton<Dramenex.ServiceCatalog.IInstalledPackageAccountData>(sp =>
            new InstalledPackageAccountData(
                sp.GetRequiredService<IDbContextFactory<CellDbContext>>(),
                sp.GetRequiredService<IHostSecretService>()));
        builder.Services.AddSingleton<IContributionValidateConfigurationGuest, RegistryValidateConfigurationGuest>();
        builder.Services.AddSingleton<IContributionSemanticValidator, HostContributionSemanticValidator>();
        // The OAuth broker for contributions is bound to UnavailableContributionOAuthBroker.
        builder.Services.AddSingleton<IContributionOAuthBroker, UnavailableContributionOAuthBroker>();
        builder.Services.AddSingleton(_ => new ContributionValidationLeaseStore());
        builder.Services.AddSingleton<ContributionDialectMigrator>();
        builder.Services.AddSingleton<IInstalledPackageDirectory>(_ => new InstalledPackageDirectory(homeDir));
        // Cell.Db cannot name this server-side store, so it is registered here with the broker,
        // the subscription materializer and the sidecar manager its side effects use.
        builder.Services.AddSingleton<IExtensionAccountGrantStore>(sp => new ExtensionAccountGrantStore(
            sp.GetRequiredService<IDbContextFactory<CellDbContext>>(),
            homeDir,
            sp.GetRequiredService<IExtensionCapabilityBroker>(),
            sp.GetRequiredService<ExtensionEventSubscriptionMaterializer>(),
            sp.GetService<IExtensionSidecarProcessManager>()));
        // The domain event store is passed through GetService, so resolution does not fail if it
        // is absent.
        builder.Services.AddSingleton(sp => new ExtensionCapabilityGrantService(
            sp.GetRequiredService<IInstalledPackageDirectory>(),
            sp.GetRequiredService<IExtensionAccountGrantStore>(),
            sp.GetService<DomainEventStore>()));
        builder.Services.AddSingleton<IWorkflowPublisherEventAuthority>(sp => new WorkflowPublisherEventAuthority(
            sp.GetRequiredService<IInstalledPackageDirectory>(),
            sp.GetRequiredService<IExtensionCapabilityBroker>()));
        builder.Services.AddSingleton(sp => new McpApprovalService(
            sp.GetRequiredService<IDbContextFactory<CellDbContext>>(),
            homeDir));
        // The registry proposer receives an optional registry client (null when none is
        // registered). Approval and git account services are passed by name.
        builder.Services.AddSingleton(sp => new UserMcpServerService(
            sp.GetRequiredService<IDbContextFactory<CellDbContext>>(),
            sp.GetRequiredService<IHostSecretService>(),
            new McpRegistryProposer(sp.GetService<Dramenex.ServiceCatalog.IMcpRegistryClient>()),
            homeDir,
            approvalService: sp.GetRequiredService<McpApprovalService>(),
            gitProviderAccounts: sp.GetRequiredService<GitProviderAccountService>()));
        builder.Services.AddSingleton<ContributionConfigurationService>();
        // Configuration migration recovery runs as its own hosted service. It is not forwarded
        // from a singleton, so it is only constructed by the host.
        builder.Services.AddHostedService<ContributionConfigurationMigrationRecoveryService>();
        builder.Services.AddSingleton<ContributionConfigurationLifecycleService>();
        // The rehydration service is given the broker, database, grant store and an optional
        // sidecar manager and logger. It is started by the host through the singleton forwarding
        // on the next line.
        builder.Services.AddSingleton(sp => new ExtensionBrokerRehydrationService(
            homeDir,
            sp.GetRequiredService<IExtensionCapabilityBroker>(),
            sp.GetRequiredService<IDbContextFactory<CellDbContext>>(),
            sp.GetRequiredService<IExtensionAccountGrantStore>(),
            sp.GetService<IExtensionSidecarProcessManager>(),
            sp.GetService<ILogger<ExtensionBrokerRehydrationService>>()));
        builder.Services.AddHostedService(sp => sp.GetRequiredService<ExtensionBrokerRehydrationService>());
        builder.Services.AddSingleton<ExtensionEventDispatcher>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<ExtensionEventDispatcher>());
        // These two hosted services are created only by the host and are not injectable elsewhere.
        builder.Services.AddHostedService<BackgroundTaskRetentionService>();
        builder.Services.AddHostedService<DurableExecutionLeaseService>();
        builder.Services.AddSingleton<ProviderCredentialLeaseService>();
        builder.Services.AddSingleton<ManagedCliProxyAccountService>();
        // The "LlmAccountStatus" client times out after 20 seconds and does not follow redirects.
        // A 3xx response reaches the caller as is.
        builder.Services.AddHttpClient("LlmAccountStatus", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(20);
        }).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { AllowAutoRedirect = false });
        builder.Services.AddSingleton<LlmAccountStatusService>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<LlmAccountStatusService>());
        builder.Services.AddSingleton<MachineExecutionGrantAuthorizer>();
        builder.Services.AddSingleton<PairingLanBeaconStore>();
        // Device auth is registered with the deferred delegate defined above.
        builder.Services.AddDramenexDeviceAuth(configureDeviceAuth);
        builder.Services.AddSingleton<DpopBindingVerifier>();
        // Reading IOptions<DeviceAuthOptions>.Value here runs configureDeviceAuth if nothing has
        // yet, so resolving RelayContractOptions can throw on a malformed DPoP origin list.
        builder.Services.AddSingleton(sp => new RelayContractOptions(
            sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<DeviceAuthOptions>>().Value.DpopAllowedOrigins));
        builder.Services.AddSingleton<IInstalledApplicationLaunchResolver, InstalledProductLaunchResolver>();
        builder.Services.AddSingleton<IInstalledPackageDigestLookup>(_ =>
            new ModuleInstallPackageDigestLookup(homeDir));
        builder.Services.AddSingleton<IPackageDigestAuthority>(sp =>
            new BrokerPackageDigestAuthority(sp.GetRequiredService<IExtensionCapabilityBroker>()));
        // The activation evaluator captures cellOptions directly, alongside four services resolved
        // from the container.
        builder.Services.AddSingleton<IApplicationActivationEvaluator>(sp =>
            new ApplicationActivationEvaluator(
                cellOptions,
                sp.GetRequiredService<IInstalledApplicationRegistry>(),
                sp.GetRequiredService<IInstalledPackageDigestLookup>(),
                sp.GetRequiredService<IAppEntitlementStore>(),
                sp.GetRequiredService<IPackageDigestAuthority>()));
        builder.Services.AddSingleton<ProductionContributionInvoker>();
        // The push sender is chosen when first resolved, not at build time. A non-blank
        // DRAMENEX_PUSH_GATEWAY_URL selects HttpPushSender with its own HttpClient; otherwise
        // NullPushSender is used.
        builder.Services.AddSingleton<Dramenex.Code.Server.Push.IPushSender>(sp =>
            !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DRAMENEX_PUSH_GATEWAY_URL"))
                ? new Dramenex.Code.Server.Push.HttpPushSender(new HttpClient(), sp.GetRequiredService<ILogger<Dramenex.Code.Server.Push.HttpPushSender>>())
                : new Dramenex.Code.Server.Push.NullPushSender(sp.GetRequiredService<ILogger<Dramenex.Code.Server.Push.NullPushSender>>()));
        // Both policies allow any header and method and decide origins with a predicate called per
        // request, so the configured-origins variable is reread on each check. The default policy,
        // applied by UseCors to endpoints without an explicit policy, adds AllowCredentials and
        // therefore uses the variant that rejects "null".
        builder.Services.AddCors(cors =>
        {
            cors.AddDefaultPolicy(policy =>
                policy.AllowAnyHeader().AllowAnyMethod().SetIsOriginAllowed(IsAllowedCredentialedCorsOrigin)
                    .AllowCredentials());
            cors.AddPolicy(SandboxRuntimeCorsPolicy, policy =>
                policy.AllowAnyHeader().AllowAnyMethod().SetIsOriginAllowed(IsAllowedCorsOrigin));
        });
        // Without the daemon, DramenexPaths for the home directory is registered here. In daemon
        // mode this is skipped and the home directory is handed to AddDramenexDaemonCore instead.
        if (!options.WithDaemon)
        {
            builder.Services.AddSingleton(DramenexPaths.ForHomeDir(homeDir));
        }
        builder.Services.AddSingleton<BundledLocalMachineCredentialRegistry>();
        if (options.WithDaemon)
        {
            // The configuration sources have to be added before AddDramenexDaemonCore reads
            // builder.Configuration.
            CellDramenexOptionsConfiguration.AddSources(builder.Configuration, Environment.GetEnvironmentVariables());
            // Unless a server URL is configured, the daemon services of this process reach the cell
            // at its own first address from the start.
            if (string.IsNullOrWhiteSpace(builder.Configuration["Dramenex:ServerUrl"]) && builder.Configuration["urls"] is { Length: > 0 } urls)
                builder.Configuration["Dramenex:ServerUrl"] = CellDaemonHostedService.LoopbackUrl(urls.Split(';')[0]);
            builder.Services.AddHostedService<CoreMcpMemoryHostedService>();
            builder.Services.AddDramenexDaemonCore(builder.Configuration, homeDir: homeDir);
            builder.Services.AddSingleton<BundledLocalMachineEnrollmentService>();
            builder.Services.AddSingleton<CellDaemonHostedService>();
            // One CellDaemonHostedService instance serves as the runtime-demand interface and as
            // the hosted service, so demand signals reach the running daemon host.
            builder.Services.AddSingleton<ICellDaemonRuntimeDemand>(services => services.GetRequiredService<CellDaemonHostedService>());
            builder.Services.AddHostedService(services => services.GetRequiredService<CellDaemonHostedService>());
            // The workbench queue services are registered only with the daemon. Their endpoints
            // are likewise mapped only in that mode further down.
            builder.Services.AddSingleton<WorkbenchSessionLaunchFence>();
            builder.Services.AddSingleton<IWorkbenchQueueSessionLauncher, WorkbenchQueueSessionLauncher>();
            builder.Services.AddSingleton<WorkbenchQueueDispatcher>();
            builder.Services.AddHostedService(services => services.GetRequiredService<WorkbenchQueueDispatcher>());
            builder.Services.AddHostedService<CellPresenceHeartbeatService>();
            builder.Services.AddHostedService<DesktopUpdateMonitor>();
        }
        if (memoryMcpWorker)
        {
            LanvedorMcpMemoryServer.AddServices(builder.Services, homeDir);
        }

        // After Build the container is fixed. The two GetRequiredService calls construct the
        // publisher and the local data store, and their dependencies, now rather than on first
        // request.
        var app = builder.Build();
        var controlEvents = app.Services.GetRequiredService<ControlEventPublisher>();
        var localData = app.Services.GetRequiredService<BundledLocalDataStore>();
        // Every persisted mutation invalidates its account. With an invalidation topic, that topic
        // gets entityId and reason. Without one, the "entities" topic also receives entityType.
        // The tasks are discarded without awaiting, so the mutation path is not delayed and their
        // failures are not observed here.
        localData.EntityChanged += mutation =>
        {
            if (mutation.InvalidationTopic is { } invalidationTopic)
                _ = controlEvents.InvalidateAccountAsync(
                    mutation.AccountId,
                    invalidationTopic,
                    new { entityId = mutation.EntityId, reason = "persisted-mutation" });
            else
                _ = controlEvents.InvalidateAccountAsync(
                    mutation.AccountId,
                    "entities",
                    new
                    {
                        entityType = mutation.EntityType,
                        entityId = mutation.EntityId,
                        reason = "persisted-mutation"
                    });
        };
        // GetService returns null when no write queue is registered. In that case no analytics
        // invalidation handler is attached.
        var analyticsQueue = app.Services.GetService<Dramenex.Analytics.Db.AnalyticsWriteQueue>();
        if (analyticsQueue is not null)
        {
            // Each persisted batch sends one "analytics" invalidation per account id it lists. For
            // example, ids [a, b] produce two calls, fire-and-forget like the handler above.
            analyticsQueue.BatchPersisted += accountIds =>
            {
                foreach (var accountId in accountIds)
                    _ = controlEvents.InvalidateAccountAsync(accountId, "analytics", new { reason = "batch-persisted" });
            };
        }

        // Middleware runs in registration order. CORS comes first so preflight requests are
        // answered before authentication. WebSockets come before the SignalR hub, and the three
        // custom middlewares run before authorization.
        app.UseCors();
        app.UseWebSockets();
        BrowserSessionBffMiddleware.Use(app);
        DpopProofMiddleware.Use(app);
        ControlHubAuthenticationMiddleware.Use(app);
        // Authorization runs after them, so [Authorize] and RequireAuthorization see the user they set.
        app.UseAuthorization();
        // For any path under /downloads/browser-sandbox, OnStarting sets the headers just before
        // the response is sent, after the endpoint has run. They therefore also apply to 404
        // responses. COEP require-corp with COOP same-origin gives the cross-origin isolation that
        // browsers require for SharedArrayBuffer.
        app.Use(async (context, next) =>
        {
            // StartsWithSegments matches "/downloads/browser-sandbox" and its sub-paths but not
            // "/downloads/browser-sandboxes".
            if (context.Request.Path.StartsWithSegments("/downloads/browser-sandbox"))
            {
                context.Response.OnStarting(() =>
                {
                    context.Response.Headers["Cross-Origin-Resource-Policy"] = "cross-origin";
                    context.Response.Headers["Cross-Origin-Embedder-Policy"] = "require-corp";
                    context.Response.Headers["Cross-Origin-Opener-Policy"] = "same-origin";
                    return Task.CompletedTask;
                });
            }

            await next();
        });

        // The health response reports "dramenex-cell"/"cell" with the daemon and
        // "dramenex-server"/"code-server" without it.
        app.MapGet("/v1/system/health", () => Results.Ok(new
        {
            ok = true,
            service = options.WithDaemon ? "dramenex-cell" : "dramenex-server",
            role = options.WithDaemon ? "cell" : "code-server"
        }));
        AndroidLiteRtEndpoints.Map(app);
        LocalLiteRtEndpoints.MapRoutes(app);
        // The bundle root is resolved once at build time. When it is null the download routes are
        // still mapped and answer with a browser_sandbox_bundle_missing 404.
        var browserSandboxBundleRoot = ResolveBrowserSandboxBundleRoot(builder.Environment.ContentRootPath);
        MapBrowserSandboxDownloads(app, browserSandboxBundleRoot);
        BundledLocalRuntime.MapRoutes(
            app,
            homeDir,
            localData,
            app.Services.GetRequiredService<InstalledLlmProviderRegistry>(),
            app.Services.GetRequiredService<InstalledStorageProviderRegistry>(),
            app.Services.GetRequiredService<CellCoordinationStore>(),
            app.Services.GetRequiredService<ExecutionEnvironmentStore>(),
            controlEvents);
        LlmAccountStatusEndpoints.MapRoutes(app);
        RealtimeEndpoints.MapRoutes(app);
        BackgroundTaskEndpoints.MapRoutes(app);
        DurableExecutionEndpoints.MapRoutes(app);
        ExecutionFoundationEndpoints.MapRoutes(app);
        DomainEventEndpoints.MapRoutes(app);
        ProjectIntelligenceEndpoints.MapRoutes(app);
        ProjectIntelligenceGrantRenewalEndpoints.Map(app);
        ProjectIntelligenceMaintenanceEndpoints.MapRoutes(app);
        // Mapped only with the daemon, matching the WorkbenchQueueDispatcher registration above.
        if (options.WithDaemon)
        {
            WorkbenchQueueEndpoints.MapRoutes(app);
        }
        ProjectIntelligenceEndpoints.MapProjectStateRoutes(app);
        ExtensionEventAdminEndpoints.MapRoutes(app);
        ContributionConfigurationEndpoints.MapRoutes(app);
        ExtensionCapabilityGrantEndpoints.MapRoutes(app);
        UserMcpServerEndpoints.MapRoutes(app);
        GitProviderEndpoints.MapRoutes(app);
        BundledLocalRuntime.MapGitOperationRoutes(app, homeDir);
        SuiteInventoryEndpoints.MapRoutes(app);
        WorkflowProviderAccessEndpoints.MapRoutes(app);
        SuiteSharedEndpoints.MapRoutes(app);
        WorkflowEndpoints.MapRoutes(app);
        WorkflowVNextEndpoints.MapRoutes(app);
        ExecutionEnvironmentEndpoints.MapRoutes(app);
        ExecutionEnvironmentWorkerReportEndpoints.MapRoutes(app);
        ExecutionNativeMachineEndpoints.MapRoutes(app);
        ExecutionNativeSourcePreparationEndpoints.MapRoutes(app);
        ExecutionSourceAnonymousGatewayEndpoints.MapRoutes(app);
        ExecutionNativeArtifactEndpoints.MapRoutes(app);
        MobileUpdateEndpoints.MapRoutes(app);
        // CloseOnAuthenticationExpiration makes SignalR close a hub connection once its
        // authentication expires, instead of keeping it open on a stale identity.
        app.MapHub<ControlHub>("/hubs/control", static id =>
            id.CloseOnAuthenticationExpiration = true);
        UpdateStatusEndpoints.MapRoutes(app, app.Services.GetRequiredService<UpdateStatusService>(), controlEvents);
        ExtensionCatalogEndpoints.MapRoutes(app, homeDir);
        ExtensionContributionEndpoints.Map(app);
        MessageMiddlewareEndpoints.Map(app);
        DevelopmentExtensionInstallEndpoints.Map(app);
        DeviceAuthEndpoints.Map(app);
        // Enrollment and pairing routes exist only in daemon mode, where
        // BundledLocalMachineEnrollmentService is registered.
        if (options.WithDaemon)
        {
            BundledLocalMachineEnrollmentEndpoints.Map(app);
            BundledLocalDevTestPairingEndpoints.Map(app);
            PlayReviewPairingEndpoints.Map(app);
        }
        if (memoryMcpWorker)
        {
            LanvedorMcpMemoryServer.MapRoutes(app, homeDir);
        }
        // MapWebUi appends static-file middleware after everything above and adds a fallback
        // route. The fallback has the lowest route priority, so only paths no other endpoint
        // matches reach it.
        if (options.ServeWebUi) MapWebUi(app);

        // Startup log lines are prefixed with the role label, matching the health endpoint's
        // service name.
        Console.WriteLine($"[{(options.WithDaemon ? "dramenex-cell" : "dramenex-server")}] home={homeDir}");
        Console.WriteLine($"[{(options.WithDaemon ? "dramenex-cell" : "dramenex-server")}] cellDb={cellOptions.DatabasePath} provider={cellOptions.Provider}");
        Console.WriteLine($"[{(options.WithDaemon ? "dramenex-cell" : "dramenex-server")}] browserSandboxC2w={browserSandboxBundleRoot ?? "not found"}");
        if (options.WithDaemon)
        {
            Console.WriteLine("[dramenex-cell] daemon host: CellDaemonHostedService (membership runtimes)");
        }
        if (memoryMcpWorker)
            Console.WriteLine("[lanvedor-mcp-memory] worker mode: enabled at /lanvedor-mcp-memory");

        return app;
    }

    /// <summary>
    /// The worker registers only the control publisher, execution environment store, device auth
    /// and project intelligence grant services before adding the memory server. It uses the same
    /// device-auth delegate as the full cell, so it resolves the same auth settings. No database
    /// bootstrap, analytics or CORS policies are set up here.
    /// </summary>
    private static WebApplication BuildMemoryMcpWorker(
        WebApplicationBuilder builder,
        string homeDir,
        Action<DeviceAuthOptions> configureDeviceAuth)
    {
        builder.Services.AddSignalR();
        builder.Services.AddSingleton<ControlEventPublisher>();
        builder.Services.AddSingleton<ExecutionEnvironmentStore>();
        builder.Services.AddDramenexDeviceAuth(configureDeviceAuth);
        builder.Services.AddSingleton<ProjectIntelligenceStore>();
        builder.Services.AddSingleton<ProjectIntelligenceReadGrantService>();
        builder.Services.AddSingleton<ProjectIntelligenceSessionExecutionGrantService>();
        builder.Services.AddSingleton<ProjectIntelligenceGrantRenewalService>();
        LanvedorMcpMemoryServer.AddServices(builder.Services, homeDir);

        // Routes are mapped only after Build, because MapRoutes needs the built WebApplication.
        var app = builder.Build();
        LanvedorMcpMemoryServer.MapRoutes(app, homeDir);

        Console.WriteLine($"[lanvedor-mcp-memory] home={homeDir}");
        Console.WriteLine("[lanvedor-mcp-memory] worker mode: MCP-only; shared cell database is read on demand.");
        return app;
    }

    /// <summary>
    /// Three routes share the sandbox CORS policy. Both manifest paths serve manifest.json from the
    /// bundle root, while every other c2w path is served from its htdocs folder. The literal
    /// c2w/manifest.json route is more specific than the catch-all, so it takes precedence.
    /// </summary>
    private static void MapBrowserSandboxDownloads(WebApplication app, string? bundleRoot)
    {
        app.MapGet("/downloads/browser-sandbox/manifest.json", () =>
                ServeBrowserSandboxFile(bundleRoot, "manifest.json"))
            .RequireCors(SandboxRuntimeCorsPolicy);

        app.MapGet("/downloads/browser-sandbox/c2w/manifest.json", () =>
                ServeBrowserSandboxFile(bundleRoot, "manifest.json"))
            .RequireCors(SandboxRuntimeCorsPolicy);

        // An empty or whitespace catch-all, as for "/downloads/browser-sandbox/c2w/", is served as
        // index.html.
        app.MapGet("/downloads/browser-sandbox/c2w/{**assetPath}", (string assetPath) =>
                ServeBrowserSandboxFile(
                    bundleRoot is null ? null : Path.Combine(bundleRoot, "htdocs"),
                    string.IsNullOrWhiteSpace(assetPath) ? "index.html" : assetPath))
            .RequireCors(SandboxRuntimeCorsPolicy);
    }

    /// <summary>
    /// A blank root yields a 404 with an error body. A path that leaves the root or names no
    /// existing file yields a plain 404. Range processing is enabled so clients can request partial
    /// content.
    /// </summary>
    private static IResult ServeBrowserSandboxFile(string? root, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(root))
            return Results.NotFound(new { error = "browser_sandbox_bundle_missing" });

        var path = ResolveContainedFilePath(root, relativePath);
        if (path is null)
            return Results.NotFound();

        return Results.File(
            path,
            contentType: GetBrowserSandboxContentType(path),
            enableRangeProcessing: true);
    }

    /// <summary>
    /// The relative path is normalized and kept only if it lies strictly inside the root and names
    /// an existing file. For example, root "/srv/b" and "../etc/x" resolve to "/srv/etc/x", which
    /// fails the prefix test and returns null.
    /// </summary>
    private static string? ResolveContainedFilePath(string root, string relativePath)
    {
        var fullRoot = Path.GetFullPath(root);
        var candidate = relativePath.Replace('/', Path.DirectorySeparatorChar);
        var fullPath = Path.GetFullPath(Path.Combine(fullRoot, candidate));
        // The trailing separator keeps a sibling such as "/srv/bundle2" from passing as inside
        // "/srv/bundle". It also means the root directory itself never matches.
        var rootWithSeparator = fullRoot.EndsWith(Path.DirectorySeparatorChar)
            ? fullRoot
            : fullRoot + Path.DirectorySeparatorChar;

        return fullPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase)
                && File.Exists(fullPath)
            ? fullPath
            : null;
    }

    /// <summary>
    /// DRAMENEX_CODE_SERVER_CORS_ORIGINS is read on every call, so changes to the process
    /// environment take effect without a rebuild.
    /// </summary>
    public static bool IsAllowedCorsOrigin(string? origin)
        => IsAllowedCorsOrigin(
            origin,
            Environment.GetEnvironmentVariable("DRAMENEX_CODE_SERVER_CORS_ORIGINS"));

    /// <summary>
    /// The only difference from IsAllowedCorsOrigin is rejecting the literal "null" (after
    /// trimming). For example, "null" is false here but true for the sandbox policy.
    /// </summary>
    public static bool IsAllowedCredentialedCorsOrigin(string? origin)
        => !string.Equals(origin?.Trim(), "null", StringComparison.Ordinal)
            && IsAllowedCorsOrigin(origin);

    internal static bool IsPackagedTauriOrigin(string? origin)
    {
        if (!Uri.TryCreate(origin?.Trim(), UriKind.Absolute, out var uri)
            || (!string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(uri.Host, "tauri.localhost", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        var hasTauriScheme = string.Equals(uri.Scheme, "tauri", StringComparison.OrdinalIgnoreCase);
        var hasPlatformHttpScheme = string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            || string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);

        return hasTauriScheme && string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase)
            || hasPlatformHttpScheme && string.Equals(uri.Host, "tauri.localhost", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// This is narrower than IsPackagedTauriOrigin: only the tauri scheme with host localhost
    /// passes, with any port or path.
    /// </summary>
    internal static bool IsTauriCustomSchemeOrigin(string? origin)
        => Uri.TryCreate(origin?.Trim(), UriKind.Absolute, out var uri)
            && string.Equals(uri.Scheme, "tauri", StringComparison.OrdinalIgnoreCase)
            && string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase);

    public static bool IsLoopbackHttpOrigin(string? origin)
    {
        if (!Uri.TryCreate(origin?.Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }

        var isHttp = string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            || string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        return isHttp && (uri.IsLoopback || IsLocalhostTldHost(uri.Host));
    }

    internal static bool IsAllowedCorsOrigin(string? origin, string? configuredOrigins)
    {
        if (string.IsNullOrWhiteSpace(origin))
        {
            return false;
        }

        var requestOrigin = origin.Trim();
        if (string.Equals(requestOrigin, "null", StringComparison.Ordinal))
        {
            return true;
        }
        if (IsConfiguredCorsOrigin(requestOrigin, configuredOrigins))
        {
            return true;
        }

        if (!Uri.TryCreate(requestOrigin, UriKind.Absolute, out var uri))
        {
            return false;
        }

        if (string.Equals(uri.Scheme, "tauri", StringComparison.OrdinalIgnoreCase))
        {
            return uri.IsLoopback || IsLocalhostTldHost(uri.Host);
        }

        return IsLoopbackHttpOrigin(requestOrigin);
    }

    /// <summary>
    /// The dot is required, so "notlocalhost" fails while "localhost" and "x.localhost" pass.
    /// Comparison ignores case.
    /// </summary>
    private static bool IsLocalhostTldHost(string host) =>
        string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
        || host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase);

    private static bool IsConfiguredCorsOrigin(string origin, string? configuredOrigins)
    {
        if (string.IsNullOrWhiteSpace(configuredOrigins))
        {
            return false;
        }

        var configured = configuredOrigins.Split(
            [',', ';', ' '],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        return configured.Any(candidate => string.Equals(candidate, origin, StringComparison.OrdinalIgnoreCase));
    }

    internal static List<string> ParseDpopAllowedOrigins(string? configuredOrigins)
    {
        if (string.IsNullOrWhiteSpace(configuredOrigins))
        {
            return [];
        }

        var origins = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var value in configuredOrigins.Split(
            [',', ';', ' '],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                || !string.IsNullOrEmpty(uri.UserInfo)
                || uri.AbsolutePath != "/"
                || !string.IsNullOrEmpty(uri.Query)
                || !string.IsNullOrEmpty(uri.Fragment))
            {
                throw new InvalidOperationException(
                    $"DRAMENEX_DPOP_ALLOWED_ORIGINS contains an invalid origin: {value}");
            }

            origins.Add(uri.GetLeftPart(UriPartial.Authority));
        }

        return [.. origins];
    }

    /// <summary>
    /// An explicit DRAMENEX_BROWSER_SANDBOX_C2W_ROOT is used only if it contains manifest.json;
    /// otherwise the search runs. Each of the three start directories is walked upward through at
    /// most eight levels (the start and seven parents). At each level the five layout names under
    /// "publish" are tried in order, and the first folder with a manifest wins.
    /// </summary>
    private static string? ResolveBrowserSandboxBundleRoot(string contentRoot)
    {
        var configuredRoot = Environment.GetEnvironmentVariable("DRAMENEX_BROWSER_SANDBOX_C2W_ROOT");
        if (!string.IsNullOrWhiteSpace(configuredRoot))
        {
            var configuredFullPath = Path.GetFullPath(configuredRoot.Trim());
            if (File.Exists(Path.Combine(configuredFullPath, "manifest.json")))
                return configuredFullPath;
        }

        foreach (var start in new[]
        {
            contentRoot,
            Directory.GetCurrentDirectory(),
            AppContext.BaseDirectory,
        })
        {
            var directory = new DirectoryInfo(Path.GetFullPath(start));
            // depth runs 0 to 7, and directory becomes null above the filesystem root, which ends
            // the walk early.
            for (var depth = 0;
                 directory is not null && depth < 8;
                 depth++, directory = directory.Parent)
            {
                foreach (var layoutFolder in new[]
                {
                    "dramenex-alpine-c2w",
                    "dramenex-alpine-mini-c2w",
                    "dramenex-debian-c2w",
                    "browser-sandbox-c2w-alpine",
                    "browser-sandbox-c2w",
                })
                {
                    var candidate = Path.Combine(directory.FullName, "publish", layoutFolder);
                    if (!File.Exists(Path.Combine(candidate, "manifest.json")))
                        continue;

                    return candidate;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The extension is lowercased, so ".WASM" maps like ".wasm". Any extension not listed is
    /// served as application/octet-stream.
    /// </summary>
    private static string GetBrowserSandboxContentType(string path)
        => Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".html" => "text/html; charset=utf-8",
            ".js" => "text/javascript; charset=utf-8",
            ".json" => "application/json; charset=utf-8",
            ".wasm" => "application/wasm",
            ".css" => "text/css; charset=utf-8",
            ".conf" => "text/plain; charset=utf-8",
            _ => "application/octet-stream",
        };

    /// <summary>
    /// Creates the home directory and exports DRAMENEX_HOME_DIR for the rest of the process and any
    /// child processes.
    /// </summary>
    internal static string ResolveHomeDir()
    {
        // GetFullPath makes the exported value absolute. CreateDirectory does nothing when the
        // directory already exists.
        var homeDir = Path.GetFullPath(DramenexPaths.Resolve().HomeDir);
        Directory.CreateDirectory(homeDir);
        Environment.SetEnvironmentVariable("DRAMENEX_HOME_DIR", homeDir);
        return homeDir;
    }

    /// <summary>
    /// The check ignores case, so "Memory" also selects worker mode. An unset variable selects the
    /// full cell.
    /// </summary>
    private static bool IsMemoryMcpWorker()
    {
        var toolGroup = Environment.GetEnvironmentVariable("DRAMENEX_MCP_TOOL_GROUP");
        return string.Equals(toolGroup, "memory", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// When no UI build is found, only a hint is logged and the API routes keep working.
    /// UseDefaultFiles must precede UseStaticFiles so that "/" is rewritten to the default file
    /// before static files try to serve it.
    /// </summary>
    private static void MapWebUi(WebApplication app)
    {
        var uiDirectory = ResolveWebUiDirectory();
        if (uiDirectory is null)
        {
            Console.WriteLine("[dramenex-cell] web UI: no build found. Set DRAMENEX_WEB_UI_DIR to the dramenex-code 'standalone/dist' export to serve the control surface. API endpoints are still active.");
            return;
        }

        var provider = new PhysicalFileProvider(uiDirectory);
        app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = provider });
        app.UseStaticFiles(new StaticFileOptions { FileProvider = provider });

        var indexPath = Path.Combine(uiDirectory, "index.html");
        if (File.Exists(indexPath))
        {
            // This gives client-side routing: any unmatched path outside /v1 returns index.html.
            // Unmatched /v1 paths get a bare 404 instead, so API callers never receive HTML. The
            // fallback is only added when index.html exists.
            app.MapFallback(async context =>
            {
                if (context.Request.Path.StartsWithSegments("/v1"))
                {
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    return;
                }

                context.Response.ContentType = "text/html";
                await context.Response.SendFileAsync(indexPath);
            });
        }

        Console.WriteLine($"[dramenex-cell] web UI: serving control surface from {uiDirectory}");
    }

    /// <summary>
    /// A configured DRAMENEX_WEB_UI_DIR wins if the directory exists, without an index.html check.
    /// Otherwise the search walks from the base directory up to the filesystem root with no depth
    /// limit. At each level it tries three candidates in order and requires index.html.
    /// </summary>
    private static string? ResolveWebUiDirectory()
    {
        var configured = Environment.GetEnvironmentVariable("DRAMENEX_WEB_UI_DIR");
        if (!string.IsNullOrWhiteSpace(configured) && Directory.Exists(configured.Trim()))
        {
            return Path.GetFullPath(configured.Trim());
        }

        var current = new DirectoryInfo(AppContext.BaseDirectory);
        while (current is not null)
        {
            var candidates = new[]
            {
                Path.Combine(current.FullName, "web-ui"),
                Path.Combine(current.FullName, "dramenex-code", "standalone", "dist"),
                Path.Combine(current.FullName, "standalone", "dist"),
            };

            foreach (var candidate in candidates)
            {
                if (Directory.Exists(candidate) && File.Exists(Path.Combine(candidate, "index.html")))
                {
                    return Path.GetFullPath(candidate);
                }
            }

            current = current.Parent;
        }

        return null;
    }
}
