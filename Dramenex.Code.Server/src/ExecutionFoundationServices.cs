/*
 * Registers, as container singletons, the services behind native execution: source access and the
 * gateway authorizer, work-plan storage, isolation proofs, result storage, reuse and retention,
 * admission with start-cleanup, and a hosted cleanup service. Almost every registration goes
 * through TryAdd, so a service the host registered before this call keeps the host's version. Many
 * concrete singletons are also exposed under several interfaces through factories that resolve the
 * concrete type, so each interface yields the same instance. Factories run only at first
 * resolution, so a dependency registered lower down is still available. Some dependencies resolved
 * here are not registered by this method, so the host must add them to the container.
 */
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Daemon;
using Dramenex.Daemon.Sessions.Isolation;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Dramenex.Code.Server;

/// <summary>
/// Static extension holder; its only state is the storage identity constant shared by the result
/// consumer and result authorities.
/// </summary>
internal static class ExecutionFoundationServices
{
    /// <summary>
    /// Public storage identity for the controller-owned execution-result lineage.
    /// </summary>
    internal const string StorageIdentity = "dramenex-execution-results-v1";

    /// <summary>
    /// Returns the same collection for chaining. runtimeHome anchors the default key ring,
    /// source-preparation and source-hosting locations. When configuration is null, every options
    /// type keeps its defaults and the key ring uses the runtimeHome location.
    /// </summary>
    public static IServiceCollection AddExecutionFoundation(this IServiceCollection services, string runtimeHome, IConfiguration? configuration = null)
    {
        // Checked before any registration, so a null, empty or whitespace runtimeHome throws with
        // the collection unchanged.
        ArgumentException.ThrowIfNullOrWhiteSpace(runtimeHome);
        services.TryAddSingleton<ExecutionEnvironmentWorkerReportStore>();
        services.TryAddSingleton<WorkflowVNextStore>();
        // Ensures IOptions of this type can be resolved even when no configuration is supplied.
        services.AddOptions<ExecutionNativeHostPolicyOptions>();
        if (configuration is not null)
        {
            // Binds the ExecutionNativeHostPolicy section on top of the defaults; this happens
            // only when configuration was passed.
            services.Configure<ExecutionNativeHostPolicyOptions>(configuration.GetSection(
                "ExecutionNativeHostPolicy"));
        }
        // An earlier host registration of this interface wins over this default.
        services.TryAddSingleton<IExecutionNativeHostTargetPolicyAuthority, ConfiguredExecutionNativeHostTargetPolicyAuthority>();
        services.TryAddSingleton<ExecutionNativePublishedPermissionAuthority>();
        services.TryAddSingleton<ExecutionNativeSourcePreparationReceiptStore>();
        services.TryAddSingleton<ExecutionNativeSourcePreparationContextAuthority>();
        services.TryAddSingleton<IExecutionNativePublishedWorkPlanRuntimeEvidenceAuthority, ExecutionNativePublishedWorkPlanRuntimeEvidenceAuthority>();
        services.TryAddSingleton<IExecutionNativeWorkPlanQualificationAuthority, ExecutionNativePublishedWorkPlanQualificationAuthority>();
        services.TryAddSingleton<IExecutionSourceCurrentPlannerRequestedSourceAuthority, ExecutionSourcePublishedRequestedRevisionAuthority>();
        services.TryAddSingleton<IExecutionSourceRequestAuthority, ExecutionSourceCurrentScopeAuthority>();
        // Options consumed by the anonymous gateway authorizer built in the factory just below.
        services.AddOptions<ExecutionSourceAnonymousGatewayOptions>();
        if (configuration is not null)
            services.Configure<ExecutionSourceAnonymousGatewayOptions>(configuration.GetSection("ExecutionSourceGateway"));
        // The key ring directory is chosen at first resolution, so a bad configured path fails
        // then, not at registration.
        services.TryAddSingleton(sp =>
        {
            // Returns null when the key is absent, which selects the runtimeHome default.
            var configured = configuration?["ExecutionSourceGateway:KeyRingPath"];
            string directory;
            if (configured is not null)
            {
                // A relative value such as keys/gateway is rejected, so the key location never
                // depends on the process working directory.
                if (!Path.IsPathFullyQualified(configured))
                    throw new InvalidOperationException("ExecutionSourceGateway:KeyRingPath must be a fully qualified path.");
                // Normalizes the accepted path, folding segments such as "..".
                directory = Path.GetFullPath(configured);
            }
            else
            {
                // With runtimeHome /srv/app this gives /srv/app/execution-source-gateway/keys.
                directory = Path.Combine(Path.GetFullPath(runtimeHome), "execution-source-gateway", "keys");
            }
            // Keys persist in the chosen directory, and the fixed application name isolates this
            // provider's protected payloads from other applications' keys.
            var provider = DataProtectionProvider.Create(new DirectoryInfo(directory), builder => builder.SetApplicationName("Dramenex.ExecutionSourceGateway.v1"));
            return new ExecutionSourceAnonymousGatewayAuthorizer(
                provider,
                sp.GetRequiredService<IOptions<ExecutionSourceAnonymousGatewayOptions>>());
        });
        // Forwards to the concrete authorizer so the interface and the class share one instance
        // and one key ring.
        services.TryAddSingleton<IExecutionSourceGitGatewayAuthorizer>(sp => sp.GetRequiredService<ExecutionSourceAnonymousGatewayAuthorizer>());
        // Default only; a host registration of this interface made earlier replaces it.
        services.TryAddSingleton<IExecutionSourceCredentialAuthority, DenyExecutionSourceCredentialAuthority>();
        services.TryAddSingleton<IExecutionSourceCredentialBroker, ExecutionSourceCredentialBroker>();
        // Also needs the authorizer's GatewayOrigin, so resolving this forces the key ring factory
        // above to run first.
        services.TryAddSingleton(sp => new ExecutionSourceRepositoryAuthority(
            sp.GetRequiredService<IDbContextFactory<CellDbContext>>(),
            sp.GetRequiredService<IExecutionSourceRequestAuthority>(),
            sp.GetRequiredService<IExecutionSourceCredentialBroker>(),
            sp.GetRequiredService<IExecutionSourceGitGatewayAuthorizer>(),
            sp.GetRequiredService<ExecutionSourceAnonymousGatewayAuthorizer>().GatewayOrigin));
        // Same repository authority instance, also used as the optional resolver for source
        // hosting.
        services.TryAddSingleton<IExecutionSourceRepositoryAccessResolver>(sp => sp.GetRequiredService<ExecutionSourceRepositoryAuthority>());
        services.AddOptions<ExecutionSourceHttpGatewayOptions>();
        // Binds the nested ExecutionSourceGateway:Transport section.
        if (configuration is not null)
            services.Configure<ExecutionSourceHttpGatewayOptions>(
                configuration.GetSection(
                    "ExecutionSourceGateway" +
                    ":Transport"));
        // Reads the options Value once when built; the gateway keeps that snapshot for its
        // lifetime.
        services.TryAddSingleton(sp => new ExecutionSourceHttpGateway(
            sp.GetRequiredService<IOptions<ExecutionSourceHttpGatewayOptions>>().Value));
        services.TryAddSingleton<ExecutionSourceAnonymousGatewayLiveAuthority>();
        // One work-plan store backs the five resolver interfaces registered next.
        services.TryAddSingleton<ExecutionNativeWorkPlanStore>();
        services.TryAddSingleton<IExecutionNativeWorkPlanResolver>(sp =>
            sp.GetRequiredService<ExecutionNativeWorkPlanStore>());
        services.TryAddSingleton<IExecutionNativeTerminalEvidenceWorkPlanResolver>(sp =>
            sp.GetRequiredService<ExecutionNativeWorkPlanStore>());
        services.TryAddSingleton<IExecutionNativeSealedEvidenceWorkPlanResolver>(sp =>
            sp.GetRequiredService<ExecutionNativeWorkPlanStore>());
        services.TryAddSingleton<IExecutionNativeCancellationStatusWorkPlanResolver>(sp =>
            sp.GetRequiredService<ExecutionNativeWorkPlanStore>());
        services.TryAddSingleton<IExecutionNativeCancellationCompletionWorkPlanResolver>(sp =>
            sp.GetRequiredService<ExecutionNativeWorkPlanStore>());
        services.TryAddSingleton<ExecutionNativeLiveScopeDaemonClient>();
        services.TryAddSingleton<IExecutionNativeLiveScopeObserver, ExecutionNativeLiveScopeDaemonObserver>();
        // The coordinator and its interface share one instance.
        services.TryAddSingleton<ExecutionNativeControllerRecoveryCoordinator>();
        services.TryAddSingleton<IExecutionNativeControllerRecovery>(sp =>
            sp.GetRequiredService<ExecutionNativeControllerRecoveryCoordinator>());
        services.TryAddSingleton<ExecutionNativeRetainedMaintenanceCoordinator>();
        services.TryAddSingleton<IExecutionNativeRetainedMaintenanceCoordinator>(sp =>
            sp.GetRequiredService<ExecutionNativeRetainedMaintenanceCoordinator>());
        services.TryAddSingleton<ExecutionNativeWorkflowCommandPlanner>();
        // Gets runtimeHome exactly as passed, not normalized to a full path.
        services.TryAddSingleton<IExecutionNativeSourcePreparationCoordinator>(sp =>
            new ExecutionNativeSourcePreparationCoordinator(
                sp.GetRequiredService<ExecutionNativeSourcePreparationContextAuthority>(),
                sp.GetRequiredService<ExecutionNativeSourcePreparationReceiptStore>(),
                sp.GetRequiredService<DaemonControlRouter>(),
                runtimeHome));
        // Built by hand so runtimeHome and the result store can be supplied; the result store
        // comes from the result authority's property registered further down.
        services.TryAddSingleton(sp => new ExecutionNativeWorkflowCommandDispatcher(
            sp.GetRequiredService<ExecutionNativeWorkflowCommandPlanner>(),
            sp.GetRequiredService<IExecutionNativeSourcePreparationCoordinator>(),
            sp.GetRequiredService<DurableExecutionStore>(),
            sp.GetRequiredService<ExecutionNativeWorkPlanStore>(),
            sp.GetRequiredService<ExecutionGrantService>(),
            sp.GetRequiredService<DaemonControlRouter>(),
            runtimeHome,
            sp.GetRequiredService<ExecutionResultStore>()));
        // One capability authority instance is forwarded below to three workflow-run capability
        // interfaces.
        services.TryAddSingleton<ExecutionNativeWorkflowCapabilityAuthority>();
        // Casts whichever IDurableNativeExecutionAuthority is registered; an implementation
        // lacking this interface fails with InvalidCastException when resolved.
        services.TryAddSingleton<IExecutionNativeStartedIsolationProofAuthority>(sp =>
            (IExecutionNativeStartedIsolationProofAuthority)sp.GetRequiredService<IDurableNativeExecutionAuthority>());
        services.TryAddSingleton<ExecutionNativeStartedIsolationProofReader>();
        services.TryAddSingleton<IExecutionNativeStartedIsolationProofReader>(sp =>
            sp.GetRequiredService<ExecutionNativeStartedIsolationProofReader>());
        services.TryAddSingleton<ExecutionNativeStartedIsolationProofStore>();
        services.TryAddSingleton<IExecutionNativeStartedIsolationProofStore>(sp =>
            sp.GetRequiredService<ExecutionNativeStartedIsolationProofStore>());
        services.TryAddSingleton<IWorkflowRunNativeWorkCapabilityAuthority>(sp =>
            sp.GetRequiredService<ExecutionNativeWorkflowCapabilityAuthority>());
        services.TryAddSingleton<IWorkflowRunNativeWorkContinuationCapabilityAuthority>(sp =>
            sp.GetRequiredService<ExecutionNativeWorkflowCapabilityAuthority>());
        services.TryAddSingleton<IWorkflowRunNativeWorkTerminalEvidenceCapabilityAuthority>(sp =>
            sp.GetRequiredService<ExecutionNativeWorkflowCapabilityAuthority>());
        // Takes the shared storage identity constant alongside the isolation proof reader.
        services.TryAddSingleton<ExecutionResultConsumerCapabilityAuthority>(sp =>
            new ExecutionResultConsumerCapabilityAuthority(
                sp.GetRequiredService<IDbContextFactory<CellDbContext>>(),
                sp.GetRequiredService<CellCoordinationStore>(),
                sp.GetRequiredService<IExecutionNativeWorkPlanResolver>(),
                sp.GetRequiredService<WorkflowVNextCodeArtifactStore>(),
                StorageIdentity,
                sp.GetRequiredService<IExecutionNativeStartedIsolationProofReader>()));
        services.TryAddSingleton<IWorkflowRunResultConsumerCapabilityAuthority>(sp =>
            sp.GetRequiredService<ExecutionResultConsumerCapabilityAuthority>());
        services.TryAddSingleton<ExecutionResultConsumerService>();
        services.TryAddSingleton<CellExecutionArtifactCollectionReceiptRepository>();
        services.TryAddSingleton<CellExecutionResultReferenceRepository>();
        // Receives the code artifact store and proof store as named optional arguments.
        services.TryAddSingleton(sp => new ExecutionNativeArtifactCollector(
            sp.GetRequiredService<IDbContextFactory<CellDbContext>>(),
            sp.GetRequiredService<IExecutionNativeWorkPlanResolver>(),
            sp.GetRequiredService<IDurableNativeExecutionAuthority>(),
            sp.GetRequiredService<ExecutionGrantService>(),
            sp.GetRequiredService<CellExecutionArtifactCollectionReceiptRepository>(),
            codeArtifactStore: sp.GetRequiredService<WorkflowVNextCodeArtifactStore>(),
            proofStore: sp.GetRequiredService<IExecutionNativeStartedIsolationProofStore>()));
        // The collector instance also acts as the foundation artifact attestor.
        services.TryAddSingleton<IExecutionFoundationArtifactAttestor>(sp =>
            sp.GetRequiredService<ExecutionNativeArtifactCollector>());
        services.TryAddSingleton<ExecutionFoundationWorkflowAuthority>();
        services.TryAddSingleton<IExecutionWorkPreflightAuthority, ExecutionNativeWorkPreflightAuthority>();
        // Default durable native authority; it is also the object cast to the proof authority
        // interface above.
        services.TryAddSingleton<IDurableNativeExecutionAuthority, ExecutionNativeCurrentAuthority>();
        // Resolves the attestor with GetService, which yields null only when no attestor is
        // registered.
        services.TryAddSingleton(sp => new ExecutionFoundationResultAuthority(
            sp.GetRequiredService<IDbContextFactory<CellDbContext>>(),
            sp.GetRequiredService<IExecutionWorkPreflightAuthority>(),
            sp.GetRequiredService<WorkflowVNextCodeArtifactStore>(),
            StorageIdentity,
            sp.GetService<IExecutionFoundationArtifactAttestor>(),
            sp.GetRequiredService<IExecutionNativeWorkPlanResolver>(),
            sp.GetRequiredService<IExecutionNativeStartedIsolationProofStore>()));
        // Registers the WorkAuthority property under its declared type, so its lifetime follows
        // the parent result authority.
        services.TryAddSingleton(sp => sp.GetRequiredService<ExecutionFoundationResultAuthority>().WorkAuthority);
        services.TryAddSingleton<IExecutionResultProducerAuthority>(sp => sp.GetRequiredService<DurableExecutionWorkAuthority>());
        // The result authority itself serves as collector authority, reuse authority and output
        // lifecycle authority.
        services.TryAddSingleton<ITrustedExecutionArtifactCollectorAuthority>(sp => sp.GetRequiredService<ExecutionFoundationResultAuthority>());
        services.TryAddSingleton(sp => sp.GetRequiredService<ExecutionFoundationResultAuthority>().ArtifactAdmissionAuthority);
        // This property is the result store that the command dispatcher resolves.
        services.TryAddSingleton(sp => sp.GetRequiredService<ExecutionFoundationResultAuthority>().ResultStore);
        services.TryAddSingleton<IExecutionResultReuseAuthority>(sp => sp.GetRequiredService<ExecutionFoundationResultAuthority>());
        services.TryAddSingleton<IExecutionOutputLifecycleAuthority>(sp => sp.GetRequiredService<ExecutionFoundationResultAuthority>());
        services.TryAddSingleton<ExecutionResultReuseService>();
        services.TryAddSingleton<ExecutionResultReferenceStore>();
        // Retention planning runs on the output lifecycle authority with a fixed 30-day policy.
        services.TryAddSingleton(sp => new ExecutionResultRetentionPlanner(
            sp.GetRequiredService<IExecutionOutputLifecycleAuthority>(),
            new ExecutionResultRetentionPolicy(TimeSpan.FromDays(30))));
        services.TryAddSingleton<ExecutionNativeAdmissionLeaseBinding>();
        // Hosters normally register the explicit trust decision; foundation-only
        // composition enforces admission.
        services.TryAdd(ServiceDescriptor.Singleton(new ExecutionNativeAdmissionComposition(AdmissionEnforced: true)));
        // When admission is not enforced, the lease binding, pin producer and start-cleanup
        // coordinator are passed as null and never resolved, so they need not be resolvable.
        services.TryAddSingleton(sp =>
        {
            var composition = sp.GetRequiredService<ExecutionNativeAdmissionComposition>();
            var binding = composition.AdmissionEnforced
                ? sp.GetRequiredService<ExecutionNativeAdmissionLeaseBinding>()
                : null;
            var adapter = new DurableNativeExecutionStoreAdapter(
                sp.GetRequiredService<DurableExecutionStore>(),
                sp.GetRequiredService<DurableExecutionWorkAuthority>(),
                sp.GetRequiredService<IDurableNativeExecutionAuthority>(),
                binding,
                composition.AdmissionEnforced
                    ? sp.GetRequiredService<IExecutionNativeAtStartCleanupPinProducer>()
                    : null,
                composition.AdmissionEnforced
                    ? sp.GetRequiredService<IExecutionNativeAtStartCleanupCoordinator>()
                    : null,
                sp.GetRequiredService<IExecutionNativeStartedIsolationProofStore>(),
                sp.GetService<ILogger<DurableNativeExecutionStoreAdapter>>());
            // Guards against the adapter deriving a different admission mode from its arguments
            // than the composition requested; the mismatch surfaces at first resolution.
            if (adapter.AdmissionEnforced != composition.AdmissionEnforced)
                throw new InvalidOperationException("Native admission composition does not match the durable store adapter.");
            return adapter;
        });
        services.TryAddSingleton<IExecutionNativeMachineBindingQualificationResolver, ExecutionNativeMachineBindingQualificationResolver>();
        // Both daemon clients wrap the shared DaemonControlRouter.
        services.TryAddSingleton<IExecutionNativeProcessTerminationDaemonClient>(sp =>
            new ExecutionNativeProcessTerminationDaemonClient(
                sp.GetRequiredService<DaemonControlRouter>()));
        services.TryAddSingleton<IExecutionNativeOwnedProcessTerminationReceiptAuthority, ExecutionNativeProcessTerminationReceiptAuthority>();
        services.TryAddSingleton<IExecutionNativeAtStartCleanupDaemonClient>(sp =>
            new ExecutionNativeAtStartCleanupDaemonClient(
                sp.GetRequiredService<DaemonControlRouter>()));
        services.TryAddSingleton<ExecutionNativeAtStartCleanupCoordinator>();
        services.TryAddSingleton<IExecutionNativeAtStartCleanupCoordinator>(sp =>
            sp.GetRequiredService<ExecutionNativeAtStartCleanupCoordinator>());
        // Exposes the adapter, with its admission checks, as the durable native store.
        services.TryAddSingleton<IDurableNativeExecutionStore>(sp =>
            sp.GetRequiredService<DurableNativeExecutionStoreAdapter>());
        services.TryAddSingleton<ExecutionFoundationInvocationStore>();
        // Passes three method groups bound to the single workflow authority instance, so the input
        // authority calls back into that shared object.
        services.TryAddSingleton(sp =>
        {
            var workflow = sp.GetRequiredService<ExecutionFoundationWorkflowAuthority>();
            return new ExecutionWorkerInputAuthority(
                sp.GetRequiredService<IWorkflowRunCapabilityAuthority>(),
                workflow.IsWorkflowGrantCurrentAsync,
                workflow.ResolveCurrentWorkIdentityAuthorityAsync,
                workflow.ResolveWorkerTargetAsync);
        });
        services.TryAddSingleton<IExecutionWorkerAdmissionAuthority, ExecutionNativeAdmissionAuthority>();
        // Requires the registered admission authority to also implement the pin producer;
        // otherwise resolution throws. The adapter resolves this only when admission is enforced.
        services.TryAddSingleton<IExecutionNativeAtStartCleanupPinProducer>(sp =>
            sp.GetRequiredService<IExecutionWorkerAdmissionAuthority>() as IExecutionNativeAtStartCleanupPinProducer
            ?? throw new InvalidOperationException(
                "Admission-enforced native execution requires the authoritative start-cleanup pin producer."));
        services.TryAddSingleton<IExecutionNativeAdmissionGrantResolver, ExecutionNativeAdmissionGrantResolver>();
        services.TryAddSingleton<ExecutionWorkerAdmission>();
        // Sources live under the full runtimeHome path plus execution; the repository resolver is
        // optional via GetService.
        services.TryAddSingleton(sp => new ExecutionFoundationSourceHosting(
            Path.Combine(Path.GetFullPath(runtimeHome), "execution"),
            sp.GetService<IExecutionSourceRepositoryAccessResolver>()));
        services.TryAddSingleton<ExecutionFoundationRuntime>();
        // AddHostedService adds through TryAddEnumerable, so calling this method again does not
        // start a second cleanup service.
        services.AddHostedService<ExecutionNativeAdmissionCleanupService>();
        return services;
    }
}
