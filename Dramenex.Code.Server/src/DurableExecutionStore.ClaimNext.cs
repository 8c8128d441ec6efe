/*
 * Moves command-execution rows through their lifecycle in an account's authoritative cell
 * database. A machine leases the next runnable execution, the lease is stamped as running, and the
 * run is finished by completion, user cancellation or operator interrupt. Each method opens its
 * own context for the account and captures one millisecond timestamp that every column it writes
 * shares. Transitions are guarded by filters on the current state or by a state check, so racing
 * callers affect a row at most once per guard. Completion and interrupt also append a domain event
 * and request a CDC export inside the same transaction as the state change.
 */
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;

namespace Dramenex.Code.Server;

internal sealed partial class DurableExecutionStore
{
    /// <summary>
    /// Returns null when nothing can be claimed. It first offers an execution found by the replay
    /// lookup, which resumes known progress. Otherwise it scans queued work in open sessions and
    /// leases the first candidate whose conditional update succeeds.
    /// </summary>
    public async Task<DurableExecutionClaim?> TryClaimNextAsync(string accountId, string machineId, string executionId, TimeSpan? lease, CancellationToken cancellationToken)
    {
        await using var db = await cells.CreateAuthoritativeCellDbContextByAccountAsync(
            accountId,
            cancellationToken,
            CodeAgentProcessConstants.DurableOperationCommandTimeoutSeconds);

        // Computed outside the retried delegate, so a retry by the execution strategy reuses the
        // same now, lease expiry and heartbeat values.
        var nowMs = timeProvider.GetUtcNow().ToUnixTimeMilliseconds();
        var effectiveLease = lease ?? CodeAgentExtensionConfiguration.DefaultExecutionLeaseDuration;
        var heartbeatMinMs = (long)CodeAgentExtensionConfiguration.LeaseHeartbeatMinimum.TotalMilliseconds;
        var heartbeatMaxMs = (long)CodeAgentExtensionConfiguration.LeaseHeartbeatMaximum.TotalMilliseconds;
        // The heartbeat is a third of the lease, rounded and then clamped. For example, a 90 s
        // lease gives 30,000 ms, which is then raised to the minimum or lowered to the maximum if
        // it falls outside them.
        var leaseHeartbeatMs = Math.Clamp((long)Math.Round(effectiveLease.TotalMilliseconds / 3.0), heartbeatMinMs, heartbeatMaxMs);
        var expiresAt = nowMs + (long)effectiveLease.TotalMilliseconds;
        // The explicit transaction is opened inside the strategy's delegate so that a retrying
        // strategy replays the whole unit, including BeginTransaction, rather than only a failed
        // statement.
        IExecutionStrategy strategy = db.Database.CreateExecutionStrategy();
        return await strategy.ExecuteAsync(async operationToken =>
        {
            await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync(operationToken).ConfigureAwait(false);
            CellCommandExecution? claimed = null;
            try
            {
                // The cleanup runs in the claim transaction. On the paths that return null it is
                // rolled back together with everything else, so it persists only when something is
                // claimed or resumed.
                await CleanExpiredClaimsAsync(db, nowMs, operationToken).ConfigureAwait(false);
                await ClearExpiredDispatcherClaimsAsync(db, nowMs, operationToken).ConfigureAwait(false);

                // A resumed claim commits at once without a new lease update. Its expiry comes
                // from the row's stored lease expiry, or from the freshly computed expiry when
                // that column is null.
                claimed = await FindReplayableClaimsAsync(db, accountId, nowMs, operationToken).ConfigureAwait(false);
                if (claimed is not null)
                {
                    await tx.CommitAsync(operationToken).ConfigureAwait(false);
                    logger.LogInformation("Resuming Cell execution {ExecutionId} for account {AccountId}.", claimed.ExecutionId, accountId);
                    DurableExecutionSnapshot replayableSnapshot = ToSnapshot(claimed);
                    return new DurableExecutionClaim(
                        accountId,
                        claimed.ExecutionId,
                        claimed.State,
                        machineId,
                        string.Empty,
                        DateTimeOffset.FromUnixTimeMilliseconds(claimed.ClaimLeaseExpiresAt ?? expiresAt),
                        replayableSnapshot,
                        leaseHeartbeatMs,
                        ResumeKnownProgress: true);
                }

                // Only sessions in the Open state whose CellId equals the account id can supply
                // work. The ids are materialised so the next query can test membership with
                // Contains.
                var sessions = await db.CodeAgentSessions.AsNoTracking()
                    .Where(item => item.Status == CodeAgentSessionState.Open && item.CellId == accountId)
                    .Select(item => item.SessionId)
                    .ToArrayAsync(operationToken).ConfigureAwait(false);
                if (sessions.Length == 0)
                {
                    await tx.RollbackAsync(operationToken).ConfigureAwait(false);
                    return null;
                }

                // This is an untracked snapshot of at most 64 oldest-first candidates that are not
                // yet logically consumed. Another claimer may take any of them before the update
                // below, which is why each one is re-checked.
                var claimable = await db.CellCommandExecutions.AsNoTracking()
                    .Where(item => item.AccountId == accountId && sessions.Contains(item.SessionId) && item.LogicalClaimConsumed == 0)
                    .Where(item => item.State == "created" || item.State == "queued")
                    .OrderBy(item => item.CreatedAt)
                    .Take(64)
                    .ToArrayAsync(operationToken).ConfigureAwait(false);
                foreach (var execution in claimable)
                {
                    // Acts as a compare-and-set: the row flips to leased for this machine only if
                    // it is still created or queued when the UPDATE runs.
                    var updated = await db.CellCommandExecutions
                        .Where(item => item.AccountId == accountId
                            && item.SessionId == execution.SessionId
                            && item.ExecutionId == execution.ExecutionId
                            && (item.State == "created" || item.State == "queued"))
                        .ExecuteUpdateAsync(setters => setters
                            .SetProperty(item => item.State, "leased")
                            .SetProperty(item => item.ClaimId, machineId)
                            .SetProperty(item => item.ClaimLeaseExpiresAt, expiresAt)
                            .SetProperty(item => item.UpdatedAt, nowMs),
                        operationToken).ConfigureAwait(false);
                    // Zero rows means a concurrent claimer already moved this execution on, so the
                    // loop tries the next oldest candidate.
                    if (updated != 1)
                    {
                        continue;
                    }

                    // ExecuteUpdateAsync bypasses the change tracker, so the row is read back to
                    // get its post-update values. SingleAsync throws if the key matches no row or
                    // more than one row.
                    claimed = await db.CellCommandExecutions.SingleAsync(item => item.AccountId == accountId && item.SessionId == execution.SessionId && item.ExecutionId == execution.ExecutionId, operationToken).ConfigureAwait(false);
                    // The lease record is written before the commit so it becomes visible
                    // atomically with the leased state.
                    await RecordLeaseClaimedAsync(db, accountId, claimed, machineId, expiresAt, nowMs, operationToken).ConfigureAwait(false);
                    await tx.CommitAsync(operationToken).ConfigureAwait(false);
                    logger.LogInformation("Claimed Cell execution {ExecutionId} for account {AccountId}.", claimed.ExecutionId, accountId);
                    DurableExecutionSnapshot snapshot = ToSnapshot(claimed);
                    return new DurableExecutionClaim(
                        accountId,
                        claimed.ExecutionId,
                        claimed.State,
                        machineId,
                        string.Empty,
                        DateTimeOffset.FromUnixTimeMilliseconds(expiresAt),
                        snapshot,
                        leaseHeartbeatMs,
                        ResumeKnownProgress: false);
                }

                // Every candidate was taken by someone else, so the cleanup is discarded and the
                // caller gets null.
                await tx.RollbackAsync(operationToken).ConfigureAwait(false);
                return null;
            }
            catch (OperationCanceledException) when (operationToken.IsCancellationRequested)
            {
                // CancellationToken.None keeps the already-cancelled token from aborting the
                // rollback itself. Rollback errors are swallowed so that the original cancellation
                // is what propagates.
                try { await tx.RollbackAsync(CancellationToken.None).ConfigureAwait(false); } catch { }
                throw;
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes the terminal state, error code, exit code and finish time without checking the
    /// current state, then appends a completion event. It returns null when no row matches the
    /// account and execution id.
    /// </summary>
    public async Task<DurableExecutionSnapshot?> CompleteAsync(string accountId, string executionId, string state, string? errorCode, int? exitCode, string stdout, string stderr, CancellationToken cancellationToken)
    {
        await using var db = await cells.CreateAuthoritativeCellDbContextByAccountAsync(
            accountId,
            cancellationToken,
            CodeAgentProcessConstants.DurableOperationCommandTimeoutSeconds);

        // This is an ordinal, case-sensitive match. Any value other than the cancelled, expired or
        // failed constants, for example "done", is recorded as Completed.
        state = state.Equals(CellCommandExecutionStatus.Cancelled, StringComparison.Ordinal) ? CellCommandExecutionStatus.Cancelled
            : state.Equals(CellCommandExecutionStatus.Expired, StringComparison.Ordinal) ? CellCommandExecutionStatus.Expired
            : state.Equals(CellCommandExecutionStatus.Failed, StringComparison.Ordinal) ? CellCommandExecutionStatus.Failed
            : CellCommandExecutionStatus.Completed;
        var now = timeProvider.GetUtcNow().ToUnixTimeMilliseconds();
        await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        // The fallback only affects the event payload; the row's ErrorCode column still receives
        // the caller's value. For example, Failed with an empty errorCode stores an empty string
        // but reports the Failed constant in the event, while Completed reports null.
        var errorCodeForAccounting = errorCode;
        if (errorCodeForAccounting is null or { Length: 0 })
        {
            errorCodeForAccounting = state switch
            {
                CellCommandExecutionStatus.Cancelled => CellCommandExecutionStatus.Cancelled,
                CellCommandExecutionStatus.Expired => CellCommandExecutionStatus.Expired,
                CellCommandExecutionStatus.Failed => CellCommandExecutionStatus.Failed,
                _ => null,
            };
        }

        int updated = await db.CellCommandExecutions
            .Where(item => item.AccountId == accountId && item.ExecutionId == executionId)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(item => item.State, state)
                .SetProperty(item => item.ErrorCode, errorCode)
                .SetProperty(item => item.ExitCode, exitCode)
                .SetProperty(item => item.UpdatedAt, now)
                .SetProperty(item => item.FinishedAt, now), cancellationToken).ConfigureAwait(false);
        // No matching execution, so the transaction is rolled back and nothing is emitted.
        if (updated == 0)
        {
            await tx.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return null;
        }

        CellCommandExecution completed = await db.CellCommandExecutions.SingleAsync(item => item.AccountId == accountId && item.ExecutionId == executionId, cancellationToken).ConfigureAwait(false);
        // The idempotency key ends with the state, so repeating the same completion gives the same
        // key, while a different terminal state gives a new one. The event's sequence value is the
        // row's ResultCursor.
        CellDomainEvent completionEvent = CellDomainEvents.Build(
            db,
            cellId: completed.AccountId,
            eventFamily: CellDomainEvents.Families.ExecutionCompleted,
            semanticKind: completed.SessionId,
            entityId: completed.ExecutionId,
            sequenceValue: completed.ResultCursor,
            payloadJson: CellDomainEvents.Payload(new
            {
                sessionId = completed.SessionId,
                operation = completed.Operation,
                state,
                errorCode = errorCodeForAccounting,
                exitCode,
                stdoutBytes = completed.StdoutBytes,
                stderrBytes = completed.StderrBytes,
            }),
            eventTime: DateTimeOffset.FromUnixTimeMilliseconds(completed.UpdatedAt),
            idempotencyKey: $"execution:{completed.SessionId}:{completed.ExecutionId}:{state}");
        db.CellDomainEvents.Add(completionEvent);
        // The event is saved and the CDC export is requested before the commit, so both share the
        // fate of the state update.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await db.ExportCellCdcSoonIfReadyAsync(completed.AccountId, cancellationToken).ConfigureAwait(false);
        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
        logger.LogInformation("Cell execution {ExecutionId} completed in state {State}.", executionId, state);
        DurableExecutionSnapshot snapshot = ToSnapshot(completed);
        return snapshot;
    }

    /// <summary>
    /// Moves only a leased execution to running. It returns false for any other state, including
    /// one already running.
    /// </summary>
    public async Task<bool> TryStampRunningAsync(
        string accountId,
        string executionId,
        CancellationToken cancellationToken)
    {
        await using var db = await cells.CreateAuthoritativeCellDbContextByAccountAsync(
            accountId,
            cancellationToken,
            CodeAgentProcessConstants.DurableOperationCommandTimeoutSeconds);

        var now = timeProvider.GetUtcNow().ToUnixTimeMilliseconds();
        IExecutionStrategy strategy = db.Database.CreateExecutionStrategy();
        return await strategy
            .ExecuteAsync(async operationToken =>
            {
                // The coalesce runs in SQL, so an existing StartedAt is kept and only a null one
                // is set to now.
                int updated = await db.CellCommandExecutions
                    .Where(item => item.AccountId == accountId
                        && item.ExecutionId == executionId
                        && item.State == "leased")
                    .ExecuteUpdateAsync(
                        setters => setters
                            .SetProperty(item => item.State, "running")
                            .SetProperty(item => item.StartedAt, item => item.StartedAt ?? now)
                            .SetProperty(item => item.UpdatedAt, now),
                        operationToken)
                    .ConfigureAwait(false);
                return updated > 0;
            }, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Marks a non-terminal execution as cancelled and returns whether a row changed. Unlike
    /// completion and interrupt, it writes no domain event and opens no explicit transaction.
    /// </summary>
    public async Task<bool> CancelAsync(
        string accountId,
        string executionId,
        string? userId,
        CancellationToken cancellationToken)
    {
        await using var db = await cells.CreateAuthoritativeCellDbContextByAccountAsync(
            accountId,
            cancellationToken,
            CodeAgentProcessConstants.DurableOperationCommandTimeoutSeconds);

        var now = timeProvider.GetUtcNow().ToUnixTimeMilliseconds();
        IExecutionStrategy strategy = db.Database.CreateExecutionStrategy();
        return await strategy
            .ExecuteAsync(async operationToken =>
            {
                // A tracked lookup by account and execution id; it throws if more than one row
                // matches.
                CellCommandExecution? execution = await db.CellCommandExecutions
                    .SingleOrDefaultAsync(
                        item => item.AccountId == accountId && item.ExecutionId == executionId,
                        operationToken)
                    .ConfigureAwait(false);
                // A missing row or any of the four terminal states turns the call into a logged
                // no-op returning false. Interrupted is not in this list.
                if (execution is null
                    || execution.State is CellCommandExecutionStatus.Completed or CellCommandExecutionStatus.Failed or CellCommandExecutionStatus.Expired or CellCommandExecutionStatus.Cancelled)
                {
                    logger.LogDebug(
                        "Cancel ignored for execution {ExecutionId} in account {AccountId} (state={State}).",
                        executionId,
                        accountId,
                        execution?.State ?? "none");
                    return false;
                }

                int updated = await db.CellCommandExecutions
                    .Where(item => item.AccountId == accountId && item.ExecutionId == executionId)
                    .ExecuteUpdateAsync(
                        setters => setters
                            .SetProperty(item => item.State, "cancelled")
                            .SetProperty(item => item.ErrorCode, "cancelled")
                            .SetProperty(item => item.UpdatedAt, now)
                            .SetProperty(item => item.FinishedAt, now),
                        operationToken)
                    .ConfigureAwait(false);
                // The information log is written only when the update touched a row; the unset
                // user id is logged as a placeholder.
                if (updated > 0)
                {
                    logger.LogInformation(
                        "Cell execution {ExecutionId} cancelled by user {UserId} in account {AccountId}.",
                        executionId,
                        userId ?? "(unset)",
                        accountId);
                }
                return updated > 0;
            }, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Sets the execution to Interrupted with the operator_interrupt error code and appends an
    /// interrupt event in one transaction. It returns null if the row is missing or already in a
    /// terminal or interrupted state.
    /// </summary>
    public async Task<DurableExecutionSnapshot?> InterruptAsync(
        string accountId,
        string executionId,
        string controllerOwner,
        CancellationToken cancellationToken)
    {
        await using var db = await cells.CreateAuthoritativeCellDbContextByAccountAsync(
            accountId,
            cancellationToken,
            CodeAgentProcessConstants.DurableOperationCommandTimeoutSeconds).ConfigureAwait(false);

        var now = timeProvider.GetUtcNow().ToUnixTimeMilliseconds();
        await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        CellCommandExecution? execution = await db.CellCommandExecutions.AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.ExecutionId == executionId, cancellationToken)
            .ConfigureAwait(false);
        // Including Interrupted here makes a repeated interrupt return null instead of emitting a
        // second event.
        if (execution is null
            || execution.State is CellCommandExecutionStatus.Completed or CellCommandExecutionStatus.Failed or CellCommandExecutionStatus.Expired or CellCommandExecutionStatus.Cancelled or CellCommandExecutionStatus.Interrupted)
        {
            await tx.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return null;
        }

        int updated = await db.CellCommandExecutions
            .Where(item => item.AccountId == accountId && item.ExecutionId == executionId)
            .ExecuteUpdateAsync(
                setters => setters
                    .SetProperty(item => item.State, CellCommandExecutionStatus.Interrupted)
                    .SetProperty(item => item.ErrorCode, "operator_interrupt")
                    .SetProperty(item => item.UpdatedAt, now)
                    .SetProperty(item => item.FinishedAt, now),
                cancellationToken)
            .ConfigureAwait(false);
        // The row vanished between the read and the update, so nothing is emitted.
        if (updated == 0)
        {
            await tx.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return null;
        }

        // The first read was untracked and taken before the update, so the row is read again for
        // the new state and UpdatedAt that the event uses.
        CellCommandExecution interrupted = await db.CellCommandExecutions
            .SingleAsync(item => item.AccountId == accountId && item.ExecutionId == executionId, cancellationToken)
            .ConfigureAwait(false);

        // The key carries no state because only one interrupt per execution can pass the guard
        // above. No sequence value is supplied, unlike the completion event.
        CellDomainEvent interruptEvent = CellDomainEvents.Build(
            db,
            cellId: interrupted.AccountId,
            eventFamily: CellDomainEvents.Families.ExecutionInterrupted,
            semanticKind: interrupted.SessionId,
            entityId: interrupted.ExecutionId,
            payloadJson: CellDomainEvents.Payload(new
            {
                sessionId = interrupted.SessionId,
                operation = interrupted.Operation,
                controllerOwner,
            }),
            eventTime: DateTimeOffset.FromUnixTimeMilliseconds(interrupted.UpdatedAt),
            idempotencyKey: $"execution_interrupted:{interrupted.SessionId}:{interrupted.ExecutionId}");
        db.CellDomainEvents.Add(interruptEvent);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // As in completion, the export request precedes the commit so it rides in the same
        // transaction.
        await db.ExportCellCdcSoonIfReadyAsync(interrupted.AccountId, cancellationToken).ConfigureAwait(false);
        await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
        logger.LogInformation(
            "Execution {ExecutionId} interrupted by controller owner {Owner} in account {AccountId}.",
            executionId,
            controllerOwner,
            accountId);
        // The snapshot is built from the re-read row, so it reflects the Interrupted state and the
        // stamped times.
        return ToSnapshot(interrupted);
    }
}
