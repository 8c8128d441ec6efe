/*
 * Keeps an account-partitioned outbox of domain events with per-account cursors. StageAsync only
 * adds a tracked row whose Cursor is 0, the pending mark. AssignPendingCursors or its async twin
 * later replaces that 0 with cursors reserved from the account's domain_event_watermarks row,
 * which holds NextCursor and OldestCursor. Those methods and AcquireAccountLockAsync send raw SQL
 * on the context's connection, which must already be open, and join the current transaction when
 * there is one. PurgeExpiredAsync deletes old rows and moves each touched account's OldestCursor
 * forward so it matches the oldest cursor still stored.
 */
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Data;
using System.Globalization;

namespace Dramenex.Cell.Db;

/// <summary>Representative transaction-scoped domain-event write.</summary>
public sealed record DomainEventStageRequest(string AccountId, string Type, string SubjectKind, string SubjectId, string Producer, string DataJson, string? CorrelationId = null, string? CausationId = null, string? ProvenanceJson = null, string? IdempotencyKey = null, long? OccurredAt = null)
{
    /// <summary>The form callers use with idempotencyKey: and occurredAt: named.</summary>
    public DomainEventStageRequest(string accountId, string type, string subjectKind, string subjectId, string producer, string dataJson, string? correlationId, long? occurredAt, string? idempotencyKey = null)
        : this(accountId, type, subjectKind, subjectId, producer, dataJson, correlationId, IdempotencyKey: idempotencyKey, OccurredAt: occurredAt)
    {
    }
}

/// <summary>Cursor and retention support for the account-partitioned domain-event outbox.</summary>
public static class DomainEventOutbox
{
    /// <summary>Default retention for expired outbox rows.</summary>
    public static readonly TimeSpan Retention = TimeSpan.FromDays(14);

    /// <summary>Stages a representative event in the caller's write transaction.</summary>
    public static Task<CellDomainEvent> StageAsync(CellDbContext context, DomainEventStageRequest write, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentException.ThrowIfNullOrWhiteSpace(write.AccountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(write.Type);
        var now = write.OccurredAt ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Cursor 0 marks the row as pending; watermarks start at 1, so an assigned cursor is never
        // 0. CreatedAt and OccurredAt share one value, so a caller-given OccurredAt also sets the
        // creation time that purge compares against.
        var row = new CellDomainEvent { Id = "evt_" + Guid.NewGuid().ToString("N"), AccountId = write.AccountId, Cursor = 0, Type = write.Type.Trim(), SchemaVersion = 1, OccurredAt = now, SubjectKind = write.SubjectKind, SubjectId = write.SubjectId, Producer = write.Producer, CorrelationId = write.CorrelationId, CausationId = write.CausationId, IdempotencyKey = write.IdempotencyKey, DataJson = write.DataJson, ProvenanceJson = write.ProvenanceJson, CreatedAt = now };
        context.DomainEvents.Add(row);
        // Nothing is written here; the row reaches the database when the context saves, inside
        // whatever transaction the caller has open.
        return Task.FromResult(row);
    }

    /// <summary>
    /// Deletes rows created before now less retention (Retention when null), only of the given
    /// types when some are given, and raises each touched account's OldestCursor to its oldest
    /// remaining cursor, or to NextCursor when none remains. Returns the number of rows deleted.
    /// </summary>
    public static async Task<int> PurgeExpiredAsync(CellDbContext context, DateTimeOffset? now = null, TimeSpan? retention = null, IReadOnlyCollection<string>? eventTypes = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        var at = now ?? DateTimeOffset.UtcNow;
        // The cutoff is now minus the retention, in Unix milliseconds; rows with CreatedAt
        // strictly below it expire, so a row created exactly at the cutoff is kept.
        var cutoff = at.Subtract(retention ?? Retention).ToUnixTimeMilliseconds();
        var expired = context.DomainEvents.Where(row => row.CreatedAt < cutoff);
        // A null or empty type list leaves every type eligible rather than none.
        if (eventTypes is { Count: > 0 }) { expired = expired.Where(row => eventTypes.Contains(row.Type)); }
        // Opens its own transaction only when the caller has none, so the account read, the delete
        // and the watermark updates land together; with a caller transaction, committing is left
        // to the caller.
        await using var transaction = context.Database.CurrentTransaction is null ? await context.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false) : null;
        // Account ids are read before the delete, because afterwards the expired rows, and with
        // them the list of touched accounts, are gone.
        var accounts = await expired.Select(row => row.AccountId).Distinct().ToListAsync(cancellationToken).ConfigureAwait(false);
        // ExecuteDeleteAsync runs directly in the database and bypasses the change tracker, so
        // tracked entities for deleted rows are not updated.
        var deleted = await expired.ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
        var updatedAt = at.ToUnixTimeMilliseconds();
        foreach (var accountId in accounts)
        {
            // Minimum cursor among the rows the account still has, or null when every row was
            // deleted.
            var oldest = await context.DomainEvents.Where(row => row.AccountId == accountId).MinAsync(row => (long?)row.Cursor, cancellationToken).ConfigureAwait(false);
            // The filter means OldestCursor is only raised, never lowered. Example: NextCursor 10
            // with rows at cursors 3 to 9; purging 3 to 5 leaves 6, so OldestCursor moves from 3
            // to 6, and purging all seven sets it to 10.
            await context.DomainEventWatermarks
                .Where(row => row.AccountId == accountId && row.OldestCursor < (oldest ?? row.NextCursor))
                .ExecuteUpdateAsync(setters => setters.SetProperty(row => row.OldestCursor, row => oldest ?? row.NextCursor).SetProperty(row => row.UpdatedAt, updatedAt), cancellationToken)
                .ConfigureAwait(false);
        }

        // A null transaction means the caller's own transaction is in use.
        if (transaction is not null) { await transaction.CommitAsync(cancellationToken).ConfigureAwait(false); }
        return deleted;
    }

    internal static void AssignPendingCursors(CellDbContext context)
    {
        // Accounts are handled in ordinal key order, so concurrent saves that touch several
        // accounts lock their watermark rows in the same sequence.
        foreach (var group in PendingEvents(context).GroupBy(static row => row.AccountId, StringComparer.Ordinal).OrderBy(static group => group.Key, StringComparer.Ordinal))
        {
            // The watermark row must exist before the range update, which otherwise matches no row
            // and makes ReadCursor throw; the group's earliest CreatedAt seeds UpdatedAt for a new
            // row.
            EnsureWatermark(context, group.Key, group.Min(static row => row.CreatedAt));
            var rows = group.ToArray();
            // One statement reserves a block for the whole group. Example: NextCursor 5 and three
            // rows return 5, leaving NextCursor at 8.
            var nextCursor = ReserveCursorRange(context, group.Key, rows.Length, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            // Rows take consecutive cursors in array order, 5, 6 and 7 in the example; checked
            // turns a long overflow into an exception instead of a wrapped cursor.
            for (var index = 0; index < rows.Length; index++) { rows[index].Cursor = checked(nextCursor + index); }
        }
    }

    /// <summary>
    /// Same steps as AssignPendingCursors, using asynchronous database calls.
    /// </summary>
    internal static async Task AssignPendingCursorsAsync(CellDbContext context, CancellationToken cancellationToken)
    {
        foreach (var group in PendingEvents(context).GroupBy(static row => row.AccountId, StringComparer.Ordinal).OrderBy(static group => group.Key, StringComparer.Ordinal))
        {
            await EnsureWatermarkAsync(context, group.Key, group.Min(static row => row.CreatedAt), cancellationToken).ConfigureAwait(false);
            var rows = group.ToArray();
            var nextCursor = await ReserveCursorRangeAsync(context, group.Key, rows.Length, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), cancellationToken).ConfigureAwait(false);
            for (var index = 0; index < rows.Length; index++) { rows[index].Cursor = checked(nextCursor + index); }
        }
    }

    /// <summary>
    /// Only tracked rows in Added state that still have Cursor 0 count, so rows already given a
    /// cursor or loaded from the database are left alone.
    /// </summary>
    private static CellDomainEvent[] PendingEvents(CellDbContext context) => [.. context.DomainEvents.Local.Where(row => row.Cursor == 0 && context.Entry(row).State == EntityState.Added)];
    internal static bool HasPendingCursors(CellDbContext context) => PendingEvents(context).Length > 0;

    /// <summary>Takes the account outbox lock used to order cursor allocation and retention.</summary>
    public static async Task AcquireAccountLockAsync(CellDbContext context, string accountId, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        // The row lock taken below lasts until the transaction ends, so without a transaction it
        // would not be held.
        if (context.Database.CurrentTransaction is null) { throw new InvalidOperationException("The account outbox lock requires an active transaction."); }
        // Creates the watermark row if absent, so the lock update has a row to match.
        await EnsureWatermarkAsync(context, accountId, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), cancellationToken).ConfigureAwait(false);
        // Sets UpdatedAt to itself, changing nothing, only so the update takes the row lock on the
        // account's watermark.
        await using var command = CreateCommand(context, "UPDATE domain_event_watermarks SET \"UpdatedAt\" = \"UpdatedAt\" WHERE \"AccountId\" = @accountId");
        AddParameter(command, "accountId", accountId);
        // Any count other than one means the row was not locked, so the caller is stopped instead
        // of carrying on unlocked.
        if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) != 1) { throw new InvalidOperationException("Could not acquire the domain-event account watermark lock."); }
    }

    private static void EnsureWatermark(CellDbContext context, string accountId, long now)
    {
        // A new account starts with NextCursor and OldestCursor both at 1; an existing row is left
        // untouched, including its UpdatedAt.
        using var command = CreateCommand(context, "INSERT INTO domain_event_watermarks (\"AccountId\", \"NextCursor\", \"OldestCursor\", \"UpdatedAt\") VALUES (@accountId, 1, 1, @updatedAt) ON CONFLICT (\"AccountId\") DO NOTHING");
        AddParameter(command, "accountId", accountId); AddParameter(command, "updatedAt", now); command.ExecuteNonQuery();
    }
    private static async Task EnsureWatermarkAsync(CellDbContext context, string accountId, long now, CancellationToken cancellationToken)
    {
        await using var command = CreateCommand(context, "INSERT INTO domain_event_watermarks (\"AccountId\", \"NextCursor\", \"OldestCursor\", \"UpdatedAt\") VALUES (@accountId, 1, 1, @updatedAt) ON CONFLICT (\"AccountId\") DO NOTHING");
        AddParameter(command, "accountId", accountId); AddParameter(command, "updatedAt", now); await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
    private static long ReserveCursorRange(CellDbContext context, string accountId, int count, long now)
    {
        // RETURNING yields the incremented NextCursor, so subtracting count gives the first cursor
        // of the reserved block.
        using var command = CreateCommand(context, "UPDATE domain_event_watermarks SET \"NextCursor\" = \"NextCursor\" + @count, \"UpdatedAt\" = @updatedAt WHERE \"AccountId\" = @accountId RETURNING \"NextCursor\" - @count");
        AddParameter(command, "accountId", accountId); AddParameter(command, "count", count); AddParameter(command, "updatedAt", now);
        return ReadCursor(command.ExecuteScalar());
    }
    private static async Task<long> ReserveCursorRangeAsync(CellDbContext context, string accountId, int count, long now, CancellationToken cancellationToken)
    {
        await using var command = CreateCommand(context, "UPDATE domain_event_watermarks SET \"NextCursor\" = \"NextCursor\" + @count, \"UpdatedAt\" = @updatedAt WHERE \"AccountId\" = @accountId RETURNING \"NextCursor\" - @count");
        AddParameter(command, "accountId", accountId); AddParameter(command, "count", count); AddParameter(command, "updatedAt", now);
        return ReadCursor(await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false));
    }
    private static System.Data.Common.DbCommand CreateCommand(CellDbContext context, string commandText)
    {
        // These commands never open the connection themselves, so a closed connection is rejected
        // instead of being opened outside the save.
        var connection = context.Database.GetDbConnection(); if (connection.State != ConnectionState.Open) { throw new InvalidOperationException("A domain-event cursor must be allocated inside an open save transaction."); }
        // Binds the context's current transaction, or none, so the command runs in the same unit
        // of work as the tracked changes.
        var command = connection.CreateCommand(); command.CommandText = commandText; command.Transaction = context.Database.CurrentTransaction?.GetDbTransaction(); return command;
    }
    private static void AddParameter(System.Data.Common.DbCommand command, string name, object value)
    {
        var parameter = command.CreateParameter(); parameter.ParameterName = "@" + name; parameter.Value = value; command.Parameters.Add(parameter);
    }
    /// <summary>
    /// Null or DBNull means the update matched no watermark row.
    /// </summary>
    private static long ReadCursor(object? value) => value is null or DBNull ? throw new InvalidOperationException("Could not allocate a domain-event cursor.") : Convert.ToInt64(value, CultureInfo.InvariantCulture);
}
