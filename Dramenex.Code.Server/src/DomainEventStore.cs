/*
 * Stores and reads per-account domain events through CellDbContext. The static StageAsync only
 * adds an outbox row to a context the caller owns, so the caller's own SaveChangesAsync commits
 * the event together with its other changes. AppendAsync is the standalone path: it creates a
 * context, stages the row and saves it. ReplayAsync returns events in ascending cursor order and
 * uses the account's watermark row to reject cursors below the retained floor. GetWatermarkAsync
 * exposes that same row, and PurgeExpiredAsync hands retention cleanup to the outbox.
 */
using System.Text.Json;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed record DomainEventReplayPage(IReadOnlyList<DomainEventEnvelope> Events, long NextCursor, long OldestCursor);
internal sealed record DomainEventWatermarkSnapshot(string AccountId, long NextCursor, long OldestCursor);
/// <summary>
/// Adds the fixed code cursor_expired to an InvalidOperationException; ReplayAsync throws it when a
/// cursor falls below the retained floor.
/// </summary>
internal sealed class CursorExpiredException(string message) : InvalidOperationException(message)
{
    public string Code => "cursor_expired";
}

internal sealed class DomainEventStore(IDbContextFactory<CellDbContext> contextFactory)
{
    public const int DefaultLimit = 100;
    public const int MaxLimit = 500;
    public static readonly TimeSpan Retention = TimeSpan.FromDays(14);

    public static async Task<CellDomainEvent> StageAsync(
            CellDbContext context,
            DomainEventWrite write,
            CancellationToken cancellationToken = default)
    {
        var row = await DomainEventOutbox.StageAsync(
            context,
            new DomainEventStageRequest(
                write.AccountId,
                write.Type,
                write.Subject.Kind,
                write.Subject.Id,
                write.Producer,
                JsonSerializer.Serialize(write.Data),
                write.CorrelationId,
                write.CausationId,
                write.ProvenanceJson,
                write.IdempotencyKey,
                write.OccurredAt),
            cancellationToken).ConfigureAwait(false);
        // Schema versions below 1, including the default 0, are stored as 1.
        row.SchemaVersion = Math.Max(1, write.SchemaVersion);
        return row;
    }

    /// <summary>Stages an event and the state transition that goes with it; the first is returned for publishing.</summary>
    public static async Task<CellDomainEvent> StageAsync(
            CellDbContext context,
            DomainEventWrite write,
            DomainEventWrite transition,
            CancellationToken cancellationToken = default)
    {
        // The transition is staged on the same context after the first event, so the caller's
        // single SaveChangesAsync saves both; only the first event's row is returned.
        var row = await StageAsync(context, write, cancellationToken).ConfigureAwait(false);
        await StageAsync(context, transition, cancellationToken).ConfigureAwait(false);
        return row;
    }

    public async Task<DomainEventEnvelope> AppendAsync(DomainEventWrite write, CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await StageAsync(context, write, cancellationToken);
        // This save commits just the one event; to commit an event with other changes, call the
        // static StageAsync on a shared context instead.
        await context.SaveChangesAsync(cancellationToken);
        return Map(row);
    }

    public async Task<DomainEventReplayPage> ReplayAsync(
        string accountId,
        long cursor,
        int limit = DefaultLimit,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        // The limit is clamped to the range 1 to 500, so 0 or a negative limit returns at most 1
        // row and 1000 returns at most 500.
        var take = Math.Clamp(limit, 1, MaxLimit);
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var watermark = await context.DomainEventWatermarks
            .AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId, cancellationToken);
        // An account with no watermark row is treated as an empty stream that starts at cursor 1.
        var oldest = watermark?.OldestCursor ?? 1;
        var next = watermark?.NextCursor ?? 1;
        // The cursor is the last event already seen, so the next event needed is cursor + 1. With
        // oldest 10, cursor 9 is still valid because it needs 10, but cursor 8 needs 9, which is
        // below the floor.
        if (cursor + 1 < oldest)
        {
            throw new CursorExpiredException($"Cursor {cursor} is older than the retained floor {oldest}.");
        }
        var rows = await context.DomainEvents
            .AsNoTracking()
            .Where(row => row.AccountId == accountId && row.Cursor > cursor)
            .OrderBy(row => row.Cursor)
            .Take(take)
            .ToListAsync(cancellationToken);
        // An empty page reports max(cursor, next - 1): cursor 3 with NextCursor 8 gives 7, and
        // cursor 9 gives 9, so the reported cursor never moves backwards.
        var nextCursor = rows.Count == 0 ? Math.Max(cursor, next - 1) : rows[^1].Cursor;
        return new DomainEventReplayPage(rows.Select(Map).ToArray(), nextCursor, oldest);
    }

    public async Task<DomainEventWatermarkSnapshot> GetWatermarkAsync(
        string accountId, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var watermark = await context.DomainEventWatermarks.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId, cancellationToken);
        // A missing watermark row reports 1 for both values, the same defaults ReplayAsync uses.
        return new DomainEventWatermarkSnapshot(accountId, watermark?.NextCursor ?? 1, watermark?.OldestCursor ?? 1);
    }

    public async Task<int> PurgeExpiredAsync(
        DateTimeOffset? now = null,
        TimeSpan? retention = null,
        CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        return await DomainEventOutbox.PurgeExpiredAsync(context, now, retention, null, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// DataJson is parsed back into a JsonElement, undoing the JsonSerializer.Serialize of
    /// write.Data in StageAsync.
    /// </summary>
    internal static DomainEventEnvelope Map(CellDomainEvent row) => new(
        row.Id,
        row.Type,
        row.SchemaVersion,
        row.OccurredAt,
        row.Cursor,
        row.AccountId,
        new DomainEventSubject(row.SubjectKind, row.SubjectId),
        row.Producer,
        JsonSerializer.Deserialize<JsonElement>(row.DataJson),
        row.CorrelationId,
        row.CausationId,
        row.ProvenanceJson);
}
