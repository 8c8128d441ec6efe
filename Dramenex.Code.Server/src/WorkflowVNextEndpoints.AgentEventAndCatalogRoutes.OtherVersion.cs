/*
 * Registers minimal-API HTTP routes for agent event subscriptions, authoring catalogs and
 * subworkflow discovery, plus a helper that checks event-source triggers. Every route first
 * resolves the calling device from the Authorization header and stops with Auth(device) when that
 * yields null. The subscription routes then pass the device's account id and request data to the
 * subscription service and map its result through SubscriptionResult. The catalog and composite
 * routes instead authorize the projectId query value through AuthorizeProjectAsync before reading
 * catalogs or the store. The trigger helper and the mcp-sources route share the 503 response built
 * by McpCatalogUnavailable.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.WebSockets;
using System.Net.Http;
using System.Net.Mime;
using System.Threading.Channels;
using System.Security.Cryptography;
using System.Text;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;
using Dramenex.Wire;
using Dramenex.Extensions.Abstractions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal static partial class WorkflowVNextEndpoints
{

    /// <summary>
    /// Maps five subscription routes, all scoped to the resolved device's AccountId so one account
    /// cannot name another's data. A missing projectId query value reaches the service as an empty
    /// string, not null.
    /// </summary>
    private static void MapAgentEventRoutes(WebApplication app)
    {
        app.MapGet("/vnext/workflow/agent-event-destinations", async (
            HttpContext http,
            DeviceAuthService auth,
            WorkflowVNextAgentEventSubscriptionService service,
            CancellationToken cancellationToken) =>
        {
            var device = await auth.ResolveAsync(http.Request.Headers.Authorization, cancellationToken);
            // Auth receives the null device and builds the rejection response.
            if (device is null) return Auth(device);
            var result = await service.GetDestinationsAsync(
                device.AccountId,
                http.Request.Query["projectId"].ToString(),
                cancellationToken);
            return SubscriptionResult(result);
        });
        app.MapPost("/vnext/workflow/agent-event-subscriptions", async (
            HttpContext http,
            DeviceAuthService auth,
            WorkflowVNextAgentEventSubscriptionService service,
            CancellationToken cancellationToken) =>
        {
            // The 64 * 1024 = 65,536 byte cap is checked before authentication and before the body
            // is read. Any non-null result from the limiter is returned unchanged and ends the
            // request.
            var oversized = LimitAgentEventRequestBody(http, 64 * 1024);
            if (oversized is not null) return oversized;
            var device = await auth.ResolveAsync(http.Request.Headers.Authorization, cancellationToken);
            if (device is null) return Auth(device);
            var body = await ReadRequestAsync(http);
            // The remote IP is null when the connection has none, and a missing User-Agent header
            // becomes an empty string.
            var result = await service.RegisterAsync(
                device.AccountId,
                device.UserEntraObjectId,
                body,
                http.Connection.RemoteIpAddress?.ToString(),
                http.Request.Headers.UserAgent.ToString(),
                cancellationToken);
            return SubscriptionResult(result);
        });
        app.MapGet("/vnext/workflow/agent-event-subscriptions", async (
            HttpContext http,
            DeviceAuthService auth,
            WorkflowVNextAgentEventSubscriptionService service,
            CancellationToken cancellationToken) =>
        {
            var device = await auth.ResolveAsync(http.Request.Headers.Authorization, cancellationToken);
            if (device is null) return Auth(device);
            var result = await service.ListAsync(
                device.AccountId,
                http.Request.Query["projectId"].ToString(),
                cancellationToken);
            return SubscriptionResult(result);
        });
        // subscriptionId comes from the route and is passed unchecked, together with the account
        // id, to the service's delivery audit lookup.
        app.MapGet("/vnext/workflow/agent-event-subscriptions/{subscriptionId}/deliveries", async (
            HttpContext http,
            DeviceAuthService auth,
            WorkflowVNextAgentEventSubscriptionService service,
            string subscriptionId,
            CancellationToken cancellationToken) =>
        {
            var device = await auth.ResolveAsync(http.Request.Headers.Authorization, cancellationToken);
            if (device is null) return Auth(device);
            var result = await service.GetDeliveryAuditAsync(
                device.AccountId,
                subscriptionId,
                cancellationToken);
            return SubscriptionResult(result);
        });
        app.MapDelete("/vnext/workflow/agent-event-subscriptions/{subscriptionId}", async (
            HttpContext http,
            DeviceAuthService auth,
            WorkflowVNextAgentEventSubscriptionService service,
            string subscriptionId,
            CancellationToken cancellationToken) =>
        {
            var device = await auth.ResolveAsync(http.Request.Headers.Authorization, cancellationToken);
            if (device is null) return Auth(device);
            // Revocation is scoped by account id, so the service receives both the owner and the
            // target id.
            var result = await service.RevokeAsync(device.AccountId, subscriptionId, cancellationToken);
            return SubscriptionResult(result);
        });
    }


    /// <summary>
    /// Maps the read-only authoring catalogs. Each route authorizes the projectId against the store
    /// before returning anything.
    /// </summary>
    private static void MapAuthoringCatalogRoutes(WebApplication app)
    {
        app.MapGet("/vnext/workflow/event-sources", async (
            HttpContext http,
            DeviceAuthService auth,
            WorkflowVNextStore store,
            WorkflowVNextEventSourceCatalog catalog,
            CancellationToken cancellationToken) =>
        {
            var device = await auth.ResolveAsync(http.Request.Headers.Authorization, cancellationToken);
            if (device is null) return Auth(device);
            var projectId = http.Request.Query["projectId"].ToString();
            // A null result means the device may use the project. Any other value is the error
            // response and is returned as is.
            var authorizationError = await AuthorizeProjectAsync(store, device, projectId);
            if (authorizationError is not null) return authorizationError;
            // The schema field labels the payload format, and definitions lists every entry the
            // catalog holds.
            return Results.Ok(new
            {
                schema = "https://dramenex.dev/schemas/workflow-event-source-catalog.v1.json",
                definitions = catalog.List()
            });
        });
        app.MapGet("/vnext/workflow/sdk-actions", async (
            HttpContext http,
            DeviceAuthService auth,
            WorkflowVNextStore store,
            WorkflowVNextSdkActionExecutor sdkExecutor,
            CancellationToken cancellationToken) =>
        {
            var device = await auth.ResolveAsync(http.Request.Headers.Authorization, cancellationToken);
            if (device is null) return Auth(device);
            var projectId = http.Request.Query["projectId"].ToString();
            var authorizationError = await AuthorizeProjectAsync(store, device, projectId);
            if (authorizationError is not null) return authorizationError;
            return Results.Ok(new
            {
                schema = "https://dramenex.dev/schemas/workflow-sdk-action-catalog.v1.json",
                actions = WorkflowVNextSdkActionCatalog.List(sdkExecutor)
            });
        });
        app.MapGet("/vnext/workflow/mcp-sources", async (
            HttpContext http,
            DeviceAuthService auth,
            WorkflowVNextStore store,
            WorkflowVNextMcpObserver observer,
            CancellationToken cancellationToken) =>
        {
            var device = await auth.ResolveAsync(http.Request.Headers.Authorization, cancellationToken);
            if (device is null) return Auth(device);
            var projectId = http.Request.Query["projectId"].ToString();
            var authorizationError = await AuthorizeProjectAsync(store, device, projectId);
            if (authorizationError is not null) return authorizationError;
            // When the observer cannot list sources for this project, the route answers 503
            // instead of an empty list. Otherwise the observer's document is serialized directly.
            if (!observer.TryList(projectId, out var document))
                return McpCatalogUnavailable();
            return Results.Json(document);
        });
    }

    /// <summary>
    /// Builds the shared 503 body that clients can tell apart from authorization or validation
    /// failures.
    /// </summary>
    private static IResult McpCatalogUnavailable()
    {
        return Results.Json(new { error = "workflow_mcp_catalog_unavailable" }, statusCode: StatusCodes.Status503ServiceUnavailable);
    }

    /// <summary>
    /// Returns Results.Ok when the trigger is acceptable and an error result otherwise. Callers
    /// treat anything but Ok as a rejection.
    /// </summary>
    private static async Task<IResult> ValidateCataloguedEventSourceAsync(
        JsonNode trigger,
        string accountId,
        string definitionId,
        WorkflowVNextStore store,
        WorkflowVNextEventSourceCatalog catalog,
        WorkflowVNextMcpObserver mcpObserver,
        CancellationToken cancellationToken)
    {
        // A missing kind yields null, which differs from "event-source", so such triggers pass
        // here unchecked.
        if (trigger["kind"]?.GetValue<string>() != "event-source") return Results.Ok();
        // A missing eventSourceId becomes an empty string, so the prefix checks below never see
        // null.
        var source = trigger["eventSourceId"]?.GetValue<string>() ?? "";
        // Service-extension sources pass early only when the store reports zero issues. One
        // reported issue does not reject the trigger here; control falls through to the MCP check
        // and catalog.TryPrepare, which decide instead.
        if (WorkflowVNextEventSourceCatalog.IsServiceExtensionSource(source) &&
            (await store.ValidateExtensionEventSourceAsync(accountId, trigger, cancellationToken)).Count == 0)
        {
            return Results.Ok();
        }

        // The ordinal match is case-sensitive, so "MCP:x" does not take this branch. For "mcp:"
        // sources the observer is asked with the definition id, and failure gives 503 rather than
        // 400.
        if (source.StartsWith("mcp:", StringComparison.Ordinal) &&
            !mcpObserver.TryList(definitionId, out _))
        {
            return McpCatalogUnavailable();
        }

        // Both out values from TryPrepare are discarded except error. The diagnostics count alone
        // decides the outcome, and a non-empty list returns 400 carrying both diagnostics and
        // error.
        var diagnostics = catalog.TryPrepare(trigger, definitionId, out _, out var error);
        return diagnostics.Count == 0 ? Results.Ok() : Results.BadRequest(new { diagnostics, error });
    }

    /// <summary>
    /// Maps subworkflow discovery for a single definition.
    /// </summary>
    private static void MapCompositeRoutes(WebApplication app)
    {
        app.MapGet("/vnext/workflow/definitions/{definitionId}/subworkflows", async (
            HttpContext http,
            DeviceAuthService auth,
            WorkflowVNextStore store,
            string definitionId,
            CancellationToken cancellationToken) =>
        {
            var device = await auth.ResolveAsync(http.Request.Headers.Authorization, cancellationToken);
            if (device is null) return Auth(device);
            var projectId = http.Request.Query["projectId"].ToString();
            var authorizationError = await AuthorizeProjectAsync(store, device, projectId);
            if (authorizationError is not null) return authorizationError;
            // Discovery is scoped by account id, the authorized projectId and the definitionId
            // from the route. The store's result is returned as the 200 body.
            return Results.Ok(await store.DiscoverSubworkflowsAsync(
                device.AccountId,
                projectId,
                definitionId,
                cancellationToken));
        });
    }
}
