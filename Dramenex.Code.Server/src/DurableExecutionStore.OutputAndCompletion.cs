/*
 * Moves durable command executions into terminal states and serves their stored output. Both
 * completion paths run a conditional bulk update fenced by claim id and lease, then reload the
 * row, stage a domain event, save and commit in one transaction. Only after the commit do they
 * publish the event and call ReleaseLiveWait. CompleteFencedAsync serves a claimant whose lease is
 * still live, while ReconcileExpiredClaimAsync ends a run whose lease has lapsed as
 * transport_lost. ReadOutputAsync pages stored output chunks by sequence, and AppendChunks caps
 * each stream's stored text by UTF-8 bytes.
 */
using System.Data;
using System.Text;
using Dramenex.Analytics.Db;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class DurableExecutionStore
{
    /// <summary>
    /// Default claim lease length of 45 seconds.
    /// </summary>
    public static readonly TimeSpan DefaultClaimLease = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Returns null rather than throwing when the fenced update matches no row. The transaction is
    /// then disposed without a commit, so nothing is written.
    /// </summary>
    public async Task<DurableExecutionSnapshot> CompleteFencedAsync(string accountId, string executionId, string claimId, string state, int? exitCode, string? errorCode, CancellationToken cancellationToken = default, bool cancellationCompletionOnly = false)
    {
        // Rejects non-terminal target states before any database work is done.
        if (!DurableExecutionStates.Terminal.Contains(state)) throw new InvalidOperationException("invalid_execution_state");
        ArgumentException.ThrowIfNullOrWhiteSpace(claimId);
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The claim must match and its lease must still be ahead of now. The row must normally be
        // running, but a cancelled completion may also end a dispatched row whose cancel was
        // requested. With cancellationCompletionOnly set, a row with CancelRequested can only be
        // completed as cancelled.
        var rows = await context.CommandExecutions.Where(item => item.AccountId == accountId && item.Id == executionId && item.ClaimId == claimId && item.ClaimLeaseExpiresAt != null && item.ClaimLeaseExpiresAt > now && (!cancellationCompletionOnly || !item.CancelRequested || state == "cancelled") && (item.State == "running" || state == "cancelled" && item.State == "dispatched" && item.CancelRequested)).ExecuteUpdateAsync(setters => setters
            .SetProperty(item => item.State, state)
            .SetProperty(item => item.ErrorCode, errorCode)
            .SetProperty(item => item.ExitCode, exitCode)
            .SetProperty(item => item.ClaimId, (string?)null)
            .SetProperty(item => item.ClaimLeaseExpiresAt, (long?)null)
            .SetProperty(item => item.UpdatedAt, now)
            .SetProperty(item => item.FinishedAt, now), cancellationToken).ConfigureAwait(false);
        if (rows != 1) return null;
        // ExecuteUpdateAsync writes straight to the database and bypasses tracked entities, so the
        // tracker is cleared and the row re-read to get the values just written.
        context.ChangeTracker.Clear();
        var row = await context.CommandExecutions.SingleOrDefaultAsync(item => item.AccountId == accountId && item.Id == executionId, cancellationToken).ConfigureAwait(false);
        if (row is null) return null;
        // The event is staged on the same context, so SaveChanges writes it inside the transaction
        // that already holds the state update, and both commit together.
        var staged = await DomainEventStore.StageAsync(context, ExecutionEvent(row), cancellationToken).ConfigureAwait(false);
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // Publishing happens only after the commit, so subscribers never see a state that could
        // still roll back. If publishing fails, the committed state stays.
        await PublishCommittedAsync(staged, cancellationToken).ConfigureAwait(false);
        ReleaseLiveWait(executionId);
        return Map(row);
    }

    /// <summary>
    /// The caller passes the claim id and lease expiry it observed, and the update matches only if
    /// both are unchanged and the lease is at or before now. For example, if the observed expiry is
    /// 1000 and now is 1200, but the worker has since renewed its lease to 46000, no row matches
    /// and the method returns false.
    /// </summary>
    public async Task<bool> ReconcileExpiredClaimAsync(string accountId, string executionId, string observedClaimId, long observedLeaseExpiresAt, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(executionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(observedClaimId);
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Because the worker vanished, the outcome is recorded as unknown: the exit code is
        // cleared and the claim is released.
        var rows = await context.CommandExecutions.Where(item => item.AccountId == accountId && item.Id == executionId && item.ClaimId == observedClaimId && item.ClaimLeaseExpiresAt == observedLeaseExpiresAt && item.ClaimLeaseExpiresAt != null && item.ClaimLeaseExpiresAt <= now && (item.State == "dispatched" || item.State == "running")).ExecuteUpdateAsync(setters => setters
            .SetProperty(item => item.State, "transport_lost")
            .SetProperty(item => item.ErrorCode, "outcome_unknown_worker_lost")
            .SetProperty(item => item.ExitCode, (int?)null)
            .SetProperty(item => item.ClaimId, (string?)null)
            .SetProperty(item => item.ClaimLeaseExpiresAt, (long?)null)
            .SetProperty(item => item.UpdatedAt, now)
            .SetProperty(item => item.FinishedAt, now), cancellationToken).ConfigureAwait(false);
        if (rows != 1) return false;
        context.ChangeTracker.Clear();
        var execution = await context.CommandExecutions.SingleOrDefaultAsync(item => item.AccountId == accountId && item.Id == executionId, cancellationToken).ConfigureAwait(false);
        if (execution is null) return false;
        var staged = await DomainEventStore.StageAsync(context, ExecutionEvent(execution), cancellationToken).ConfigureAwait(false);
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        await PublishCommittedAsync(staged, cancellationToken).ConfigureAwait(false);
        ReleaseLiveWait(executionId);
        return true;
    }

    /// <summary>
    /// The cursor is the first sequence to return. Every chunk from it onward is read with no page
    /// limit. Sequences are shared by all streams of the execution, because the filter ignores the
    /// stream. Throws execution_not_found when the execution row is absent.
    /// </summary>
    public async Task<DurableExecutionOutputPage> ReadOutputAsync(string accountId, string executionId, int cursor = 0, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var execution = await context.CommandExecutions.AsNoTracking().SingleOrDefaultAsync(item => item.AccountId == accountId && item.Id == executionId, cancellationToken).ConfigureAwait(false) ?? throw new InvalidOperationException("execution_not_found");
        var rows = await context.CommandExecutionOutputs.AsNoTracking().Where(chunk => chunk.AccountId == accountId && chunk.ExecutionId == executionId && chunk.Sequence >= cursor).OrderBy(chunk => chunk.Sequence).ToListAsync(cancellationToken).ConfigureAwait(false);
        // The next cursor is one past the last returned sequence, or the unchanged cursor when
        // nothing is new. For example, cursor 3 with rows 3, 4 and 5 gives 6.
        var nextCursor = rows.Count == 0 ? cursor : rows[^1].Sequence + 1;
        return new DurableExecutionOutputPage(rows.Select(chunk => new DurableExecutionOutputChunk(chunk.Stream, chunk.Sequence, chunk.Text, chunk.Truncated)).ToArray(), nextCursor, execution.OutputTruncated || rows.Any(chunk => chunk.Truncated), DurableExecutionStates.Terminal.Contains(execution.State));
    }

    /// <summary>
    /// Applies to a tracked entity the same field changes the fenced updates make. The caller must
    /// still save.
    /// </summary>
    private static void Finish(CellCommandExecution row, string state, string? errorCode, long now, int? exitCode = null)
    {
        row.State = state;
        row.ErrorCode = errorCode;
        row.ExitCode = exitCode;
        row.ClaimId = null;
        row.ClaimLeaseExpiresAt = null;
        row.UpdatedAt = now;
        row.FinishedAt = now;
    }

    /// <summary>
    /// The byte budget is MaxStreamBytes minus the UTF-8 bytes of this execution's chunks for the
    /// same stream tracked by this context. Text is stored in pieces of at most MaxChunkChars
    /// characters, and each piece takes the next value of the shared sequence counter. Returns true
    /// when any of the text was dropped.
    /// </summary>
    private static bool AppendChunks(CellDbContext context, CellCommandExecution execution, string stream, string text, long now, ref int sequence)
    {
        var remainingBytes = MaxStreamBytes - context.CommandExecutionOutputs.Local.Where(chunk => chunk.ExecutionId == execution.Id && chunk.Stream == stream).Sum(chunk => Encoding.UTF8.GetByteCount(chunk.Text));
        var offset = 0;
        var truncated = false;
        while (offset < text.Length)
        {
            if (remainingBytes <= 0) { truncated = true; break; }
            var take = Math.Min(MaxChunkChars, text.Length - offset);
            var value = text.Substring(offset, take);
            var byteCount = Encoding.UTF8.GetByteCount(value);
            // When a piece exceeds the budget, whole runes are kept in order until the first one
            // that does not fit, so no multi-byte character is ever cut. For example, with 2 bytes
            // left and the text "aé€", "a" uses 1 byte and "é" needs 2, so only "a" is kept.
            if (byteCount > remainingBytes)
            {
                var bounded = new StringBuilder();
                foreach (var rune in value.EnumerateRunes())
                {
                    var runeBytes = Encoding.UTF8.GetByteCount(rune.ToString());
                    if (runeBytes > remainingBytes) break;
                    bounded.Append(rune);
                    remainingBytes -= runeBytes;
                }
                value = bounded.ToString();
                truncated = true;
                // If not even one rune fits, no chunk is added.
                if (value.Length == 0) break;
            }
            else remainingBytes -= byteCount;
            context.CommandExecutionOutputs.Add(new CellCommandExecutionOutput { ExecutionId = execution.Id, AccountId = execution.AccountId, Stream = stream, Sequence = sequence++, Text = value, Truncated = truncated && offset + value.Length >= text.Length, CreatedAt = now });
            offset += value.Length;
            if (truncated) break;
        }
        // True if the budget ran out or the loop stopped before consuming all of the text.
        return truncated || offset < text.Length;
    }

    /// <summary>
    /// When no control event publisher is configured, publishing does nothing and a completed task
    /// is returned.
    /// </summary>
    private Task PublishCommittedAsync(CellDomainEvent? row, CancellationToken cancellationToken) => _controlEvents?.PublishDomainEnvelopeAsync(DomainEventStore.Map(row), cancellationToken) ?? Task.CompletedTask;
    private static DomainEventWrite ExecutionEvent(CellCommandExecution row) => WorkflowVNextCodeEventHooks.ExecutionUpdated(row.AccountId, row.Id, row.State, row.UpdatedAt);
    /// <summary>
    /// Copies every stored column into the snapshot returned to callers.
    /// </summary>
    private static DurableExecutionSnapshot Map(CellCommandExecution row) => new(row.Id, row.AccountId, row.MachineId, row.TargetId, row.State, row.IdempotencyKey, row.Command, row.Cwd, row.TimeoutMs, row.SessionId, row.CancelRequested, row.AttemptCount, row.ExitCode, row.ErrorCode, row.OutputTruncated, row.CreatedAt, row.UpdatedAt, row.FinishedAt, row.ClaimId, row.ClaimLeaseExpiresAt, row.ExecutionProfile, row.PayloadHash, row.StartedAt);
}
