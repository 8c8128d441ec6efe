/*
 * Maps the HTTP API for workspace workflows: the trigger catalog, listing, fetching, saving,
 * validating and deploying workflows, enabling and disabling them, and starting, listing, reading
 * and cancelling runs. Each handler first calls Authorize, which either returns an error result or
 * the validated claims, and every store call takes the account id from those claims. Handlers that
 * save, deploy, enable or disable then call WorkflowTriggerRuntime after the store call, so
 * trigger registrations follow the stored state. Store exceptions become JSON error bodies with
 * 400, 404 or 409. Snapshots are shaped for output by MapCatalog and MapRun.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Auth;
using Dramenex.Contracts.Workflow;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Dramenex.Code.Server;

internal static class WorkflowEndpoints
{
    /// <summary>
    /// Web defaults give camelCase property names. Every success body in this class is serialized
    /// with these options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Actions that force the designer-application check in Authorize even when a handler does not
    /// pass requireDesigner. Matching is ordinal, so case must match exactly.
    /// </summary>
    private static readonly IReadOnlySet<string> AuthoringActions = new HashSet<string>(StringComparer.Ordinal)
    {
        "workflows.manage"
    };

    public static void MapRoutes(WebApplication app)
    {
        app.MapGet("/v1/workspaces/{workspaceId}/trigger-catalog", async (
            HttpContext http,
            DeviceAuthService auth,
            WorkflowTriggerRuntime triggers,
            string workspaceId,
            CancellationToken cancellationToken) =>
        {
            // Only the workspace scopes this check; there is no slug for the catalog route.
            var authorized = Authorize(http, auth, "workflows.read", workspaceId);
            if (authorized.Error is not null)
                return authorized.Error;
            try
            {
                // The account id comes from the token, never from the route. The catch maps
                // WorkflowNotFoundException to 404.
                return Results.Json(await triggers.GetCatalogAsync(authorized.Claims!.AccountId, workspaceId, cancellationToken), JsonOptions);
            }
            catch (WorkflowNotFoundException)
            {
                return NotFound();
            }
        });

        app.MapGet("/v1/workspaces/{workspaceId}/workflows", async (HttpContext http, DeviceAuthService auth, WorkflowCatalogStore store, string workspaceId, CancellationToken cancellationToken) =>
        {
            var authorized = Authorize(http, auth, "workflows.read", workspaceId);
            if (authorized.Error is not null)
                return authorized.Error;
            try
            {
                // Awaited before listing so an unknown workspace can surface as
                // WorkflowNotFoundException and a 404, separate from a workspace that has no
                // workflows.
                await store.RequireWorkspaceAsync(authorized.Claims!.AccountId, workspaceId, cancellationToken);
                var list = await store.ListAsync(authorized.Claims!.AccountId, workspaceId, cancellationToken);
                return Results.Json(new { workflows = list.Select(MapCatalog) }, JsonOptions);
            }
            catch (WorkflowNotFoundException)
            {
                return NotFound();
            }
        });

        app.MapGet("/v1/workspaces/{workspaceId}/workflows/{slug}", async (HttpContext http, DeviceAuthService auth, WorkflowCatalogStore store, string workspaceId, string slug, CancellationToken cancellationToken) =>
        {
            // Passing the slug makes Authorize build the resource from the slug rather than the
            // workspace id.
            var authorized = Authorize(http, auth, "workflows.read", workspaceId, slug);
            if (authorized.Error is not null)
                return authorized.Error;
            // A missing workflow comes back as null here rather than as an exception, so there is
            // no catch.
            var snapshot = await store.GetAsync(authorized.Claims!.AccountId, workspaceId, slug, cancellationToken);
            return snapshot is null ? NotFound() : Results.Json(MapCatalog(snapshot), JsonOptions);
        });

        app.MapPut("/v1/workspaces/{workspaceId}/workflows/{slug}", async (HttpContext http, DeviceAuthService auth, WorkflowCatalogStore store, WorkflowTriggerRuntime triggers, string workspaceId, string slug, CancellationToken cancellationToken) =>
        {
            var authorized = Authorize(http, auth, "workflows.manage", workspaceId, slug, requireDesigner: true);
            if (authorized.Error is not null)
                return authorized.Error;
            try
            {
                // The body must be valid JSON. A parse failure throws JsonException, which the
                // first catch turns into a 400 invalid_json.
                using var document = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: cancellationToken);
                // Gives optimistic concurrency. A null value asks SaveAsync for no revision check.
                // A mismatch raises WorkflowRevisionConflictException, reported as 409 with the
                // current revision.
                var expectedRevision = ReadExpectedRevision(http);
                // The same raw text is passed twice, once as a mutable JsonNode and once as the
                // original string.
                var saved = await store.SaveAsync(authorized.Claims!.AccountId, workspaceId, slug, JsonNode.Parse(document.RootElement.GetRawText())!, expectedRevision, document.RootElement.GetRawText(), cancellationToken);
                // Runs only after SaveAsync returns. If this call throws, the new revision is
                // already stored.
                await triggers.RevokeStaleExtensionSubscriptionAsync(saved, DateTimeOffset.UtcNow, cancellationToken);
                // The ETag is the quoted revision; revision 7 becomes "7". ReadExpectedRevision
                // accepts that value back from If-Match after trimming the quotes.
                http.Response.Headers.ETag = $"\"{saved.Revision}\"";
                return Results.Json(MapCatalog(saved), JsonOptions);
            }
            catch (JsonException)
            {
                return Results.Json(new { error = "invalid_json" }, statusCode: 400);
            }
            catch (WorkflowValidationException ex)
            {
                return Results.Json(new { error = "workflow_invalid", diagnostics = ex.Diagnostics }, statusCode: 400);
            }
            catch (WorkflowRevisionConflictException ex)
            {
                return Results.Json(new { error = "revision_conflict", currentRevision = ex.CurrentRevision }, statusCode: 409);
            }
            catch (WorkflowNotFoundException)
            {
                return NotFound();
            }
        });

        app.MapPost("/v1/workspaces/{workspaceId}/workflows/{slug}/validate", async (HttpContext http, DeviceAuthService auth, string workspaceId, string slug, CancellationToken cancellationToken) =>
        {
            // Validation needs designer authorization like saving, but it never touches the store
            // or the trigger runtime.
            var authorized = Authorize(http, auth, "workflows.manage", workspaceId, slug, requireDesigner: true);
            if (authorized.Error is not null)
                return authorized.Error;
            try
            {
                using var document = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: cancellationToken);
                var migrated = WorkflowYamlMigrator.Migrate(JsonNode.Parse(document.RootElement.GetRawText())!, slug);
                // The route slug overwrites any slug left by migration. A body naming "other" is
                // still validated as the route's workflow.
                migrated["slug"] = slug;
                // Validation runs on canonical JSON text of the migrated document. The result is
                // returned as 200 even when it is invalid; only unparsable JSON gives 400.
                var result = WorkflowContract.ValidateText(WorkflowYamlMigrator.ToCanonicalJson(migrated));
                return Results.Json(new { valid = result.Valid, diagnostics = result.Diagnostics, document = result.Document }, JsonOptions);
            }
            catch (JsonException)
            {
                return Results.Json(new { error = "invalid_json" }, statusCode: 400);
            }
        });

        app.MapGet("/v1/workspaces/{workspaceId}/workflows/{slug}/revisions", async (HttpContext http, DeviceAuthService auth, WorkflowCatalogStore store, string workspaceId, string slug, CancellationToken cancellationToken) =>
        {
            var authorized = Authorize(http, auth, "workflows.read", workspaceId, slug);
            if (authorized.Error is not null) return authorized.Error;
            try
            {
                // Unlike the single-workflow GET, a missing workflow here is signalled by
                // WorkflowNotFoundException.
                var snapshots = await store.ListRevisionsAsync(authorized.Claims!.AccountId, workspaceId, slug, cancellationToken);
                return Results.Json(new { revisions = snapshots }, JsonOptions);
            }
            catch (WorkflowNotFoundException) { return NotFound(); }
        });

        app.MapPost("/v1/workspaces/{workspaceId}/workflows/{slug}/deploy", async (HttpContext http, DeviceAuthService auth, WorkflowCatalogStore store, WorkflowTriggerRuntime triggers, string workspaceId, string slug, CancellationToken cancellationToken) =>
        {
            var authorized = Authorize(http, auth, "workflows.manage", workspaceId, slug, requireDesigner: true);
            // consent is declared outside the try block but is read and used only inside it.
            if (authorized.Error is not null) return authorized.Error; WorkflowEventSourceConsent? consent;
            try
            {
                // The consent is parsed before any store access, so a malformed consent is
                // rejected as invalid_json without reading the workflow.
                consent = await ReadEventSourceConsentAsync(http, cancellationToken);
                // A null snapshot is turned into WorkflowNotFoundException so it shares the 404
                // path with the store.
                var current = await store.GetAsync(authorized.Claims!.AccountId, workspaceId, slug, cancellationToken) ?? throw new WorkflowNotFoundException();
                // Checked before DeployAsync, so a rejected consent stops the deploy.
                // WorkflowTriggerConsentException becomes a 400 carrying its code.
                triggers.ValidateDeploymentConsent(current, consent);
                var deployed = await store.DeployAsync(authorized.Claims!.AccountId, workspaceId, slug, cancellationToken);
                // Registration gets the consent together with the caller's principal and
                // application ids from the token.
                await triggers.RegisterFromWorkflowAsync(deployed, DateTimeOffset.UtcNow, cancellationToken, consent, authorized.Claims!.PrincipalId, authorized.Claims!.ApplicationId); return Results.Json(MapCatalog(deployed), JsonOptions);
            }
            catch (WorkflowNotFoundException) { return NotFound(); }
            catch (WorkflowTriggerConsentException ex) { return Results.Json(new { error = ex.Code }, statusCode: 400); }
            catch (JsonException) { return Results.Json(new { error = "invalid_json" }, statusCode: 400); }
        });

        // Enable goes through MutateCatalog with rejectExtensionEnable set, so extension-sourced
        // workflows cannot be switched on without the deploy consent path.
        app.MapPost("/v1/workspaces/{workspaceId}/workflows/{slug}/enable", (HttpContext http, DeviceAuthService auth, WorkflowCatalogStore store, WorkflowTriggerRuntime triggers, string workspaceId, string slug, CancellationToken cancellationToken) =>
            MutateCatalog(http, auth, store, triggers, workspaceId, slug, (catalog, accountId) => catalog.SetEnabledAsync(accountId, workspaceId, slug, true, cancellationToken), cancellationToken, rejectExtensionEnable: true));

        // Disable has no such guard, so any workflow can be turned off.
        app.MapPost("/v1/workspaces/{workspaceId}/workflows/{slug}/disable", (HttpContext http, DeviceAuthService auth, WorkflowCatalogStore store, WorkflowTriggerRuntime triggers, string workspaceId, string slug, CancellationToken cancellationToken) =>
            MutateCatalog(http, auth, store, triggers, workspaceId, slug, (catalog, accountId) => catalog.SetEnabledAsync(accountId, workspaceId, slug, false, cancellationToken), cancellationToken));

        app.MapPost("/v1/workspaces/{workspaceId}/workflows/{slug}/run", async (HttpContext http, DeviceAuthService auth, WorkflowCatalogStore store, string workspaceId, string slug, CancellationToken cancellationToken) =>
        {
            // Starting a run needs workflows.run, not the designer application.
            var authorized = Authorize(http, auth, "workflows.run", workspaceId, slug);
            if (authorized.Error is not null)
                return authorized.Error;
            try
            {
                var snapshot = await store.GetAsync(authorized.Claims!.AccountId, workspaceId, slug, cancellationToken) ?? throw new WorkflowNotFoundException();
                JsonElement? payload = null;
                // Only an explicit Content-Length of 0 skips parsing. A request with no length
                // header still has its body parsed.
                if (http.Request.ContentLength is not 0)
                {
                    using var document = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: cancellationToken);
                    var root = document.RootElement;
                    // Payload rules: {"input": X} uses X. An object without "id", such as {"a":1},
                    // is itself the payload. An object that has "id" and no "input", such as
                    // {"id":"x"}, leaves the payload null. Clone keeps the element valid after the
                    // document is disposed.
                    if (root.TryGetProperty("input", out var input))
                        payload = input.Clone();
                    else if (root.ValueKind == JsonValueKind.Object && !document.RootElement.TryGetProperty("id", out _))
                    {
                        payload = document.RootElement.Clone();
                    }
                }

                // Checks the payload against the stored workflow document before any run is
                // created. WorkflowPayloadException becomes a 400 with its message.
                WorkflowTriggerRuntime.ValidateManualPayload(snapshot.Document, payload);
                var run = await store.StartRunAsync(authorized.Claims!.AccountId, workspaceId, slug, payload, cancellationToken);
                return Results.Json(MapRun(run), JsonOptions);
            }
            catch (WorkflowPayloadException ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: 400);
            }
            catch (JsonException)
            {
                return Results.Json(new { error = "invalid_json" }, statusCode: 400);
            }
            catch (WorkflowNotFoundException)
            {
                return NotFound();
            }
        });

        app.MapGet("/v1/workspaces/{workspaceId}/workflows/{slug}/runs", async (HttpContext http, DeviceAuthService auth, WorkflowCatalogStore store, string workspaceId, string slug, CancellationToken cancellationToken) =>
        {
            var authorized = Authorize(http, auth, "workflows.read", workspaceId, slug);
            if (authorized.Error is not null)
                return authorized.Error;
            // A missing or non-numeric limit or offset falls back to 50 or 0. Parsed values,
            // including negatives, are passed through unchanged.
            var limit = int.TryParse(http.Request.Query["limit"], out var parsedLimit) ? parsedLimit : 50;
            var offset = int.TryParse(http.Request.Query["offset"], out var parsedOffset) ? parsedOffset : 0;
            var runs = await store.ListRunsAsync(authorized.Claims!.AccountId, workspaceId, slug, limit, offset, cancellationToken);
            return Results.Json(new { runs = runs.Select(MapRun) }, JsonOptions);
        });

        app.MapGet("/v1/workspaces/{workspaceId}/workflows/{slug}/runs/{runId}", async (HttpContext http, DeviceAuthService auth, WorkflowCatalogStore store, string workspaceId, string slug, string runId, CancellationToken cancellationToken) =>
        {
            var authorized = Authorize(http, auth, "workflows.read", workspaceId, slug);
            if (authorized.Error is not null)
                return authorized.Error;
            // The run is looked up under the workspace and slug, not by run id alone. A null
            // result becomes a 404.
            var run = await store.GetRunAsync(authorized.Claims!.AccountId, workspaceId, slug, runId, cancellationToken);
            return run is null ? NotFound() : Results.Json(MapRun(run), JsonOptions);
        });

        app.MapPost("/v1/workspaces/{workspaceId}/workflows/{slug}/runs/{runId}/cancel", async (HttpContext http, DeviceAuthService auth, WorkflowCatalogStore store, string workspaceId, string slug, string runId, CancellationToken cancellationToken) =>
        {
            // Cancelling needs the same workflows.run action as starting a run.
            var authorized = Authorize(http, auth, "workflows.run", workspaceId, slug);
            if (authorized.Error is not null)
                return authorized.Error;
            try
            {
                var run = await store.CancelRunAsync(authorized.Claims!.AccountId, workspaceId, slug, runId, cancellationToken);
                return Results.Json(MapRun(run), JsonOptions);
            }
            catch (WorkflowNotFoundException)
            {
                return NotFound();
            }
        });
    }

    /// <summary>
    /// Shared path for the enable and disable handlers. It authorizes as a designer, applies the
    /// given store mutation with the token's account id, and then re-registers triggers for the
    /// resulting snapshot.
    /// </summary>
    private static async Task<IResult> MutateCatalog(
        HttpContext http,
        DeviceAuthService auth,
        WorkflowCatalogStore store,
        WorkflowTriggerRuntime triggers,
        string workspaceId,
        string slug,
        Func<WorkflowCatalogStore, string, Task<WorkflowCatalogSnapshot>> mutate,
        CancellationToken cancellationToken,
        bool rejectExtensionEnable = false)
    {
        var authorized = Authorize(http, auth, "workflows.manage", workspaceId, slug, requireDesigner: true);
        if (authorized.Error is not null)
            return authorized.Error;
        try
        {
            if (rejectExtensionEnable)
            {
                var current = await store.GetAsync(authorized.Claims!.AccountId, workspaceId, slug, cancellationToken);
                // The guard trips only when the stored document has trigger.source.kind exactly
                // "extension". A missing workflow passes through so that mutate can raise the 404.
                if (current is not null && current.Document.TryGetProperty("trigger", out var trigger) &&
                    trigger.TryGetProperty("source", out var source) &&
                    string.Equals(source.TryGetProperty("kind", out var sourceKind) ? sourceKind.GetString() : null, "extension", StringComparison.Ordinal))
                    return Results.Json(new { error = "extension_event_requires_deploy_consent" }, statusCode: 400);
            }
            var snapshot = await mutate(store, authorized.Claims!.AccountId);
            // Called with no consent and no application id, unlike deploy, which passes both.
            await triggers.RegisterFromWorkflowAsync(snapshot, DateTimeOffset.UtcNow, cancellationToken,
                null, authorized.Claims!.PrincipalId, null);
            return Results.Json(MapCatalog(snapshot), JsonOptions);
        }
        catch (WorkflowNotFoundException)
        {
            return NotFound();
        }
    }

    /// <summary>
    /// Returns null when the body length is 0, when the root is not an object, or when it has no
    /// eventSourceConsent property. Once that property is present, packageId, eventType and scope
    /// must be strings, and schemaVersion must be a number that fits an Int32; 2.5 fails. Any
    /// mismatch throws JsonException, which deploy reports as invalid_json. The request body is
    /// consumed here.
    /// </summary>
    private static async Task<WorkflowEventSourceConsent?> ReadEventSourceConsentAsync(HttpContext http, CancellationToken cancellationToken)
    {
        if (http.Request.ContentLength is 0) return null;
        using var document = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: cancellationToken);
        if (document.RootElement.ValueKind != JsonValueKind.Object || !document.RootElement.TryGetProperty("eventSourceConsent", out var raw)) return null;
        if (raw.ValueKind != JsonValueKind.Object || !raw.TryGetProperty("packageId", out var package) || package.ValueKind != JsonValueKind.String ||
            !raw.TryGetProperty("eventType", out var eventType) || eventType.ValueKind != JsonValueKind.String ||
            !raw.TryGetProperty("schemaVersion", out var schema) || schema.ValueKind != JsonValueKind.Number || !schema.TryGetInt32(out var schemaVersion) ||
            !raw.TryGetProperty("scope", out var scope) || scope.ValueKind != JsonValueKind.String) throw new JsonException("invalid_extension_event_consent");
        return new WorkflowEventSourceConsent(package.GetString()!, eventType.GetString()!, schemaVersion, scope.GetString()!);
    }

    /// <summary>
    /// Output schemaVersion is fixed at 1. trigger and nodes are copied out of the document for
    /// convenience and fall back to a default JsonElement when absent.
    /// </summary>
    private static object MapCatalog(WorkflowCatalogSnapshot snapshot) => new
    {
        id = snapshot.Id,
        schemaVersion = 1,
        accountId = snapshot.AccountId,
        projectId = snapshot.ProjectId,
        workspaceId = snapshot.WorkspaceId,
        slug = snapshot.Slug,
        name = snapshot.Name,
        description = snapshot.Description,
        revision = snapshot.Revision,
        contentHash = snapshot.ContentHash,
        triggerKind = snapshot.TriggerKind,
        enabled = snapshot.Enabled,
        deployedRevision = snapshot.DeployedRevision,
        updatedAt = snapshot.UpdatedAt,
        document = snapshot.Document,
        trigger = snapshot.Document.TryGetProperty("trigger", out var trigger) ? trigger : default,
        nodes = snapshot.Document.TryGetProperty("nodes", out var nodes) ? nodes : default
    };

    /// <summary>
    /// status and state both carry snapshot.State. The revision is emitted as a string, so revision
    /// 3 is sent as "3".
    /// </summary>
    private static object MapRun(WorkflowRunSnapshot snapshot) => new
    {
        id = snapshot.Id,
        workspaceId = snapshot.WorkspaceId,
        workflowSlug = snapshot.Slug,
        workflowRevision = snapshot.Revision.ToString(),
        status = snapshot.State,
        state = snapshot.State,
        triggerKind = snapshot.TriggerKind,
        cancelRequested = snapshot.CancelRequested,
        errorCode = snapshot.ErrorCode,
        nodes = snapshot.Nodes,
        createdAt = snapshot.CreatedAt,
        updatedAt = snapshot.UpdatedAt,
        finishedAt = snapshot.FinishedAt
    };

    /// <summary>
    /// The expectedRevision query parameter wins over If-Match. If-Match "4" gives 4, while "*", a
    /// weak tag W/"4", or an empty header give null, which means no check.
    /// </summary>
    private static int? ReadExpectedRevision(HttpContext http)
    {
        if (int.TryParse(http.Request.Query["expectedRevision"], out var queryRevision)) return queryRevision;
        var value = http.Request.Headers.IfMatch.ToString().Trim().Trim('"');
        return int.TryParse(value, out var headerRevision) ? headerRevision : null;
    }

    /// <summary>
    /// The single 404 body used for missing workspaces, workflows and runs.
    /// </summary>
    private static IResult NotFound() => Results.Json(new { error = "workflow_not_found" }, statusCode: 404);

    /// <summary>
    /// Returns exactly one of error or claims. A missing or empty Authorization header gives 401.
    /// Token failures (DeviceAuthException) give 401, and permission or application failures
    /// (AccountAuthorizationException) give 403, each with the exception's code and message.
    /// </summary>
    private static (IResult? Error, DeviceAuthClaims? Claims) Authorize(HttpContext http, DeviceAuthService auth, string action, string workspaceId, string? slug = null, bool requireDesigner = false)
    {
        var authorizationHeader = http.Request.Headers.Authorization.ToString();
        if (string.IsNullOrWhiteSpace(authorizationHeader))
            return (Results.Json(new { error = "missing_authorization" }, statusCode: 401), null);

        try
        {
            var claims = auth.ValidateBearer(authorizationHeader);
            var authorization = http.RequestServices.GetRequiredService<ApplicationAuthorizationService>();
            // The resource is keyed by slug when one is given, otherwise by workspace id. The
            // workspace id is always passed as well.
            authorization.Authorize(claims, action,
                AuthorizationResource.ForWorkflow(claims.AccountId, slug ?? workspaceId, null, workspaceId));
            // Authoring requires the token's application to resolve to the registered designer id.
            // Other registered applications with workflows.manage are refused with a 403.
            if (requireDesigner || AuthoringActions.Contains(action))
            {
                var application = RegisteredApplications.Resolve(claims.Product, claims.ApplicationId);
                if (!string.Equals(application.Id, "app.dramenex-workflow-designer", StringComparison.Ordinal))
                    throw new AccountAuthorizationException("authoring_forbidden",
                        "Workflow authoring is reserved for the registered Workflow Designer application.");
            }
            return (null, claims);
        }
        catch (DeviceAuthException ex)
        {
            return (Results.Json(new { error = ex.Code, message = ex.Message }, statusCode: 401), null);
        }
        catch (AccountAuthorizationException ex)
        {
            return (Results.Json(new { error = ex.Code, message = ex.Message }, statusCode: 403), null);
        }
    }
}
