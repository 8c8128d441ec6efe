/*
 * Keeps one trigger row per workflow in step with the workflow's deployed document, and turns
 * schedule ticks, MCP collection observations, platform events and extension events into workflow
 * runs started through the catalog. RegisterFromWorkflowAsync writes the row. For extension
 * sources it also writes a publisher binding and consent, checked against
 * IWorkflowPublisherEventAuthority. The tick, poll and replay methods later load those rows, match
 * each source item or event, and start runs. Each run they start is paired with a delivery marker
 * keyed per trigger and source item, and a key already stored in the database starts nothing.
 * Extension subscriptions are checked again on every replay pass and are disabled, with consent
 * fields cleared, once the workflow revision, the binding or the stored cursor stops matching; all
 * times are stored as Unix milliseconds.
 */
using System.Globalization;
using System.Linq.Expressions;
using System.Text.Json;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;
using Dramenex.Extensions.Abstractions.Events;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Dramenex.Code.Server;

/// <summary>
/// Holds no mutable state of its own: each method opens its own context from the factory or
/// receives the caller's, so trigger state lives entirely in the WorkflowTrigger rows.
/// </summary>
internal sealed class WorkflowTriggerRuntime
{
    /// <summary>
    /// Contexts from this factory are short-lived and per call; only TryDeliverAsync,
    /// WrapPlatformInputAsync and ShouldSkipOverlapAsync work inside a context handed to them by
    /// their caller.
    /// </summary>
    private readonly IDbContextFactory<CellDbContext> _contextFactory;
    private readonly WorkflowCatalogStore _catalog;
    private readonly IWorkflowMcpInventory _mcpInventory;
    /// <summary>
    /// Optional; when null, PollMcpWatchersAsync returns an empty list without loading any trigger.
    /// </summary>
    private readonly IMcpCollectionObserver? _mcpObserver;
    /// <summary>
    /// Optional; a filter whose op is "custom" is evaluated here only when this is present,
    /// otherwise it goes to WorkflowOperators.EvaluateFilter like any other filter.
    /// </summary>
    private readonly SandboxedTypeScriptRuntime? _typescript;
    /// <summary>
    /// Optional; when null, deployment consent validation throws
    /// "extension_event_source_not_authoritative", registration saves extension triggers disabled,
    /// extension replay returns nothing, and IsCurrentExtensionTrigger returns false.
    /// </summary>
    private readonly IWorkflowPublisherEventAuthority? _publisherEvents;
    /// <summary>
    /// Optional; when null, a DomainEventStore is built from the same context factory wherever the
    /// extension watermark or extension replay is read. ReplayPlatformEventsAsync always builds its
    /// own store.
    /// </summary>
    private readonly DomainEventStore? _domainEvents;

    public WorkflowTriggerRuntime(
        IDbContextFactory<CellDbContext> contextFactory,
        WorkflowCatalogStore catalog,
        IWorkflowMcpInventory mcpInventory,
        IMcpCollectionObserver? mcpObserver = null,
        SandboxedTypeScriptRuntime? typescript = null,
        IWorkflowPublisherEventAuthority? publisherEvents = null,
        DomainEventStore? domainEvents = null)
    {
        _contextFactory = contextFactory;
        _catalog = catalog;
        _mcpInventory = mcpInventory;
        _mcpObserver = mcpObserver;
        _typescript = typescript;
        _publisherEvents = publisherEvents;
        _domainEvents = domainEvents;
    }

    public async Task<TriggerCatalogDocument> GetCatalogAsync(string accountId, string workspaceId, CancellationToken cancellationToken = default)
    {
        // The workspace requirement is awaited before the MCP inventory is listed, and the
        // returned catalog is built only from the servers that listing returns.
        await _catalog.RequireWorkspaceAsync(accountId, workspaceId, cancellationToken);
        var servers = await _mcpInventory.ListAsync(accountId, workspaceId, cancellationToken);
        return TriggerCatalogBuilder.Build(servers);
    }

    /// <summary>
    /// Validates that a client-signed publisher consent is bound to the exact
    /// workflow revision being deployed. The client cannot supply or relax the authoritative
    /// binding; it must match the publisher-owned descriptor and scope.
    /// </summary>
    public void ValidateDeploymentConsent(WorkflowCatalogSnapshot workflow, WorkflowEventSourceConsent? consent)
    {
        // Re-parsed from the raw text into a document that this method owns and disposes on exit.
        using var document = JsonDocument.Parse(workflow.Document.GetRawText());
        var trigger = document.RootElement;
        // Only an event trigger whose source kind is "extension" needs consent; for any other
        // document a consent that is supplied anyway is rejected rather than ignored.
        if (!trigger.TryGetProperty("trigger", out var rootTrigger) ||
            !rootTrigger.TryGetProperty("kind", out var kind) ||
            kind.GetString() != "event" ||
            !rootTrigger.TryGetProperty("source", out var source) ||
            ReadString(source, "kind") != "extension")
        {
            if (consent is not null)
            {
                throw new WorkflowTriggerConsentException("extension_event_consent_unexpected");
            }
            return;
        }

        var packageId = ReadString(source, "id");
        var eventType = ReadString(source, "eventType");
        // The schema counts only if it is a JSON number that fits an Int32; a missing value, a
        // string such as "2" or a fraction becomes 0 and then fails the schema < 1 test below.
        var schema = source.TryGetProperty("schemaVersion", out var schemaElement) &&
                     schemaElement.ValueKind == JsonValueKind.Number &&
                     schemaElement.TryGetInt32(out var parsedSchema)
            ? parsedSchema
            : 0;
        // Consent must name the same package, event type and schema version as the document,
        // compared ordinally, so case differences fail; a document without a string id or
        // eventType also fails here.
        if (consent is null ||
            packageId is null ||
            eventType is null ||
            schema < 1 ||
            !string.Equals(consent.PackageId, packageId, StringComparison.Ordinal) ||
            !string.Equals(consent.EventType, eventType, StringComparison.Ordinal) ||
            consent.SchemaVersion != schema)
        {
            throw new WorkflowTriggerConsentException("extension_event_consent_required_or_mismatched");
        }
        // Agreement between document and consent is not enough: the publisher authority must also
        // resolve this exact package, event type and schema triple.
        if (_publisherEvents is null || !_publisherEvents.TryResolve(packageId, eventType, schema, out var binding))
        {
            throw new WorkflowTriggerConsentException("extension_event_source_not_authoritative");
        }
        // The scope is taken from the resolved binding, never from the document, so the client's
        // consent scope must equal the publisher-owned scope.
        if (!string.Equals(consent.Scope, binding.Scope, StringComparison.Ordinal))
        {
            throw new WorkflowTriggerConsentException("extension_event_source_not_authoritative");
        }
    }

    /// <summary>
    /// Persists the schedule, MCP event, or Dramenex platform-event subscription derived from the deployed workflow
    /// document. Extension-event subscriptions must be atomically registered
    /// with the server-owned publisher grant in RegisterPublisherConsentAsync.
    /// </summary>
    public async Task RegisterFromWorkflowAsync(
        WorkflowCatalogSnapshot workflow,
        DateTimeOffset now,
        CancellationToken cancellationToken = default,
        WorkflowEventSourceConsent? consent = null,
        string? consentedByPrincipalId = null,
        string? consentedByApplicationId = null)
    {
        var document = workflow.Document;
        // A document with no trigger object returns before any database access, so an existing
        // trigger row is left exactly as it was.
        using var parsed = JsonDocument.Parse(document.GetRawText());
        if (!parsed.RootElement.TryGetProperty("trigger", out var trigger) || trigger.ValueKind != JsonValueKind.Object)
        {
            return;
        }
        var kind = trigger.TryGetProperty("kind", out var kindElement) ? kindElement.GetString() : null;

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // SingleOrDefaultAsync assumes at most one trigger row per account and workflow; every
        // path below updates that single row.
        var existing = await context.WorkflowTriggers
            .SingleOrDefaultAsync(row => row.AccountId == workflow.AccountId && row.WorkflowId == workflow.Id, cancellationToken);
        // Any other kind, such as "manual" or a missing kind, or a disabled workflow, disables the
        // existing row and strips its publisher consent; no row is created in that case.
        if ((kind != "schedule" && kind != "event") || !workflow.Enabled)
        {
            if (existing is not null)
            {
                existing.Enabled = false;
                ClearPublisherConsent(existing);
                existing.UpdatedAt = now.ToUnixTimeMilliseconds();
                await context.SaveChangesAsync(cancellationToken);
            }
            return;
        }

        // New rows get a random "wtrig_" id; an existing row is updated in place, so its id,
        // CreatedAt, LastFireAt and stored cursor carry over unless a branch below overwrites
        // them.
        var row = existing ?? new CellWorkflowTrigger
        {
            Id = $"wtrig_{Guid.NewGuid():N}",
            AccountId = workflow.AccountId,
            WorkspaceId = workflow.WorkspaceId,
            WorkflowId = workflow.Id,
            CreatedAt = now.ToUnixTimeMilliseconds()
        };
        row.Slug = workflow.Slug;
        // kind cannot be null here because the check above lets only "schedule" and "event"
        // through.
        row.Kind = kind!;
        row.Enabled = workflow.Enabled;
        row.UpdatedAt = now.ToUnixTimeMilliseconds();

        if (kind == "schedule")
        {
            // GetProperty throws when cron or timezone is absent, so such a schedule aborts the
            // call before anything is saved.
            row.Cron = trigger.GetProperty("cron").GetString();
            row.Timezone = trigger.GetProperty("timezone").GetString();
            // Misfire and overlap both default to "skip" when the document omits them.
            row.Misfire = trigger.TryGetProperty("misfire", out var mis) ? mis.GetString() : "skip";
            row.Overlap = trigger.TryGetProperty("overlap", out var ovl) ? ovl.GetString() : "skip";
            row.StartAt = ReadTime(trigger, "startAt");
            row.EndAt = ReadTime(trigger, "endAt");
            // A start window that has not opened yet seeds the first eligible tick
            var nextBase = now;
            // Example: now is 1000 ms and startAt parses to 5000 ms, so the first tick is searched
            // from 5000; a startAt already in the past leaves the search at now.
            if (row.StartAt is { } seedAt && seedAt > now.ToUnixTimeMilliseconds())
            {
                nextBase = DateTimeOffset.FromUnixTimeMilliseconds(seedAt);
            }
            var next = CronSchedule.NextUtc(row.Cron, row.Timezone, nextBase);
            // A null result from NextUtc leaves NextFireAt null, and TickSchedulesAsync never
            // selects a row without one.
            row.NextFireAt = next?.ToUnixTimeMilliseconds();
        }
        else
        {
            // Event sources must carry a source object with string kind and id; the null-forgiving
            // reads do not check them.
            var source = trigger.GetProperty("source");
            row.SourceKind = source.GetProperty("kind").GetString()!;
            row.SourceId = source.GetProperty("id").GetString()!;
            row.Collection = source.TryGetProperty("collection", out var col) ? col.GetString() : null;
            // changeKind defaults to "item_added"; observation defaults to "unsupported", so an
            // event source that declares no observation mode is registered but disabled just
            // below.
            row.ChangeKind = source.TryGetProperty("changeKind", out var change) ? change.GetString()! : "item_added";
            row.Observation = source.TryGetProperty("observation", out var obs) ? obs.GetString()! : "unsupported";
            // The filter is kept as raw JSON text and parsed again for every item or event by
            // MatchesFilterAsync.
            row.FilterJson = trigger.TryGetProperty("filter", out var filt) ? filt.GetRawText() : null;
            if (string.Equals(row.Observation, "unsupported", StringComparison.Ordinal))
            {
                row.Enabled = false;
                row.LastError = "Event source observation is unsupported; the trigger is registered but will not fire.";
            }
            // Extension sources take their revision and binding through the consent step; every
            // other event source has consent fields cleared and takes the workflow's deployed
            // revision directly.
            if (string.Equals(row.SourceKind, "extension", StringComparison.Ordinal))
            {
                await RegisterPublisherConsentAsync(
                    workflow, source, row, consent, consentedByPrincipalId,
                    consentedByApplicationId, now, cancellationToken);
            }
            else
            {
                ClearPublisherConsent(row);
                row.DeployedRevision = workflow.DeployedRevision;
            }
        }

        // Only a new row needs Add; an existing row was loaded by this context and is already
        // tracked.
        if (existing is null)
        {
            context.WorkflowTriggers.Add(row);
        }

        // If the consent step threw, this save is never reached and no change to the row persists;
        // when consent is merely missing it returns normally, so the row is saved disabled with
        // its error code.
        await context.SaveChangesAsync(cancellationToken);
    }

    private async Task RegisterPublisherConsentAsync(
        WorkflowCatalogSnapshot workflow,
        JsonElement source,
        CellWorkflowTrigger trigger,
        WorkflowEventSourceConsent? consent,
        string? consentedByPrincipalId,
        string? consentedByApplicationId,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        // The revision being deployed must also be the workflow's current revision, otherwise the
        // consent would bind to a document that is no longer current.
        var revision = workflow.DeployedRevision;
        // Each of these conditions is treated as consent not given: the trigger is disabled with
        // an error code that the caller then saves, and nothing is thrown.
        if (_publisherEvents is null ||
            revision is null ||
            workflow.Revision != revision ||
            string.IsNullOrWhiteSpace(consentedByPrincipalId) ||
            !string.Equals(consentedByApplicationId, "app.dramenex-workflow-designer", StringComparison.Ordinal) ||
            consent is null)
        {
            trigger.Enabled = false;
            ClearPublisherConsent(trigger);
            trigger.LastError = "extension_event_consent_required";
            return;
        }

        // Parsed the same way as in ValidateDeploymentConsent, so a non-numeric or fractional
        // schemaVersion becomes 0 and fails.
        var packageId = ReadString(source, "id");
        var eventType = ReadString(source, "eventType");
        var schema = source.TryGetProperty("schemaVersion", out var schemaElement) &&
                     schemaElement.ValueKind == JsonValueKind.Number &&
                     schemaElement.TryGetInt32(out var parsedSchema)
            ? parsedSchema
            : 0;
        // Unlike missing consent, a mismatch throws; the row changes made here are then never
        // saved because the caller's save is skipped.
        if (packageId is null ||
            eventType is null ||
            schema < 1 ||
            !string.Equals(consent.PackageId, packageId, StringComparison.Ordinal) ||
            !string.Equals(consent.EventType, eventType, StringComparison.Ordinal) ||
            consent.SchemaVersion != schema)
        {
            trigger.Enabled = false;
            ClearPublisherConsent(trigger);
            throw new WorkflowTriggerConsentException("extension_event_consent_mismatch");
        }
        if (!_publisherEvents.TryResolve(packageId, eventType, schema, out var binding))
        {
            trigger.Enabled = false;
            ClearPublisherConsent(trigger);
            throw new WorkflowTriggerConsentException("extension_event_source_not_authoritative");
        }
        if (!string.Equals(consent.Scope, binding.Scope, StringComparison.Ordinal))
        {
            trigger.Enabled = false;
            ClearPublisherConsent(trigger);
            throw new WorkflowTriggerConsentException("extension_event_consent_scope_mismatch");
        }
        // The stored publisher fields come from the resolved binding rather than from the consent
        // or document, including the package digest that IsCurrentExtensionTrigger later compares
        // against the live binding.
        trigger.Enabled = true;
        trigger.DeployedRevision = revision;
        trigger.PublisherPackageId = binding.PackageId;
        trigger.PublisherPackageDigest = binding.PackageDigest;
        trigger.PublisherEventType = binding.EventType;
        trigger.PublisherSchemaVersion = binding.SchemaVersion;
        trigger.PublisherScope = binding.Scope;
        trigger.ConsentApplicationId = "app.dramenex-workflow-designer";
        trigger.ConsentedByPrincipalId = consentedByPrincipalId;
        trigger.ConsentedAt = now.ToUnixTimeMilliseconds();
        // A new subscription starts at the account watermark and is never
        // backfilled from historical events.
        var watermark = await (_domainEvents ?? new DomainEventStore(_contextFactory))
            .GetWatermarkAsync(workflow.AccountId, cancellationToken);
        // The stored cursor is the last position counted as already seen: one below the
        // watermark's next cursor, and never below 0. Example: a NextCursor of 42 stores "41", so
        // replay starts after 41 and nothing at or below it is ever delivered. Without an injected
        // event store the watermark is read through a new store, the same one replay reads from.
        trigger.CursorJson = Math.Max(0L, watermark.NextCursor - 1L)
            .ToString(CultureInfo.InvariantCulture);
        // The snapshot and any earlier error code are cleared so this subscription starts clean
        // from the watermark cursor set above.
        trigger.SnapshotJson = null;
        trigger.LastError = null;
    }

    /// <summary>
    /// Nulls every publisher and consent field but leaves Enabled, DeployedRevision and CursorJson
    /// alone; each caller sets Enabled and LastError itself.
    /// </summary>
    private static void ClearPublisherConsent(CellWorkflowTrigger trigger)
    {
        trigger.PublisherPackageId = null;
        trigger.PublisherPackageDigest = null;
        trigger.PublisherEventType = null;
        trigger.PublisherSchemaVersion = null;
        trigger.PublisherScope = null;
        trigger.ConsentApplicationId = null;
        trigger.ConsentedByPrincipalId = null;
        trigger.ConsentedAt = null;
    }

    /// <summary>
    /// Returns null for a missing or non-string property, so a numeric "id" reads as null rather
    /// than as its text.
    /// </summary>
    private static string? ReadString(JsonElement source, string name) =>
        source.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Scans due cron triggers and starts runs for the next eligible tick.
    /// Intended to be invoked periodically by a host-side tick driver.
    /// </summary>
    public async Task<IReadOnlyList<WorkflowRunSnapshot>> TickSchedulesAsync(DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Selects enabled schedule rows whose NextFireAt is at or before now; across every
        // account, in one query.
        var due = await context.WorkflowTriggers
            .Where(row => row.Enabled && row.Kind == "schedule" && row.NextFireAt != null && row.NextFireAt <= now.ToUnixTimeMilliseconds())
            .ToListAsync(cancellationToken);

        var started = new List<WorkflowRunSnapshot>();
        foreach (var trigger in due)
        {
            // Past its end time the trigger is disabled and skipped, and its NextFireAt is left as
            // it was.
            if (trigger.EndAt is { } endMs && now.ToUnixTimeMilliseconds() > endMs)
            {
                trigger.Enabled = false;
                continue;
            }

            // Fire every eligible tick missed since the last evaluation (misfire catch-up)
            foreach (var fireAt in ResolveScheduleFires(trigger, now))
            {
                // With overlap "skip", a fire is dropped while the workflow already has a queued
                // or running run; the tick is not retried later.
                if (await ShouldSkipOverlapAsync(context, trigger, cancellationToken))
                {
                    continue;
                }
                // The key carries the tick's own millisecond time, so a tick whose marker is
                // already stored starts nothing on a later pass, while different ticks of one
                // trigger never collide.
                var deliveryKey = $"schedule|{trigger.Id}|{fireAt.ToUnixTimeMilliseconds()}";
                var run = await TryDeliverAsync(context, trigger, deliveryKey, fireAt, cancellationToken);
                if (run is not null)
                {
                    started.Add(run);
                }
            }
            // LastFireAt becomes now even when no run started, and ResolveScheduleFires uses it as
            // the lower bound of the next catch-up window.
            trigger.LastFireAt = now.ToUnixTimeMilliseconds();
            // The next fire is computed from now rather than from the last tick, so ticks already
            // covered by the catch-up above are not scheduled again.
            var next = CronSchedule.NextUtc(trigger.Cron, trigger.Timezone, now);
            trigger.NextFireAt = next?.ToUnixTimeMilliseconds();
            trigger.UpdatedAt = now.ToUnixTimeMilliseconds();
        }

        // One save commits delivery markers, disabled rows and schedule updates for all due
        // triggers together.
        await context.SaveChangesAsync(cancellationToken);
        return started;
    }

    /// <summary>
    /// Ingests an MCP observation for a collection with change trigger subscribers.
    /// Cursor/snapshot state commits alongside run starts in one transaction so
    /// crashes replay from the last committed cursor.
    /// </summary>
    public async Task<IReadOnlyList<WorkflowRunSnapshot>> IngestMcpObservationAsync(
        string accountId, string workspaceId, string sourceId, string collection, IReadOnlyList<Dramenex.Contracts.Workflow.McpObservedItem> items,
        string? nextCursorJson, string? nextSnapshotJson, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Only enabled event triggers in this account and workspace whose source id and collection
        // match exactly are considered.
        var triggers = await context.WorkflowTriggers.Where(row =>
                row.AccountId == accountId && row.WorkspaceId == workspaceId &&
                row.Enabled && row.Kind == "event" && row.SourceId == sourceId && row.Collection == collection)
            .ToListAsync(cancellationToken);

        var started = new List<WorkflowRunSnapshot>();
        foreach (var trigger in triggers)
        {
            if (string.Equals(trigger.Observation, "unsupported", StringComparison.Ordinal))
            {
                continue;
            }
            // Backoff blocks event starts after a recent transport failure
            if (trigger.BackoffUntil is { } backoff && backoff > now.ToUnixTimeMilliseconds())
            {
                continue;
            }
            foreach (var item in items)
            {
                // A blank ChangeKind or "collection_changed" accepts every item; otherwise the
                // item's change kind must match, e.g. a trigger on "item_added" skips an
                // "item_removed" item.
                if (!string.IsNullOrWhiteSpace(trigger.ChangeKind) &&
                    !string.Equals(trigger.ChangeKind, item.ChangeKind, StringComparison.Ordinal) &&
                    !string.Equals(trigger.ChangeKind, "collection_changed", StringComparison.Ordinal))
                {
                    continue;
                }
                if (!await MatchesFilterAsync(trigger.FilterJson, item.Payload, cancellationToken))
                {
                    continue;
                }
                // The key joins trigger, source, collection, item identity, change kind and item
                // cursor, so the same item change seen again at the same cursor starts no second
                // run once its marker is saved.
                var deliveryKey = $"{trigger.Id}|{trigger.SourceId}|{trigger.Collection}|{item.Identity}|{item.ChangeKind}|{item.Cursor}";
                var run = await TryDeliverAsync(context, trigger, deliveryKey, now, cancellationToken, item.Payload);
                if (run is not null)
                {
                    started.Add(run);
                }
            }
            // A null next cursor or snapshot keeps the stored value; otherwise the cursor advances
            // for every loaded trigger, whether or not any item matched it.
            trigger.CursorJson = nextCursorJson ?? trigger.CursorJson;
            trigger.SnapshotJson = nextSnapshotJson ?? trigger.SnapshotJson;
            trigger.UpdatedAt = now.ToUnixTimeMilliseconds();
            // LastError is cleared here but BackoffUntil is not; a backoff simply expires by time.
            trigger.LastError = null;
        }

        // Cursor, snapshot and delivery markers for all triggers are committed by this one save.
        await context.SaveChangesAsync(cancellationToken);
        return started;
    }

    /// <summary>Polls polling-mode MCP watchers once and ingests their observations.</summary>
    public async Task<IReadOnlyList<WorkflowRunSnapshot>> PollMcpWatchersAsync(DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        if (_mcpObserver is null)
        {
            return Array.Empty<WorkflowRunSnapshot>();
        }
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Loads enabled MCP-source event triggers across every account and workspace in one query.
        var triggers = await context.WorkflowTriggers
            .Where(row => row.Enabled && row.Kind == "event" && row.SourceKind == "mcp")
            .ToListAsync(cancellationToken);
        var started = new List<WorkflowRunSnapshot>();
        foreach (var trigger in triggers)
        {
            if (string.Equals(trigger.Observation, "unsupported", StringComparison.Ordinal))
            {
                continue;
            }
            if (trigger.BackoffUntil is { } backoff && backoff > now.ToUnixTimeMilliseconds())
            {
                continue;
            }
            try
            {
                // A missing source id or collection is passed on as an empty string rather than
                // skipped.
                var observation = await _mcpObserver.ObserveAsync(new McpObservationRequest(
                    trigger.AccountId, trigger.WorkspaceId, trigger.SourceId ?? "",
                    trigger.Collection ?? "", trigger.CursorJson, trigger.SnapshotJson), cancellationToken);
                // Ingestion opens its own context and reloads every enabled trigger with this
                // source and collection in the workspace, so cursors and markers are written there
                // rather than through this context's rows.
                var runs = await IngestMcpObservationAsync(
                    trigger.AccountId,
                    trigger.WorkspaceId,
                    trigger.SourceId ?? "",
                    trigger.Collection ?? "",
                    observation.Items,
                    observation.NextCursorJson,
                    observation.NextSnapshotJson,
                    now,
                    cancellationToken);
                started.AddRange(runs);
            }
            catch (Exception ex)
            {
                // Any failure stores the message and a 30 second backoff; e.g. a failure at
                // 12:00:00 leaves the trigger skipped by polling and ingestion until 12:00:30.
                trigger.LastError = ex.Message;
                trigger.BackoffUntil = now.AddSeconds(30).ToUnixTimeMilliseconds();
                trigger.UpdatedAt = now.ToUnixTimeMilliseconds();
                // Saved at once so the error and backoff persist even though the loop continues
                // with the next trigger.
                await context.SaveChangesAsync(cancellationToken);
            }
        }
        return started;
    }

    /// <summary>
    /// Replays durable platform events from a cursor to every matching workflow trigger once.
    /// Platform event wrapping exposes the payload plus causation context.
    /// </summary>
    public async Task<IReadOnlyList<WorkflowRunSnapshot>> ReplayPlatformEventsAsync(
        string accountId, long cursor, DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        var store = new DomainEventStore(_contextFactory);
        // Reads a single page of at most 100 events from the given cursor; the caller must call
        // again with a later cursor to go further.
        var page = await store.ReplayAsync(accountId, cursor, 100, cancellationToken);
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Loaded once and reused for every event in the page; only enabled platform-source event
        // triggers of this account are matched.
        var watchers = await context.WorkflowTriggers.Where(row =>
                row.AccountId == accountId && row.Enabled && row.Kind == "event" && row.SourceKind == "platform")
            .ToListAsync(cancellationToken);
        var started = new List<WorkflowRunSnapshot>();
        foreach (var envelope in page.Events)
        {
            foreach (var trigger in watchers)
            {
                if (!MatchesPlatformCollection(trigger.Collection, envelope.Type))
                {
                    continue;
                }
                if (!await MatchesFilterAsync(trigger.FilterJson, envelope.Data, cancellationToken))
                {
                    continue;
                }
                // Keyed by the event id, so a given event starts at most one run per trigger
                // across repeated replays once the marker is saved.
                var deliveryKey = $"platform|{trigger.Id}|{envelope.Type}|{envelope.EventId}";
                // The wrapped input, with its causation walk, is built separately for each trigger
                // that matches.
                var input = await WrapPlatformInputAsync(context, envelope, cancellationToken);
                var run = await TryDeliverAsync(context, trigger, deliveryKey, now, cancellationToken, input);
                if (run is not null)
                {
                    started.Add(run);
                }
                // Only a trigger that passed both the collection and the filter check records this
                // event's cursor.
                trigger.CursorJson = envelope.Cursor.ToString();
                trigger.UpdatedAt = now.ToUnixTimeMilliseconds();
            }
        }
        await context.SaveChangesAsync(cancellationToken);
        return started;
    }

    /// <summary>
    /// Replays persisted extension events to trigger subscriptions.
    /// </summary>
    public async Task<IReadOnlyList<WorkflowRunSnapshot>> ReplayExtensionEventsAsync(
        DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        if (_publisherEvents is null)
        {
            return Array.Empty<WorkflowRunSnapshot>();
        }
        // Reconciliation runs first, so subscriptions whose revision or binding went stale since
        // the last pass are disabled before any event is read.
        await ReconcileExtensionSubscriptionsAsync(now, cancellationToken);
        var started = new List<WorkflowRunSnapshot>();
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Only ids are read, untracked and ordered by UpdatedAt; each trigger is then handled with
        // fresh contexts so one trigger's failure or revocation stays separate from the others.
        var triggerIds = await context.WorkflowTriggers.AsNoTracking().Where(row =>
                row.Enabled && row.Kind == "event" && row.SourceKind == "extension")
            .OrderBy(row => row.UpdatedAt).Select(row => row.Id)
            .ToListAsync(cancellationToken);
        foreach (var triggerId in triggerIds)
        {
            // Null for a missing, disabled or unparseable cursor; an unparseable one has also just
            // disabled the trigger.
            var cursor = await ReadExtensionCursorAsync(triggerId, now, cancellationToken);
            if (cursor is null)
            {
                continue;
            }
            try
            {
                // The account is re-read before every page, so the loop stops as soon as the
                // trigger is disabled or deleted, for example by revocation inside
                // ProcessExtensionEventAsync.
                while (await GetTriggerAccountAsync(triggerId, cancellationToken) is { } accountId)
                {
                    var page = await (_domainEvents ?? new DomainEventStore(_contextFactory)).ReplayAsync(
                        accountId, cursor.Value, 100, cancellationToken);
                    // An empty page means the cursor has caught up; a page shorter than 100 below
                    // means the same, while a full page may have more behind it.
                    if (page.Events.Count == 0)
                    {
                        break;
                    }
                    foreach (var envelope in page.Events)
                    {
                        var run = await ProcessExtensionEventAsync(
                            triggerId, envelope, now, cancellationToken);
                        if (run is not null)
                        {
                            started.Add(run);
                        }
                        // The local cursor advances past every envelope, matched or not; the
                        // stored cursor is written per event by ProcessExtensionEventAsync.
                        cursor = envelope.Cursor;
                    }
                    if (page.Events.Count < 100)
                    {
                        break;
                    }
                }
            }
            catch (CursorExpiredException)
            {
                // An expired cursor revokes only this trigger with "cursor_expired"; the loop then
                // goes on with the next trigger id.
                await RevokeExtensionTriggerAsync(triggerId, "cursor_expired", now, cancellationToken);
            }
        }
        return started;
    }

    private async Task<long?> ReadExtensionCursorAsync(
        string triggerId, DateTimeOffset now, CancellationToken cancellationToken)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var trackedTrigger = await context.WorkflowTriggers
            .SingleOrDefaultAsync(row => row.Id == triggerId, cancellationToken);
        if (trackedTrigger is null || !trackedTrigger.Enabled)
        {
            return null;
        }
        // NumberStyles.None accepts plain digits only, so "41" parses while " 41", "+41" or "-1"
        // do not and fall through to disabling.
        if (long.TryParse(trackedTrigger.CursorJson, NumberStyles.None, CultureInfo.InvariantCulture, out var cursor) &&
            cursor >= 0)
        {
            return cursor;
        }

        // A corrupt position cannot be replayed safely. Disable this subscription
        // without affecting the platform event log or any other workflow.
        trackedTrigger.Enabled = false;
        // Disabled with consent cleared, so re-enabling needs a fresh registration with consent.
        trackedTrigger.LastError = "invalid_event_cursor";
        ClearPublisherConsent(trackedTrigger);
        trackedTrigger.UpdatedAt = now.ToUnixTimeMilliseconds();
        await context.SaveChangesAsync(cancellationToken);
        return null;
    }

    private async Task<string?> GetTriggerAccountAsync(
        string triggerId, CancellationToken cancellationToken)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Returns null for a missing or disabled trigger, which ReplayExtensionEventsAsync uses as
        // its stop signal.
        return await context.WorkflowTriggers.AsNoTracking()
            .Where(row => row.Id == triggerId && row.Enabled)
            .Select(row => row.AccountId)
            .SingleOrDefaultAsync(cancellationToken);
    }

    private async Task<WorkflowRunSnapshot?> ProcessExtensionEventAsync(
        string triggerId, DomainEventEnvelope envelope,
        DateTimeOffset now, CancellationToken cancellationToken)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // Each event gets its own transaction, so the consent check, the delivery marker, the
        // staged run and the cursor advance commit or roll back together.
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
        var trigger = await context.WorkflowTriggers
            .SingleOrDefaultAsync(row => row.Id == triggerId, cancellationToken);
        if (trigger is null || !trigger.Enabled)
        {
            return null;
        }
        var workflow = await context.Workflows.SingleOrDefaultAsync(
            row => row.AccountId == trigger.AccountId && row.Id == trigger.WorkflowId,
            cancellationToken);
        // Consent is checked again for every event, so a revocation in the middle of a page stops
        // delivery at once; the revocation is saved and committed before returning null.
        if (!IsCurrentExtensionTrigger(trigger, workflow))
        {
            trigger.Enabled = false;
            trigger.LastError = "extension_event_consent_revoked";
            ClearPublisherConsent(trigger);
            trigger.UpdatedAt = now.ToUnixTimeMilliseconds();
            await context.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            return null;
        }
        // Events at or below the stored cursor were already handled; with ParseCursor an
        // unparseable value counts as 0.
        if (envelope.Cursor <= ParseCursor(trigger.CursorJson))
        {
            return null;
        }

        WorkflowRunSnapshot? started = null;
        CellWorkflowRun? stagedRun = null;
        CellDomainEvent? staged = null;
        // An event of another type, subject or producer starts no run but still advances the
        // cursor below, so it is passed over for good.
        if (MatchesExtensionSource(trigger, envelope))
        {
            var deliveryKey = $"extension|{trigger.Id}|{envelope.EventId}";
            var delivered = await context.WorkflowTriggerDeliveries.AnyAsync(
                row => row.AccountId == trigger.AccountId && row.DeliveryKey == deliveryKey,
                cancellationToken);
            if (!delivered)
            {
                var input = await WrapPlatformInputAsync(context, envelope, cancellationToken);
                // workflow cannot be null here, because IsCurrentExtensionTrigger returns false
                // for a null workflow.
                var (run, queuedEvent) = await _catalog.StageTriggeredRunAsync(
                    context, workflow!, input, now.ToUnixTimeMilliseconds(), cancellationToken);
                context.WorkflowTriggerDeliveries.Add(new CellWorkflowTriggerDelivery
                {
                    AccountId = trigger.AccountId,
                    DeliveryKey = deliveryKey,
                    TriggerId = trigger.Id,
                    // A delivery marker identifies the single run chosen for this source
                    // event and trigger.
                    RunId = run.Id,
                    CreatedAt = now.ToUnixTimeMilliseconds()
                });
                stagedRun = run;
                staged = queuedEvent;
            }
        }

        trigger.CursorJson = envelope.Cursor.ToString(CultureInfo.InvariantCulture);
        trigger.UpdatedAt = now.ToUnixTimeMilliseconds();
        // The save comes before mapping, and both happen before commit, inside the same
        // transaction.
        await context.SaveChangesAsync(cancellationToken);
        if (stagedRun is not null)
        {
            started = await _catalog.MapTriggeredRunAsync(context, stagedRun, cancellationToken);
        }
        await transaction.CommitAsync(cancellationToken);
        // Publishing happens only after the commit succeeded, so a run whose transaction failed is
        // never published.
        if (staged is not null)
        {
            await _catalog.PublishTriggeredRunAsync(staged, cancellationToken);
        }
        return started;
    }

    /// <summary>
    /// Authorization is tied to the approved immutable digest and schema. If
    /// the source is removed, revision-gated extension event triggers stop.
    /// </summary>
    private bool IsCurrentExtensionTrigger(CellWorkflowTrigger trigger, CellWorkflow? workflow)
    {
        // Both the workflow's current and deployed revisions must equal the trigger's, all consent
        // fields must be set, scope must be "account", and the live binding's digest must equal
        // the stored one; e.g. a publisher shipping a new package digest makes this false and the
        // subscription is revoked.
        if (workflow is null ||
            !workflow.Enabled ||
            workflow.Revision != trigger.DeployedRevision ||
            workflow.DeployedRevision != trigger.DeployedRevision ||
            trigger.DeployedRevision is null ||
            !string.Equals(
                trigger.ConsentApplicationId,
                "app.dramenex-workflow-designer",
                StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(trigger.ConsentedByPrincipalId) ||
            trigger.ConsentedAt is null ||
            trigger.PublisherPackageId is null ||
            trigger.PublisherPackageDigest is null ||
            trigger.PublisherEventType is null ||
            trigger.PublisherSchemaVersion is null ||
            !string.Equals(trigger.PublisherScope, "account", StringComparison.Ordinal) ||
            _publisherEvents is null ||
            !_publisherEvents.TryResolve(
                trigger.PublisherPackageId,
                trigger.PublisherEventType,
                trigger.PublisherSchemaVersion.Value,
                out var binding) ||
            !string.Equals(
                binding.PackageDigest,
                trigger.PublisherPackageDigest,
                StringComparison.Ordinal))
        {
            return false;
        }

        try
        {
            // The stored document must still name the same extension source; a missing trigger or
            // source throws KeyNotFoundException, a non-numeric schemaVersion throws
            // InvalidOperationException, and both yield false.
            using var current = JsonDocument.Parse(workflow.DocumentJson);
            var source = current.RootElement.GetProperty("trigger").GetProperty("source");
            return string.Equals(ReadString(source, "kind"), "extension", StringComparison.Ordinal) &&
                string.Equals(ReadString(source, "id"), trigger.PublisherPackageId, StringComparison.Ordinal) &&
                string.Equals(ReadString(source, "eventType"), trigger.PublisherEventType, StringComparison.Ordinal) &&
                source.TryGetProperty("schemaVersion", out var schema) &&
                    schema.TryGetInt32(out var schemaVersion) &&
                    schemaVersion == trigger.PublisherSchemaVersion.Value;
        }
        catch (Exception ex) when (
            ex is JsonException or InvalidOperationException or KeyNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Publisher identity, schema, and account scope form the concrete event
    /// contract. This checks that exact contract; it does not inspect a payload.
    /// </summary>
    private static bool MatchesExtensionSource(CellWorkflowTrigger trigger, DomainEventEnvelope envelope)
    {
        // The event must belong to the trigger's account, have an "account" subject equal to that
        // account, and carry the bound event type and schema version.
        if (!string.Equals(envelope.AccountId, trigger.AccountId, StringComparison.Ordinal) ||
            !string.Equals(envelope.Subject.Kind, "account", StringComparison.Ordinal) ||
            !string.Equals(envelope.Subject.Id, trigger.AccountId, StringComparison.Ordinal) ||
            !string.Equals(envelope.Type, trigger.PublisherEventType, StringComparison.Ordinal) ||
            envelope.SchemaVersion != trigger.PublisherSchemaVersion)
        {
            return false;
        }
        // An event without parseable provenance never matches.
        if (!EventProvenance.TryParse(envelope.ProvenanceJson, out var provenance) || provenance is null)
        {
            return false;
        }
        // Two producers are accepted: the bound extension package itself, or the extension host
        // service acting on behalf of that same package.
        if (string.Equals(provenance.ProducerKind, "extension", StringComparison.Ordinal))
        {
            return string.Equals(provenance.ProducerPackageId, trigger.PublisherPackageId, StringComparison.Ordinal);
        }
        return string.Equals(provenance.ProducerKind, "extension-service", StringComparison.Ordinal) &&
               string.Equals(provenance.ProducerId, "app.dramenex-extension-host", StringComparison.Ordinal) &&
               string.Equals(provenance.SourcePackageId, trigger.PublisherPackageId, StringComparison.Ordinal);
    }

    private async Task RevokeExtensionTriggerAsync(
        string triggerId, string reason, DateTimeOffset now, CancellationToken cancellationToken)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var trigger = await context.WorkflowTriggers
            .SingleOrDefaultAsync(row => row.Id == triggerId, cancellationToken);
        // A trigger deleted meanwhile makes this a no-op.
        if (trigger is not null)
        {
            trigger.Enabled = false;
            trigger.LastError = reason;
            ClearPublisherConsent(trigger);
            trigger.UpdatedAt = now.ToUnixTimeMilliseconds();
            await context.SaveChangesAsync(cancellationToken);
        }
    }

    private static long ParseCursor(string? value)
    {
        // A null or unparseable value becomes 0, so every event with a positive cursor passes the
        // replay check in ProcessExtensionEventAsync.
        return long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var cursor)
            ? cursor
            : 0;
    }

    /// <summary>
    /// Disables stale extension subscriptions immediately when the deployed revision
    /// differs from the current revision. Replay also validates the persisted document directly.
    /// </summary>
    public async Task RevokeStaleExtensionSubscriptionAsync(
        WorkflowCatalogSnapshot workflow, DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        // Equal revisions, including both null, leave the subscription alone.
        if (workflow.DeployedRevision == workflow.Revision)
        {
            return;
        }
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var trigger = await context.WorkflowTriggers
            .SingleOrDefaultAsync(row => row.AccountId == workflow.AccountId && row.WorkflowId == workflow.Id, cancellationToken);
        // Only extension-source triggers are disabled here, enabled or not; schedule and other
        // event triggers are left untouched.
        if (trigger is not null && string.Equals(trigger.SourceKind, "extension", StringComparison.Ordinal))
        {
            trigger.Enabled = false;
            trigger.LastError = "workflow_revision_changed";
            ClearPublisherConsent(trigger);
            trigger.UpdatedAt = now.ToUnixTimeMilliseconds();
            await context.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Fail-closed reconciliation for every persisted extension event
    /// subscription. Subscriptions whose workflow revision or publisher binding
    /// is no longer current are disabled.
    /// </summary>
    public async Task ReconcileExtensionSubscriptionsAsync(
        DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var triggers = await context.WorkflowTriggers
            .Where(row => row.Enabled && row.Kind == "event" && row.SourceKind == "extension")
            .ToListAsync(cancellationToken);
        foreach (var trigger in triggers)
        {
            // Read untracked so that only trigger changes reach the save below.
            var workflow = await context.Workflows.AsNoTracking().SingleOrDefaultAsync(
                row => row.AccountId == trigger.AccountId && row.Id == trigger.WorkflowId,
                cancellationToken);
            if (!IsCurrentExtensionTrigger(trigger, workflow))
            {
                trigger.Enabled = false;
                trigger.LastError = "extension_event_consent_revoked";
                ClearPublisherConsent(trigger);
                trigger.UpdatedAt = now.ToUnixTimeMilliseconds();
            }
        }
        // Saves only when at least one trigger was disabled.
        if (context.ChangeTracker.HasChanges())
        {
            await context.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>
    /// A manual run payload must be present and satisfy the trigger input schema's
    /// required set.
    /// </summary>
    public static void ValidateManualPayload(JsonElement document, JsonElement? payload)
    {
        // Non-manual triggers, and manual ones without an object inputSchema, accept any payload,
        // including none.
        if (!document.TryGetProperty("trigger", out var trigger) ||
            !trigger.TryGetProperty("kind", out var kind) ||
            kind.GetString() != "manual")
        {
            return;
        }
        if (!trigger.TryGetProperty("inputSchema", out var schema) || schema.ValueKind != JsonValueKind.Object)
        {
            return;
        }
        // Once a schema object exists a payload is required, even when the schema lists no
        // required names.
        if (!payload.HasValue || payload.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            throw new WorkflowPayloadException("manual_payload_required");
        }
        // Only the presence of top-level required names is checked, not their types; e.g. required
        // ["email"] with payload {"name":"a"} throws "missing_input:email".
        if (schema.TryGetProperty("required", out var required) && required.ValueKind == JsonValueKind.Array)
        {
            foreach (var name in required.EnumerateArray())
            {
                var key = name.GetString();
                if (key is not null && !payload.Value.TryGetProperty(key, out _))
                {
                    throw new WorkflowPayloadException("missing_input:" + key);
                }
            }
        }
    }

    /// <summary>
    /// Starts one run for a source event unless its delivery key was already
    /// recorded, and adds the delivery marker to the caller's context.
    /// </summary>
    private async Task<WorkflowRunSnapshot?> TryDeliverAsync(
        CellDbContext context,
        CellWorkflowTrigger trigger,
        string deliveryKey,
        DateTimeOffset now,
        CancellationToken cancellationToken,
        JsonElement? input = default)
    {
        // Only markers already in the database are seen; the marker added below is committed by
        // the caller's save together with its cursor and schedule changes.
        var delivered = await context.WorkflowTriggerDeliveries.AnyAsync(
            row => row.AccountId == trigger.AccountId && row.DeliveryKey == deliveryKey, cancellationToken);
        if (delivered)
        {
            return null;
        }
        var run = await _catalog.StartRunAsync(trigger.AccountId, trigger.WorkspaceId, trigger.Slug, input, cancellationToken);
        context.WorkflowTriggerDeliveries.Add(new CellWorkflowTriggerDelivery
        {
            AccountId = trigger.AccountId,
            DeliveryKey = deliveryKey,
            TriggerId = trigger.Id,
            RunId = run.Id,
            CreatedAt = now.ToUnixTimeMilliseconds()
        });
        return run;
    }

    private static bool MatchesPlatformCollection(string? collection, string eventType)
    {
        // Example: collection "custom" matches "workflow.custom.order_paid" but not
        // "workflow.order_paid"; any other collection must equal the event type exactly.
        if (string.Equals(collection, eventType, StringComparison.Ordinal))
        {
            return true;
        }
        // "custom" is the declared, first-class custom trigger kind.
        return string.Equals(collection, "custom", StringComparison.Ordinal) &&
               eventType.StartsWith("workflow.custom.", StringComparison.Ordinal);
    }

    private static async Task<JsonElement> WrapPlatformInputAsync(
        CellDbContext context, DomainEventEnvelope envelope, CancellationToken cancellationToken)
    {
        // Walks the causation chain newest first within the same account; e.g. event C caused by B
        // caused by A gives types [C, B, A] and depth 3.
        var types = new System.Text.Json.Nodes.JsonArray { envelope.Type };
        var seen = new HashSet<string>(StringComparer.Ordinal) { envelope.EventId };
        var depth = 1;
        var current = envelope.CausationId;
        while (!string.IsNullOrWhiteSpace(current) && depth < 12)
        {
            var row = await context.DomainEvents.AsNoTracking().SingleOrDefaultAsync(
                value => value.AccountId == envelope.AccountId && value.Id == current, cancellationToken);
            // The walk stops on a missing event, a repeated id that would form a cycle, or at 12
            // entries, the event itself included.
            if (row is null || !seen.Add(row.Id))
            {
                break;
            }
            types.Add(row.Type);
            depth++;
            current = row.CausationId;
        }
        // The run input has the shape {payload, causation: {eventId, depth, types}}, with the
        // original event data under payload.
        var envelopeNode = new System.Text.Json.Nodes.JsonObject
        {
            ["payload"] = System.Text.Json.Nodes.JsonNode.Parse(envelope.Data.GetRawText()),
            ["causation"] = new System.Text.Json.Nodes.JsonObject
            {
                ["eventId"] = envelope.EventId,
                ["depth"] = depth,
                ["types"] = types
            }
        };
        // Clone gives a root element that no longer depends on the document it was parsed from.
        return JsonDocument.Parse(envelopeNode.ToJsonString()).RootElement.Clone();
    }

    private static async Task<bool> ShouldSkipOverlapAsync(CellDbContext context, CellWorkflowTrigger trigger, CancellationToken cancellationToken)
    {
        // Only the "skip" policy blocks; any queued or running run of the workflow counts,
        // whichever trigger or caller started it.
        if (!string.Equals(trigger.Overlap, "skip", StringComparison.Ordinal))
        {
            return false;
        }
        return await context.WorkflowRuns.AnyAsync(row =>
            row.AccountId == trigger.AccountId && row.WorkflowId == trigger.WorkflowId &&
            (row.State == "queued" || row.State == "running"), cancellationToken);
    }

    private static IReadOnlyList<DateTimeOffset> ResolveScheduleFires(CellWorkflowTrigger trigger, DateTimeOffset now)
    {
        // With no LastFireAt, the catch-up window starts one minute before now.
        var lastEvaluated = trigger.LastFireAt is { } lastMs
            ? DateTimeOffset.FromUnixTimeMilliseconds(lastMs)
            : now.AddMinutes(-1);
        // With "skip" or a blank policy, missed ticks collapse into one fire at NextFireAt; e.g.
        // NextFireAt 10:00 with now 10:07 on an every-minute cron yields only 10:00.
        if (string.Equals(trigger.Misfire, "skip", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(trigger.Misfire))
        {
            var due = trigger.NextFireAt is { } ms
                ? DateTimeOffset.FromUnixTimeMilliseconds(ms)
                : now;
            return due <= now ? [due] : Array.Empty<DateTimeOffset>();
        }
        // Other misfire policies pass the window from the last evaluation to now to CronSchedule,
        // which decides which missed ticks fire.
        return CronSchedule.ResolveMisfires(trigger.Cron, trigger.Timezone, trigger.Misfire, lastEvaluated, now);
    }

    private async Task<bool> MatchesFilterAsync(string? filterJson, JsonElement payload, CancellationToken cancellationToken)
    {
        // A blank filter matches every payload.
        if (string.IsNullOrWhiteSpace(filterJson))
        {
            return true;
        }
        using var filter = JsonDocument.Parse(filterJson);
        // A "custom" op reaches the TypeScript runtime only when one is configured; otherwise the
        // filter is handed to WorkflowOperators.EvaluateFilter like any other.
        if (filter.RootElement.TryGetProperty("op", out var opElement) &&
            opElement.GetString() == "custom" &&
            _typescript is not null)
        {
            return await _typescript.EvaluateFilterAsync(filter.RootElement, payload, cancellationToken);
        }
        return WorkflowOperators.EvaluateFilter(filter.RootElement, payload);
    }

    private static long? ReadTime(JsonElement trigger, string name)
    {
        // A missing or non-string value yields null, as does an unparseable one, so a bad startAt
        // or endAt is simply not applied.
        if (!trigger.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }
        return DateTimeOffset.TryParse(value.GetString(), out var parsed) ? parsed.ToUnixTimeMilliseconds() : null;
    }
}
