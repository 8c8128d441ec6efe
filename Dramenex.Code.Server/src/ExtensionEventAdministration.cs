using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Administrative reads and writes on extension event consumers. Every lookup is filtered by
/// account id, so a consumer id from another account is reported as not found. Each successful
/// change also adds a security audit row.
/// </summary>
internal sealed class ExtensionEventAdministration(
    IDbContextFactory<CellDbContext> contextFactory,
    DomainEventStore events)
{
    public async Task<IReadOnlyList<ExtensionEventConsumerSnapshot>> ListConsumersAsync(string accountId, CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var rows = await context.ExtensionEventConsumers
            .AsNoTracking()
            .Where(row => row.AccountId == accountId)
            .OrderBy(row => row.UpdatedAt)
            .ToListAsync(cancellationToken);
        return rows.Select(MapConsumer).ToArray();
    }

    public async Task<ExtensionEventConsumerSnapshot?> GetConsumerAsync(string accountId, string consumerId, CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await context.ExtensionEventConsumers.AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.Id == consumerId, cancellationToken);
        return row is null ? null : MapConsumer(row);
    }

    public async Task<IReadOnlyList<ExtensionEventDeadLetterSnapshot>> ListDeadLettersAsync(string accountId, string? consumerId = null, CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var query = context.ExtensionEventDeadLetters.AsNoTracking().Where(row => row.AccountId == accountId);
        // A blank consumer id lists every dead letter in the account. Results come newest first.
        if (!string.IsNullOrWhiteSpace(consumerId)) query = query.Where(row => row.ConsumerId == consumerId);
        var rows = await query.OrderByDescending(row => row.CreatedAt).ToListAsync(cancellationToken);
        return rows.Select(MapDeadLetter).ToArray();
    }

    /// <summary>
    /// Clears quarantine, backoff and the attempt count, and re-enables the consumer. The cursor
    /// and dead letters are left as they are.
    /// </summary>
    public Task<ExtensionEventAdminResult> RetryAsync(AuthorizedAccountContext actor, string consumerId, CancellationToken cancellationToken = default) =>
        MutateAsync(actor, consumerId, "retry", consumer =>
        {
            consumer.Quarantined = false;
            consumer.AttemptCount = 0;
            consumer.BackoffUntil = null;
            consumer.Enabled = true;
            return "retried";
        }, cancellationToken);

    public async Task<ExtensionEventAdminResult> SkipAsync(AuthorizedAccountContext actor, string consumerId, CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var consumer = await context.ExtensionEventConsumers.SingleOrDefaultAsync(row => row.AccountId == actor.AccountId && row.Id == consumerId, cancellationToken);
        if (consumer is null) return new(false, "consumer_not_found", null);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Only the newest unresolved dead letter is resolved here. Older open ones stay open.
        var dead = await context.ExtensionEventDeadLetters
            .Where(row => row.AccountId == actor.AccountId && row.ConsumerId == consumerId && row.ResolvedAt == null)
            .OrderByDescending(row => row.CreatedAt).FirstOrDefaultAsync(cancellationToken);
        // With no open dead letter, the cursor keeps its current value.
        consumer.Cursor = dead?.EventCursor ?? consumer.Cursor;
        consumer.Quarantined = false; consumer.AttemptCount = 0; consumer.BackoffUntil = null; consumer.Enabled = true;
        consumer.LastErrorCode = null; consumer.UpdatedAt = now;
        if (dead is not null) { dead.ResolvedAt = now; dead.Resolution = "skip"; }
        await context.SaveChangesAsync(cancellationToken);
        await AuditAsync(context, actor, "extension_event.skip", "success", consumer, cancellationToken);
        return new(true, "skipped", MapConsumer(consumer));
    }

    public async Task<ExtensionEventAdminResult> RecoverCursorAsync(AuthorizedAccountContext actor, string consumerId, string policy, CancellationToken cancellationToken = default)
    {
        const string retainedFloor = "resume-from-retained-floor";
        const string currentWatermark = "skip-to-current-watermark";
        // The policy must match one of the two names exactly, including case. Any other value is
        // rejected before the database is opened.
        if (!string.Equals(policy, retainedFloor, StringComparison.Ordinal) && !string.Equals(policy, currentWatermark, StringComparison.Ordinal))
            return new(false, "unsupported_recovery_policy", null);
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var consumer = await context.ExtensionEventConsumers.SingleOrDefaultAsync(row => row.AccountId == actor.AccountId && row.Id == consumerId, cancellationToken);
        if (consumer is null) return new(false, "consumer_not_found", null);
        var watermark = await events.GetWatermarkAsync(consumer.AccountId, cancellationToken);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The cursor is set one below the chosen watermark position and never goes under 0. For
        // example, OldestCursor 41 gives 40, NextCursor 100 gives 99, and NextCursor 0 gives 0.
        consumer.Cursor = string.Equals(policy, retainedFloor, StringComparison.Ordinal)
            ? Math.Max(0, watermark.OldestCursor - 1)
            : Math.Max(0, watermark.NextCursor - 1);
        consumer.Quarantined = false; consumer.AttemptCount = 0; consumer.BackoffUntil = null; consumer.Enabled = true;
        consumer.LastErrorCode = null; consumer.UpdatedAt = now;
        // Every open dead letter for this consumer is resolved, and the policy name is stored as
        // the resolution.
        var open = await context.ExtensionEventDeadLetters.Where(row =>
                row.AccountId == actor.AccountId && row.ConsumerId == consumerId && row.ResolvedAt == null)
            .ToListAsync(cancellationToken);
        foreach (var dead in open) { dead.ResolvedAt = now; dead.Resolution = policy; }
        await context.SaveChangesAsync(cancellationToken);
        // The audit row is saved after the state change. It therefore records the cleared error
        // code.
        await AuditAsync(context, actor, "extension_event.recover_cursor", "success", consumer, cancellationToken, policy);
        return new(true, "recovered", MapConsumer(consumer));
    }

    public Task<ExtensionEventAdminResult> DisableAsync(AuthorizedAccountContext actor, string consumerId, CancellationToken cancellationToken = default) =>
        MutateAsync(actor, consumerId, "disable", consumer => { consumer.Enabled = false; return "disabled"; }, cancellationToken);

    private async Task<ExtensionEventAdminResult> MutateAsync(
        AuthorizedAccountContext actor, string consumerId, string action,
        Func<CellExtensionEventConsumer, string> apply, CancellationToken cancellationToken)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var consumer = await context.ExtensionEventConsumers.SingleOrDefaultAsync(row => row.AccountId == actor.AccountId && row.Id == consumerId, cancellationToken);
        if (consumer is null) return new(false, "consumer_not_found", null);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The callback changes the tracked entity, and its return value becomes the result code.
        // UpdatedAt is stamped after the callback runs.
        var code = apply(consumer);
        consumer.UpdatedAt = now;
        await context.SaveChangesAsync(cancellationToken);
        await AuditAsync(context, actor, "extension_event." + action, "success", consumer, cancellationToken);
        return new(true, code, MapConsumer(consumer));
    }

    private static async Task AuditAsync(CellDbContext context, AuthorizedAccountContext actor, string eventType, string outcome, CellExtensionEventConsumer consumer, CancellationToken cancellationToken, string? policy = null)
    {
        // The metadata is taken from the consumer as it stands after the change. Policy is null
        // for every action except cursor recovery.
        var metadata = JsonSerializer.Serialize(new
        {
            consumerId = consumer.Id, packageId = consumer.PackageId, digest = consumer.PackageDigest,
            contributionId = consumer.ContributionId, errorCode = consumer.LastErrorCode, policy
        });
        context.SecurityAuditEvents.Add(new CellSecurityAuditEvent
        {
            Id = "aud_" + Guid.NewGuid().ToString("N")[..16], AccountId = actor.AccountId,
            ActorPrincipalId = string.IsNullOrWhiteSpace(actor.PrincipalId) ? null : actor.PrincipalId,
            ActorKind = string.IsNullOrWhiteSpace(actor.PrincipalId) ? "system" : "client",
            EventType = eventType, Outcome = outcome, ResourceKind = "extension-event-consumer",
            ResourceIdHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(consumer.Id))).ToLowerInvariant(),
            MetadataJson = metadata, CreatedAt = DateTimeOffset.UtcNow
        });
        await context.SaveChangesAsync(cancellationToken);
    }

    private static ExtensionEventConsumerSnapshot MapConsumer(CellExtensionEventConsumer row) => new(
        row.Id, row.AccountId, row.PackageId, row.PackageDigest, row.ContributionId,
        row.ComponentId, row.ExportIdentity, row.EventType, row.SchemaVersion, string.IsNullOrWhiteSpace(row.SchemaVersions) ? Dramenex.Extensions.Broker.SchemaVersionSet.Serialize([row.SchemaVersion]) : row.SchemaVersions, row.Enabled, row.Quarantined,
        row.Cursor, row.AttemptCount, row.LastEventId, row.LastErrorCode, row.DeadLetterCount, row.UpdatedAt);

    private static ExtensionEventDeadLetterSnapshot MapDeadLetter(CellExtensionEventDeadLetter row) => new(
        row.Id, row.ConsumerId, row.PackageId, row.PackageDigest, row.ContributionId,
        row.EventId, row.EventCursor, row.ReasonCode, row.AttemptCount, row.CreatedAt, row.Resolution);
}
