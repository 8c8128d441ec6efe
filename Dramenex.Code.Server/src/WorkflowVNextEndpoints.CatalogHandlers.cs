/*
 * Serves the workflow authoring API's catalog and agent-event endpoints as minimal-API handlers
 * that turn service results into JSON responses. Every handler first calls Authenticate or
 * Authorize and returns that error result unchanged before doing any other work. Workspace-scoped
 * handlers then reject a blank workspaceId and call store.RequireWorkspaceAsync, answering 404
 * before any catalog is queried. Subscription handlers share one error mapping: service exceptions
 * supply their own code and status, and account authorization failures always become 403. The
 * one-line static predicates and selectors at the top compare fixed strings exactly and
 * case-sensitively.
 */
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text.Json;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ModelContextProtocol.Protocol;
using Dramenex.Contracts.Workflow;
using Dramenex.Wire;
using Dramenex.Cell.Db;
using Dramenex.Auth;
using Dramenex.Analytics.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.PlatformServices;
using Dramenex.Roaming;
using Dramenex.Extensions.Abstractions;
using Dramenex.Extensions.Broker;
using Dramenex.ExtensionHost;
using System.Threading.Channels;
using Dramenex.Daemon;

namespace Dramenex.Code.Server;

internal static partial class WorkflowVNextEndpoints
{
    /// <summary>
    /// True only when the export's State is exactly "active"; the JsonElement half of the tuple is
    /// never read.
    /// </summary>
    static bool IsActiveExport((CellWorkflowPackageExport, JsonElement) item) => item.Item1.State == "active";

    /// <summary>
    /// "$root" is matched exactly, so an owner spelled "$Root" or padded with spaces does not count
    /// as root.
    /// </summary>
    static bool IsRootOwner(WorkflowPackageResourceOwner group) => group.Owner == "$root";

    static string PlaceholderName(WorkflowPackageResourcePlaceholder item) => item.Name;

    /// <summary>
    /// The exact negation of the "$root" test on a bare owner string, so the two predicates never
    /// both hold for the same owner.
    /// </summary>
    static bool IsNonRootOwner(string owner) => owner != "$root";

    /// <summary>
    /// Only Kind "extension" matches here and only "composite" matches below; any other kind
    /// satisfies neither predicate.
    /// </summary>
    static bool IsExtensionDependency(WorkflowPackageDependencyResolution item) => item.Kind == "extension";

    static bool IsCompositeDependency(WorkflowPackageDependencyResolution item) => item.Kind == "composite";

    static string DependencyNodeId(WorkflowPackageDependencyResolution item) => item.NodeId;

    /// <summary>
    /// Requires the sourceVersionId query value and returns the service's destination list under a
    /// "destinations" key.
    /// </summary>
    static async Task<IResult> ListAgentEventDestinationsAsync(
        HttpContext http,
        DeviceAuthService auth,
        [FromServices] WorkflowVNextAgentEventSubscriptionService subscriptions,
        CancellationToken cancellationToken)
    {
        var (error, claims) = Authenticate(http, auth);
        if (error != null)
            return error;
        // A missing query key yields an empty string through ToString, so this one check rejects
        // both an absent and a whitespace-only sourceVersionId.
        var sourceVersionId = http.Request.Query["sourceVersionId"].ToString();
        if (string.IsNullOrWhiteSpace(sourceVersionId))
            return Results.Json(new { error = "missing_source_version_id" }, statusCode: 400);
        try
        {
            // Subscription exceptions carry their own status code, so the service decides between
            // 404, 409 and similar, while account authorization failures are fixed to 403 below.
            var destinations = await subscriptions.ListDestinationsAsync(claims, sourceVersionId, cancellationToken);
            return Results.Json(new { destinations }, JsonOptions);
        }
        catch (WorkflowVNextAgentEventSubscriptionException exception)
        {
            return Results.Json(new { error = exception.Code }, statusCode: exception.StatusCode);
        }
        catch (AccountAuthorizationException exception)
        {
            return Results.Json(new { error = exception.Code }, statusCode: 403);
        }
    }

    /// <summary>
    /// Creates a subscription from a size-capped JSON body and answers 201 with the stored
    /// subscription.
    /// </summary>
    static async Task<IResult> CreateAgentEventSubscriptionAsync(
        HttpContext http,
        DeviceAuthService auth,
        [FromServices] WorkflowVNextAgentEventSubscriptionService subscriptions,
        CancellationToken cancellationToken)
    {
        var (error, claims) = Authenticate(http, auth);
        if (error != null)
            return error;
        // The 65536-byte cap is applied before the body is read; a non-null result from the
        // limiter is returned as is, and a body that overruns the limit during reading surfaces as
        // the 413 BadHttpRequestException caught below.
        var limitError = LimitAgentEventRequestBody(http, 65536L);
        if (limitError != null)
            return limitError;
        try
        {
            // Malformed JSON throws JsonException and becomes invalid_json, while a body that is
            // the literal null deserializes to null and becomes missing_body.
            var body = await http.Request.ReadFromJsonAsync<AgentEventSubscriptionCreateBody>(JsonOptions, cancellationToken);
            if (body is null)
                return Results.Json(new { error = "missing_body" }, statusCode: 400);
            // Body fields are copied one for one into the write record without validation here, so
            // rules about required or well-formed fields are enforced by CreateAsync.
            var subscription = await subscriptions.CreateAsync(
                claims,
                new WorkflowVNextAgentEventSubscriptionWrite(
                    body.SourceVersionId,
                    body.EventType,
                    body.SchemaVersion,
                    body.SessionId,
                    body.AgentId,
                    body.InstructionTemplate,
                    body.PayloadMapping),
                cancellationToken);
            return Results.Json(new { subscription }, JsonOptions, statusCode: 201);
        }
        catch (JsonException)
        {
            return Results.Json(new { error = "invalid_json" }, statusCode: 400);
        }
        catch (BadHttpRequestException exception) when (exception.StatusCode == 413)
        {
            return Results.Json(new { error = "request_too_large" }, statusCode: 413);
        }
        catch (WorkflowVNextAgentEventSubscriptionException exception)
        {
            return Results.Json(new { error = exception.Code }, statusCode: exception.StatusCode);
        }
        catch (AccountAuthorizationException exception)
        {
            return Results.Json(new { error = exception.Code }, statusCode: 403);
        }
    }

    /// <summary>
    /// Lists subscriptions either for a source definition or for a session, whichever the query
    /// selects.
    /// </summary>
    static async Task<IResult> ListAgentEventSubscriptionsAsync(
        HttpContext http,
        DeviceAuthService auth,
        [FromServices] WorkflowVNextAgentEventSubscriptionService subscriptions,
        CancellationToken cancellationToken)
    {
        var (error, claims) = Authenticate(http, auth);
        if (error != null)
            return error;
        var sourceDefinitionId = http.Request.Query["sourceDefinitionId"].ToString();
        var sessionId = http.Request.Query["sessionId"].ToString();
        try
        {
            // sourceDefinitionId takes precedence: with both values present the definition list is
            // returned and sessionId is ignored; with neither present the request fails with
            // missing_session_id.
            if (!string.IsNullOrWhiteSpace(sourceDefinitionId))
            {
                var definitionSubscriptions = await subscriptions.ListForDefinitionAsync(claims, sourceDefinitionId, cancellationToken);
                return Results.Json(new { subscriptions = definitionSubscriptions }, JsonOptions);
            }
            if (string.IsNullOrWhiteSpace(sessionId))
                return Results.Json(new { error = "missing_session_id" }, statusCode: 400);
            var sessionSubscriptions = await subscriptions.ListAsync(claims, sessionId, cancellationToken);
            return Results.Json(new { subscriptions = sessionSubscriptions }, JsonOptions);
        }
        catch (WorkflowVNextAgentEventSubscriptionException exception)
        {
            return Results.Json(new { error = exception.Code }, statusCode: exception.StatusCode);
        }
        catch (AccountAuthorizationException exception)
        {
            return Results.Json(new { error = exception.Code }, statusCode: 403);
        }
    }

    /// <summary>
    /// Returns one page of deliveries for a subscription together with a cursor for the next page.
    /// </summary>
    static async Task<IResult> ListAgentEventDeliveriesAsync(
        HttpContext http,
        DeviceAuthService auth,
        [FromServices] WorkflowVNextAgentEventSubscriptionService subscriptions,
        string subscriptionId,
        CancellationToken cancellationToken)
    {
        var (error, claims) = Authenticate(http, auth);
        if (error != null)
            return error;
        var limitText = http.Request.Query["limit"].ToString();
        // An absent limit defaults to 50. NumberStyles.None rejects signs, whitespace and
        // separators, so "20" gives 20 while "-5", " 20", "abc" or an overflowing "99999999999"
        // all give 0, and the service decides how to treat that.
        var limit = string.IsNullOrEmpty(limitText)
            ? 50
            : int.TryParse(limitText, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedLimit) ? parsedLimit : 0;
        var afterCursor = http.Request.Query["afterCursor"].ToString();
        try
        {
            var page = await subscriptions.ListDeliveriesAsync(
                claims,
                subscriptionId,
                limit,
                string.IsNullOrEmpty(afterCursor) ? null : afterCursor,
                cancellationToken);
            // nextCursor is forwarded unchanged; the client sends it back as afterCursor to fetch
            // the following page.
            return Results.Json(new { deliveries = page.Deliveries, nextCursor = page.NextCursor }, JsonOptions);
        }
        catch (WorkflowVNextAgentEventSubscriptionException exception)
        {
            return Results.Json(new { error = exception.Code }, statusCode: exception.StatusCode);
        }
        catch (AccountAuthorizationException exception)
        {
            return Results.Json(new { error = exception.Code }, statusCode: 403);
        }
    }

    static async Task<IResult> RevokeAgentEventSubscriptionAsync(
        HttpContext http,
        DeviceAuthService auth,
        [FromServices] WorkflowVNextAgentEventSubscriptionService subscriptions,
        string subscriptionId,
        CancellationToken cancellationToken)
    {
        var (error, claims) = Authenticate(http, auth);
        if (error != null)
            return error;
        try
        {
            var revoked = await subscriptions.RevokeAsync(claims, subscriptionId, cancellationToken);
            // A false result from RevokeAsync means nothing was revoked and is reported as 404
            // rather than as an error code.
            return revoked ? Results.Json(new { ok = true }) : NotFound();
        }
        catch (WorkflowVNextAgentEventSubscriptionException exception)
        {
            return Results.Json(new { error = exception.Code }, statusCode: exception.StatusCode);
        }
        catch (AccountAuthorizationException exception)
        {
            return Results.Json(new { error = exception.Code }, statusCode: 403);
        }
    }

    /// <summary>
    /// Lists the event sources the catalog offers for one workspace of the caller's account.
    /// </summary>
    static async Task<IResult> ListEventSourcesAsync(
        HttpContext http,
        DeviceAuthService auth,
        [FromServices] WorkflowVNextStore store,
        [FromServices] WorkflowVNextEventSourceCatalog catalog,
        CancellationToken cancellationToken)
    {
        var workspaceId = http.Request.Query["workspaceId"].ToString();
        // Authorization runs before the blank-workspace check, so an authorization error takes
        // precedence over missing_workspace.
        var (error, claims) = Authorize(http, auth, "workflows.read", workspaceId, true, null, null, null);
        if (error != null)
            return error;
        if (string.IsNullOrWhiteSpace(workspaceId))
            return Results.BadRequest(new { error = "missing_workspace" });
        try
        {
            // Checks the workspace against the caller's account; a not-found result returns 404
            // before the catalog is queried, so an unknown workspace never reaches the catalog.
            await store.RequireWorkspaceAsync(claims.AccountId, workspaceId, cancellationToken);
        }
        catch (WorkflowVNextNotFoundException)
        {
            return NotFound();
        }
        var sources = await catalog.ListAsync(claims.AccountId, workspaceId, cancellationToken);
        return Results.Json(new { sources }, JsonOptions);
    }

    /// <summary>
    /// Lists SDK actions and MCP sources for a workspace from the executor's authoring catalog.
    /// </summary>
    static async Task<IResult> ListSdkActionsAsync(
        HttpContext http,
        DeviceAuthService auth,
        [FromServices] WorkflowVNextStore store,
        [FromServices] WorkflowVNextSdkActionExecutor executor,
        CancellationToken cancellationToken)
    {
        var workspaceId = http.Request.Query["workspaceId"].ToString();
        var (error, claims) = Authorize(http, auth, "workflows.read", workspaceId, true, null, null, null);
        if (error != null)
            return error;
        if (string.IsNullOrWhiteSpace(workspaceId))
            return Results.BadRequest(new { error = "missing_workspace" });
        try
        {
            await store.RequireWorkspaceAsync(claims.AccountId, workspaceId, cancellationToken);
        }
        catch (WorkflowVNextNotFoundException)
        {
            return NotFound();
        }
        try
        {
            // Only the workflow_mcp_catalog_unavailable gateway code is mapped to 503; any other
            // gateway exception is not caught here and propagates.
            var catalog = await executor.ListAuthoringCatalogAsync(claims.AccountId, workspaceId, null, cancellationToken);
            return Results.Json(new { actions = catalog.Actions, mcpSources = catalog.McpSources }, JsonOptions);
        }
        catch (WorkflowMachineGatewayException exception) when (exception.Code == "workflow_mcp_catalog_unavailable")
        {
            return Results.Json(new { error = "workflow_mcp_catalog_unavailable" }, statusCode: 503);
        }
    }

    /// <summary>
    /// Lists subworkflows of a definition, authorizing against the definitionId rather than a
    /// workspace.
    /// </summary>
    static async Task<IResult> ListSubworkflowsAsync(
        HttpContext http,
        DeviceAuthService auth,
        [FromServices] WorkflowVNextStore store,
        string definitionId,
        CancellationToken cancellationToken)
    {
        var (error, claims) = Authorize(http, auth, "workflows.read", definitionId, false, null, null, null);
        if (error != null)
            return error;
        // The listing runs inside WriteAsync, and the callback's JSON result is what WriteAsync
        // returns to the client.
        return await WriteAsync(http, async () =>
        {
            var subworkflows = await store.ListSubworkflowsAsync(claims.AccountId, definitionId, cancellationToken);
            return Results.Json(new { subworkflows }, JsonOptions);
        });
    }

    /// <summary>
    /// Synchronous handler that reports what this server offers the calling application.
    /// </summary>
    static IResult GetCapabilities(
        HttpContext http,
        DeviceAuthService auth,
        [FromServices] WorkflowVNextTypeScriptRuntimeOptions typeScriptOptions)
    {
        var (error, claims) = Authorize(http, auth, "workflows.read", "capabilities", false, null, null, null);
        if (error != null)
            return error;
        // The application is resolved from the product and application id in the claims, and the
        // response combines its id with the account id, the runner's JSON contract and TypeScript
        // availability.
        var application = RegisteredApplications.Resolve(claims.Product, claims.ApplicationId);
        return Results.Json(
            new
            {
                application = new { id = application.Id, accountId = claims.AccountId },
                runner = WorkflowVNextRunnerCapabilities.JsonContract,
                typeScript = new { available = typeScriptOptions.Available, transformContract = "dramenex-workflow-transform-v1" },
            },
            JsonOptions);
    }

    /// <summary>
    /// Lists provider accounts the caller may use, after the workspace has been confirmed.
    /// </summary>
    static async Task<IResult> ListProviderAccountsAsync(
        HttpContext http,
        DeviceAuthService auth,
        [FromServices] WorkflowVNextStore store,
        [FromServices] BundledLocalDataStore profiles,
        [FromServices] InstalledLlmProviderRegistry providers,
        [FromServices] IInstalledPackageDirectory packages,
        [FromServices] IExtensionCapabilityBroker broker,
        [FromServices] IAppEntitlementStore entitlements,
        [FromServices] IProviderApplicationGrantStore providerGrants,
        CancellationToken cancellationToken)
    {
        var workspaceId = http.Request.Query["workspaceId"].ToString();
        var (error, claims) = Authorize(http, auth, "workflows.read", workspaceId, true, null, null, null);
        if (error != null)
            return error;
        if (string.IsNullOrWhiteSpace(workspaceId))
            return Results.Json(new { error = "missing_workspace" }, statusCode: 400);
        try
        {
            await store.RequireWorkspaceAsync(claims.AccountId, workspaceId, cancellationToken);
        }
        catch (WorkflowVNextNotFoundException)
        {
            return NotFound();
        }
        var accountId = claims.AccountId;
        // The current time in Unix milliseconds is the evaluation instant for eligibility, so
        // time-limited grants or entitlements are judged at the moment of the request.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // All eligibility logic lives in ListEligibleAsync; this handler supplies the account id
        // and the injected stores.
        var accounts = await WorkflowVNextProviderAccountCatalog.ListEligibleAsync(
            accountId,
            profiles,
            providers,
            packages,
            broker,
            entitlements,
            providerGrants,
            now,
            null,
            cancellationToken,
            null);
        return Results.Json(new { accounts }, JsonOptions);
    }

    /// <summary>
    /// Lists published events the caller's account is allowed to receive as workflow event sources.
    /// </summary>
    static async Task<IResult> ListPublisherEventSourcesAsync(
        HttpContext http,
        DeviceAuthService auth,
        [FromServices] WorkflowVNextStore store,
        [FromServices] IWorkflowPublisherEventAuthority publisherEvents,
        [FromServices] IInstalledPackageDirectory packages,
        [FromServices] IExtensionCapabilityGrantReader accountGrants,
        CancellationToken cancellationToken)
    {
        var workspaceId = http.Request.Query["workspaceId"].ToString();
        var (error, claims) = Authorize(http, auth, "workflows.read", workspaceId, true, null, null, null);
        if (error != null)
            return error;
        if (string.IsNullOrWhiteSpace(workspaceId))
            return Results.Json(new { error = "missing_workspace" }, statusCode: 400);
        try
        {
            await store.RequireWorkspaceAsync(claims.AccountId, workspaceId, cancellationToken);
        }
        catch (WorkflowVNextNotFoundException)
        {
            return NotFound();
        }
        var accountId = claims.AccountId;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var sources = new List<WorkflowPublisherEventBinding>();
        // A binding is kept only when its package is installed with the same digest and at least
        // one of the package's contributions holds an active account grant for events.publish
        // whose scope allows that binding.
        foreach (var binding in publisherEvents.ListPublishedEvents())
        {
            var package = packages.Resolve(binding.PackageId).Package;
            // A package that is not installed, or installed with a different digest than the
            // binding records, drops the binding, so events from a replaced package build are not
            // offered.
            if (package is null || package.PackageDigest != binding.PackageDigest)
                continue;
            var hasAccountPublishGrant = false;
            foreach (var contributionId in package.ContributionIds)
            {
                // Grants are fetched per contribution, so the number of store calls grows with the
                // package's contribution count until a match is found.
                var grants = await accountGrants.ListActiveAsync(
                    accountId,
                    package.PackageId,
                    package.PackageDigest,
                    contributionId,
                    now,
                    cancellationToken);
                // The capability name is compared ordinally and case-sensitively, and
                // PublisherGrantScopeAllows must also accept the grant's scope JSON for this
                // binding.
                if (grants.Any(grant =>
                        string.Equals(grant.Capability, "events.publish", StringComparison.Ordinal)
                        && PublisherGrantScopeAllows(grant.ScopeJson, binding)))
                {
                    hasAccountPublishGrant = true;
                    // The first matching contribution is enough, so the loop stops querying the
                    // remaining contributions.
                    break;
                }
            }
            if (hasAccountPublishGrant)
                sources.Add(binding);
        }
        // Bindings are returned in the order ListPublishedEvents produced them, minus those
        // filtered out.
        return Results.Json(new { sources }, JsonOptions);
    }

    static async Task<IResult> ListWorkspacesAsync(
        HttpContext http,
        DeviceAuthService auth,
        [FromServices] WorkflowVNextStore store,
        CancellationToken cancellationToken)
    {
        // An empty resource string is passed, so this check is account-wide rather than tied to a
        // workspace or definition.
        var (error, claims) = Authorize(http, auth, "workflows.read", "", false, null, null, null);
        if (error != null)
            return error;
        var workspaces = await store.ListWorkspaceChoicesAsync(claims.AccountId, cancellationToken);
        return Results.Json(new { workspaces }, JsonOptions);
    }

    static async Task<IResult> ListExecutionTargetsAsync(
        HttpContext http,
        DeviceAuthService auth,
        [FromServices] WorkflowVNextStore store,
        CancellationToken cancellationToken)
    {
        var (error, claims) = Authorize(http, auth, "workflows.read", "", false, null, null, null);
        if (error != null)
            return error;
        // Choices come from the store for the caller's account only; no workspace filter is
        // applied.
        var targets = await store.ListExecutionTargetChoicesAsync(claims.AccountId, cancellationToken);
        return Results.Json(new { targets }, JsonOptions);
    }
}
