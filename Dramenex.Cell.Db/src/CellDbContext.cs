/*
 * Entity Framework Core context for the cell database: it exposes one typed set per entity and
 * builds the model by calling a fixed series of Configure methods on the same ModelBuilder. Both
 * save paths first ask DomainEventOutbox whether the tracked changes carry pending cursors. If
 * none do, the save goes straight to the base context. Otherwise the context opens a transaction
 * only when none is active, has the outbox assign cursors, saves, and commits only the transaction
 * it opened. A transaction the caller already began is left for the caller to commit or roll back.
 */
using System.Threading;
using System.Threading.Tasks;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Cell.Db;

public sealed partial class CellDbContext : DbContext
{
    /// <summary>
    /// Options carry the provider and connection settings and are handed unchanged to DbContext;
    /// the constructor adds no state of its own.
    /// </summary>
    public CellDbContext(DbContextOptions<CellDbContext> options) : base(options) { }

    /// <summary>
    /// Each set property is expression-bodied, so there is no backing field: every access calls
    /// Set&lt;T&gt;() and gets the context's shared set for that entity type, which queries
    /// correctly only if OnModelCreating puts the type in the model.
    /// </summary>
    public DbSet<CellAccount> Accounts => Set<CellAccount>();
    public DbSet<CellAuthPrincipal> AuthPrincipals => Set<CellAuthPrincipal>();
    public DbSet<CellClientDevice> ClientDevices => Set<CellClientDevice>();
    public DbSet<CellMachineMembership> MachineMemberships => Set<CellMachineMembership>();
    public DbSet<CellExecutionEnvironment> ExecutionEnvironments => Set<CellExecutionEnvironment>();
    public DbSet<CellExecutionNativeProcessTerminationReceipt> ExecutionNativeProcessTerminationReceipts => Set<CellExecutionNativeProcessTerminationReceipt>();
    public DbSet<CellExecutionNativeAtStartCleanupReceipt> ExecutionNativeAtStartCleanupReceipts => Set<CellExecutionNativeAtStartCleanupReceipt>();
    public DbSet<CellExecutionNativeLiveScopeChallenge> ExecutionNativeLiveScopeChallenges => Set<CellExecutionNativeLiveScopeChallenge>();
    public DbSet<CellExecutionResourceOccupancy> ExecutionResourceOccupancies => Set<CellExecutionResourceOccupancy>();
    public DbSet<CellRefreshSession> RefreshSessions => Set<CellRefreshSession>();
    public DbSet<CellBrowserSession> BrowserSessions => Set<CellBrowserSession>();
    public DbSet<CellDevicePairing> DevicePairings => Set<CellDevicePairing>();
    public DbSet<CellMachinePairing> MachinePairings => Set<CellMachinePairing>();
    public DbSet<CellRecoveryCredential> RecoveryCredentials => Set<CellRecoveryCredential>();
    public DbSet<CellRecoveryChallenge> RecoveryChallenges => Set<CellRecoveryChallenge>();
    public DbSet<CellSecurityAuditEvent> SecurityAuditEvents => Set<CellSecurityAuditEvent>();
    public DbSet<CellSigningKey> SigningKeys => Set<CellSigningKey>();
    public DbSet<CellAuthSignatureNonce> AuthSignatureNonces => Set<CellAuthSignatureNonce>();
    public DbSet<CellProject> Projects => Set<CellProject>();
    public DbSet<CellWorkspace> Workspaces => Set<CellWorkspace>();
    public DbSet<CellSession> Sessions => Set<CellSession>();
    public DbSet<CellSessionMessage> SessionMessages => Set<CellSessionMessage>();
    public DbSet<CellUserKv> UserKv => Set<CellUserKv>();
    public DbSet<CellIntegrationAccount> IntegrationAccounts => Set<CellIntegrationAccount>();
    public DbSet<CellIntegrationPreference> IntegrationPreferences => Set<CellIntegrationPreference>();
    public DbSet<CellIntegrationAutoModel> IntegrationAutoModels => Set<CellIntegrationAutoModel>();
    public DbSet<CellBackgroundTask> BackgroundTasks => Set<CellBackgroundTask>();
    public DbSet<CellProjectWriterLease> ProjectWriterLeases => Set<CellProjectWriterLease>();
    public DbSet<CellLaunchWitness> LaunchWitnesses => Set<CellLaunchWitness>();
    public DbSet<CellExecutionGrant> ExecutionGrants => Set<CellExecutionGrant>();
    public DbSet<CellProviderCredentialLease> ProviderCredentialLeases => Set<CellProviderCredentialLease>();
    public DbSet<CellProjectIntelligenceReadGrant> ProjectIntelligenceReadGrants => Set<CellProjectIntelligenceReadGrant>();
    public DbSet<CellProjectIntelligenceSessionExecutionGrant> ProjectIntelligenceSessionExecutionGrants => Set<CellProjectIntelligenceSessionExecutionGrant>();
    public DbSet<CellCommandExecution> CommandExecutions => Set<CellCommandExecution>();
    public DbSet<CellCommandExecutionOutput> CommandExecutionOutputs => Set<CellCommandExecutionOutput>();
    public DbSet<CellDomainEvent> DomainEvents => Set<CellDomainEvent>();
    public DbSet<CellDomainEventWatermark> DomainEventWatermarks => Set<CellDomainEventWatermark>();
    public DbSet<CellWorkflow> Workflows => Set<CellWorkflow>();
    public DbSet<CellWorkflowRevision> WorkflowRevisions => Set<CellWorkflowRevision>();
    public DbSet<CellWorkflowRun> WorkflowRuns => Set<CellWorkflowRun>();
    public DbSet<CellWorkflowRunNode> WorkflowRunNodes => Set<CellWorkflowRunNode>();
    public DbSet<CellWorkflowTrigger> WorkflowTriggers => Set<CellWorkflowTrigger>();
    public DbSet<CellWorkflowTriggerDelivery> WorkflowTriggerDeliveries => Set<CellWorkflowTriggerDelivery>();
    public DbSet<CellWorkflowStateNamespace> WorkflowStateNamespaces => Set<CellWorkflowStateNamespace>();
    public DbSet<CellWorkflowStateItem> WorkflowStateItems => Set<CellWorkflowStateItem>();
    public DbSet<CellWorkflowActionReceipt> WorkflowActionReceipts => Set<CellWorkflowActionReceipt>();
    public DbSet<CellWorkflowEventType> WorkflowEventTypes => Set<CellWorkflowEventType>();
    public DbSet<CellExtensionEventConsumer> ExtensionEventConsumers => Set<CellExtensionEventConsumer>();
    public DbSet<CellExtensionEventDeadLetter> ExtensionEventDeadLetters => Set<CellExtensionEventDeadLetter>();
    public DbSet<CellExtensionAccountGrant> ExtensionAccountGrants => Set<CellExtensionAccountGrant>();
    public DbSet<CellInstalledApplication> InstalledApplications => Set<CellInstalledApplication>();
    public DbSet<CellAppEntitlement> AppEntitlements => Set<CellAppEntitlement>();
    public DbSet<CellUserMcpServer> UserMcpServers => Set<CellUserMcpServer>();
    public DbSet<CellUserMcpServerAudit> UserMcpServerAudit => Set<CellUserMcpServerAudit>();
    public DbSet<CellUserMcpApprovalTicket> UserMcpApprovalTickets => Set<CellUserMcpApprovalTicket>();
    public DbSet<CellContributionConfiguration> ContributionConfigurations => Set<CellContributionConfiguration>();
    public DbSet<CellContributionConfigurationRevision> ContributionConfigurationRevisions => Set<CellContributionConfigurationRevision>();
    public DbSet<CellProviderApplicationGrant> ProviderApplicationGrants => Set<CellProviderApplicationGrant>();
    public DbSet<CellProductInstallReceipt> ProductInstallReceipts => Set<CellProductInstallReceipt>();
    public DbSet<CellProductInstallOperation> ProductInstallOperations => Set<CellProductInstallOperation>();
    public DbSet<CellSuiteHostLease> SuiteHostLeases => Set<CellSuiteHostLease>();
    public DbSet<CellSuiteResourceReference> SuiteResourceReferences => Set<CellSuiteResourceReference>();
    public DbSet<CellSuiteResourceGrant> SuiteResourceGrants => Set<CellSuiteResourceGrant>();
    public DbSet<CellSuiteResourceAudit> SuiteResourceAudits => Set<CellSuiteResourceAudit>();
    public DbSet<CellSuiteSetupStep> SuiteSetupSteps => Set<CellSuiteSetupStep>();
    public DbSet<CellSuiteSlot> SuiteSlots => Set<CellSuiteSlot>();
    public DbSet<CellSuiteLaunchTicket> SuiteLaunchTickets => Set<CellSuiteLaunchTicket>();
    public DbSet<CellWorkflowCreatorActivation> WorkflowCreatorActivations => Set<CellWorkflowCreatorActivation>();
    public DbSet<CellSessionDigestCandidateClaim> SessionDigestCandidateClaims => Set<CellSessionDigestCandidateClaim>();
    public DbSet<CellMemoryWriteReceipt> MemoryWriteReceipts => Set<CellMemoryWriteReceipt>();
    public DbSet<CellExtensionServiceCheckpoint> ExtensionServiceCheckpoints => Set<CellExtensionServiceCheckpoint>();
    public DbSet<CellExtensionServiceOutbox> ExtensionServiceOutbox => Set<CellExtensionServiceOutbox>();

    /// <summary>
    /// Runs for the synchronous save; the parameterless SaveChanges() reaches it with
    /// acceptAllChangesOnSuccess set to true. It returns the base count of state entries written,
    /// so outbox handling never changes the value callers see.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        // The domain outbox cursor must be committed atomically with the
        // state mutation that created it.
        if (!DomainEventOutbox.HasPendingCursors(this))
        {
            // Fast path with no cursors: no transaction is opened, so an ordinary save costs
            // nothing extra.
            return base.SaveChanges(acceptAllChangesOnSuccess);
        }

        // The variable is non-null only when this method began the transaction, which marks who
        // owns the commit. The using block disposes it on every exit, and disposing an uncommitted
        // transaction rolls it back. If the save throws, both the cursor assignment and the entity
        // writes are undone together.
        using var ownedTransaction = Database.CurrentTransaction == null
            ? Database.BeginTransaction()
            : null;
        // Cursors are assigned after the transaction starts and before the base save. Any database
        // work done during assignment and the tracked changes therefore sit in the same
        // transaction and become visible together or not at all.
        DomainEventOutbox.AssignPendingCursors(this);
        var savedChanges = base.SaveChanges(acceptAllChangesOnSuccess);
        // A null-conditional commit runs only for a transaction opened here. With a caller's
        // transaction, the saved rows stay uncommitted until the caller commits.
        ownedTransaction?.Commit();
        return savedChanges;
    }

    /// <summary>
    /// Both async entry points funnel here, including the parameterless SaveChangesAsync, which
    /// passes true for acceptAllChangesOnSuccess. The work is forwarded to a private async method
    /// so the override keeps its Task-returning signature.
    /// </summary>
    public override Task<int> SaveChangesAsync(
        bool acceptAllChangesOnSuccess,
        CancellationToken cancellationToken = default)
        => SaveChangesWithOutboxAsync(acceptAllChangesOnSuccess, cancellationToken);

    /// <summary>
    /// Mirrors the synchronous SaveChanges step for step, but awaits each database call. The
    /// cancellation token flows into the transaction start, the cursor assignment, the save and the
    /// commit.
    /// </summary>
    private async Task<int> SaveChangesWithOutboxAsync(
        bool acceptAllChangesOnSuccess,
        CancellationToken cancellationToken)
    {
        // The same pending-cursor check as the synchronous path. Keeping the two paths alike means
        // sync and async callers get the same atomicity.
        if (!DomainEventOutbox.HasPendingCursors(this))
        {
            // ConfigureAwait(false) is used throughout, so continuations do not require the
            // caller's synchronization context.
            return await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken)
                .ConfigureAwait(false);
        }

        // With await using, the transaction is disposed asynchronously on every exit path. When
        // the context opened it, a failure before the commit leaves it to roll back on disposal.
        // The conditional expression yields null when Database.CurrentTransaction already exists.
        await using var ownedTransaction = Database.CurrentTransaction == null
            ? await Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false)
            : null;
        // Assignment is awaited before the save begins. The save must see the cursor values
        // already set on the tracked entries, so this order cannot be swapped.
        await DomainEventOutbox.AssignPendingCursorsAsync(this, cancellationToken).ConfigureAwait(false);
        var savedChanges = await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken)
            .ConfigureAwait(false);
        // An explicit null check replaces the synchronous `?.`, because the awaited commit cannot
        // be skipped with a null-conditional call.
        if (ownedTransaction != null)
        {
            // Passing the token into the commit means cancellation at this point throws instead of
            // committing. Disposal of the owned transaction then rolls back the saved rows.
            await ownedTransaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        return savedChanges;
    }

    /// <summary>
    /// Every Configure call receives the same builder, in the order listed. If two of them
    /// configure the same entity or property, the setting applied later takes effect.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Account configuration is applied first, ahead of authentication and the execution,
        // project, workflow, extension and suite groups that follow.
        ConfigureAccount(modelBuilder);
        ConfigureAuthentication(modelBuilder);
        ConfigureExecutionEnvironments(modelBuilder);
        ConfigureProjectsAndSessions(modelBuilder);
        ConfigureCoordination(modelBuilder);
        ConfigureIntegrations(modelBuilder);
        ConfigureExecutionSecurity(modelBuilder);
        ConfigureDurableExecutions(modelBuilder);
        ConfigureDomainEvents(modelBuilder);
        // The general workflow configuration runs before the separate WorkflowVNext groups for
        // logs, service, retry, wait, lifecycle, events, agent events, MafCheckpoints and
        // schedules.
        ConfigureWorkflows(modelBuilder);
        ConfigureWorkflowVNext(modelBuilder);
        ConfigureWorkflowVNextLogs(modelBuilder);
        ConfigureWorkflowVNextService(modelBuilder);
        ConfigureWorkflowVNextRetry(modelBuilder);
        ConfigureWorkflowRunCapabilities(modelBuilder);
        ConfigureWorkflowVNextWait(modelBuilder);
        ConfigureWorkflowVNextLifecycle(modelBuilder);
        ConfigureWorkflowVNextEvents(modelBuilder);
        ConfigureWorkflowVNextAgentEvents(modelBuilder);
        ConfigureWorkflowVNextMafCheckpoints(modelBuilder);
        ConfigureWorkflowVNextSchedules(modelBuilder);
        ConfigureExtensionEventConsumers(modelBuilder);
        ConfigureExtensionEventDeadLetters(modelBuilder);
        ConfigureExtensionAccountGrants(modelBuilder);
        ConfigureInstalledApplications(modelBuilder);
        ConfigureAppEntitlements(modelBuilder);
        ConfigureUserMcpServers(modelBuilder);
        ConfigureContributionConfigurations(modelBuilder);
        ConfigureProviderApplicationGrants(modelBuilder);
        // Suite inventory and resource configuration runs just before the suite shared-services
        // group.
        ConfigureSuiteInventoryAndResources(modelBuilder);
        ConfigureSuiteSharedServices(modelBuilder);
        ConfigureNativeDependencies(modelBuilder);
        ConfigureProjectIntelligence(modelBuilder);
        ConfigureSessionDigest(modelBuilder);
        ConfigureMemoryWriteReceipts(modelBuilder);
        ConfigureExtensionServiceLifecycle(modelBuilder);
        // Execution admission, worker report, invocation and the native record groups are
        // configured last. The native controller recovery step closes the model build.
        ConfigureExecutionAdmission(modelBuilder);
        ConfigureExecutionWorkerReport(modelBuilder);
        ConfigureExecutionInvocation(modelBuilder);
        ConfigureExecutionNativeRecords(modelBuilder);
        ConfigureExecutionNativeProcessTerminationReceipts(modelBuilder);
        ConfigureExecutionNativeControllerRecovery(modelBuilder);
    }
}
