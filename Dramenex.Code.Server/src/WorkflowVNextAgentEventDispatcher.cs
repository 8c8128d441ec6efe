/*
 * Runs a background loop that turns durable domain events into agent-event delivery rows for each
 * subscription and keeps checking the authority behind them. For an active subscription, the
 * grant, the pinned event source and the execution target are re-checked, and the subscription is
 * blocked when any of them fails. Events are then paged from the event store into delivery rows
 * whose ids are derived from account, subscription and event, so replaying the same events finds
 * existing rows instead of adding duplicates. Conditional updates on LeaseOwner and LeaseExpiresAt
 * let one dispatcher instance at a time claim a subscription row. ApplyStatus folds daemon replies
 * into delivery rows without moving status backwards, and ResolveSessionMessageLineageAsync
 * re-verifies a machine caller and a pending delivery against the stored event before returning
 * lineage.
 */
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;
using Dramenex.Extensions.Abstractions.Events;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dramenex.Code.Server;

internal sealed partial class WorkflowVNextAgentEventDispatcher : BackgroundService
{
    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive reading. NewDelivery writes
    /// EventEnvelopeJson with these options, and BuildRequest and ResolveSessionMessageLineageAsync
    /// read it back with them, so all three must keep using the same options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Registered application that the workflow runtime caller is built on. BuildCaller and
    /// BuildRequest both refuse to go on unless it grants sessions.execute and the session and
    /// target resource kinds.
    /// </summary>
    private const string RuntimeApp = "app.dramenex-workflow-runtime";
    /// <summary>
    /// Delivery statuses short of completed, rejected and blocked, which are the statuses
    /// ApplyStatus refuses to change.
    /// </summary>
    private static readonly string[] InFlightStatuses = ["pending", "accepted", "started", "outcome-unknown"];
    private const long StatusPollIntervalMs = 5_000;

    private readonly IDbContextFactory<CellDbContext> contextFactory;
    private readonly DomainEventStore events;
    private readonly WorkflowVNextEventSourceCatalog sources;
    private readonly IWorkflowVNextAgentEventGateway gateway;
    private readonly DeviceAuthDatabase deviceAuthDatabase;
    private readonly ApplicationAuthorizationService authorization;
    private readonly ExecutionTargetRegistry targets;
    private readonly ILogger<WorkflowVNextAgentEventDispatcher> logger;
    /// <summary>
    /// Value written into LeaseOwner; renew and release only touch rows that carry this exact
    /// string.
    /// </summary>
    private readonly string _leaseOwner;

    public WorkflowVNextAgentEventDispatcher(
        IDbContextFactory<CellDbContext> contextFactory,
        DomainEventStore events,
        WorkflowVNextEventSourceCatalog sources,
        IWorkflowVNextAgentEventGateway gateway,
        DeviceAuthDatabase deviceAuthDatabase,
        ApplicationAuthorizationService authorization,
        ExecutionTargetRegistry targets,
        ILogger<WorkflowVNextAgentEventDispatcher> logger)
    {
        this.contextFactory = contextFactory;
        this.events = events;
        this.sources = sources;
        this.gateway = gateway;
        this.deviceAuthDatabase = deviceAuthDatabase;
        this.authorization = authorization;
        this.targets = targets;
        this.logger = logger;
        // The N format gives 32 hex digits without hyphens, so each dispatcher instance gets its
        // own owner string.
        _leaseOwner = $"agent-event-dispatcher:{Guid.NewGuid():N}";
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var dispatched = await DispatchOnceAsync(stoppingToken);
                // Only an idle pass sleeps. A pass that changed anything is followed at once by
                // another, so a backlog drains without 2-second gaps.
                if (dispatched == 0) await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // Any other failure is logged and the loop goes on after the same 2-second pause,
                // so one failed pass does not end the service.
                logger.LogWarning(ex, "Workflow agent-event replay failed");
                await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);
            }
        }
    }

    /// <summary>
    /// Re-checks one subscription, captures new events if it is still active, then reconciles its
    /// deliveries. Returns the sum of rows changed by both steps, or 0 when the row no longer
    /// exists.
    /// </summary>
    private async Task<int> ProcessSubscriptionAsync(string accountId, string subscriptionId, CancellationToken cancellationToken)
    {
        CellWorkflowVNextAgentEventSubscription? subscription;
        // The row is read untracked in a short-lived context. Status changes go through
        // SetSubscriptionStatusAsync in a separate context, so the local copy is updated by hand
        // after each one.
        await using (var context = await contextFactory.CreateDbContextAsync(cancellationToken))
        {
            subscription = await context.WorkflowVNextAgentEventSubscriptions.AsNoTracking()
                .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == subscriptionId, cancellationToken);
        }
        if (subscription is null) return 0;
        var machineId = subscription.MachineId;
        WorkflowVNextEventSource? source = null;
        // Only active subscriptions are re-checked. Any other status skips capture and goes
        // straight to reconciliation, which is told the subscription is inactive.
        if (subscription.Status == "active")
        {
            // A grant that is no longer current blocks the subscription before the source or
            // target is even looked at.
            if (!await WorkflowVNextAgentEventAuthority.HasCurrentGrantAsync(deviceAuthDatabase, authorization, subscription, cancellationToken))
            {
                await SetSubscriptionStatusAsync(accountId, subscriptionId, "blocked", "subscription_grant_revoked", cancellationToken);
                // Mirrors the new status locally so capture below is skipped, even if
                // SetSubscriptionStatusAsync left a revoked or expired row as it was.
                subscription.Status = "blocked";
            }
            else
            {
                source = await sources.TryResolveAsync(
                    accountId,
                    subscription.WorkspaceId,
                    "workflow",
                    subscription.SourceVersionId,
                    subscription.SourceEventType,
                    subscription.SourceSchemaVersion,
                    cancellationToken);
                // A source that no longer resolves, or resolves without a payload schema, cannot
                // validate payloads. The subscription is blocked instead of capturing unchecked
                // events.
                if (source?.PayloadSchema is null)
                {
                    await SetSubscriptionStatusAsync(accountId, subscriptionId, "blocked", "event_source_no_longer_authorized", cancellationToken);
                    subscription.Status = "blocked";
                }
                else if (!await IsCurrentTargetAsync(subscription, cancellationToken))
                {
                    // The session's execution target no longer validates against the values stored
                    // on the subscription, so further events would reach a different target.
                    await SetSubscriptionStatusAsync(accountId, subscriptionId, "blocked", "agent_session_target_changed", cancellationToken);
                    subscription.Status = "blocked";
                }
            }
        }
        var changed = 0;
        // Capture needs both an active status and a resolved source. Source is only set on the
        // path where every check above passed.
        if (subscription.Status == "active" && source is not null)
            changed += await CaptureEventsAsync(subscription, source, cancellationToken);
        // Reconciliation runs for every loaded subscription and gets the active flag and the
        // machine id read at the start of this call.
        changed += await ReconcileDeliveriesAsync(subscription, subscription.Status == "active", machineId, cancellationToken);
        return changed;
    }

    /// <summary>
    /// Pages through the account's event stream starting at the subscription's cursor. Candidate
    /// events for the pinned source are turned into delivery rows, and the cursor is advanced past
    /// each examined event. Returns the count of delivery rows added or changed. Stops early,
    /// without further pages, when the subscription is no longer active or an event forces it to be
    /// blocked.
    /// </summary>
    internal async Task<int> CaptureEventsAsync(
        CellWorkflowVNextAgentEventSubscription subscription,
        WorkflowVNextEventSource source,
        CancellationToken cancellationToken)
    {
        long cursor = subscription.Cursor;
        var emitted = 0;
        while (true)
        {
            // Events are requested 100 at a time from the current cursor.
            var page = await events.ReplayAsync(subscription.AccountId, cursor, 100, cancellationToken);
            if (page.Events.Count == 0) break;
            // Each page gets its own context and transaction. A failure loses at most the current
            // page, and the cursor committed for earlier pages stays in place.
            await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
            await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
            // The subscription is re-read inside the transaction, tracked, and must still be
            // active. If it was blocked or revoked meanwhile, nothing from this page is written,
            // and the transaction is disposed without a commit.
            var current = await context.WorkflowVNextAgentEventSubscriptions
                .SingleOrDefaultAsync(candidate => candidate.AccountId == subscription.AccountId
                    && candidate.Id == subscription.Id && candidate.Status == "active", cancellationToken);
            if (current is null)
            {
                return emitted;
            }
            foreach (var envelope in page.Events)
            {
                // An event that claims the pinned source by subject or provenance, but does not
                // match the catalog entry, blocks the subscription and every one of its
                // still-pending deliveries in one commit.
                if (IsCandidateForPinnedWorkflowSource(envelope, current, source)
                    && !WorkflowVNextEventSourceCatalog.MatchesEnvelope(current.AccountId, source, envelope))
                {
                    current.Status = "blocked";
                    current.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    var bypassingDeliveries = await context.WorkflowVNextAgentEventDeliveries
                        .Where(delivery => delivery.AccountId == current.AccountId
                            && delivery.SubscriptionId == current.Id && delivery.Status == "pending")
                        .ToListAsync(cancellationToken);
                    foreach (var delivery in bypassingDeliveries)
                    {
                        delivery.Status = "blocked";
                        delivery.LastError = "event_source_provenance_mismatch";
                        delivery.UpdatedAt = current.UpdatedAt;
                    }
                    // Cursor updates made for earlier events of this page are saved as well,
                    // because current is tracked. The stored cursor therefore stops just before
                    // the offending event, so that event is not skipped.
                    await context.SaveChangesAsync(cancellationToken);
                    await transaction.CommitAsync(cancellationToken);
                    logger.LogWarning("Blocked agent-event subscription {SubscriptionId} after source provenance mismatch", current.Id);
                    return emitted;
                }
                // A candidate event whose payload fails the source schema is handled the same way.
                // A missing schema counts as a mismatch.
                if (IsCandidateForPinnedWorkflowSource(envelope, current, source)
                    && (source.PayloadSchema is null || !WorkflowVNextAgentEventSubscriptionService.PayloadMatchesSchema(source.PayloadSchema.Value, envelope.Data)))
                {
                    current.Status = "blocked";
                    current.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    var affected = await context.WorkflowVNextAgentEventDeliveries
                        .Where(delivery => delivery.AccountId == current.AccountId
                            && delivery.SubscriptionId == current.Id && delivery.Status == "pending")
                        .ToListAsync(cancellationToken);
                    foreach (var delivery in affected)
                    {
                        delivery.Status = "blocked";
                        delivery.LastError = "event_payload_schema_mismatch";
                        delivery.UpdatedAt = current.UpdatedAt;
                    }
                    await context.SaveChangesAsync(cancellationToken);
                    await transaction.CommitAsync(cancellationToken);
                    logger.LogWarning("Blocked agent-event subscription {SubscriptionId} after payload schema mismatch", current.Id);
                    return emitted;
                }
                if (IsCandidateForPinnedWorkflowSource(envelope, current, source))
                {
                    // The id is derived from account, subscription and event. Replaying an event
                    // already captured gives the same id, so the lookup below finds the existing
                    // row instead of inserting a duplicate.
                    var deliveryId = WorkflowVNextAgentEventSubscriptionService.DeliveryId(
                        current.AccountId, current.Id, envelope.EventId);
                    // Checks the event's causation chain, passing 8 as the limit argument. The
                    // decision can suppress the delivery.
                    var causation = await WorkflowVNextEventCausation.ResolveEventCausationAsync(
                        context,
                        current.AccountId,
                        envelope.EventId,
                        8,
                        cancellationToken).ConfigureAwait(false);
                    var existing = await context.WorkflowVNextAgentEventDeliveries.SingleOrDefaultAsync(
                        delivery => delivery.AccountId == current.AccountId && delivery.Id == deliveryId,
                        cancellationToken);
                    // A suppressed event still gets a row, created as blocked with the decision
                    // code, so it is recorded and never sent. An existing pending row is blocked,
                    // and rows already past pending are left alone.
                    if (causation.Decision.Suppress)
                    {
                        if (existing is null)
                        {
                            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                            context.WorkflowVNextAgentEventDeliveries.Add(NewDelivery(
                                current, envelope, deliveryId, "blocked", causation.Decision.Code!, now));
                            emitted++;
                        }
                        else if (existing.Status == "pending")
                        {
                            existing.Status = "blocked";
                            existing.LastError = causation.Decision.Code;
                            existing.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                            emitted++;
                        }
                    }
                    else if (existing is null)
                    {
                        // An unsuppressed event inserts a pending row once. An existing row of any
                        // status is left as it is and is not counted.
                        context.WorkflowVNextAgentEventDeliveries.Add(NewDelivery(
                            current, envelope, deliveryId, "pending", null, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
                        emitted++;
                    }
                }
                // The cursor moves past every examined event, including non-candidates that
                // produce no delivery.
                current.Cursor = envelope.Cursor;
            }
            current.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            await context.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            // The next page is requested from the cursor just committed.
            cursor = current.Cursor;
            // A page shorter than 100 ends the loop. A full page always triggers another request,
            // so a stream of exactly 200 new events costs one extra empty replay.
            if (page.Events.Count < 100) break;
        }
        return emitted;
    }

    /// <summary>
    /// Lets a daemon machine claim the lineage of a pending delivery for a session. Returns null,
    /// never an exception for bad stored JSON, unless the caller, delivery, subscription, source
    /// and stored event all still line up. Otherwise it returns the correlation id and event id.
    /// </summary>
    internal async Task<WorkflowVNextCodeMessageLineage?> ResolveSessionMessageLineageAsync(
        DeviceAuthClaims claims,
        string sessionId,
        string deliveryId,
        CancellationToken cancellationToken)
    {
        // Cheap shape checks come first. Only a machine principal of the daemon application
        // passes, with a non-blank session id of at most 200 characters and a delivery id of
        // exactly 69 characters starting with wfev_.
        if (claims.PrincipalKind != "machine" || claims.ResolvedApplicationId != "app.dramenex-daemon"
            || string.IsNullOrWhiteSpace(claims.MachineId) || string.IsNullOrWhiteSpace(sessionId)
            || sessionId.Length > 200 || string.IsNullOrWhiteSpace(deliveryId)
            || deliveryId.Length != 69 || !deliveryId.StartsWith("wfev_", StringComparison.Ordinal))
            return null;
        // The presented claims may be stale. The principal is re-read and must still be active,
        // still a daemon machine with the same machine id, and hold the sessions:write scope.
        var current = await deviceAuthDatabase.GetPrincipalClaimsAsync(
            claims.AccountId, claims.PrincipalId, cancellationToken).ConfigureAwait(false);
        if (current is null || !deviceAuthDatabase.IsPrincipalActive(current)
            || current.PrincipalKind != "machine" || current.ResolvedApplicationId != "app.dramenex-daemon"
            || current.MachineId != claims.MachineId
            || !current.Scopes.Contains("sessions:write", StringComparer.Ordinal))
            return null;
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var delivery = await context.WorkflowVNextAgentEventDeliveries.AsNoTracking().SingleOrDefaultAsync(
            row => row.AccountId == claims.AccountId && row.Id == deliveryId, cancellationToken).ConfigureAwait(false);
        // Only a pending delivery that is not yet bound to a message id or sequence qualifies. Its
        // id must recompute from this account, subscription and event, which ties the row to the
        // caller's account.
        if (delivery is null || delivery.Status != "pending" || delivery.MessageId is not null
            || delivery.Sequence is not null || delivery.Id.Length != 69
            || delivery.Id != WorkflowVNextAgentEventSubscriptionService.DeliveryId(
                claims.AccountId, delivery.SubscriptionId, delivery.EventId)) return null;
        var subscription = await context.WorkflowVNextAgentEventSubscriptions.AsNoTracking().SingleOrDefaultAsync(
            row => row.AccountId == claims.AccountId && row.Id == delivery.SubscriptionId, cancellationToken).ConfigureAwait(false);
        // The subscription must be active, come from the workflow designer grant, target codeAgent
        // on this session and machine, and match the recomputed turn id. Its grant must still be
        // current. A non-null result from ValidateTargetAsync counts as a target mismatch, as in
        // IsCurrentTargetAsync.
        if (subscription is null || subscription.Status != "active"
            || subscription.GrantApplicationId != "app.dramenex-workflow-designer"
            || subscription.AgentId != "codeAgent" || subscription.SessionId != sessionId
            || subscription.MachineId != claims.MachineId
            || delivery.TurnId != WorkflowVNextAgentEventSubscriptionService.TurnId(
                claims.AccountId, subscription.Id, delivery.EventId)
            || !await WorkflowVNextAgentEventAuthority.HasCurrentGrantAsync(
                deviceAuthDatabase, authorization, subscription, cancellationToken).ConfigureAwait(false)
            || (await WorkflowVNextAgentEventAuthority.ValidateTargetAsync(contextFactory, targets, subscription.AccountId,
                    subscription.SessionId, subscription.ProjectId, subscription.WorkspaceId,
                    subscription.ExecutionEnvironmentId, subscription.TargetId,
                    subscription.MachineId, cancellationToken).ConfigureAwait(false)) is not null)
            return null;
        var source = await sources.TryResolveAsync(
            subscription.AccountId, subscription.WorkspaceId, "workflow",
            subscription.SourceVersionId, subscription.SourceEventType,
            subscription.SourceSchemaVersion, cancellationToken).ConfigureAwait(false);
        // Without a resolvable payload schema the payload cannot be rechecked, so no lineage is
        // given.
        if (source?.PayloadSchema is null) return null;
        WorkflowAgentEventEnvelope envelope;
        // A stored envelope that fails to parse, or parses to null, yields null instead of an
        // exception.
        try
        {
            envelope = JsonSerializer.Deserialize<WorkflowAgentEventEnvelope>(delivery.EventEnvelopeJson, JsonOptions)
                ?? throw new JsonException();
        }
        catch (JsonException) { return null; }
        // Undefined Data means the payload was absent from the stored JSON.
        if (envelope.Subject is null || envelope.Data.ValueKind == JsonValueKind.Undefined) return null;
        var domainEnvelope = ToDomainEnvelope(envelope);
        // The durable event row is loaded so the copy stored in the delivery can be compared field
        // by field with the event store's own mapping.
        var durableEvent = await context.DomainEvents.AsNoTracking().SingleOrDefaultAsync(
            row => row.AccountId == claims.AccountId && row.Id == delivery.EventId, cancellationToken).ConfigureAwait(false);
        if (durableEvent is null) return null;
        DomainEventEnvelope durableEnvelope;
        try { durableEnvelope = DomainEventStore.Map(durableEvent); }
        catch (JsonException) { return null; }
        // Any field difference rejects the claim, including a payload that is not DeepEquals. The
        // envelope must also still fit the pinned type and schema version, pass the pinned-source
        // and catalog checks, and satisfy the current schema, so a source changed after capture is
        // caught here.
        if (envelope.EventId != delivery.EventId
            || envelope.Cursor != delivery.Cursor
            || envelope.AccountId != claims.AccountId
            || domainEnvelope.EventId != durableEnvelope.EventId
            || domainEnvelope.Type != durableEnvelope.Type
            || domainEnvelope.SchemaVersion != durableEnvelope.SchemaVersion
            || domainEnvelope.OccurredAt != durableEnvelope.OccurredAt
            || domainEnvelope.Cursor != durableEnvelope.Cursor
            || domainEnvelope.AccountId != durableEnvelope.AccountId
            || domainEnvelope.Subject != durableEnvelope.Subject
            || domainEnvelope.Producer != durableEnvelope.Producer
            || domainEnvelope.CorrelationId != durableEnvelope.CorrelationId
            || domainEnvelope.CausationId != durableEnvelope.CausationId
            || domainEnvelope.ProvenanceJson != durableEnvelope.ProvenanceJson
            || !JsonElement.DeepEquals(domainEnvelope.Data, durableEnvelope.Data)
            || envelope.Type != subscription.SourceEventType
            || envelope.SchemaVersion != subscription.SourceSchemaVersion
            || !IsCandidateForPinnedWorkflowSource(durableEnvelope, subscription, source)
            || !WorkflowVNextEventSourceCatalog.MatchesEnvelope(subscription.AccountId, source, durableEnvelope)
            || !WorkflowVNextAgentEventSubscriptionService.PayloadMatchesSchema(source.PayloadSchema.Value, envelope.Data))
            return null;
        // Causation is resolved again because a delivery captured earlier may be suppressed now.
        // Otherwise the causation's correlation id is used, falling back to the event's own.
        var causation = await WorkflowVNextEventCausation.ResolveEventCausationAsync(context,
            durableEnvelope.AccountId, durableEnvelope.EventId, 8, cancellationToken).ConfigureAwait(false);
        return causation.Decision.Suppress
            ? null
            : new WorkflowVNextCodeMessageLineage(causation.CorrelationId ?? durableEnvelope.CorrelationId, durableEnvelope.EventId);
    }

    /// <summary>
    /// Builds the turn request the daemon gets for one delivery. The stored envelope and payload
    /// mapping are parsed, their identity is cross-checked against the subscription, and an
    /// authorization context for the runtime caller is checked before the request is assembled.
    /// Failures throw subscription exceptions with status 500.
    /// </summary>
    private static WorkflowAgentEventTurnRequest BuildRequest(CellWorkflowVNextAgentEventSubscription subscription, CellWorkflowVNextAgentEventDelivery delivery)
    {
        WorkflowAgentEventEnvelope envelope;
        IReadOnlyList<WorkflowAgentEventPayloadBinding> mapping;
        try
        {
            envelope = JsonSerializer.Deserialize<WorkflowAgentEventEnvelope>(delivery.EventEnvelopeJson, JsonOptions)
                ?? throw new JsonException();
            mapping = JsonSerializer.Deserialize<WorkflowAgentEventPayloadBinding[]>(subscription.PayloadMappingJson, JsonOptions)
                ?? throw new JsonException();
        }
        catch (JsonException)
        {
            // Malformed stored JSON is reported as agent_event_durable_payload_invalid with status
            // 500 instead of a JsonException.
            throw new WorkflowVNextAgentEventSubscriptionException("agent_event_durable_payload_invalid", 500);
        }
        // Delivery and turn ids must recompute from the subscription, and the envelope must carry
        // the same event, account, type and schema version as the subscription.
        if (delivery.Id != WorkflowVNextAgentEventSubscriptionService.DeliveryId(subscription.AccountId, subscription.Id, delivery.EventId)
            || delivery.TurnId != WorkflowVNextAgentEventSubscriptionService.TurnId(
                subscription.AccountId, subscription.Id, delivery.EventId)
            || envelope.EventId != delivery.EventId
            || envelope.AccountId != subscription.AccountId
            || envelope.Type != subscription.SourceEventType
            || envelope.SchemaVersion != subscription.SourceSchemaVersion)
            throw new WorkflowVNextAgentEventSubscriptionException("agent_event_durable_identity_invalid", 500);
        var caller = BuildCaller(subscription);
        var application = RegisteredApplications.Get(RuntimeApp);
        if (!application.Actions.Contains("sessions.execute", StringComparer.Ordinal)
            || !application.ResourceKinds.Contains("session")
            || !application.ResourceKinds.Contains("target"))
            throw new WorkflowVNextAgentEventSubscriptionException("workflow_runtime_authority_unavailable", 500);
        // The context gets only the caller's actions, which BuildCaller limits to
        // sessions.execute, plus the five resource kinds the caller is also built with.
        var actions = new HashSet<string>(caller.AllowedActions, StringComparer.Ordinal);
        var resourceKinds = new HashSet<string>(["account", "project", "workspace", "target", "session"], StringComparer.Ordinal);
        var daemonAuthority = new AuthorizedAccountContext(subscription.AccountId, caller.PrincipalId, "workflow",
            null, null, 1, 1, 1, actions, RuntimeApp, application.Profile, application.Audience, resourceKinds);
        // The action, the session resource and the target resource are all demanded against this
        // context before the request is assembled.
        daemonAuthority.Demand("sessions.execute");
        daemonAuthority.DemandResource(AuthorizationResource.ForSession(subscription.AccountId,
            subscription.SessionId, subscription.ProjectId, subscription.WorkspaceId));
        daemonAuthority.DemandResource(AuthorizationResource.ForTarget(subscription.AccountId, subscription.TargetId));
        var target = new WorkflowAgentEventTarget(
            subscription.SessionId,
            subscription.ProjectId,
            subscription.WorkspaceId,
            subscription.ExecutionEnvironmentId,
            subscription.TargetId,
            subscription.AgentId);
        // TurnId comes from the stored delivery, which was checked above against the recomputed
        // value.
        return new WorkflowAgentEventTurnRequest(subscription.AccountId, subscription.MachineId, subscription.Id, delivery.Id,
            caller, target, delivery.TurnId, envelope, new WorkflowAgentEventTurnInstruction(subscription.InstructionTemplate, mapping));
    }

    /// <summary>
    /// Builds the workflow principal a turn runs as, limited to sessions.execute over account,
    /// project, workspace, target and session.
    /// </summary>
    private static WorkflowAgentEventCaller BuildCaller(CellWorkflowVNextAgentEventSubscription subscription)
    {
        var runtime = RegisteredApplications.Get(RuntimeApp);
        if (!runtime.Actions.Contains("sessions.execute", StringComparer.Ordinal)
            || !runtime.ResourceKinds.Contains("session") || !runtime.ResourceKinds.Contains("target"))
            throw new WorkflowVNextAgentEventSubscriptionException("workflow_runtime_authority_unavailable", 500);
        string[] actions = ["sessions.execute"];
        string[] resources = ["account", "project", "workspace", "target", "session"];
        // For example, subscription s1 pinned to source version v2 gives
        // workflow-vnext:agent-event:s1:v2, so a new source version yields a different principal.
        var principalId = $"workflow-vnext:agent-event:{subscription.Id}:{subscription.SourceVersionId}";
        return new WorkflowAgentEventCaller(subscription.AccountId, principalId, "workflow",
            RuntimeApp, actions, resources);
    }

    /// <summary>
    /// Applies a daemon reply to a delivery row and returns whether status, message id, sequence or
    /// error changed. Completed, rejected and blocked rows are never changed, and ranked statuses
    /// only move forward.
    /// </summary>
    internal static bool ApplyStatus(CellWorkflowVNextAgentEventDelivery row, WorkflowAgentEventDeliveryResponse response)
    {
        // A reply for another delivery, a not-found outcome, or a row that is already completed,
        // rejected or blocked leaves the row untouched and returns false.
        if (response.DeliveryId != row.Id || response.Outcome == "not-found"
            || row.Status is "completed" or "rejected" or "blocked") return false;
        var status = row.Status;
        var messageId = row.MessageId;
        var sequence = row.Sequence;
        var lastError = row.LastError;
        // An outcome-unknown row only leaves that state on a completed outcome; any other reply
        // keeps it unresolved.
        var unresolved = row.Status == "outcome-unknown" && response.Outcome != "completed";
        if (response.Receipt is not null)
        {
            // A receipt for another delivery or turn is ignored as a whole and returns false.
            if (response.Receipt.DeliveryId != row.Id || response.Receipt.TurnId != row.TurnId) return false;
            row.MessageId = response.Receipt.MessageId;
            row.Sequence = response.Receipt.Sequence;
            // An unresolved row takes the receipt's message and sequence but keeps its error.
            if (!unresolved) row.LastError = null;
        }
        else if (response.Outcome is "accepted" or "started" or "completed")
        {
            // Progress claimed without a receipt cannot be confirmed, so the row drops to
            // outcome-unknown, even from started.
            row.Status = "outcome-unknown";
            row.LastError = "daemon_receipt_missing";
            row.LastStatusAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            row.UpdatedAt = row.LastStatusAt.Value;
            return HasProgress(row, status, messageId, sequence, lastError);
        }
        // Only the receipt data and timestamps are updated, and the status stays outcome-unknown.
        if (unresolved)
        {
            row.LastStatusAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            row.UpdatedAt = row.LastStatusAt.Value;
            return HasProgress(row, status, messageId, sequence, lastError);
        }
        // A daemon reporting pending has the delivery, so it is recorded as accepted.
        var outcome = response.Outcome == "pending" ? "accepted" : response.Outcome;
        if (outcome == "outcome-unknown")
        {
            row.Status = "outcome-unknown";
            row.LastError = Sanitize(response.Error);
        }
        else if (outcome == "rejected")
        {
            row.Status = "rejected";
            row.LastError = Sanitize(response.Error);
        }
        else if (Rank(outcome) >= Rank(row.Status))
        {
            // Rank blocks regression. A started row (2) replied to with accepted (1) stays
            // started, while an outcome-unknown row (-1) replied to with completed (3) becomes
            // completed.
            row.Status = outcome;
        }
        row.LastStatusAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        row.UpdatedAt = row.LastStatusAt.Value;
        return HasProgress(row, status, messageId, sequence, lastError);
    }

    /// <summary>
    /// Timestamps are not compared, so a reply that only refreshes LastStatusAt reports no
    /// progress.
    /// </summary>
    private static bool HasProgress(CellWorkflowVNextAgentEventDelivery row, string previousStatus,
        string? previousMessageId, long? previousSequence, string? previousError) =>
        !string.Equals(previousStatus, row.Status, StringComparison.Ordinal)
        || previousMessageId != row.MessageId || previousSequence != row.Sequence
        || previousError != row.LastError;

    /// <summary>
    /// ValidateTargetAsync returning null means the stored target still validates.
    /// </summary>
    private async Task<bool> IsCurrentTargetAsync(CellWorkflowVNextAgentEventSubscription subscription, CancellationToken cancellationToken) =>
        await WorkflowVNextAgentEventAuthority.ValidateTargetAsync(contextFactory, targets, subscription.AccountId,
            subscription.SessionId, subscription.ProjectId, subscription.WorkspaceId,
            subscription.ExecutionEnvironmentId, subscription.TargetId,
            subscription.MachineId, cancellationToken) is null;

    /// <summary>
    /// Claims the subscription row when its lease is empty or has expired, which takes over another
    /// instance's expired lease. The lease lasts 120,000 ms, two minutes, from now.
    /// </summary>
    internal async Task<bool> TryAcquireLeaseAsync(string accountId, string subscriptionId, long now, CancellationToken cancellationToken)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var updated = await context.WorkflowVNextAgentEventSubscriptions
            .Where(row => row.AccountId == accountId && row.Id == subscriptionId
                && (row.LeaseExpiresAt == null || row.LeaseExpiresAt < now))
            .ExecuteUpdateAsync(update => update
                .SetProperty(row => row.LeaseOwner, _leaseOwner)
                .SetProperty(row => row.LeaseExpiresAt, now + 120_000), cancellationToken);
        // Zero updated rows means the row is missing or another owner still holds a lease. A lease
        // expiring exactly at now cannot be taken yet, because the comparison is strict.
        return updated == 1;
    }

    /// <summary>
    /// Extends the lease by another 120,000 ms, but only while this instance still owns it and it
    /// has not expired. Once another instance has taken it over, renewal returns false.
    /// </summary>
    private async Task<bool> RenewLeaseAsync(string accountId, string subscriptionId, long now, CancellationToken cancellationToken)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var updated = await context.WorkflowVNextAgentEventSubscriptions
            .Where(row => row.AccountId == accountId && row.Id == subscriptionId
                && row.LeaseOwner == _leaseOwner && row.LeaseExpiresAt > now)
            .ExecuteUpdateAsync(update => update.SetProperty(row => row.LeaseExpiresAt, now + 120_000), cancellationToken);
        return updated == 1;
    }

    /// <summary>
    /// Clears owner and expiry only when this instance is still recorded as owner, expired or not,
    /// so a lease taken over by another instance is never freed from here.
    /// </summary>
    internal async Task ReleaseLeaseAsync(string accountId, string subscriptionId, CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        await context.WorkflowVNextAgentEventSubscriptions
            .Where(row => row.AccountId == accountId && row.Id == subscriptionId && row.LeaseOwner == _leaseOwner)
            .ExecuteUpdateAsync(update => update
                .SetProperty(row => row.LeaseOwner, (string?)null)
                .SetProperty(row => row.LeaseExpiresAt, (long?)null)
                .SetProperty(row => row.UpdatedAt, now), cancellationToken);
    }

    /// <summary>
    /// Writes a subscription status in its own context. Rows that are missing, revoked or expired
    /// are left unchanged.
    /// </summary>
    private async Task SetSubscriptionStatusAsync(string accountId, string subscriptionId, string status, string error, CancellationToken cancellationToken)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await context.WorkflowVNextAgentEventSubscriptions
            .SingleOrDefaultAsync(candidate => candidate.AccountId == accountId && candidate.Id == subscriptionId, cancellationToken);
        // Revoked and expired are final, so a later block does not overwrite them.
        if (row is null || row.Status is "revoked" or "expired") return;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        row.Status = status;
        row.UpdatedAt = now;
        // Blocking or expiring also blocks every still-pending delivery of the subscription with
        // the given error. Deliveries already sent keep their status.
        if (status is "blocked" or "expired")
        {
            var affected = await context.WorkflowVNextAgentEventDeliveries
                .Where(delivery => delivery.AccountId == accountId && delivery.SubscriptionId == subscriptionId && delivery.Status == "pending")
                .ToListAsync(cancellationToken);
            foreach (var delivery in affected)
            {
                delivery.Status = "blocked";
                delivery.LastError = error;
                delivery.UpdatedAt = now;
            }
        }
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Data is cloned so the stored copy does not depend on the lifetime of the JsonDocument it
    /// came from.
    /// </summary>
    private static WorkflowAgentEventEnvelope ToAgentEnvelope(DomainEventEnvelope envelope) =>
        new(envelope.EventId, envelope.Type, envelope.SchemaVersion, envelope.Cursor, envelope.OccurredAt,
            envelope.AccountId, new WorkflowAgentEventSubject(envelope.Subject.Kind, envelope.Subject.Id),
            envelope.Producer, envelope.Data.Clone(), envelope.CorrelationId, envelope.CausationId,
            envelope.ProvenanceJson);

    /// <summary>
    /// Lets the delivery's stored copy be compared with DomainEventStore.Map of the durable row in
    /// ResolveSessionMessageLineageAsync.
    /// </summary>
    private static DomainEventEnvelope ToDomainEnvelope(WorkflowAgentEventEnvelope envelope) =>
        new(envelope.EventId, envelope.Type, envelope.SchemaVersion, envelope.OccurredAt, envelope.Cursor,
            envelope.AccountId, new DomainEventSubject(envelope.Subject.Kind, envelope.Subject.Id),
            envelope.Producer, envelope.Data.Clone(), envelope.CorrelationId, envelope.CausationId,
            envelope.ProvenanceJson);

    /// <summary>
    /// Message id and sequence are left unset. ResolveSessionMessageLineageAsync requires both to
    /// be null, and ApplyStatus fills them from a receipt.
    /// </summary>
    private static CellWorkflowVNextAgentEventDelivery NewDelivery(CellWorkflowVNextAgentEventSubscription subscription, DomainEventEnvelope envelope,
        string deliveryId, string status, string? lastError, long now) => new()
        {
            AccountId = subscription.AccountId,
            Id = deliveryId,
            SubscriptionId = subscription.Id,
            EventId = envelope.EventId,
            Cursor = envelope.Cursor,
            EventEnvelopeJson = JsonSerializer.Serialize(ToAgentEnvelope(envelope), JsonOptions),
            TurnId = WorkflowVNextAgentEventSubscriptionService.TurnId(subscription.AccountId, subscription.Id, envelope.EventId),
            Status = status,
            LastError = lastError,
            CreatedAt = now,
            UpdatedAt = now
        };

    /// <summary>
    /// Decides whether an event claims to come from the subscription's pinned workflow version.
    /// Source kind, source id, event type and schema version must all match first; then either the
    /// subject or the provenance must point at that version.
    /// </summary>
    internal static bool IsCandidateForPinnedWorkflowSource(DomainEventEnvelope envelope,
        CellWorkflowVNextAgentEventSubscription subscription, WorkflowVNextEventSource source)
    {
        if (source.Kind != "workflow"
            || !string.Equals(source.Id, subscription.SourceVersionId, StringComparison.Ordinal)
            || !string.Equals(envelope.Type, subscription.SourceEventType, StringComparison.Ordinal)
            || envelope.SchemaVersion != subscription.SourceSchemaVersion)
            return false;
        // With source version v7, a subject of kind workflow-version and id v7 is enough on its
        // own.
        var subjectMatches = string.Equals(envelope.Subject.Kind, "workflow-version", StringComparison.Ordinal)
            && string.Equals(envelope.Subject.Id, subscription.SourceVersionId, StringComparison.Ordinal);
        // Otherwise provenance must parse, name a workflow producer, and give either ProducerId
        // workflow:v7 or ResourceId v7.
        var producerMatches = EventProvenance.TryParse(envelope.ProvenanceJson, out var provenance)
            && provenance is not null
            && string.Equals(provenance.ProducerKind, "workflow", StringComparison.Ordinal)
            && (string.Equals(provenance.ProducerId, $"workflow:{subscription.SourceVersionId}", StringComparison.Ordinal)
                || string.Equals(provenance.ResourceId, subscription.SourceVersionId, StringComparison.Ordinal));
        return subjectMatches || producerMatches;
    }

    /// <summary>
    /// Ordering used by ApplyStatus. Any status outside the four ranked ones gets -1, so a ranked
    /// outcome can always replace it.
    /// </summary>
    private static int Rank(string status) => status switch
    {
        "pending" => 0,
        "accepted" => 1,
        "started" => 2,
        "completed" => 3,
        _ => -1
    };

    /// <summary>
    /// The is pattern binds tighter than &amp;&amp;, so this needs valid authority, a pending
    /// daemon outcome and a server status of pending or accepted. For example, (accepted, pending,
    /// true) retries and (started, pending, true) does not.
    /// </summary>
    internal static bool ShouldRetryAuthoritativelyPendingDelivery(string? serverStatus, string daemonOutcome, bool currentAuthorityValid) =>
        currentAuthorityValid && daemonOutcome == "pending" && serverStatus is "pending" or "accepted";

    /// <summary>
    /// Keeps only ASCII letters, digits, hyphens and underscores, up to 80 of them. "bad error: x!"
    /// becomes baderrorx, and a string of only punctuation becomes empty rather than null.
    /// </summary>
    private static string? Sanitize(string? error) => string.IsNullOrWhiteSpace(error)
        ? null
        : new string(error.Where(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_').Take(80).ToArray());
}
