using Dramenex.Contracts.Workflow;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class ExecutionFoundationWorkflowAuthority
{
    /// <summary>
    /// Restates the current workflow binding of a persisted command from server rows only: the run
    /// named by the command's workflow principal ("workflow-vnext:{instance|draft}:{run}:{source}")
    /// must be running under the command's original owner with a live lease, exactly one running
    /// attempt of it must own the command's operation key, and the run's source, workspace and
    /// writer lease must be current. Anything else yields null.
    /// </summary>
    private async Task<CurrentWorkflowCommand?> ResolveCurrentWorkflowAsync(
        PersistedCommandFacts persisted,
        CancellationToken cancellationToken)
    {
        var segments = persisted.PrincipalId?.Split(':');
        // The principal must have exactly four segments. For example, "workflow-vnext:draft:r1:s1"
        // gives run "r1" and source "s1". A colon inside any segment changes the count and yields
        // null. The second segment is not read here.
        if (segments is not { Length: 4 } || segments[0] != "workflow-vnext") return null;
        var command = persisted.Command;
        var runId = segments[2];
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var owner = await context.CommandExecutions.AsNoTracking()
            .Where(row => row.AccountId == command.AccountId && row.Id == command.ExecutionId)
            .Select(row => row.OriginalExecutionOwner)
            .SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        // One instant is used for both the run lease and the writer lease expiry checks.
        var nowUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var run = await context.WorkflowVNextRuns.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == command.AccountId && row.Id == runId, cancellationToken).ConfigureAwait(false);
        if (owner is null || run is null || run.State != "running"
            || !StringComparer.Ordinal.Equals(run.ExecutionOwner, owner)
            || run.ExecutionLeaseExpiresAt is not { } expiresAt || expiresAt <= nowUnixMs)
            return null;
        // The operation key is computed in memory, so running attempts are loaded first and
        // filtered afterwards. The checked cast throws OverflowException for an attempt number
        // beyond int.
        var attempts = (await context.WorkflowVNextNodeAttempts.AsNoTracking()
                .Where(row => row.AccountId == command.AccountId && row.RunId == run.Id && row.State == "running")
                .ToListAsync(cancellationToken).ConfigureAwait(false))
            .Where(row => StringComparer.Ordinal.Equals(
                WorkflowVNextReceipts.OperationKey(run.Id, row.NodeId, checked((int)row.AttemptNumber), "effect"),
                command.IdempotencyKey))
            .ToArray();
        // No matching attempt, or more than one, means the command's binding is not uniquely
        // current.
        if (attempts.Length != 1) return null;
        WorkflowVNextExecutionSource source;
        try
        {
            source = await new WorkflowVNextStore(contextFactory)
                .ResolveExecutionSourceAsync(context, run, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is WorkflowVNextNotFoundException or InvalidOperationException)
        {
            // A source that cannot be resolved makes the command not current instead of failing
            // the caller.
            return null;
        }
        // The resolved source must equal both the run's recorded source and the one the principal
        // names.
        if (!StringComparer.Ordinal.Equals(run.ExecutionSourceId, source.Id)
            || !StringComparer.Ordinal.Equals(segments[3], source.Id))
            return null;
        var workspace = await context.Workspaces.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == command.AccountId && row.Id == run.WorkspaceId, cancellationToken).ConfigureAwait(false);
        // The workspace must belong to the run's project and sit on the command's target
        // environment.
        if (workspace is null || workspace.ProjectId != run.ProjectId || workspace.ExecutionEnvironmentId != command.TargetId)
            return null;
        var writer = coordination.CurrentWriterLease(command.AccountId, run.ProjectId);
        // The writer lease must be unexpired, carry a positive fencing token and be held on the
        // workspace's environment.
        if (writer is null || writer.ExpiresAt <= nowUnixMs || writer.FencingToken <= 0
            || writer.ExecutionEnvironmentId != workspace.ExecutionEnvironmentId)
            return null;
        return new CurrentWorkflowCommand(run, attempts[0], source, workspace, writer.FencingToken);
    }
}
