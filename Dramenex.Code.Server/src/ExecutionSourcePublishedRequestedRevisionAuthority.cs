/*
 * Resolves the one repository commit that a running node attempt of a published-version workflow
 * run asks for, returning null whenever any record is missing, inactive or inconsistent. All reads
 * use one short-lived context and are scoped to the caller's account. The attempt, run, instance,
 * workspace and published version are read and cross-checked first. The pin comes from the
 * published native source and must match an active registered repository and an online execution
 * target. Finally the run, latest attempt and workspace are read a second time, so a state change
 * during the checks yields null instead of a stale revision.
 */
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;
using Dramenex.Contracts.Workflow;
using Dramenex.Wire;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Its only dependencies are the context factory and target registry from the constructor, and each
/// call opens its own context, so no per-request state is held between calls.
/// </summary>
sealed class ExecutionSourcePublishedRequestedRevisionAuthority : IExecutionSourceCurrentPlannerRequestedSourceAuthority
{
    Microsoft.EntityFrameworkCore.IDbContextFactory<CellDbContext> contextFactory; ExecutionTargetRegistry targets;
    public ExecutionSourcePublishedRequestedRevisionAuthority(Microsoft.EntityFrameworkCore.IDbContextFactory<CellDbContext> contextFactory, ExecutionTargetRegistry targets) { this.contextFactory = contextFactory; this.targets = targets; }
    // Resolves the canonical-plan requested repository revision (declared pin +
    // admitted source repository + registered terminal identity) for the node
    // attempt under a caller-bound account. Never falls back to
    // Published/Draft/ActiveProjection, a source directory, branch tip,
    // `HEAD`, a remote name, or a worktree.
    public async System.Threading.Tasks.Task<ExecutionSourceCanonicalRequestedRevision?>
        ResolveCurrentAsync(string accountId, string attemptId, System.Threading.CancellationToken cancellationToken = default)
    {
        // Blank identifiers are answered with null before any database context is opened.
        if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(attemptId)) { return null; }
        // The context is disposed when the method returns. Every query is AsNoTracking, so nothing
        // read here is written back.
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var attempt = await db.WorkflowVNextNodeAttempts.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == attemptId, cancellationToken).ConfigureAwait(false);
        // Only an unfinished attempt in state "running" with a positive attempt number and both
        // node and run ids can go on.
        if (attempt is null || attempt.State != "running" ||
            attempt.FinishedAt is not null || attempt.AttemptNumber < 1 ||
            string.IsNullOrWhiteSpace(attempt.NodeId) || string.IsNullOrWhiteSpace(attempt.RunId)) { return null; }
        // The lease must be strictly later than this clock reading. A lease of 1000 ms against a
        // clock of 1000 ms is already expired.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var run = await db.WorkflowVNextRuns.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == attempt.RunId, cancellationToken).ConfigureAwait(false);
        // The run must be an unfinished, owned and leased "published-version" run whose source id
        // equals its version id and which has no draft source id.
        if (run is null || run.State != "running" ||
            run.FinishedAt is not null || string.IsNullOrWhiteSpace(run.ExecutionOwner) ||
            run.ExecutionLeaseExpiresAt is not { } runLease || runLease <= now ||
            run.ExecutionSourceKind != "published-version" ||
            string.IsNullOrWhiteSpace(run.VersionId) || run.ExecutionSourceId != run.VersionId ||
            run.DraftExecutionSourceId is not null || string.IsNullOrWhiteSpace(run.InstanceId) ||
            string.IsNullOrWhiteSpace(run.ProjectId) || string.IsNullOrWhiteSpace(run.WorkspaceId)) { return null; }
        // Only the highest-numbered attempt for this run and node counts. If attempts 1 and 2
        // exist, resolving attempt 1 returns null even while it is still marked running.
        var expected = await db.WorkflowVNextNodeAttempts.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.RunId == run.Id && row.NodeId == attempt.NodeId)
            .OrderByDescending(row => row.AttemptNumber)
            .Select(row => new { row.Id, row.AttemptNumber, row.State, row.FinishedAt })
            .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        if (expected is null || expected.Id != attempt.Id || expected.AttemptNumber != attempt.AttemptNumber ||
            expected.State != "running" || expected.FinishedAt is not null) { return null; }
        // The run's instance must be active and agree with the run on version, project and
        // workspace. Its DefinitionId is compared with the published version and source below.
        var timeInstance = await db.WorkflowVNextInstances.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == run.InstanceId, cancellationToken).ConfigureAwait(false);
        if (timeInstance is null || timeInstance.LifecycleStatus != "active" ||
            timeInstance.VersionId != run.VersionId || timeInstance.ProjectId != run.ProjectId ||
            timeInstance.WorkspaceId != run.WorkspaceId ||
            string.IsNullOrWhiteSpace(timeInstance.DefinitionId)) { return null; }
        // The workspace supplies the execution environment id that the target is later resolved
        // by, so that id must be present.
        var workspace = await db.Workspaces.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == run.WorkspaceId, cancellationToken).ConfigureAwait(false);
        if (workspace is null || workspace.ProjectId != run.ProjectId ||
            string.IsNullOrWhiteSpace(workspace.ExecutionEnvironmentId)) { return null; }
        // versionId names immutable native source identity only; renderedPlan
        // / ActiveProjection can never decide it.
        var published = await db.WorkflowVNextPublishedVersions.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == run.VersionId, cancellationToken).ConfigureAwait(false);
        // Only an immutable published version of the same project, workspace and definition is
        // accepted.
        if (published is null || !published.Immutable || published.ProjectId != run.ProjectId ||
            published.WorkspaceId != run.WorkspaceId || published.DefinitionId != timeInstance.DefinitionId) { return null; }
        WorkflowNativeExecutionPublishedSource? publishedSource;
        try
        {
            // The content hash and node id are passed so the store reads the source for exactly
            // this version and node. Conflict and validation exceptions become null, and any other
            // exception propagates to the caller.
            publishedSource = await new WorkflowVNextStore(contextFactory, null, null, null, null)
                .ReadPublishedNativeExecutionSourceAsync(accountId, published.Id, published.ContentHash, attempt.NodeId, cancellationToken).ConfigureAwait(false);
        }
        catch (WorkflowVNextConflictException) { return null; }
        catch (WorkflowVNextValidationException) { return null; }
        // Each identity field of the returned source is compared with the rows already read. The
        // node binding must carry exactly one source pin, and zero or several pins give null.
        if (publishedSource is null || !publishedSource.DeclarationPresent || publishedSource.Declaration is null ||
            publishedSource.AccountId != accountId || publishedSource.DefinitionId != timeInstance.DefinitionId ||
            publishedSource.VersionId != run.VersionId || publishedSource.ContentHash != published.ContentHash ||
            publishedSource.NodeId != attempt.NodeId || publishedSource.Binding is not { } binding ||
            binding.NodeId != attempt.NodeId || binding.SourcePins.Count != 1) { return null; }
        var pinReference = binding.SourcePins[0];
        // The bound reference must be declared with an identical reference and a full commit
        // object id. Submodule policy must be "deny" or "pinned", and LFS policy must be "deny" or
        // "required".
        if (!publishedSource.Declaration.SourcePins.TryGetValue(pinReference, out var commitPin) ||
            commitPin.Reference != pinReference || !ExecutionSourcePolicy.IsFullObjectId(pinReference.CommitSha) ||
            commitPin.SubmodulePolicy is not "deny" and not "pinned" || commitPin.LfsPolicy is not "deny" and not "required") { return null; }
        // The repository is looked up per account, project and repository id. SingleOrDefaultAsync
        // throws rather than choosing when more than one row matches.
        var repository = await db.Set<CellExecutionSourceRepository>().AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.ProjectId == run.ProjectId &&
                row.RepositoryId == pinReference.RepositoryId, cancellationToken).ConfigureAwait(false);
        // The repository must be active and pass the canonical HTTPS URL check, because its
        // canonical URL goes into the result.
        if (repository is null || repository.State != "active" ||
            !ExecutionSourceRepositoryAuthority.IsCanonicalHttpsRepository(repository.CanonicalRepositoryUrl)) { return null; }
        ExecutionTargetDescriptor target;
        try
        {
            // The target is resolved by the workspace's environment id with kind "process". A
            // registry ExecutionTargetException means no revision.
            target = await targets.ResolveAsync(accountId, workspace.ExecutionEnvironmentId, "process", cancellationToken).ConfigureAwait(false);
        }
        catch (ExecutionTargetException) { return null; }
        // The target must be online, belong to this account, use the environment id as both target
        // id and environment id, and name a machine.
        if (!target.Online || target.AccountId != accountId || target.TargetId != workspace.ExecutionEnvironmentId ||
            target.ExecutionEnvironmentId != workspace.ExecutionEnvironmentId || string.IsNullOrWhiteSpace(target.MachineId)) { return null; }
        // Re-derive executor identity from the same durable run to reject a
        // stale read of an owner-changed/lease-expired/superseded attempt.
        var beforeExecutor = await db.WorkflowVNextRuns.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == run.Id, cancellationToken).ConfigureAwait(false);
        // This repeats the latest-attempt query from the start of the method, so a retry created
        // during the checks is caught.
        var expectedAttempt = await db.WorkflowVNextNodeAttempts.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.RunId == run.Id && row.NodeId == attempt.NodeId)
            .OrderByDescending(row => row.AttemptNumber)
            .Select(row => new
            {
                row.Id,
                row.RunId,
                row.NodeId,
                row.State,
                row.FinishedAt,
                row.AttemptNumber
            })
            .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        // The workspace is read again so that a project or environment change made after the
        // target was resolved is rejected.
        var afterWorkspace = await db.Workspaces.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == workspace.Id, cancellationToken).ConfigureAwait(false);
        // A fresh clock is used because the first reading may be stale after all the awaits above.
        var afterNow = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The second read of the run must match the first one field by field, including Revision
        // and owner, and its lease must still be valid at the new time. The re-read attempt and
        // workspace must likewise be unchanged.
        if (beforeExecutor is null || beforeExecutor.State != "running" ||
            beforeExecutor.FinishedAt is not null || beforeExecutor.ExecutionOwner != run.ExecutionOwner ||
            beforeExecutor.Revision != run.Revision || beforeExecutor.ExecutionLeaseExpiresAt is not { } executorLease ||
            executorLease <= afterNow || beforeExecutor.ExecutionSourceKind != run.ExecutionSourceKind ||
            beforeExecutor.ExecutionSourceId != run.ExecutionSourceId || beforeExecutor.VersionId != run.VersionId ||
            beforeExecutor.ProjectId != run.ProjectId || beforeExecutor.WorkspaceId != run.WorkspaceId ||
            beforeExecutor.InstanceId != run.InstanceId || expectedAttempt is null ||
            expectedAttempt.Id != attempt.Id || expectedAttempt.RunId != run.Id || expectedAttempt.NodeId != attempt.NodeId ||
            expectedAttempt.State != "running" || expectedAttempt.FinishedAt is not null ||
            expectedAttempt.AttemptNumber != attempt.AttemptNumber ||
            afterWorkspace is null || afterWorkspace.ProjectId != run.ProjectId ||
            afterWorkspace.ExecutionEnvironmentId != workspace.ExecutionEnvironmentId) { return null; }
        // Every value comes from a record that passed the checks above. The workspace id is taken
        // from the second read, and the policies come from the declared pin.
        return new ExecutionSourceCanonicalRequestedRevision(
            accountId, run.ProjectId, attempt.Id, attempt.Id, afterWorkspace.Id, target.TargetId, target.MachineId,
            pinReference.RepositoryId, repository.CanonicalRepositoryUrl, pinReference.CommitSha,
            commitPin.SubmodulePolicy, commitPin.LfsPolicy);
    }
}
