/*
 * Stores two kinds of per-account coordination records through EF Core: launch witnesses, keyed by
 * account and session, and project writer leases, keyed by account and project. Each public method
 * opens its own context from the factory and disposes it before returning. Lease methods hold
 * _writerLeaseGate, and those that read then write also run in a serializable transaction, so
 * acquire, renew and restore each see a consistent row. A change of lease holder draws the next
 * fencing token from the account's counter, so later holders carry larger tokens, while renewals
 * keep the token and only move the expiry. All times are Unix milliseconds.
 */
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Every method works on the context it creates or is handed, so the only state shared across calls
/// is the factory and the lease gate.
/// </summary>
internal sealed class CellCoordinationStore
{
    /// <summary>
    /// Fixed lease length used by same-fence renewal, ignoring any duration the caller chose at
    /// acquisition; for example, renewing at now = 1_000_000 sets ExpiresAt to 1_090_000.
    /// </summary>
    private const long NativeWriterLeaseRenewalDurationMilliseconds = 90_000;

    private IDbContextFactory<CellDbContext> _contextFactory;
    // Concurrent read-then-insert/update/delete/find-or-create sequences over the shared DB table.
    private readonly object _writerLeaseGate = new();

    public CellCoordinationStore(IDbContextFactory<CellDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// Null or whitespace sessionId and machineId add no filter, so only the account narrows the
    /// query. Rows come back newest CreatedAt first as detached records, or as an empty array when
    /// nothing matches.
    /// </summary>
    public IReadOnlyList<LaunchWitness> ListLaunchWitnesses(string accountId, string? sessionId, string? machineId)
    {
        using CellDbContext context = _contextFactory.CreateDbContext();
        var query = context.LaunchWitnesses.AsNoTracking().Where(witness => witness.AccountId == accountId);
        if (!string.IsNullOrWhiteSpace(sessionId)) query = query.Where(witness => witness.SessionId == sessionId);
        if (!string.IsNullOrWhiteSpace(machineId)) query = query.Where(witness => witness.MachineId == machineId);
        return query.OrderByDescending(witness => witness.CreatedAt)
            .Select(witness => new LaunchWitness(witness.EventId, witness.CreatedAt, witness.SessionId,
                witness.MachineId, witness.RequestedMachineId, witness.Cwd, witness.WorkspaceId,
                witness.ProjectId, witness.EnvironmentId, witness.Stage, witness.WorkItemContextId))
            .ToArray();
    }

    /// <summary>
    /// Upserts on account plus session: SingleOrDefault throws if more than one row matches.
    /// EventId is written only when a row is inserted, so a later put for the same session keeps
    /// the first event id while every other field is overwritten.
    /// </summary>
    public void PutLaunchWitness(string accountId, LaunchWitness witness)
    {
        using CellDbContext context = _contextFactory.CreateDbContext();
        var row = context.LaunchWitnesses.SingleOrDefault(candidate =>
            candidate.AccountId == accountId && candidate.SessionId == witness.SessionId);
        if (row is null)
        {
            row = new CellLaunchWitness { EventId = witness.EventId, AccountId = accountId, SessionId = witness.SessionId };
            context.LaunchWitnesses.Add(row);
        }
        row.CreatedAt = witness.CreatedAt;
        row.MachineId = witness.MachineId;
        row.RequestedMachineId = witness.RequestedMachineId;
        row.Cwd = witness.Cwd;
        row.WorkspaceId = witness.WorkspaceId;
        row.ProjectId = witness.ProjectId;
        row.EnvironmentId = witness.EnvironmentId;
        row.Stage = witness.Stage;
        row.WorkItemContextId = witness.WorkItemContextId;
        context.SaveChanges();
    }

    /// <summary>
    /// Returns null when the session has no witness; the row is read without tracking and copied
    /// into a record.
    /// </summary>
    public LaunchWitness? FindLaunchWitness(string accountId, string sessionId)
    {
        using CellDbContext context = _contextFactory.CreateDbContext();
        var row = context.LaunchWitnesses.AsNoTracking().SingleOrDefault(candidate =>
            candidate.AccountId == accountId && candidate.SessionId == sessionId);
        return row is null ? null : new LaunchWitness(row.EventId, row.CreatedAt, row.SessionId,
            row.MachineId, row.RequestedMachineId, row.Cwd, row.WorkspaceId, row.ProjectId,
            row.EnvironmentId, row.Stage, row.WorkItemContextId);
    }

    /// <summary>
    /// Retargets an existing witness and returns false, with nothing written, when none exists.
    /// MachineId and RequestedMachineId both receive the same value, and CreatedAt, EnvironmentId,
    /// Stage and WorkItemContextId are left unchanged.
    /// </summary>
    public bool UpdateLaunchWitnessTarget(string accountId, string sessionId, string? machineId, string cwd, string? workspaceId, string? projectId)
    {
        using CellDbContext context = _contextFactory.CreateDbContext();
        var row = context.LaunchWitnesses.SingleOrDefault(candidate =>
            candidate.AccountId == accountId && candidate.SessionId == sessionId);
        if (row is null) return false;
        row.MachineId = machineId;
        row.RequestedMachineId = machineId;
        row.Cwd = cwd;
        row.WorkspaceId = workspaceId;
        row.ProjectId = projectId;
        context.SaveChanges();
        return true;
    }

    /// <summary>
    /// ExecuteDelete sends the delete straight to the database without loading rows; a missing
    /// session simply deletes nothing.
    /// </summary>
    public void DeleteLaunchWitness(string accountId, string sessionId)
    {
        using CellDbContext context = _contextFactory.CreateDbContext();
        context.LaunchWitnesses.Where(witness =>
            witness.AccountId == accountId && witness.SessionId == sessionId).ExecuteDelete();
    }

    /// <summary>
    /// A lease whose ExpiresAt equals the current time already counts as expired, matching the
    /// check in TryAcquireWriterLease, so both treat the same row the same way.
    /// </summary>
    public WriterLease? CurrentWriterLease(string accountId, string projectId)
    {
        lock (_writerLeaseGate)
        {
            using CellDbContext context = _contextFactory.CreateDbContext();
            var lease = context.ProjectWriterLeases.SingleOrDefault(lease =>
                lease.AccountId == accountId && lease.ProjectId == projectId);
            if (lease is null || lease.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) return null;
            return Map(lease);
        }
    }

    /// <summary>
    /// Fails only when a live lease belongs to a different environment and allowTransfer is false;
    /// that case reports the holder's lease and id and rolls back. Otherwise the caller becomes
    /// holder for durationMs. For example, with env "A" holding until 5000 and now 4000, caller "B"
    /// gets false and "A" without transfer, but with transfer gets a new fence and "A" reported as
    /// the displaced holder.
    /// </summary>
    public bool TryAcquireWriterLease(string accountId, string projectId, string executionEnvironmentId, bool allowTransfer, long durationMs, out WriterLease lease,[System.Diagnostics.CodeAnalysis.NotNullWhen(false)] out string? conflictingExecutionEnvironmentId)
    {
        lock (_writerLeaseGate)
        {
            using CellDbContext context = _contextFactory.CreateDbContext();
            using var transaction = context.Database.BeginTransaction(System.Data.IsolationLevel.Serializable);
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var row = context.ProjectWriterLeases.SingleOrDefault(candidate =>
                candidate.AccountId == accountId && candidate.ProjectId == projectId);
            if (row is not null && row.ExpiresAt > now &&
                !string.Equals(row.ExecutionEnvironmentId, executionEnvironmentId, StringComparison.Ordinal) &&
                !allowTransfer)
            {
                lease = Map(row);
                conflictingExecutionEnvironmentId = row.ExecutionEnvironmentId;
                transaction.Rollback();
                return false;
            }

            // Captured before the row is overwritten; it is reported as the displaced holder on
            // success even if that holder's lease had already expired.
            string? previousEnvironmentId = row?.ExecutionEnvironmentId;
            if (row is null)
            {
                row = new CellProjectWriterLease { AccountId = accountId, ProjectId = projectId };
                context.ProjectWriterLeases.Add(row);
            }
            // A new fence is drawn whenever the holder changes or the lease had lapsed; a live
            // lease renewed by its own environment keeps its token.
            if (!string.Equals(previousEnvironmentId, executionEnvironmentId, StringComparison.Ordinal) || row.ExpiresAt <= now)
                row.FencingToken = AllocateFence(context, accountId);
            row.ExecutionEnvironmentId = executionEnvironmentId;
            row.UpdatedAt = now;
            // checked makes an overflowing expiry throw before SaveChanges, so the transaction is
            // disposed uncommitted and nothing is written.
            row.ExpiresAt = checked(now + durationMs);
            context.SaveChanges();
            transaction.Commit();
            lease = Map(row);
            conflictingExecutionEnvironmentId = previousEnvironmentId is null ||
                string.Equals(previousEnvironmentId, executionEnvironmentId, StringComparison.Ordinal)
                    ? null
                    : previousEnvironmentId;
            return true;
        }
    }

    /// <summary>
    /// Validates the expected lease before opening a context, then runs the context overload inside
    /// its own serializable transaction, committing only on success. On failure renewed stays equal
    /// to expected.
    /// </summary>
    internal bool TryRenewSameFenceWriterLease(WriterLease expected, long now, out WriterLease renewed)
    {
        ArgumentNullException.ThrowIfNull(expected);
        renewed = expected;
        if (string.IsNullOrWhiteSpace(expected.AccountId) ||
            string.IsNullOrWhiteSpace(expected.ProjectId) ||
            string.IsNullOrWhiteSpace(expected.ExecutionEnvironmentId) ||
            expected.FencingToken <= 0 ||
            expected.ExpiresAt <= now ||
            now <= 0)
        {
            return false;
        }
        lock (_writerLeaseGate)
        {
            using CellDbContext context = _contextFactory.CreateDbContext();
            using var transaction = context.Database.BeginTransaction(System.Data.IsolationLevel.Serializable);
            // The overload locks _writerLeaseGate again; C# lock is re-entrant on the same thread,
            // so this nested acquisition does not block.
            if (!TryRenewSameFenceWriterLease(context, expected, now, out renewed))
            {
                transaction.Rollback();
                return false;
            }
            transaction.Commit();
            return true;
        }
    }

    /// <summary>
    /// Requires the caller's transaction to be active and leaves commit or rollback to the caller.
    /// Renewal is a compare-and-swap: the row must still match environment, fence and the exact
    /// expected ExpiresAt, and still be live.
    /// </summary>
    internal bool TryRenewSameFenceWriterLease(CellDbContext context, WriterLease expected, long now, out WriterLease renewed)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(expected);
        renewed = expected;
        if (context.Database.CurrentTransaction is null ||
            string.IsNullOrWhiteSpace(expected.AccountId) ||
            string.IsNullOrWhiteSpace(expected.ProjectId) ||
            string.IsNullOrWhiteSpace(expected.ExecutionEnvironmentId) ||
            expected.FencingToken <= 0 ||
            expected.ExpiresAt <= now ||
            now <= 0)
        {
            return false;
        }
        lock (_writerLeaseGate)
        {
            long nextExpiry = checked(now + NativeWriterLeaseRenewalDurationMilliseconds);
            var updated = context.ProjectWriterLeases
                .Where(row => row.AccountId == expected.AccountId &&
                    row.ProjectId == expected.ProjectId &&
                    row.ExecutionEnvironmentId == expected.ExecutionEnvironmentId &&
                    row.FencingToken == expected.FencingToken &&
                    row.ExpiresAt == expected.ExpiresAt &&
                    row.ExpiresAt > now)
                .ExecuteUpdate(setters => setters
                    .SetProperty(row => row.UpdatedAt, now)
                    .SetProperty(row => row.ExpiresAt, nextExpiry));
            // Zero rows means the lease was taken over, re-fenced, renewed by someone else or
            // expired since expected was read.
            if (updated != 1)
                return false;
            // Re-reads the row to confirm the update landed with the computed expiry before
            // mapping it into the returned lease.
            var row = context.ProjectWriterLeases.SingleOrDefault(candidate =>
                candidate.AccountId == expected.AccountId && candidate.ProjectId == expected.ProjectId);
            if (row is null ||
                row.ExecutionEnvironmentId != expected.ExecutionEnvironmentId ||
                row.FencingToken != expected.FencingToken ||
                row.ExpiresAt != nextExpiry)
            {
                return false;
            }
            renewed = Map(row);
            return true;
        }
    }

    /// <summary>
    /// Undoes an acquisition only while the row still carries the acquired fence; a newer holder is
    /// left untouched. Without a live previous lease the row is deleted, otherwise it returns to
    /// the previous environment with a fresh fence and now plus durationMs, not the previous token
    /// or expiry.
    /// </summary>
    public void RestoreWriterLeaseAfterFailure(WriterLease acquired, WriterLease? previous, long durationMs)
    {
        lock (_writerLeaseGate)
        {
        using CellDbContext context = _contextFactory.CreateDbContext();
        using var transaction = context.Database.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var row = context.ProjectWriterLeases.SingleOrDefault(lease =>
            lease.AccountId == acquired.AccountId && lease.ProjectId == acquired.ProjectId);
        if (row is null || row.FencingToken != acquired.FencingToken)
        {
            transaction.Rollback();
            return;
        }
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (previous is null || previous.ExpiresAt <= now)
        {
            context.ProjectWriterLeases.Remove(row);
        }
        else
        {
            row.ExecutionEnvironmentId = previous.ExecutionEnvironmentId;
            row.FencingToken = AllocateFence(context, acquired.AccountId);
            row.UpdatedAt = now;
            row.ExpiresAt = checked(now + durationMs);
        }
        context.SaveChanges();
        transaction.Commit();
        }
    }

    /// <summary>
    /// Returns the account's current counter and stores the next value, e.g. 7 is returned and 8
    /// saved; the change is persisted by the caller's SaveChanges. Single throws if the account row
    /// does not exist.
    /// </summary>
    private static long AllocateFence(CellDbContext context, string accountId)
    {
        var account = context.Accounts.Single(account => account.Id == accountId);
        long value = account.NextWriterFencingToken;
        account.NextWriterFencingToken = checked(value + 1);
        return value;
    }

    /// <summary>
    /// Copies the lease row's fields into a record.
    /// </summary>
    private static WriterLease Map(CellProjectWriterLease row)
        => new(row.AccountId, row.ProjectId, row.ExecutionEnvironmentId, row.FencingToken, row.ExpiresAt);

    /// <summary>
    /// Detached copy of a launch witness row; CreatedAt is in Unix milliseconds.
    /// </summary>
    internal sealed record LaunchWitness(
        string EventId,
        long CreatedAt,
        string SessionId,
        string? MachineId,
        string? RequestedMachineId,
        string Cwd,
        string? WorkspaceId,
        string? ProjectId,
        string? EnvironmentId,
        string? Stage,
        string? WorkItemContextId);

    /// <summary>
    /// Snapshot of a lease row; ExpiresAt is Unix milliseconds and, together with FencingToken, is
    /// what same-fence renewal must match exactly.
    /// </summary>
    internal sealed record WriterLease(
        string AccountId,
        string ProjectId,
        string ExecutionEnvironmentId,
        long FencingToken,
        long ExpiresAt);
}
