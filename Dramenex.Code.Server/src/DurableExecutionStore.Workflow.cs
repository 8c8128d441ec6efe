using Dramenex.Analytics.Db;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>The row after a queued-to-running claim; Started is true only for the caller that moved it.</summary>
internal sealed record DurableExecutionRunTransition(DurableExecutionSnapshot Snapshot, bool Started);

/// <summary>
/// Commands the server runs itself for a workflow action: no daemon claim, the row moves from
/// queued to running once and is finished with the command's whole output.
/// </summary>
internal sealed partial class DurableExecutionStore
{
    public async Task<DurableExecutionRunTransition?> TryMarkRunningAsync(string accountId, string executionId, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // One conditional update: of two attempts racing on one queued row, only one moves it.
        var moved = await context.CommandExecutions
            .Where(item => item.AccountId == accountId && item.Id == executionId && item.State == DurableExecutionStates.Queued && !item.CancelRequested)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(item => item.State, DurableExecutionStates.Running)
                .SetProperty(item => item.StartedAt, now)
                .SetProperty(item => item.UpdatedAt, now), cancellationToken).ConfigureAwait(false);
        var row = await context.CommandExecutions.AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.Id == executionId, cancellationToken).ConfigureAwait(false);
        return row is null ? null : new DurableExecutionRunTransition(Map(row), moved == 1);
    }

    public async Task<DurableExecutionSnapshot?> CompleteAsync(string accountId, string executionId, string state, int? exitCode, string? errorCode, string? stdout, string? stderr, CancellationToken cancellationToken = default)
    {
        if (!DurableExecutionStates.Terminal.Contains(state)) throw new InvalidOperationException("invalid_execution_state");
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
        var row = await context.CommandExecutions
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.Id == executionId, cancellationToken).ConfigureAwait(false);
        if (row is null) return null;
        // A row that already finished keeps its first result.
        if (DurableExecutionStates.Terminal.Contains(row.State)) return Map(row);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Finish(row, state, errorCode, now, exitCode);
        var sequence = await context.CommandExecutionOutputs.Where(chunk => chunk.AccountId == accountId && chunk.ExecutionId == executionId)
            .Select(chunk => (int?)chunk.Sequence).MaxAsync(cancellationToken).ConfigureAwait(false) is { } last ? last + 1 : 0;
        if (!string.IsNullOrEmpty(stdout)) row.OutputTruncated |= AppendChunks(context, row, "stdout", stdout, now, ref sequence);
        if (!string.IsNullOrEmpty(stderr)) row.OutputTruncated |= AppendChunks(context, row, "stderr", stderr, now, ref sequence);
        var staged = await DomainEventStore.StageAsync(context, ExecutionEvent(row), cancellationToken).ConfigureAwait(false);
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        await PublishCommittedAsync(staged, cancellationToken).ConfigureAwait(false);
        ReleaseLiveWait(executionId);
        return Map(row);
    }
}
