/*
 * Moves domain events from each extension event consumer's cursor to its handler, one consumer at
 * a time, and records the outcome on the consumer row. A pass loads enabled, non-quarantined
 * consumers whose backoff has lapsed, then re-reads each one in its own DbContext and replays up
 * to 100 events for its account. Before and after every delivery the row is reloaded and its
 * package binding rechecked against the optional broker and grant store, so a change made
 * meanwhile ends that consumer's loop. Out-of-grant events only advance the cursor. Schema, size,
 * causation and dead-letter outcomes quarantine the consumer with a dead-letter row, and retries
 * back off until MaxAttempts parks it as poison.
 */
using System.Text.Json;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Extensions.Abstractions.Events;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Dramenex.Extensions.Broker;

namespace Dramenex.Code.Server;

internal sealed class ExtensionEventDispatchRuntime
{
    /// <summary>
    /// AttemptCount is incremented before this comparison, so the eighth consecutive retry result
    /// parks the consumer instead of scheduling another backoff.
    /// </summary>
    public const int MaxAttempts = 8;
    /// <summary>
    /// Base delay for BackoffMs, which doubles it per attempt and caps the wait at 30 seconds.
    /// </summary>
    public static readonly TimeSpan DefaultBackoff = TimeSpan.FromSeconds(1);
    private readonly IDbContextFactory<CellDbContext> _contextFactory;
    private readonly DomainEventStore _events;
    private readonly IExtensionEventDeliveryRouter _router;
    /// <summary>
    /// The broker and the grant store are optional; when either is null, IsAuthoritativeBinding
    /// skips that check.
    /// </summary>
    private readonly IExtensionCapabilityBroker? _broker;
    private readonly IExtensionAccountGrantStore? _grants;
    private readonly ILogger<ExtensionEventDispatchRuntime>? _logger;

    public ExtensionEventDispatchRuntime(
        IDbContextFactory<CellDbContext> contextFactory,
        DomainEventStore events,
        IExtensionEventDeliveryRouter router,
        IExtensionCapabilityBroker? broker = null,
        ILogger<ExtensionEventDispatchRuntime>? logger = null,
        IExtensionAccountGrantStore? grants = null)
    {
        _contextFactory = contextFactory;
        _events = events;
        _router = router;
        _broker = broker;
        _grants = grants;
        _logger = logger;
    }

    /// <summary>
    /// Wraps a single handler in DirectExtensionEventDeliveryRouter, so every consumer is delivered
    /// to the same handler.
    /// </summary>
    public ExtensionEventDispatchRuntime(IDbContextFactory<CellDbContext> contextFactory, DomainEventStore events, IExtensionEventHandler handler, IExtensionCapabilityBroker? broker = null, ILogger<ExtensionEventDispatchRuntime>? logger = null, IExtensionAccountGrantStore? grants = null)
        : this(contextFactory, events, new DirectExtensionEventDeliveryRouter(handler), broker, logger, grants) { }

    public Task<int> DispatchOnceAsync(CancellationToken cancellationToken = default)
        => DispatchOnceAsync(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), cancellationToken);

    /// <summary>
    /// Takes the clock value explicitly, so the backoff filter and every timestamp written in one
    /// pass use the same instant. The result is the total number of acknowledged events across all
    /// consumers.
    /// </summary>
    public async Task<int> DispatchOnceAsync(long now, CancellationToken cancellationToken = default)
    {
        var ready = await LoadReadyAsync(now, cancellationToken);
        var dispatched = 0;
        foreach (var item in ready)
        {
            dispatched += await DispatchConsumerAsync(item.Id, now, cancellationToken);
        }
        return dispatched;
    }

    /// <summary>
    /// Read without tracking because only the Ids are used; each consumer is loaded again in its
    /// own context. Oldest UpdatedAt comes first, so recently touched consumers run last.
    /// </summary>
    private async Task<List<CellExtensionEventConsumer>> LoadReadyAsync(long now, CancellationToken cancellationToken)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        return await context.ExtensionEventConsumers.AsNoTracking()
            .Where(row => row.Enabled && !row.Quarantined && (row.BackoffUntil == null || row.BackoffUntil <= now))
            .OrderBy(row => row.UpdatedAt)
            .ToListAsync(cancellationToken);
    }

    private async Task<int> DispatchConsumerAsync(string consumerId, long now, CancellationToken cancellationToken)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // The snapshot may be stale by now; a consumer that was removed, disabled or quarantined
        // since the load yields 0.
        var consumer = await context.ExtensionEventConsumers.SingleOrDefaultAsync(row => row.Id == consumerId, cancellationToken);
        if (!IsRunnable(consumer) || !IsAuthoritativeBinding(consumer!))
        {
            return 0;
        }

        DomainEventReplayPage page;
        try
        {
            page = await _events.ReplayAsync(consumer!.AccountId, consumer.Cursor, 100, cancellationToken);
        }
        catch (CursorExpiredException)
        {
            // The consumer is quarantined and nothing is delivered; later passes skip it until the
            // row is changed elsewhere.
            await FailClosedExpiredCursorAsync(context, consumer!, now, cancellationToken);
            return 0;
        }

        var dispatched = 0;
        foreach (var envelope in page.Events)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Reloading before each event lets a concurrent disable, quarantine or grant change
            // stop the loop before the next delivery.
            await context.Entry(consumer).ReloadAsync(cancellationToken);
            if (!IsRunnable(consumer) || !IsAuthoritativeBinding(consumer!)) break;
            // Consent is an authorization check, not an ownership proof: never strand replay
            // by presenting an out-of-grant event to a subscriber.
            if (!string.Equals(envelope.AccountId, consumer.AccountId, StringComparison.Ordinal)
                || !string.Equals(envelope.Type, consumer.EventType, StringComparison.Ordinal)
                || !ApplicationGrantMatches(consumer!, envelope)
                || !PublisherGrantMatches(consumer!, envelope))
            {
                // A skipped event moves the cursor past itself without touching AttemptCount or
                // the dead-letter count, and it is saved at once so the skip survives a later
                // failure.
                consumer.Cursor = envelope.Cursor;
                consumer.UpdatedAt = now;
                await context.SaveChangesAsync(cancellationToken);
                continue;
            }
            // ParkAsync quarantines the consumer. Even where the loop continues, the next
            // iteration's reload sees Quarantined and breaks, so at most one event is parked per
            // pass.
            if (!SchemaVersionSet.Contains(consumer.SchemaVersions, envelope.SchemaVersion))
            {
                await ParkAsync(context, consumer, envelope, "schema_mismatch", now, cancellationToken);
                break;
            }
            // The limit counts characters of the raw JSON text, not encoded bytes.
            if (envelope.Data.GetRawText().Length > 16000)
            {
                await ParkAsync(context, consumer, envelope, "payload_too_large", now, cancellationToken);
                continue;
            }
            // When the causation check suppresses the event for the consumer's
            // CausationDepthLimit, the event is parked and not delivered.
            if (await WorkflowVNextEventCausation.ShouldSuppressAsync(context, envelope, consumer.CausationDepthLimit, cancellationToken).ConfigureAwait(false))
            {
                await ParkAsync(context, consumer, envelope, "causation_depth", now, cancellationToken);
                continue;
            }
            HandlerResult result;
            var target = ToTarget(consumer);
            try
            {
                result = await _router.DeliverAsync(target, ExtensionEventMapping.ToExtension(envelope), cancellationToken);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception error)
            {
                // A faulting handler must not strand this subscriber/envelope. Record a
                // redacted retry attempt and let normal backoff/poison parking apply.
                if (_logger is not null) _logger.LogWarning(error, "extension event handler failed consumer={ConsumerId} type={EventType}", consumer.Id, consumer.EventType);
                result = new HandlerResult.Retry("handler_fault");
            }
            await context.Entry(consumer).ReloadAsync(cancellationToken);
            // Account, activation digest, or consent may change while the package handles an
            // event. Recheck before durable side effects so stale handlers cannot roll a cursor
            // back, record cross-account dead letters, or keep using changed consent.
            if (!IsRunnable(consumer) || !IsAuthoritativeBinding(consumer!)) break;
            // Only Ack advances the cursor and clears the retry state; DeadLetter and Retry leave
            // the cursor on this event.
            if (result is HandlerResult.Ack)
            {
                consumer.Cursor = envelope.Cursor;
                consumer.AttemptCount = 0;
                consumer.BackoffUntil = null;
                consumer.LastEventId = envelope.EventId;
                consumer.LastErrorCode = null;
                consumer.UpdatedAt = now;
                await context.SaveChangesAsync(cancellationToken);
                dispatched++;
            }
            else if (result is HandlerResult.DeadLetter deadLetter)
            {
                await ParkAsync(context, consumer, envelope, deadLetter.Reason, now, cancellationToken);
            }
            else
            {
                // Every result that is neither Ack nor DeadLetter counts as a retry, including
                // unknown result types, whose reason becomes "unknown". For example, AttemptCount
                // 3 sets BackoffUntil to now + 8000 ms.
                consumer.AttemptCount += 1;
                consumer.LastEventId = envelope.EventId;
                consumer.LastErrorCode = Redact((result as HandlerResult.Retry)?.Reason ?? "unknown");
                if (consumer.AttemptCount >= MaxAttempts)
                {
                    await ParkAsync(context, consumer, envelope, "poison", now, cancellationToken);
                }
                else
                {
                    consumer.BackoffUntil = now + BackoffMs(consumer.AttemptCount);
                    consumer.UpdatedAt = now;
                    await context.SaveChangesAsync(cancellationToken);
                }
                // Break after any retry, so later events wait until the backoff lapses and
                // LoadReadyAsync selects the consumer again.
                break;
            }
        }
        return dispatched;
    }

    private bool IsAuthoritativeBinding(CellExtensionEventConsumer consumer)
    {
        // The broker must still treat the consumer's package id and digest as authoritative.
        if (_broker is not null && !_broker.IsAuthoritative(consumer.PackageId, consumer.PackageDigest)) return false;
        // The grant is checked against the wall clock rather than the pass's now value.
        return _grants is null || _grants.HasActiveGrant(consumer.AccountId, consumer.PackageId, consumer.PackageDigest, consumer.EventType, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), consumer.ContributionId);
    }

    private static bool ApplicationGrantMatches(CellExtensionEventConsumer consumer, DomainEventEnvelope envelope)
    {
        // Legacy producer events are Code-owned.  Non-empty real application
        // identities must prove the matching intake application instead.
        if (!EventProvenance.TryParse(envelope.ProvenanceJson, out var provenance) || provenance is null || string.IsNullOrWhiteSpace(provenance.ExecutorApplicationId))
        {
            // When provenance is missing, unparseable or has a blank executor, only a consumer
            // whose ApplicationId is exactly "app.dramenex-code" matches.
            return string.Equals(consumer.ApplicationId, "app.dramenex-code", StringComparison.Ordinal);
        }
        return string.Equals(consumer.ApplicationId, provenance.ExecutorApplicationId, StringComparison.Ordinal);
    }

    private static bool PublisherGrantMatches(CellExtensionEventConsumer consumer, DomainEventEnvelope envelope)
    {
        // If the consumer's PublisherKinds cannot be parsed, every event is rejected for it.
        if (!EventPrincipals.TryParseKinds(consumer.PublisherKinds, out var kinds)) return false;
        var producer = DomainEventProvenance.ResolveProducer(envelope);
        // A workflow producer also needs an id with the "workflow:" prefix and parseable
        // provenance. The catalog validates that provenance against the id suffix, so
        // "workflow:abc" is checked against "abc".
        if (producer.Kind == "workflow"
            && !(producer.Id.StartsWith("workflow:", StringComparison.Ordinal)
                && EventProvenance.TryParse(envelope.ProvenanceJson, out var producerProvenance)
                && producerProvenance is not null
                && WorkflowVNextEventSourceCatalog.HasValidWorkflowProducerProvenance(
                    envelope,
                    producerProvenance,
                    producer.Id["workflow:".Length..])))
        {
            return false;
        }
        return EventPrincipals.MatchesPublisherGrant(producer, consumer.PublisherPackageId, kinds);
    }

    /// <summary>
    /// Backoff is not checked here; only LoadReadyAsync filters on BackoffUntil.
    /// </summary>
    private static bool IsRunnable(CellExtensionEventConsumer? consumer)
        => consumer is not null && consumer.Enabled && !consumer.Quarantined;

    /// <summary>
    /// A blank ComponentId or ExportIdentity falls back to "handler".
    /// </summary>
    private static ExtensionEventDeliveryTarget ToTarget(CellExtensionEventConsumer consumer)
        => new(
            consumer.AccountId,
            consumer.PackageId,
            consumer.PackageDigest,
            consumer.ContributionId,
            string.IsNullOrWhiteSpace(consumer.ComponentId) ? "handler" : consumer.ComponentId,
            string.IsNullOrWhiteSpace(consumer.ExportIdentity) ? "handler" : consumer.ExportIdentity,
            consumer.SchemaVersion);

    private async Task FailClosedExpiredCursorAsync(CellDbContext context, CellExtensionEventConsumer consumer, long now, CancellationToken cancellationToken)
    {
        // No safe replay can warrant skipping retained events. Park the subscriber
        // for explicit recovery rather than treating an empty replay as success.
        consumer.Quarantined = true;
        consumer.LastErrorCode = "cursor_expired";
        consumer.UpdatedAt = now;
        context.ExtensionEventDeadLetters.Add(NewDeadLetter(consumer, null, consumer.Cursor, "cursor_expired", now));
        await context.SaveChangesAsync(cancellationToken);
        if (_logger is not null) _logger.LogWarning("extension event cursor expired consumer={ConsumerId} account={AccountId} cursor={Cursor}; quarantined pending authorized recovery", consumer.Id, consumer.AccountId, consumer.Cursor);
    }

    /// <summary>
    /// Parking leaves Cursor and AttemptCount unchanged, so a poison dead letter records
    /// AttemptCount 8 and the event stays at the cursor.
    /// </summary>
    private async Task ParkAsync(CellDbContext context, CellExtensionEventConsumer consumer, DomainEventEnvelope envelope, string code, long now, CancellationToken cancellationToken)
    {
        consumer.DeadLetterCount += 1;
        consumer.Quarantined = true;
        consumer.LastEventId = envelope.EventId;
        consumer.LastErrorCode = Redact(code);
        consumer.UpdatedAt = now;
        context.ExtensionEventDeadLetters.Add(NewDeadLetter(consumer, envelope.EventId, envelope.Cursor, consumer.LastErrorCode, now));
        await context.SaveChangesAsync(cancellationToken);
    }

    private static CellExtensionEventDeadLetter NewDeadLetter(CellExtensionEventConsumer consumer, string? eventId, long cursor, string reason, long now)
        => new()
        {
            Id = "ced_" + Guid.NewGuid().ToString("N"),
            AccountId = consumer.AccountId,
            ConsumerId = consumer.Id,
            PackageId = consumer.PackageId,
            PackageDigest = consumer.PackageDigest,
            ContributionId = consumer.ContributionId,
            EventId = eventId,
            EventCursor = cursor,
            ReasonCode = Redact(reason),
            AttemptCount = consumer.AttemptCount,
            CreatedAt = now,
        };

    /// <summary>
    /// The delay is 1000 ms × 2^min(attempt, 5), capped at 30000. Attempts 1 to 4 wait 2, 4, 8 and
    /// 16 seconds. Attempt 5 would give 32000 and is capped, so every attempt from 5 on waits 30
    /// seconds.
    /// </summary>
    private static long BackoffMs(int attempt) => Math.Min(30_000L, (long)DefaultBackoff.TotalMilliseconds * (1L << Math.Min(attempt, 5)));

    private static string Redact(string value)
    {
        // Blank or null reasons are stored as "denied".
        if (string.IsNullOrWhiteSpace(value)) return "denied";
        // Any value containing "sk-" or "token=" is replaced as a whole. Other values are trimmed
        // and then cut to 80 characters.
        var clean = value.Contains("sk-", StringComparison.Ordinal) || value.Contains("token=", StringComparison.Ordinal) ? "[redacted]" : value.Trim();
        return clean.Length <= 80 ? clean : clean[..80];
    }
}
