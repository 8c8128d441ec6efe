using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>The immutable source a run executes and the run's execution owner.</summary>
internal sealed partial class WorkflowVNextStore
{
    /// <summary>
    /// The source a run executes: its published version (with the instance bound to it) or the
    /// draft snapshot a draft-debug run was admitted with. A missing source throws
    /// <see cref="WorkflowVNextNotFoundException"/>.
    /// </summary>
    public async Task<WorkflowVNextExecutionSource> ResolveExecutionSourceAsync(CellDbContext db, CellWorkflowVNextRun run, CancellationToken cancellationToken)
    {
        if (run.ExecutionSourceKind == "draft-snapshot")
        {
            var draft = await db.WorkflowVNextDraftExecutionSources.AsNoTracking()
                .SingleOrDefaultAsync(row => row.AccountId == run.AccountId && row.Id == run.DraftExecutionSourceId, cancellationToken)
                ?? throw new WorkflowVNextNotFoundException();
            return new WorkflowVNextExecutionSource(
                "draft-snapshot", draft.Id, draft.DefinitionId, draft.ProjectId, draft.WorkspaceId,
                draft.GraphJson, draft.RuntimeJson ?? "{}", draft.PermissionsJson,
                draft.InstanceInputSchemaJson ?? "{}", draft.RunInputSchemaJson ?? "{}", draft.OutputSchemaJson ?? "{}", draft.StateSchemaJson ?? "{}",
                checked((int)draft.DraftRevision), null, null, draft, null);
        }
        if (run.ExecutionSourceKind != "published-version") throw new InvalidOperationException("workflow_execution_source_kind_invalid");
        var version = await db.WorkflowVNextPublishedVersions.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == run.AccountId && row.Id == run.VersionId, cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();
        var instance = run.InstanceId is null ? null : await db.WorkflowVNextInstances.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == run.AccountId && row.Id == run.InstanceId, cancellationToken);
        return new WorkflowVNextExecutionSource(
            "published-version", version.Id, version.DefinitionId, version.ProjectId, version.WorkspaceId,
            version.GraphJson, version.RuntimeJson ?? "{}", version.PermissionsJson ?? "[]",
            version.InstanceInputSchemaJson ?? "{}", version.RunInputSchemaJson ?? "{}", version.OutputSchemaJson ?? "{}", version.StateSchemaJson ?? "{}",
            checked((int)version.VersionNumber), checked((int)version.VersionNumber), version, null, instance);
    }

    /// <summary>The source of the account's run; an unknown run throws <see cref="WorkflowVNextNotFoundException"/>.</summary>
    public async Task<WorkflowVNextExecutionSource> GetExecutionSourceAsync(string accountId, string runId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var run = await db.WorkflowVNextRuns.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == runId, cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();
        return await ResolveExecutionSourceAsync(db, run, cancellationToken);
    }

    /// <summary>
    /// The source of a run that the caller still owns, checked against the source identity the
    /// caller was handed; a lost lease or another source is refused.
    /// </summary>
    public async Task<WorkflowVNextExecutionSource> ResolveOwnedExecutionSourceAsync(string accountId, string runId, string executionOwner, string executionSourceKind, string executionSourceId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var run = await LiveOwnedRunAsync(db, accountId, runId, executionOwner, cancellationToken)
            ?? throw new WorkflowVNextConflictException("workflow_execution_owner_lost", null);
        if (run.ExecutionSourceKind != executionSourceKind || run.ExecutionSourceId != executionSourceId)
        {
            throw new InvalidOperationException("workflow_execution_source_identity_invalid");
        }
        return await ResolveExecutionSourceAsync(db, run, cancellationToken);
    }

    /// <summary>True while the run is running under this owner with a lease that has not expired.</summary>
    public async Task<bool> IsLiveExecutionOwnerAsync(string accountId, string runId, string executionOwner, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        return await LiveOwnedRunAsync(db, accountId, runId, executionOwner, cancellationToken) is not null;
    }

    private async Task<CellWorkflowVNextRun?> LiveOwnedRunAsync(CellDbContext db, string accountId, string runId, string executionOwner, CancellationToken cancellationToken)
    {
        var now = Now();
        var run = await db.WorkflowVNextRuns.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == runId, cancellationToken);
        return run is { State: "running", ExecutionLeaseExpiresAt: { } expiresAt } && expiresAt > now
            && string.Equals(run.ExecutionOwner, executionOwner, StringComparison.Ordinal) ? run : null;
    }
}
