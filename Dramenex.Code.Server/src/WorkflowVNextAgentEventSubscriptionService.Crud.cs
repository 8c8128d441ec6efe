using System.Globalization;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Subscriptions of a code session to a published workflow version's agent events, made by the
/// workflow designer on behalf of its signed-in client. The grant recorded here (principal,
/// device, application) is what the dispatcher re-checks before every delivery.
/// </summary>
internal sealed partial class WorkflowVNextAgentEventSubscriptionService(
    IDbContextFactory<CellDbContext> contextFactory,
    WorkflowVNextStore store,
    WorkflowVNextEventSourceCatalog sources,
    DomainEventStore events,
    ApplicationAuthorizationService authorization,
    ExecutionTargetRegistry targets)
{
    /// <summary>
    /// The only application allowed to manage subscriptions. It is also stored as the grant's
    /// application.
    /// </summary>
    private const string DesignerApp = "app.dramenex-workflow-designer";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<IReadOnlyList<WorkflowVNextAgentEventDestination>> ListDestinationsAsync(
        DeviceAuthClaims claims, string sourceVersionId, CancellationToken cancellationToken)
    {
        RequireDesigner(claims);
        var (_, projectId, workspaceId) = await SourceAsync(claims.AccountId, sourceVersionId, cancellationToken);
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // Lists code sessions in the source's project and workspace that are not archived and have
        // an execution environment, most recently active first.
        var sessions = await db.Sessions.AsNoTracking().Include(row => row.ExecutionEnvironment)
            .Where(row => row.AccountId == claims.AccountId && row.ProjectId == projectId
                && row.WorkspaceId == workspaceId && row.Kind == "code" && !row.Archived && row.ExecutionEnvironmentId != null)
            .OrderByDescending(row => row.LastActiveAt).ToListAsync(cancellationToken);
        var destinations = new List<WorkflowVNextAgentEventDestination>();
        foreach (var session in sessions)
        {
            var environment = session.ExecutionEnvironment;
            // Sessions whose target fails validation are left out of the list without an error.
            // CreateAsync makes the same check and rejects with 409.
            if (environment is null || await WorkflowVNextAgentEventAuthority.ValidateTargetAsync(contextFactory, targets,
                    claims.AccountId, session.Id, projectId, workspaceId, environment.Id, environment.Id,
                    environment.MachineId ?? string.Empty, cancellationToken) is not null) continue;
            // A blank tag falls back to the session id as the label.
            destinations.Add(new(session.Id, string.IsNullOrWhiteSpace(session.Tag) ? session.Id : session.Tag,
                "codeAgent", environment.Name, environment.Id));
        }
        return destinations;
    }

    public async Task<WorkflowVNextAgentEventSubscriptionView> CreateAsync(
        DeviceAuthClaims claims, WorkflowVNextAgentEventSubscriptionWrite write, CancellationToken cancellationToken)
    {
        RequireDesigner(claims);
        // The mapping is serialized before validation, so the 32768 limit applies to the JSON as
        // stored. A missing mapping is stored as an empty collection.
        var mappingJson = JsonSerializer.Serialize(write.PayloadMapping ?? [], JsonOptions);
        // Every input failure is reported with the same code. Lengths count UTF-16 characters.
        if (string.IsNullOrWhiteSpace(write.SourceVersionId) || string.IsNullOrWhiteSpace(write.EventType)
            || write.SchemaVersion <= 0 || string.IsNullOrWhiteSpace(write.SessionId) || write.AgentId != "codeAgent"
            || string.IsNullOrWhiteSpace(write.InstructionTemplate) || write.InstructionTemplate.Length > 4000
            || mappingJson.Length > 32768)
            throw new WorkflowVNextAgentEventSubscriptionException("invalid_agent_event_subscription");
        var (definitionId, projectId, workspaceId) = await SourceAsync(claims.AccountId, write.SourceVersionId, cancellationToken);
        var source = await sources.TryResolveAsync(claims.AccountId, workspaceId, "workflow", write.SourceVersionId,
            write.EventType, write.SchemaVersion, cancellationToken);
        // The event source must resolve for this version, type and schema version, and it must
        // carry a payload schema.
        if (source?.PayloadSchema is null)
            throw new WorkflowVNextAgentEventSubscriptionException("event_source_not_found", StatusCodes.Status404NotFound);
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var session = await db.Sessions.AsNoTracking().Include(row => row.ExecutionEnvironment)
            .SingleOrDefaultAsync(row => row.AccountId == claims.AccountId && row.Id == write.SessionId && !row.Archived, cancellationToken);
        var environment = session?.ExecutionEnvironment;
        // A session in another project or workspace gets the same 404 as a missing or archived
        // one.
        if (session is null || environment is null || session.ProjectId != projectId || session.WorkspaceId != workspaceId)
            throw new WorkflowVNextAgentEventSubscriptionException("agent_event_session_target_unavailable", StatusCodes.Status404NotFound);
        if (await WorkflowVNextAgentEventAuthority.ValidateTargetAsync(contextFactory, targets, claims.AccountId, session.Id,
                projectId, workspaceId, environment.Id, environment.Id, environment.MachineId ?? string.Empty, cancellationToken) is { } targetError)
            throw new WorkflowVNextAgentEventSubscriptionException(targetError, StatusCodes.Status409Conflict);
        // Two grants are needed: subscribing on the session and managing the source workflow.
        authorization.Authorize(claims, "workflow.agent-events.subscribe",
            AuthorizationResource.ForSession(claims.AccountId, session.Id, projectId, workspaceId));
        authorization.Authorize(claims, "workflows.manage",
            AuthorizationResource.ForWorkflow(claims.AccountId, definitionId, projectId, workspaceId));
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Only events appended after the subscription are delivered.
        var watermark = await events.GetWatermarkAsync(claims.AccountId, cancellationToken);
        var row = new CellWorkflowVNextAgentEventSubscription
        {
            Id = "wfaes_" + Guid.NewGuid().ToString("N"),
            AccountId = claims.AccountId,
            Status = "active",
            Cursor = Math.Max(0, watermark.NextCursor - 1),
            GrantPrincipalId = claims.PrincipalId,
            GrantClientDeviceId = claims.ClientDeviceId!,
            GrantApplicationId = DesignerApp,
            GrantedAt = now,
            SourceEventType = write.EventType,
            SourceDefinitionId = definitionId,
            SourceVersionId = write.SourceVersionId,
            SourceSchemaVersion = write.SchemaVersion,
            InstructionTemplate = write.InstructionTemplate,
            PayloadMappingJson = mappingJson,
            ProjectId = projectId,
            WorkspaceId = workspaceId,
            SessionId = session.Id,
            AgentId = write.AgentId,
            ExecutionEnvironmentId = environment.Id,
            TargetId = environment.Id,
            MachineId = environment.MachineId ?? string.Empty,
            CreatedAt = now,
            UpdatedAt = now
        };
        db.WorkflowVNextAgentEventSubscriptions.Add(row);
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException)
        {
            throw new WorkflowVNextAgentEventSubscriptionException("agent_event_subscription_exists", StatusCodes.Status409Conflict);
        }
        return View(row);
    }

    public Task<IReadOnlyList<WorkflowVNextAgentEventSubscriptionView>> ListForDefinitionAsync(
        DeviceAuthClaims claims, string sourceDefinitionId, CancellationToken cancellationToken) =>
        ListWhereAsync(claims, row => row.SourceDefinitionId == sourceDefinitionId, cancellationToken);

    public Task<IReadOnlyList<WorkflowVNextAgentEventSubscriptionView>> ListAsync(
        DeviceAuthClaims claims, string sessionId, CancellationToken cancellationToken) =>
        ListWhereAsync(claims, row => row.SessionId == sessionId, cancellationToken);

    /// <summary>Deliveries in cursor order after afterCursor; limit 1 to 100.</summary>
    public async Task<WorkflowVNextAgentEventDeliveryPage> ListDeliveriesAsync(
        DeviceAuthClaims claims, string subscriptionId, int limit, string? afterCursor, CancellationToken cancellationToken)
    {
        RequireDesigner(claims);
        // Without afterCursor, paging starts after cursor 0. NumberStyles.None accepts digits
        // only: no sign, whitespace or separators.
        long after = 0;
        if (limit is < 1 or > 100 || afterCursor is not null
            && !long.TryParse(afterCursor, NumberStyles.None, CultureInfo.InvariantCulture, out after))
            throw new WorkflowVNextAgentEventSubscriptionException("invalid_delivery_page");
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // A subscription of another account gets the same 404 as an unknown one.
        if (!await db.WorkflowVNextAgentEventSubscriptions.AnyAsync(
                row => row.AccountId == claims.AccountId && row.Id == subscriptionId, cancellationToken))
            throw new WorkflowVNextAgentEventSubscriptionException("agent_event_subscription_not_found", StatusCodes.Status404NotFound);
        // One row beyond the limit is fetched only to tell whether another page follows.
        var rows = await db.WorkflowVNextAgentEventDeliveries.AsNoTracking()
            .Where(row => row.AccountId == claims.AccountId && row.SubscriptionId == subscriptionId && row.Cursor > after)
            .OrderBy(row => row.Cursor).Take(limit + 1).ToListAsync(cancellationToken);
        var page = rows.Take(limit).Select(row => new WorkflowVNextAgentEventDeliveryView(row.Id, row.EventId, row.Cursor,
            row.Status, row.LastError, row.MessageId, row.Sequence, row.CreatedAt, row.UpdatedAt, row.LastStatusAt)).ToArray();
        // The next cursor is the last one on this page. For example, with limit 2 and cursors 5, 7
        // and 9, the page holds 5 and 7 and the next cursor is "7". page[^1] exists because
        // rows.Count > limit >= 1.
        return new(page, rows.Count > limit ? page[^1].Cursor.ToString(CultureInfo.InvariantCulture) : null);
    }

    /// <summary>False when the subscription is unknown or already revoked or expired.</summary>
    public async Task<bool> RevokeAsync(DeviceAuthClaims claims, string subscriptionId, CancellationToken cancellationToken)
    {
        RequireDesigner(claims);
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await db.WorkflowVNextAgentEventSubscriptions.SingleOrDefaultAsync(
            candidate => candidate.AccountId == claims.AccountId && candidate.Id == subscriptionId, cancellationToken);
        // Existence and state are checked before authorization, so an unknown id and a finished
        // subscription both return false.
        if (row is null || row.Status is "revoked" or "expired") return false;
        authorization.Authorize(claims, "workflow.agent-events.subscribe",
            AuthorizationResource.ForSession(row.AccountId, row.SessionId, row.ProjectId, row.WorkspaceId));
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        row.Status = "revoked";
        row.RevokedAt = now;
        row.UpdatedAt = now;
        // Only pending deliveries are blocked. Handed-over ones stay in flight, and the dispatcher
        // keeps polling them for the revoked subscription.
        foreach (var delivery in await db.WorkflowVNextAgentEventDeliveries
                     .Where(delivery => delivery.AccountId == row.AccountId && delivery.SubscriptionId == row.Id && delivery.Status == "pending")
                     .ToListAsync(cancellationToken))
        {
            delivery.Status = "blocked";
            delivery.LastError = "subscription_revoked";
            delivery.UpdatedAt = now;
        }
        // The status change and the blocked deliveries are committed in one save.
        await db.SaveChangesAsync(cancellationToken);
        return true;
    }

    private async Task<IReadOnlyList<WorkflowVNextAgentEventSubscriptionView>> ListWhereAsync(DeviceAuthClaims claims,
        System.Linq.Expressions.Expression<Func<CellWorkflowVNextAgentEventSubscription, bool>> filter, CancellationToken cancellationToken)
    {
        RequireDesigner(claims);
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // The account filter is always applied before the caller's filter, so a filter can never
        // reach rows of another account.
        var rows = await db.WorkflowVNextAgentEventSubscriptions.AsNoTracking()
            .Where(row => row.AccountId == claims.AccountId).Where(filter)
            .OrderBy(row => row.CreatedAt).ToListAsync(cancellationToken);
        return rows.Select(View).ToArray();
    }

    /// <summary>The version's definition and the project and workspace it belongs to.</summary>
    private async Task<(string DefinitionId, string ProjectId, string WorkspaceId)> SourceAsync(
        string accountId, string sourceVersionId, CancellationToken cancellationToken)
    {
        var version = await store.GetVersionAsync(accountId, sourceVersionId, cancellationToken)
            ?? throw new WorkflowVNextAgentEventSubscriptionException("source_version_not_found", StatusCodes.Status404NotFound);
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // A missing definition gets the same code as a missing version.
        var definition = await db.WorkflowVNextDefinitions.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == version.DefinitionId, cancellationToken)
            ?? throw new WorkflowVNextAgentEventSubscriptionException("source_version_not_found", StatusCodes.Status404NotFound);
        return (definition.Id, definition.ProjectId, definition.WorkspaceId);
    }

    /// <summary>Subscriptions are made and managed only by a workflow designer client on a device.</summary>
    private static void RequireDesigner(DeviceAuthClaims claims)
    {
        // Only a client principal of the designer application with a non-blank device id passes.
        if (claims.PrincipalKind != "client" || claims.ResolvedApplicationId != DesignerApp
            || string.IsNullOrWhiteSpace(claims.ClientDeviceId))
            throw new WorkflowVNextAgentEventSubscriptionException("workflow_designer_required", StatusCodes.Status403Forbidden);
    }

    private static WorkflowVNextAgentEventSubscriptionView View(CellWorkflowVNextAgentEventSubscription row) => new(
        row.Id, row.SourceVersionId, row.SourceEventType, row.SourceSchemaVersion, row.SessionId, row.ProjectId,
        row.WorkspaceId, row.TargetId, row.AgentId, row.Status, row.Cursor, row.CreatedAt, row.RevokedAt);
}
