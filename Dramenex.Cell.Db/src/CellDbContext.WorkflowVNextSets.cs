/*
 * Exposes the workflow entity types as queryable sets on the context. Each property is
 * expression-bodied and calls Set<T>() on every read, so none stores a field of its own; the set
 * is resolved from the context's model, and querying one whose entity type the model does not
 * include throws InvalidOperationException.
 */
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Cell.Db;

public sealed partial class CellDbContext : DbContext
{
    /// <summary>
    /// With no setter and no backing field, these properties cannot be reassigned or left null;
    /// reading one twice gives sets over the same context.
    /// </summary>
    public DbSet<CellWorkflowVNextDefinition> WorkflowVNextDefinitions => Set<CellWorkflowVNextDefinition>();

    public DbSet<CellWorkflowVNextDraft> WorkflowVNextDrafts => Set<CellWorkflowVNextDraft>();

    public DbSet<CellWorkflowVNextDraftRevision> WorkflowVNextDraftRevisions => Set<CellWorkflowVNextDraftRevision>();

    public DbSet<CellWorkflowVNextDraftExecutionSource> WorkflowVNextDraftExecutionSources => Set<CellWorkflowVNextDraftExecutionSource>();

    public DbSet<CellWorkflowVNextDraftStateNamespace> WorkflowVNextDraftStateNamespaces => Set<CellWorkflowVNextDraftStateNamespace>();

    public DbSet<CellWorkflowVNextDraftStateItem> WorkflowVNextDraftStateItems => Set<CellWorkflowVNextDraftStateItem>();

    public DbSet<CellWorkflowVNextPublishedVersion> WorkflowVNextPublishedVersions => Set<CellWorkflowVNextPublishedVersion>();

    public DbSet<CellWorkflowVNextExtensionNodeBinding> WorkflowVNextExtensionNodeBindings => Set<CellWorkflowVNextExtensionNodeBinding>();

    public DbSet<CellWorkflowVNextPublishedExtensionNodeBinding> WorkflowVNextPublishedExtensionNodeBindings => Set<CellWorkflowVNextPublishedExtensionNodeBinding>();

    /// <summary>
    /// All sets returned here share this context's change tracker, so entities added or changed
    /// through different properties are written together by one SaveChanges call.
    /// </summary>
    public DbSet<CellWorkflowVNextInstance> WorkflowVNextInstances => Set<CellWorkflowVNextInstance>();

    public DbSet<CellWorkflowVNextInstanceVersionBinding> WorkflowVNextInstanceVersionBindings => Set<CellWorkflowVNextInstanceVersionBinding>();

    public DbSet<CellWorkflowVNextInstanceTrigger> WorkflowVNextInstanceTriggers => Set<CellWorkflowVNextInstanceTrigger>();

    public DbSet<CellWorkflowVNextStateNamespace> WorkflowVNextStateNamespaces => Set<CellWorkflowVNextStateNamespace>();

    public DbSet<CellWorkflowVNextStateItem> WorkflowVNextStateItems => Set<CellWorkflowVNextStateItem>();

    public DbSet<CellWorkflowVNextRun> WorkflowVNextRuns => Set<CellWorkflowVNextRun>();

    public DbSet<CellWorkflowVNextNodeAttempt> WorkflowVNextNodeAttempts => Set<CellWorkflowVNextNodeAttempt>();

    public DbSet<CellWorkflowVNextHumanTask> WorkflowVNextHumanTasks => Set<CellWorkflowVNextHumanTask>();

    public DbSet<CellWorkflowVNextHumanTaskAdmission> WorkflowVNextHumanTaskAdmissions => Set<CellWorkflowVNextHumanTaskAdmission>();

    public DbSet<CellWorkflowVNextNotificationAction> WorkflowVNextNotificationActions => Set<CellWorkflowVNextNotificationAction>();

    public DbSet<CellWorkflowVNextNotificationActionGrant> WorkflowVNextNotificationActionGrants => Set<CellWorkflowVNextNotificationActionGrant>();

    public DbSet<CellWorkflowPackageImport> WorkflowPackageImports => Set<CellWorkflowPackageImport>();

    /// <summary>
    /// The package import and export sets live on the same context as the VNext sets, so their rows
    /// join the same unit of work.
    /// </summary>
    public DbSet<CellWorkflowPackageExport> WorkflowPackageExports => Set<CellWorkflowPackageExport>();
}
