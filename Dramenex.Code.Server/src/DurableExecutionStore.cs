/*
 * Stores command executions durably and coordinates their lifecycle through a database context
 * created per call, each in its own transaction. Submissions are idempotent per account and
 * operation key, with a payload hash rejecting a reused key that carries different content. Claims
 * lease a queued or lease-expired execution to a machine, first checking the machine's credit
 * budget and then using a conditional UPDATE as the fence. Controller cancellations set a durable
 * flag and only then cancel the in-process token kept in _live. Every state change stages its
 * domain events in the same context, saves, commits, and publishes the events only after the
 * commit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class DurableExecutionStore
{

    /// <summary>
    /// Records an actor-authored cancellation only if this exact daemon still owns the unexpired claim.
    /// A mismatched or expired claim returns null, so another controller cannot suppress it.
    /// The live process is interrupted only after the durable request and its domain event commit.
    /// </summary>
    public async Task<DurableExecutionSnapshot?> RequestCancellationFromControllerAsync(
        string accountId,
        string executionId,
        string controllerOwner,
        CancellationToken cancellationToken = default)
    {
        // One timestamp serves both the lease-expiry comparison and UpdatedAt, so the check and
        // the write agree on the same instant.
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        await using CellDbContext context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // The ownership check and the flag write share this transaction, so they commit together
        // or not at all.
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
        CellCommandExecution? row = await context.CommandExecutions.SingleOrDefaultAsync(
            item => item.AccountId == accountId && item.Id == executionId,
            cancellationToken);
        // Null covers several cases: a missing row, a state other than queued, dispatched or
        // running, or management authority other than "controller". It also covers a cancellation
        // authority that differs ordinally from controllerOwner, or a lease id that is not the
        // current ClaimId, so a lease from an earlier claim does not count. A missing lease expiry
        // is rejected, and a lease ending exactly at now counts as expired.
        if (row is null
            || (row.State != "queued" && row.State != "dispatched" && row.State != "running")
            || row.RemoteManagementAuthority != "controller"
            || !string.Equals(row.RemoteCancellationAuthority, controllerOwner, StringComparison.Ordinal)
            || !string.Equals(row.RemoteCancellationLease, row.ClaimId, StringComparison.Ordinal)
            || row.ClaimLeaseExpiresAt is null || row.ClaimLeaseExpiresAt.Value <= now)
        {
            // The transaction is disposed without a commit, so EF Core rolls it back and nothing
            // is written.
            return null;
        }

        // A repeated request is a no-op that returns the current snapshot, with no second event
        // and no second token cancellation.
        if (!row.CancelRequested)
        {
            row.CancelRequested = true;
            row.UpdatedAt = now;
            // The event is staged in the same context, so it is saved and committed atomically
            // with the CancelRequested flag.
            CellDomainEvent committed = await DomainEventStore.StageAsync(
                context,
                ExecutionEvent(row),
                cancellationToken).ConfigureAwait(false);
            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // Publishing follows the commit, so subscribers never observe a cancellation whose row
            // was rolled back.
            await PublishCommittedAsync(committed, cancellationToken).ConfigureAwait(false);
            // _live only holds token sources for executions running in this process. When there is
            // no entry, only the durable flag records the request.
            if (_live.TryGetValue(executionId, out CancellationTokenSource? source))
            {
                try
                {
                    // The running execution may already have disposed its source; that race is
                    // swallowed because the durable request is already committed.
                    source.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        // The snapshot reflects the tracked row, including CancelRequested and UpdatedAt when they
        // were just set.
        return Map(row);
    }


    /// <summary>
    /// Builds a new execution row from the submit, with several fallbacks. A blank TargetId falls
    /// back to MachineId, a blank Cwd becomes ".", and missing actor-scope fields fall back to the
    /// principal or session. The operation and capability are trimmed and truncated. TimeoutMs is
    /// clamped to 1000..MaximumTimeoutMs, so 200 becomes 1000.
    /// </summary>
    public async Task<DurableExecutionSnapshot> SubmitAsync(DurableExecutionSubmit submit, CancellationToken cancellationToken = default)
    {
        await using CellDbContext context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Serializable makes the claimed hash the hash that is actually stored, including legacy rows.
        await using var transaction = await context.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, cancellationToken);
        // The hash is computed before the lookup, so a replay with the same key but a different
        // payload is detected rather than silently accepted.
        string hash = HashPayload(submit);
        CellCommandExecution? existing = await context.CommandExecutions
            .SingleOrDefaultAsync(item => item.AccountId == submit.AccountId
                && item.IdempotencyKey == submit.OperationKey, cancellationToken);
        // A replay with a matching hash returns the stored row unchanged. The explicit rollback
        // ends the serializable transaction without writing anything.
        if (existing is not null)
        {
            if (existing.PayloadHash != hash)
            {
                throw new DurableExecutionIdempotencyConflictException(submit.OperationKey);
            }
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return Map(existing);
        }

        // A given parent must exist in the same account; otherwise the call throws with
        // invalid_parent_execution. A root submission has no parent to check.
        bool parentExists = submit.ParentExecutionId is null || await context.CommandExecutions.AnyAsync(item =>
            item.AccountId == submit.AccountId && item.Id == submit.ParentExecutionId, cancellationToken);
        if (!parentExists)
        {
            // The invalid_parent_execution code travels as the exception message with the argument
            // name submit.
            throw new ArgumentOutOfRangeException(nameof(submit), "invalid_parent_execution");
        }

        // Cell persists argv[] and shellDialect without taking native
        // ownership of quoting, escaping, or expansion.
        CellCommandExecution row = new()
        {
            Id = submit.ExecutionId,
            AccountId = submit.AccountId,
            MachineId = submit.MachineId,
            TargetId = string.IsNullOrWhiteSpace(submit.TargetId) ? submit.MachineId : submit.TargetId,
            SessionId = submit.SessionId,
            ParentExecutionId = submit.ParentExecutionId,
            RootPrincipalId = submit.PrincipalId,
            RequestedPrincipalId = submit.ActorScope is { RequestedPrincipalId: { } rp } && !string.IsNullOrWhiteSpace(rp)
                ? rp
                : submit.PrincipalId,
            TransportPrincipalId = submit.ActorScope is { TransportPrincipalId: { } tp } && !string.IsNullOrWhiteSpace(tp)
                ? tp
                : submit.PrincipalId,
            TransportSessionId = submit.ActorScope is { TransportSessionId: { } ts } && !string.IsNullOrWhiteSpace(ts)
                ? ts
                : submit.SessionId,
            DeclaredOperation = submit.ActorScope is { DeclaredOperation: { } op } && !string.IsNullOrWhiteSpace(op)
                ? Truncate(op.Trim(), CapabilityLimits.MaxOperationLength)
                : "execution.start",
            RequiredCapability = submit.ActorScope is { RequiredCapability: { } cap } && !string.IsNullOrWhiteSpace(cap)
                ? Truncate(cap.Trim(), CapabilityLimits.MaxCapabilityLength)
                : PackCapabilityIds.ExecutionStart,
            ActorScopeHash = submit.ActorScope?.ScopeHash,
            ActorScopeSchemaVersion = submit.ActorScope?.SchemaVersion ?? 0,
            IdempotencyKey = submit.OperationKey,
            RequestedOperationId = submit.RequestedOperationId,
            TaskId = submit.TaskId,
            HopCount = submit.HopCount,
            CorrelationId = submit.CorrelationId,
            CausationId = submit.CausationId,
            Command = submit.Command.Trim(),
            Argv = submit.Argv,
            ShellDialect = submit.ShellDialect,
            Cwd = string.IsNullOrWhiteSpace(submit.Cwd) ? "." : submit.Cwd.Trim(),
            TimeoutMs = Math.Clamp(submit.TimeoutMs, 1000, MaximumTimeoutMs),
            PayloadHash = hash,
        };
        // Without argv entries, a row already stored under the same execution id counts as the
        // earlier submission. A matching hash returns that row, and a differing hash raises the
        // idempotency conflict, just like a key match.
        if (row.Argv is not { Count: > 0 })
        {
            CellCommandExecution? legacy = await context.CommandExecutions.SingleOrDefaultAsync(item => item.AccountId == submit.AccountId
                && item.Id == submit.ExecutionId, cancellationToken);
            if (legacy is not null)
            {
                if (legacy.PayloadHash != hash)
                {
                    throw new DurableExecutionIdempotencyConflictException(submit.OperationKey);
                }
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                return Map(legacy);
            }

            // The insert is staged together with two events, the execution itself and a transition
            // from no prior state (null) into the new row's state.
            context.CommandExecutions.Add(row);
            CellDomainEvent committed = await DomainEventStore.StageAsync(
                context, ExecutionEvent(row), ExecutionStateTransitionEvent(null, row), cancellationToken).ConfigureAwait(false);
            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            await PublishCommittedAsync(committed, cancellationToken).ConfigureAwait(false);
            return Map(row);
        }

        // Rows with argv skip the id lookup and go straight to the same insert, staging and commit
        // sequence.
        context.CommandExecutions.Add(row);
        CellDomainEvent submitted = await DomainEventStore.StageAsync(
            context, ExecutionEvent(row), ExecutionStateTransitionEvent(null, row), cancellationToken).ConfigureAwait(false);
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // As in the other paths, the events are published only after the commit succeeds.
        await PublishCommittedAsync(submitted, cancellationToken).ConfigureAwait(false);
        return Map(row);
    }

    /// <summary>Leases the oldest queued execution.</summary>
    public async Task<DurableExecutionSnapshot?> ClaimAsync(string accountId, string machineId, TimeSpan? lease = null, CancellationToken cancellationToken = default)
    {
        // Unwraps the fenced claim and keeps only the snapshot, dropping the claim id.
        return (await ClaimFencedAsync(accountId, machineId, lease, cancellationToken).ConfigureAwait(false))?.Snapshot;
    }

    /// <summary>Leases the oldest queued execution and returns its fencing claim id.</summary>
    public Task<DurableExecutionClaim?> ClaimFencedAsync(string accountId, string machineId, TimeSpan? lease = null, CancellationToken cancellationToken = default)
        => ClaimFencedCoreAsync(accountId, machineId, executionId: null, lease, cancellationToken);

    /// <summary>Leases a specific execution.</summary>
    public Task<DurableExecutionClaim?> ClaimExecutionFencedAsync(string accountId, string machineId, string executionId, TimeSpan? lease = null, CancellationToken cancellationToken = default)
    {
        // Rejects a null, empty or whitespace id up front, because a null executionId in the core
        // means "any eligible execution" instead of a specific one.
        ArgumentException.ThrowIfNullOrWhiteSpace(executionId);
        return ClaimFencedCoreAsync(accountId, machineId, executionId, lease, cancellationToken);
    }

    /// <summary>
    /// Flow: check the machine's credit budget, build the eligible candidates, pick one through the
    /// slot and scope projections, and fence it with a conditional UPDATE. Then reload the row,
    /// stage its events, commit and publish. Every rejection rolls back and returns null instead of
    /// throwing.
    /// </summary>
    private async Task<DurableExecutionClaim?> ClaimFencedCoreAsync(string accountId, string machineId, string? executionId, TimeSpan? lease, CancellationToken cancellationToken)
    {
        await using CellDbContext context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // No retry: multi-statement provider transactions should never be
        // transparently re-executed by the execution strategy.
        await using var transaction = await context.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, cancellationToken);
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The lease is at least 1 ms, so a zero or negative lease still gives a future expiry. For
        // example, a 30 s lease at now = 1,000,000 expires at 1,030,000.
        long leaseExpiresAt = now + Math.Max(1L, (long)(lease ?? DefaultClaimLease).TotalMilliseconds);

        // Lock-count budget gate before assigning an execution to this
        // machine. Computed inside the same serializable transaction as the
        // claim so no overlap can be missed by racing admissions.
        // On PostgreSQL this is a server-side aggregate; SQLite sums
        // nonnegative credits through the budget reader.
        CellLockBudget? budget = await context.LockBudgets.AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.MachineId == machineId, cancellationToken);
        // The gate only runs when a budget row exists, MaxCredits is positive and the state is not
        // Draining. With no row, zero credits or Draining, admission skips the credit check.
        if (budget is not null && budget.MaxCredits > 0
            && !string.Equals(budget.State, CellDemandState.Draining, StringComparison.Ordinal))
        {
            long live, reservedRecall;
            // A faulted budget is counted as fully used without querying, so the headroom passed
            // to the second check below is zero.
            if (string.Equals(budget.State, CellDemandState.Faulted, StringComparison.Ordinal))
            {
                live = budget.MaxCredits;
                reservedRecall = 0;
            }
            else
            {
                // Live credits are the summed DemandCredits of this machine's dispatched or
                // running executions whose lease has not expired. Values below 1 count as 0,
                // computed client-side through the reader on SQLite and server-side on PostgreSQL.
                live = !ControlContext.IsPostgreSql
                    ? await LockBudgetReader.NonNegativeCreditsAsync(
                        context.CommandExecutions.Where(execution => execution.AccountId == accountId
                            && execution.MachineId == machineId
                            && (execution.State == "dispatched" || execution.State == "running")
                            && execution.ClaimLeaseExpiresAt != null
                            && execution.ClaimLeaseExpiresAt > now),
                        execution => execution.DemandCredits, cancellationToken).ConfigureAwait(false)
                    : await context.CommandExecutions
                        .Where(execution => execution.AccountId == accountId && execution.MachineId == machineId
                            && (execution.State == "dispatched" || execution.State == "running")
                            && execution.ClaimLeaseExpiresAt != null
                            && execution.ClaimLeaseExpiresAt > now)
                        .SumAsync(execution =>
                            execution.DemandCredits < 1 ? 0L : execution.DemandCredits,
                            cancellationToken).ConfigureAwait(false);
                // Reserved recall credits come from harness recalls on this machine that are
                // resident or requested resident and neither retired nor released. They use the
                // same below-1-counts-as-0 rule.
                reservedRecall = !ControlContext.IsPostgreSql
                    ? await LockBudgetReader.NonNegativeCreditsAsync(
                        context.SessionHarnessRecalls.Where(recall => recall.AccountId == accountId
                            && recall.HarnessCellId == machineId && (recall.Resident || recall.RequestedResident)
                            && recall.State != CellHarnessRecallStates.Retired
                            && recall.State != CellHarnessRecallStates.Released),
                        recall => recall.Credits, cancellationToken).ConfigureAwait(false)
                    : await context.SessionHarnessRecalls
                        .Where(recall => recall.AccountId == accountId && recall.HarnessCellId == machineId
                            && (recall.Resident || recall.RequestedResident)
                            && recall.State != CellHarnessRecallStates.Retired
                            && recall.State != CellHarnessRecallStates.Released)
                        .SumAsync(recall => recall.Credits < 1 ? 0L : recall.Credits, cancellationToken)
                        .ConfigureAwait(false);
            }

            // Headroom is checked in two steps. With MaxCredits 10, live 6 and reservedRecall 3,
            // the code checks 10 minus 6 and then 4 minus 3.
            if (!LockBudgetReader.CanSubtract(budget.MaxCredits, live)
                || !LockBudgetReader.CanSubtract(budget.MaxCredits - live, reservedRecall))
            {
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                return null;
            }
        }

        // Output chunks are scoped to the requested execution id and handed to the actor
        // projection together with the execution rows.
        IQueryable<CellCommandExecutionOutput> outputRows = context.CommandExecutionOutputs
            .IgnoreQueryFilters()
            .Where(chunk => chunk.AccountId == accountId && chunk.ExecutionId == executionId);
        // The relational update is still the atomic lease fence.
        IQueryable<CellCommandExecution> actorStore = ExecutionActorProjection.WithActorRows(
            context.CommandExecutions.IgnoreQueryFilters(), outputRows);
        // A dispatched row whose lease has lapsed is claimable again, which lets a crashed or
        // silent claimer's work be taken over.
        IQueryable<CellCommandExecution> candidates = actorStore
            .Where(item => item.AccountId == accountId && item.MachineId == machineId
                && (item.State == "queued"
                    || (item.State == "dispatched" && item.ClaimLeaseExpiresAt != null && item.ClaimLeaseExpiresAt <= now)));
        // A targeted claim narrows the candidates to one id, and every other condition still
        // applies.
        if (!string.IsNullOrWhiteSpace(executionId))
        {
            candidates = candidates.Where(item => item.Id == executionId);
        }
        // The actor-chain expiry check is applied, then the account, machine and state conditions
        // are repeated on the composed query.
        candidates = candidates
            .Where(item => ExecutionActorProjection.ActorChainNotExpired(item, actorStore, now))
            .Where(item => item.AccountId == accountId && item.MachineId == machineId
                && (item.State == "queued"
                    || (item.State == "dispatched" && item.ClaimLeaseExpiresAt != null && item.ClaimLeaseExpiresAt <= now)));

        // Execution still cannot progress without a live local session.
        candidates = await WorkSessionGate.FilterAsync(context, accountId, candidates, cancellationToken).ConfigureAwait(false);

        CellCommandExecution? row;
        try
        {
            // Claim the execution's demand_credits slice, durably on the
            // execution row, so a machine's budget is not overcommitted.
            IQueryable<CellCommandExecution> persistedClaim =
                ControlContext.ApplyExecutionSlotProjection(candidates);
            IQueryable<CellCommandExecution> effectiveClaim =
                ControlContext.ApplyPersistedScopeProjection(persistedClaim);
            // The row that survives both projections is taken, but it is not yet assigned. Only
            // the UPDATE below decides ownership.
            row = await effectiveClaim.FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
            // The relational fence below remains the only execution-row assignment.
            if (row is not null)
            {
                ControlContext.ApplyExecutionSlotProjection(row);
                await ControlContext.ApplyPersistedScopeProjectionAsync(context, row, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (exception.GetType().Name.Contains("BusyException", StringComparison.Ordinal))
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return null;
        }
        catch (DbUpdateException)
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return null;
        }
        // No eligible row means no claim, and the transaction is rolled back.
        if (row is null)
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return null;
        }

        string accountKey = row.AccountId;
        string executionKey = row.Id;
        // The claim id is the first 24 of the 32 hex characters of a version-7 GUID. It becomes
        // both ClaimId and ExecutionLockOwner.
        string claimId = Guid.CreateVersion7().ToString("N")[..24];
        // The UPDATE repeats every eligibility condition, including the actor chain, so when
        // claimers race, only one can change the row to dispatched.
        int affected = await actorStore
            .Where(item => item.AccountId == accountKey && item.Id == executionKey && item.MachineId == machineId
                && (item.State == "queued"
                    || (item.State == "dispatched" && item.ClaimLeaseExpiresAt != null && item.ClaimLeaseExpiresAt <= now))
                && ExecutionActorProjection.ActorChainNotExpired(item, actorStore, now))
            .ExecuteUpdateAsync(setters => ExecutionActorProjection.AddActorUpdateAssignments(
                setters
                    .SetProperty(item => item.State, "dispatched")
                    .SetProperty(item => item.ClaimId, claimId)
                    .SetProperty(item => item.ClaimLeaseExpiresAt, leaseExpiresAt)
                    .SetProperty(item => item.ExecutionLockOwner, claimId)
                    .SetProperty(item => item.ExecutionLockOwnerExpiresAt, leaseExpiresAt)
                    .SetProperty(item => item.UpdatedAt, now),
                actorStore,
                accountKey,
                executionKey,
                now),
                cancellationToken)
            // Startup recovery can transition the row between filter and
            // UPDATE. The atomic affected row is the claim fence.
            .ConfigureAwait(false);
        // Any count other than 1 means the row changed since selection, for example through
        // recovery or another claim, so the claim is abandoned.
        if (affected != 1)
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return null;
        }

        // ExecuteUpdateAsync bypasses the change tracker, so the tracked entity is cleared and the
        // row is reloaded to see the new claim values.
        context.ChangeTracker.Clear();
        row = await context.CommandExecutions.SingleAsync(
            item => item.AccountId == accountKey && item.Id == executionKey, cancellationToken).ConfigureAwait(false);
        // The transition event uses null as the prior state and the reloaded row's dispatched
        // state as the new one.
        CellDomainEvent committedClaim = await DomainEventStore.StageAsync(
            context, ExecutionEvent(row), ExecutionStateTransitionEvent(null, row), cancellationToken).ConfigureAwait(false);
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        await PublishCommittedAsync(committedClaim, cancellationToken).ConfigureAwait(false);
        // Callers must keep the returned claimId, because later fenced operations such as
        // cancellation compare it with the stored ClaimId.
        return new DurableExecutionClaim(Map(row), claimId);
    }
}
