/*
 * Confirms that the run is still leased to the requesting owner and that the newest attempt of
 * every completed node is terminal, and throws if either check fails. It creates its own context
 * from the factory, reads with no tracking and writes nothing.
 */
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class WorkflowVNextMafGraphRunner
{
    private async Task AdvanceDurableChunkOwnershipAsync(WorkflowVNextMafRunRequest request, IReadOnlyList<string> completedNodeIds, CancellationToken cancellationToken)
    {
        await using var model = await dbContextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Lease expiry is compared in Unix milliseconds, and the check is strict, so a lease
        // expiring exactly now counts as lost.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var ownsExecution = await model.WorkflowVNextRuns.AsNoTracking()
            .AnyAsync(row => row.AccountId == request.AccountId
                && row.Id == request.RunId
                && row.ExecutionSourceKind == request.ExecutionSourceKind
                && row.ExecutionSourceId == request.ResolvedExecutionSourceId
                && row.State == "running"
                && row.FinishedAt == null
                && row.ExecutionOwner == request.ExecutionOwner
                && row.ExecutionLeaseExpiresAt > now, cancellationToken)
            .ConfigureAwait(false);
        if (!ownsExecution)
            throw new WorkflowVNextExecutionLeaseLostException();

        var attempts = await model.WorkflowVNextNodeAttempts.AsNoTracking()
            .Where(row => row.AccountId == request.AccountId && row.RunId == request.RunId && completedNodeIds.Contains(row.NodeId))
            .Select(row => new { row.NodeId, row.State, row.AttemptNumber })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // A node can have several attempts, and only the state of the highest AttemptNumber is
        // kept: with attempts 1 and 2, attempt 2's state wins.
        var latestByNode = attempts
            .GroupBy(row => row.NodeId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.OrderByDescending(row => row.AttemptNumber).First().State, StringComparer.Ordinal);
        // A node with no attempt row, or whose newest state isn't terminal, fails the whole call,
        // while an empty node list passes.
        if (completedNodeIds.Any(nodeId => !latestByNode.TryGetValue(nodeId, out var state) || !string.Equals(state, WorkflowVNextExecution.StateTerminal, StringComparison.Ordinal)))
            throw new InvalidOperationException("maf_terminal_checkpoint_attempts_missing");
    }
}
