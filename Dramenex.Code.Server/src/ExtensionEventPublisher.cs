/*
 * Extension event publishing into the domain event store, and upkeep of the per-account consumer
 * rows that deliver stored events to extension packages. ExtensionEventPublisher validates a
 * publish call, drops it when its causation chain is too deep or loops back to the same package
 * and event type, and attaches provenance. It then appends the event and forwards the stored
 * envelope to the control publisher when one is present. ExtensionEventMapping reshapes a stored
 * envelope for extensions. ExtensionEventSubscriptionMaterializer creates, updates or disables
 * consumer rows as package digests activate or deactivate or account grants are revoked, using a
 * fresh context per call.
 */
using System.Text.Json;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Extensions.Abstractions.Events;
using Dramenex.Extensions.Broker;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Turns an extension publish call into a stored domain event, reporting refusals as result codes
/// rather than exceptions, apart from a null call.
/// </summary>
internal sealed class ExtensionEventPublisher : IExtensionEventPublisher
{
    private readonly DomainEventStore events;
    private readonly IDbContextFactory<CellDbContext> contextFactory;
    private readonly ControlEventPublisher? controlEvents;
    /// <summary>
    /// When controlEvents is null, events are only appended to the store.
    /// </summary>
    public ExtensionEventPublisher(DomainEventStore events, IDbContextFactory<CellDbContext> contextFactory, ControlEventPublisher? controlEvents = null) { this.events = events; this.contextFactory = contextFactory; this.controlEvents = controlEvents; }
    public ExtensionPublishResult Publish(ExtensionPublishCall call)
    {
        ArgumentNullException.ThrowIfNull(call);
        // A missing account or type gives the same "schema_invalid" code as unparsable data.
        if (string.IsNullOrWhiteSpace(call.AccountId) || string.IsNullOrWhiteSpace(call.Type)) return new ExtensionPublishResult(false, "schema_invalid");
        if (!string.IsNullOrWhiteSpace(call.CausationId))
        {
            // The caller's limit is forced into 1..8, so 0 becomes 1, 20 becomes 8 and 3 stays 3.
            var depthLimit = Math.Clamp(call.CausationDepthLimit, 1, 8);
            using var context = contextFactory.CreateDbContext();
            // Publish is synchronous, so the async causation lookup is blocked on here.
            var resolution = WorkflowVNextEventCausation.ResolveEventCausationAsync(context, call.AccountId, call.CausationId, depthLimit).GetAwaiter().GetResult();
            if (resolution.Decision.Suppress) return new ExtensionPublishResult(false, "causation_depth");
            // The loop check uses ExtensionId only when the producer kind is blank or exactly
            // "extension" (case-sensitive); other producer kinds skip it.
            var extensionPackageId = string.IsNullOrWhiteSpace(call.ProducerKind) || string.Equals(call.ProducerKind, "extension", StringComparison.Ordinal) ? call.ExtensionId : null;
            // Refuses the event when any ancestor in the causation chain came from the same
            // package with the same type, compared case-insensitively, so an extension cannot
            // re-trigger itself through the type that caused it.
            if (!string.IsNullOrWhiteSpace(extensionPackageId) && resolution.Ancestors.Any(ancestor => string.Equals(ancestor.ExtensionPackageId, extensionPackageId, StringComparison.OrdinalIgnoreCase) && string.Equals(ancestor.Type, call.Type, StringComparison.OrdinalIgnoreCase))) return new ExtensionPublishResult(false, "loop_suppressed");
        }
        JsonElement data;
        // Causation checks run before this parse, so a deep or looping call with bad JSON reports
        // the causation code, not "schema_invalid".
        try { data = JsonSerializer.Deserialize<JsonElement>(call.DataJson); }
        catch (JsonException) { return new ExtensionPublishResult(false, "schema_invalid"); }
        // With a ProducerId, the kind defaults to "extension" and ExtensionId becomes the package
        // only when the kind was given exactly as "extension"; without one, an extension principal
        // is built from ExtensionId, or "unknown" when that is blank.
        var principal = !string.IsNullOrWhiteSpace(call.ProducerId) ? new EventPrincipal(string.IsNullOrWhiteSpace(call.ProducerKind) ? "extension" : call.ProducerKind!, call.ProducerId!, string.Equals(call.ProducerKind, "extension", StringComparison.Ordinal) ? call.ExtensionId : null) : EventPrincipals.ForExtension(string.IsNullOrWhiteSpace(call.ExtensionId) ? "unknown" : call.ExtensionId);
        // Fills a missing package id from ExtensionId only for extension principals; the stored
        // event still carries the unmodified principal's id.
        var packageId = !string.IsNullOrWhiteSpace(principal.PackageId) ? principal.PackageId : string.Equals(principal.Kind, "extension", StringComparison.Ordinal) ? call.ExtensionId : null;
        var provenance = EventProvenance.FromPrincipal(principal with { PackageId = packageId }, call.ExecutorApplicationId, call.SourcePackageId, call.SourceGrantId, call.ResourceKind, call.ResourceId);
        // Schema version is at least 1, so 0 or a negative value is stored as 1.
        var write = new DomainEventWrite(call.AccountId, call.Type, new DomainEventSubject(call.SubjectKind, call.SubjectId), principal.Id, data, Math.Max(1, call.SchemaVersion), call.CorrelationId, call.CausationId, null, provenance.ToJson());
        // The append happens first so the control publisher receives the envelope with its
        // assigned event id and cursor.
        var envelope = events.AppendAsync(write).GetAwaiter().GetResult();
        // If forwarding throws, the event is already stored but the caller gets the exception
        // instead of an "allow" result.
        controlEvents?.PublishDomainEnvelopeAsync(envelope).GetAwaiter().GetResult();
        return new ExtensionPublishResult(true, "allow", envelope.EventId, envelope.Cursor);
    }
}

internal static class ExtensionEventMapping
{
    /// <summary>
    /// Converts the stored envelope to the extension shape, casting the schema version to uint,
    /// time and cursor to ulong, and passing the data as raw JSON text.
    /// </summary>
    public static ExtensionEventEnvelope ToExtension(DomainEventEnvelope envelope) => new(envelope.EventId, envelope.Type, (uint)envelope.SchemaVersion, (ulong)envelope.OccurredAt, (ulong)envelope.Cursor, envelope.AccountId, envelope.Subject.Kind, envelope.Subject.Id, envelope.Producer, envelope.CorrelationId, envelope.CausationId, envelope.Data.GetRawText());
}

/// <summary>
/// Keeps the consumer rows for one package digest aligned with its current grants.
/// </summary>
internal sealed class ExtensionEventSubscriptionMaterializer : IExtensionSubscriptionObserver
{
    /// <summary>
    /// Optional; when unset, disabling a package does not evict sidecars.
    /// </summary>
    public IExtensionSidecarProcessManager? Sidecars { get; set; }

    private readonly IDbContextFactory<CellDbContext> contextFactory;
    public ExtensionEventSubscriptionMaterializer(IDbContextFactory<CellDbContext> contextFactory) => this.contextFactory = contextFactory;

    public void OnActivated(AuthoritativePackageSubject subject)
    {
        ArgumentNullException.ThrowIfNull(subject);
        using var context = contextFactory.CreateDbContext();
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Grants are read into a list up front because ResolveAccountGrants is lazy and queries
        // this same context.
        var grants = ResolveAccountGrants(context, subject, now).ToList();
        // Keys of every row this activation should keep enabled; used afterwards to disable the
        // rest.
        var desired = new HashSet<(string AccountId, string ContributionId, string EventType, string ApplicationId)>();
        foreach (var grant in grants)
        {
            if (string.IsNullOrWhiteSpace(grant.AccountId) || string.IsNullOrWhiteSpace(grant.EventType)) continue;
            // A grant without an application id is stored under "app.dramenex-code".
            var applicationId = string.IsNullOrWhiteSpace(grant.ApplicationId) ? "app.dramenex-code" : grant.ApplicationId!;
            desired.Add((grant.AccountId, grant.ContributionId, grant.EventType, applicationId));
            // The change tracker is checked first so a row added earlier in this loop, not yet
            // saved, is reused instead of adding a duplicate for the same key.
            var row = context.ExtensionEventConsumers.Local.SingleOrDefault(row => row.AccountId == grant.AccountId && row.PackageDigest == subject.Digest && row.ContributionId == grant.ContributionId && row.EventType == grant.EventType && row.ApplicationId == applicationId)
                ?? context.ExtensionEventConsumers.SingleOrDefault(row => row.AccountId == grant.AccountId && row.PackageDigest == subject.Digest && row.ContributionId == grant.ContributionId && row.EventType == grant.EventType && row.ApplicationId == applicationId);
            // Cursors are gathered across every saved digest of the package, so a new digest
            // continues where an older one stopped instead of replaying from zero.
            var cursors = context.ExtensionEventConsumers.Where(row => row.AccountId == grant.AccountId && row.PackageId == subject.PackageId && row.ContributionId == grant.ContributionId && row.EventType == grant.EventType && row.ApplicationId == applicationId).Select(row => row.Cursor).ToList();
            // For saved cursors 40 and 120 the seed is 120; with none it is 0.
            var seedCursor = cursors.Count == 0 ? 0 : cursors.Max();
            var schemaCsv = SchemaVersionSet.Serialize(grant.SchemaVersions);
            var schemaMin = SchemaVersionSet.Min(grant.SchemaVersions);
            if (row is null) context.ExtensionEventConsumers.Add(new CellExtensionEventConsumer
            {
                Id = NewId(), AccountId = grant.AccountId, PackageId = subject.PackageId, PackageDigest = subject.Digest,
                ContributionId = grant.ContributionId, ApplicationId = applicationId, ComponentId = string.IsNullOrWhiteSpace(grant.ComponentId) ? "handler" : grant.ComponentId,
                ExportIdentity = string.IsNullOrWhiteSpace(grant.ExportIdentity) ? "handler" : grant.ExportIdentity, EventType = grant.EventType,
                SchemaVersion = schemaMin, SchemaVersions = schemaCsv, Enabled = true, Cursor = seedCursor,
                CausationDepthLimit = Math.Max(1, grant.CausationDepthLimit), PublisherPackageId = grant.PublisherPackageId, PublisherKinds = EventPrincipals.SerializeKinds(grant.PublisherKinds),
                CreatedAt = now, UpdatedAt = now
            });
            else {
                row.Enabled = true; row.PackageId = subject.PackageId;
                // A blank component or export identity in the grant keeps the row's existing value
                // rather than resetting it to "handler".
                row.ComponentId = string.IsNullOrWhiteSpace(grant.ComponentId) ? row.ComponentId : grant.ComponentId;
                row.ExportIdentity = string.IsNullOrWhiteSpace(grant.ExportIdentity) ? row.ExportIdentity : grant.ExportIdentity;
                row.SchemaVersion = schemaMin;
                row.SchemaVersions = schemaCsv; row.CausationDepthLimit = Math.Max(1, grant.CausationDepthLimit);
                row.PublisherPackageId = grant.PublisherPackageId; row.PublisherKinds = EventPrincipals.SerializeKinds(grant.PublisherKinds);
                // The cursor never moves backward: a row at 150 with a seed of 120 stays at 150.
                row.Cursor = Math.Max(row.Cursor, seedCursor); row.UpdatedAt = now;
            }
        }
        // Covers this digest's rows for every account; rows without a matching grant are disabled
        // with "account_grant_missing".
        var staleSubscriptions = context.ExtensionEventConsumers.Where(row => row.PackageId == subject.PackageId && row.PackageDigest == subject.Digest).ToList();
        foreach (var stale in staleSubscriptions)
            if (!desired.Contains((stale.AccountId, stale.ContributionId, stale.EventType, stale.ApplicationId))) { stale.Enabled = false; stale.LastErrorCode = "account_grant_missing"; stale.UpdatedAt = now; }
        // One save commits the adds, updates and disables together.
        context.SaveChanges();
    }
    /// <summary>
    /// Disables every row of the digest, records the reason as the error code, and evicts sidecars
    /// only after the save.
    /// </summary>
    public void OnDeactivated(string packageId, string digest, string reason)
    {
        using var context = contextFactory.CreateDbContext();
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var rows = context.ExtensionEventConsumers.Where(row => row.PackageId == packageId && row.PackageDigest == digest).ToList();
        foreach (var row in rows) { row.Enabled = false; row.LastErrorCode = reason; row.UpdatedAt = now; }
        context.SaveChanges();
        Sidecars?.EvictPackage(packageId, digest);
    }

    /// <summary>
    /// Like OnDeactivated but leaves LastErrorCode untouched; returns how many rows were disabled.
    /// </summary>
    public async Task<int> DisableAsync(string packageId, string digest, CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var rows = await context.ExtensionEventConsumers.Where(row => row.PackageId == packageId && row.PackageDigest == digest).ToListAsync(cancellationToken);
        foreach (var row in rows) { row.Enabled = false; row.UpdatedAt = now; }
        await context.SaveChangesAsync(cancellationToken);
        Sidecars?.EvictPackage(packageId, digest);
        return rows.Count;
    }

    /// <summary>
    /// Blank optional filters are ignored, so only accountId is required; no sidecars are evicted
    /// here.
    /// </summary>
    public async Task<int> DisableAccountAsync(string accountId, string? packageId = null, string? digest = null, string reason = "account_grant_revoked", CancellationToken cancellationToken = default, string? applicationId = null)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var query = context.ExtensionEventConsumers.Where(row => row.AccountId == accountId);
        if (!string.IsNullOrWhiteSpace(packageId)) query = query.Where(row => row.PackageId == packageId);
        if (!string.IsNullOrWhiteSpace(digest)) query = query.Where(row => row.PackageDigest == digest);
        if (!string.IsNullOrWhiteSpace(applicationId)) query = query.Where(row => row.ApplicationId == applicationId);
        var rows = await query.ToListAsync(cancellationToken);
        foreach (var row in rows) { row.Enabled = false; row.LastErrorCode = reason; row.UpdatedAt = now; }
        await context.SaveChangesAsync(cancellationToken);
        return rows.Count;
    }

    /// <summary>
    /// Yields compiled subscriptions that name an account, then enabled, unexpired
    /// "events.subscribe" grants stored for this exact digest.
    /// </summary>
    private static IEnumerable<ExtensionSubscriptionGrant> ResolveAccountGrants(CellDbContext context, AuthoritativePackageSubject subject, long now)
    {
        foreach (var compiled in subject.Subscriptions ?? Array.Empty<ExtensionSubscriptionGrant>())
            if (!string.IsNullOrWhiteSpace(compiled.AccountId)) yield return compiled;
        // Expiry is checked in memory after loading; a grant expiring exactly at now is excluded.
        var rows = context.ExtensionAccountGrants.AsNoTracking()
            .Where(row => row.PackageId == subject.PackageId && row.PackageDigest == subject.Digest && row.Enabled && row.Capability == "events.subscribe")
            .ToList().Where(row => !row.ExpiresAt.HasValue || row.ExpiresAt.GetValueOrDefault() > now);
        // Stored grants missing any required field or with unparsable publisher kinds are skipped;
        // accepted ones get a fixed causation depth limit of 8.
        foreach (var row in rows)
            if (row.EventType is null || row.ComponentId is null || row.ExportIdentity is null || row.SchemaVersions is null || !EventPrincipals.TryParseKinds(row.PublisherKinds, out var kinds)) continue;
            else yield return new ExtensionSubscriptionGrant(row.AccountId, row.ContributionId, row.EventType, SchemaVersionSet.Parse(row.SchemaVersions), 8, row.ComponentId, row.ExportIdentity, row.PublisherPackageId, kinds, row.ApplicationId);
    }
    /// <summary>
    /// Ids are "cec_" followed by 32 hex digits from a new GUID.
    /// </summary>
    private static string NewId() => "cec_" + Guid.NewGuid().ToString("N");
}
