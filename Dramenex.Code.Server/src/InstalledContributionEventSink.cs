/*
 * Validates a JSON array of events emitted by a contribution, has the capability broker authorize
 * each one, and writes them as pending rows in the extension service outbox. Every event is
 * checked and authorized before any database work, so one bad event rejects the whole batch. Rows
 * are written inside a serializable transaction after taking the account lock. A row that already
 * exists with the same account, package, digest, contribution, type and idempotency key is
 * accepted only if its content matches, which makes retries idempotent.
 */
using System.Text;
using System.Text.Json;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Abstractions.Events;
using Dramenex.Extensions.Broker;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

// Publishes contribution-provided service events only through the host broker authorization path, scoped to the
// invocation account and producer.
internal interface IInstalledContributionEventSink
{
    Task PublishAsync(ExtensionExecutionContext execution, CapabilityBundle bundle, JsonElement events, CancellationToken cancellationToken = default);
}

internal sealed class InstalledContributionEventSink(
    IDbContextFactory<CellDbContext> contextFactory,
    IExtensionCapabilityBroker broker,
    TimeProvider? clock = null) : IInstalledContributionEventSink
{
    /// <summary>
    /// A batch holds at most 16 events, and each payload is at most 8192 UTF-8 bytes. The clock can
    /// be injected for timestamps.
    /// </summary>
    private const int MaxEvents = 16, MaxPayloadBytes = 8192; private readonly TimeProvider _clock = clock ?? TimeProvider.System;
    private sealed record AuthorizedEvent(ExtensionPublishCall Call, string IdempotencyKey);

    public async Task PublishAsync(ExtensionExecutionContext execution, CapabilityBundle bundle, JsonElement events, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(execution); ArgumentNullException.ThrowIfNull(bundle);
        // The bundle's account and extension must equal those of the execution context.
        if (!HasValidIdentity(execution, bundle)) throw new InvalidOperationException("forged_identity");
        // An array of 17 or more events is rejected. An empty array passes and returns later
        // without opening a database context.
        if (events.ValueKind != JsonValueKind.Array || events.GetArrayLength() > MaxEvents) throw new InvalidOperationException("contribution_events_invalid");
        var staged = new Dictionary<(string Type, string Key), AuthorizedEvent>();
        foreach (var item in events.EnumerateArray())
        {
            // Type and idempotency key must be non-blank strings of at most 200 characters, and
            // the payload must be a JSON object.
            if (item.ValueKind != JsonValueKind.Object || !Text(item, "type", out var type) || type.Length > 200 || !Text(item, "idempotencyKey", out var key) || key.Length > 200 || !item.TryGetProperty("payload", out var payload) || payload.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("contribution_event_invalid");
            // The limit counts bytes, not characters, so multibyte characters use up the 8192
            // budget faster.
            var json = payload.GetRawText(); if (Encoding.UTF8.GetByteCount(json) > MaxPayloadBytes) throw new InvalidOperationException("payload_too_large");
            var authorized = Authorize(execution, bundle, type, key, json, cancellationToken); var identity = (authorized.Type, key);
            // A repeated type and key within one batch is tolerated only when the authorized
            // content is identical; otherwise the whole batch fails.
            if (staged.TryGetValue(identity, out var previous)) { if (!SameEvent(previous.Call, authorized)) throw new InvalidOperationException("contribution_event_idempotency_collision"); }
            else staged.Add(identity, new(authorized, key));
        }
        // Reaching here with nothing staged happens only for an empty array, because any invalid
        // item has already thrown.
        if (staged.Count == 0) return;
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await context.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cancellationToken).ConfigureAwait(false);
        // The lock is taken before the existence checks, so the check-then-insert loop below runs
        // while it is held.
        await DomainEventOutbox.AcquireAccountLockAsync(context, execution.AccountId, cancellationToken).ConfigureAwait(false);
        foreach (var ((type, key), authorized) in staged)
        {
            var existing = await context.ExtensionServiceOutbox.SingleOrDefaultAsync(row => row.AccountId == execution.AccountId && row.PackageId == execution.ExtensionId && row.PackageDigest == execution.PackageDigest && row.ContributionId == execution.ContributionId && row.EventType == type && row.IdempotencyKey == key, cancellationToken).ConfigureAwait(false);
            // A differing existing row throws before SaveChanges. Disposing the uncommitted
            // transaction then rolls back every insert in this batch.
            if (existing is not null) { if (!Matches(existing, authorized.Call)) throw new InvalidOperationException("contribution_event_idempotency_collision"); continue; }
            var call = authorized.Call;
            // When the broker supplies no producer, one is derived from the calling principal,
            // application, invocation kind and extension. Now() is read twice, so CreatedAt and
            // UpdatedAt can differ by a millisecond.
            context.ExtensionServiceOutbox.Add(new CellExtensionServiceOutbox { Id = "esob_" + Guid.NewGuid().ToString("N"), AccountId = call.AccountId, PackageId = call.ExtensionId, PackageDigest = call.Digest, ContributionId = execution.ContributionId, Producer = call.ProducerId ?? EventPrincipals.Assign(execution.CallingPrincipalKind, execution.CallingApplicationId, execution.InvocationKind, execution.ExtensionId).Id, EventType = call.Type, SchemaVersion = call.SchemaVersion, SubjectKind = call.SubjectKind, SubjectId = call.SubjectId, DataJson = call.DataJson, IdempotencyKey = authorized.IdempotencyKey, Status = "pending", Attempts = 0, CreatedAt = Now(), UpdatedAt = Now() });
        }
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false); await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    private ExtensionPublishCall Authorize(ExtensionExecutionContext execution, CapabilityBundle bundle, string type, string idempotencyKey, string payloadJson, CancellationToken cancellationToken)
    {
        // Authorization needs the concrete broker type; any other IExtensionCapabilityBroker
        // implementation makes every publish fail.
        if (broker is not ExtensionCapabilityBroker concrete) throw new InvalidOperationException("event_authorizer_unavailable");
        // Every event is requested as schema version 1 with the invoking account as its subject.
        var request = new BrokerRequest { Operation = "events.publish", Bundle = bundle, Execution = execution, EventType = type, SchemaVersion = 1, SubjectKind = "account", SubjectId = execution.AccountId, DataJson = payloadJson, IdempotencyKey = idempotencyKey, Digest = execution.PackageDigest, Budgets = new SandboxBudgets { WallTimeMs = 5000, MaxEventPayloadBytes = MaxPayloadBytes }, Cancellation = cancellationToken };
        // A denial, or an allow with an empty payload, throws the broker's result code.
        var result = concrete.AuthorizeEventPublication(request); if (!result.Allow || string.IsNullOrWhiteSpace(result.Payload)) throw new InvalidOperationException(result.Code); var call = JsonSerializer.Deserialize<ExtensionPublishCall>(result.Payload, JsonOptions) ?? throw new InvalidOperationException("schema_invalid");
        // The broker's returned call is compared field by field with the inputs, and any
        // difference is treated as a forged identity.
        if (call.AccountId != execution.AccountId || call.ExtensionId != execution.ExtensionId || call.Digest != execution.PackageDigest || call.SubjectKind != "account" || call.SubjectId != execution.AccountId || call.Type != type || call.DataJson != payloadJson) throw new InvalidOperationException("forged_identity");
        return call;
    }
    private static bool HasValidIdentity(ExtensionExecutionContext execution, CapabilityBundle bundle) => execution.HasCompleteInstalledWasmIdentity && !string.IsNullOrWhiteSpace(execution.ExtensionId) && !string.IsNullOrWhiteSpace(execution.PackageDigest) && !string.IsNullOrWhiteSpace(execution.ContributionId) && string.Equals(bundle.AccountId, execution.AccountId, StringComparison.Ordinal) && string.Equals(bundle.ExtensionId, execution.ExtensionId, StringComparison.Ordinal);
    private static bool Text(JsonElement value, string name, out string text) { text = ""; return value.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(text = element.GetString()!); }
    /// <summary>
    /// Compares content only; the idempotency key and producer are not part of it.
    /// </summary>
    private static bool SameEvent(ExtensionPublishCall left, ExtensionPublishCall right) => left.AccountId == right.AccountId && left.ExtensionId == right.ExtensionId && left.Digest == right.Digest && left.Type == right.Type && left.SchemaVersion == right.SchemaVersion && left.SubjectKind == right.SubjectKind && left.SubjectId == right.SubjectId && left.DataJson == right.DataJson;
    /// <summary>
    /// Contribution and idempotency key are already fixed by the lookup query, so only content
    /// fields are compared; the producer is not.
    /// </summary>
    private static bool Matches(CellExtensionServiceOutbox row, ExtensionPublishCall call) => row.AccountId == call.AccountId && row.PackageId == call.ExtensionId && row.PackageDigest == call.Digest && row.EventType == call.Type && row.SchemaVersion == call.SchemaVersion && row.SubjectKind == call.SubjectKind && row.SubjectId == call.SubjectId && row.DataJson == call.DataJson;
    private long Now() { return _clock.GetUtcNow().ToUnixTimeMilliseconds(); }
    /// <summary>
    /// Web defaults give camelCase, case-insensitive property binding; nesting is limited to 32
    /// levels.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { MaxDepth = 32 };
}
