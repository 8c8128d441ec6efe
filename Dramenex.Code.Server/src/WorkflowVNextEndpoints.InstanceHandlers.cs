/*
 * Serves the HTTP endpoints for workflow instances and their runs. Each public handler first calls
 * Authorize with an action ("workflows.read" or "workflows.manage") and the target id, and returns
 * its failure result unchanged. Otherwise it hands the checked claims to a Core method or a
 * WriteAsync callback, and that code calls WorkflowVNextStore scoped to the caller's account id.
 * Most write handlers pass the request's If-Match value through IfMatch and echo the store
 * result's Etag in the response. Cancelling a run also rechecks designer rights for draft-snapshot
 * runs, then raises an in-process cancellation signal.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Contracts.Workflow;
using Dramenex.Extensions.Broker;
using Dramenex.LiteRt;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;

namespace Dramenex.Code.Server;

internal static partial class WorkflowVNextEndpoints
{
    /// <summary>
    /// Authorization runs synchronously, so a failure comes back as an already-completed task and
    /// the async Core method never starts.
    /// </summary>
    public static Task<IResult> GetInstance(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string instanceId, CancellationToken cancellationToken)
    { var authorized = Authorize(http, auth, "workflows.read", instanceId); if (authorized.Failure is not null) return Task.FromResult(authorized.Failure); return GetInstanceCore(http, store, authorized.Claims!, instanceId, cancellationToken); }

    private static async Task<IResult> GetInstanceCore(HttpContext http, WorkflowVNextStore store, DeviceAuthClaims claims, string instanceId, CancellationToken cancellationToken)
    {
        // The lookup is filtered by the claims' account id, so an instance belonging to another
        // account returns null and becomes a 404, just like a missing one.
        var result = await store.GetInstanceAsync(claims.AccountId, instanceId, cancellationToken);
        if (result is null) return NotFound();
        // The Etag is exposed so that a client can send it back as If-Match on the update, delete,
        // migrate and rollback handlers below.
        http.Response.Headers.ETag = result.Etag;
        return Results.Json(result, JsonOptions);
    }

    public static async Task<IResult> UpdateInstance(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, [FromServices] IWorkflowPublisherEventAuthority publisherEvents, [FromServices] WorkflowVNextEventSourceCatalog eventSources, [FromServices] WorkflowVNextMcpObserver mcpObserver, string instanceId, CancellationToken cancellationToken)
    {
        // Changing an instance needs both the manage action and designer status, unlike reading
        // it.
        var authorized = Authorize(http, auth, "workflows.manage", instanceId, requireDesigner: true);
        return authorized.Failure ?? await WriteAsync(http, async () =>
        {
            // The body is parsed as a document and then re-parsed from its raw text into a mutable
            // JsonNode. A body that is not a JSON object makes the AsObject call throw.
            using var document = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: cancellationToken);
            var body = JsonNode.Parse(document.RootElement.GetRawText())!.AsObject();
            // Event consent is resolved from the request alone, before any store read, so a
            // consent problem is returned without touching the instance.
            var consentResult = ResolveInstanceEventConsent(body["trigger"], body["eventSourceConsent"], publisherEvents);
            if (consentResult.Problem is not null) return consentResult.Problem;
            // The current instance is loaded to obtain its DefinitionId, which the event-source
            // check below needs.
            var current = await store.GetInstanceAsync(authorized.Claims!.AccountId, instanceId, cancellationToken);
            if (current is null) return NotFound();
            // A null result means the trigger's catalogued event source passed validation. Any
            // other value is returned to the caller as is.
            var sourceValidation = await ValidateCataloguedEventSourceAsync(body["trigger"], authorized.Claims!.AccountId, current.DefinitionId, store, eventSources, mcpObserver, cancellationToken);
            if (sourceValidation is not null) return sourceValidation;
            // Absent body fields reach the store as null nodes. desiredState must be a JSON string
            // if present, or GetValue throws. The resolved publisher and the caller's application
            // and principal ids are passed along with the If-Match value.
            var result = await store.UpdateInstanceAsync(authorized.Claims!.AccountId, instanceId, IfMatch(http), body["trigger"], body["instanceInputs"], body["concurrency"], body["desiredState"]?.GetValue<string>(), cancellationToken, consentResult.Publisher, authorized.Claims.ApplicationId, authorized.Claims.PrincipalId);
            http.Response.Headers.ETag = result.Etag;
            return Results.Json(result, JsonOptions);
        });
    }

    /// <summary>
    /// Deletion depends on If-Match and answers with the Etag that the store returns.
    /// </summary>
    public static async Task<IResult> DeleteInstance(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string instanceId, CancellationToken cancellationToken)
    { var authorized = Authorize(http, auth, "workflows.manage", instanceId, requireDesigner: true); return authorized.Failure ?? await WriteAsync(http, async () => { var result = await store.DeleteInstanceAsync(authorized.Claims!.AccountId, instanceId, IfMatch(http), cancellationToken); http.Response.Headers.ETag = result.Etag; return Results.Json(result, JsonOptions); }); }

    /// <summary>
    /// A missing versionId is sent to the store as an empty string, and the store decides how to
    /// handle it.
    /// </summary>
    public static async Task<IResult> MigrateInstance(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string instanceId, CancellationToken cancellationToken)
    { var authorized = Authorize(http, auth, "workflows.manage", instanceId, requireDesigner: true); return authorized.Failure ?? await WriteAsync(http, async () => { using var document = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: cancellationToken); var body = JsonNode.Parse(document.RootElement.GetRawText())!.AsObject(); var result = await store.MigrateInstanceAsync(authorized.Claims!.AccountId, instanceId, body["versionId"]?.GetValue<string>() ?? "", IfMatch(http), cancellationToken); http.Response.Headers.ETag = result.Etag; return Results.Json(result, JsonOptions); }); }

    /// <summary>
    /// The body is optional and is read only when Content-Length is positive. With no body, or when
    /// the header is absent, target stays null. A body of JSON null also leaves target null because
    /// of the null-conditional operators.
    /// </summary>
    public static async Task<IResult> RollbackInstance(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string instanceId, CancellationToken cancellationToken)
    { var authorized = Authorize(http, auth, "workflows.manage", instanceId, requireDesigner: true); return authorized.Failure ?? await WriteAsync(http, async () => { string? target = null; if (http.Request.ContentLength is > 0) { using var document = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: cancellationToken); target = JsonNode.Parse(document.RootElement.GetRawText())?["versionId"]?.GetValue<string>(); } var result = await store.RollbackInstanceAsync(authorized.Claims!.AccountId, instanceId, IfMatch(http), target, cancellationToken); http.Response.Headers.ETag = result.Etag; return Results.Json(result, JsonOptions); }); }

    /// <summary>
    /// Unlike the other write handlers, cloning sends no If-Match value, and it answers 201
    /// Created. A missing slug becomes an empty string.
    /// </summary>
    public static async Task<IResult> CloneInstance(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string instanceId, CancellationToken cancellationToken)
    { var authorized = Authorize(http, auth, "workflows.manage", instanceId, requireDesigner: true); return authorized.Failure ?? await WriteAsync(http, async () => { using var document = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: cancellationToken); var body = JsonNode.Parse(document.RootElement.GetRawText())!.AsObject(); var result = await store.CloneInstanceAsync(authorized.Claims!.AccountId, instanceId, body["slug"]?.GetValue<string>() ?? "", cancellationToken); http.Response.Headers.ETag = result.Etag; return Results.Json(result, JsonOptions, statusCode: StatusCodes.Status201Created); }); }

    public static Task<IResult> ListRuns(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string instanceId, CancellationToken cancellationToken)
    { var authorized = Authorize(http, auth, "workflows.read", instanceId); if (authorized.Failure is not null) return Task.FromResult(authorized.Failure); return ListRunsCore(http, store, authorized.Claims!, instanceId, cancellationToken); }

    private static async Task<IResult> ListRunsCore(HttpContext http, WorkflowVNextStore store, DeviceAuthClaims claims, string instanceId, CancellationToken cancellationToken)
    {
        var result = await store.ListRunsAsync(claims.AccountId, instanceId, cancellationToken);
        // The runs are wrapped in an object under "items" rather than returned as a bare array.
        return Results.Json(new { items = result }, JsonOptions);
    }

    public static Task<IResult> GetRun(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string runId, CancellationToken cancellationToken)
    { var authorized = Authorize(http, auth, "workflows.read", runId); if (authorized.Failure is not null) return Task.FromResult(authorized.Failure); return GetRunCore(http, store, authorized.Claims!, runId, cancellationToken); }

    private static async Task<IResult> GetRunCore(HttpContext http, WorkflowVNextStore store, DeviceAuthClaims claims, string runId, CancellationToken cancellationToken)
    {
        // Here a missing run arrives as null from the store and becomes a 404.
        var result = await store.GetRunAsync(claims.AccountId, runId, cancellationToken);
        return result is null ? NotFound() : Results.Json(result, JsonOptions);
    }

    public static Task<IResult> ListWaitsForRun(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string runId, CancellationToken cancellationToken)
    { var authorized = Authorize(http, auth, "workflows.read", runId); if (authorized.Failure is not null) return Task.FromResult(authorized.Failure); return ListWaitsForRunCore(http, store, authorized.Claims!, runId, cancellationToken); }

    private static async Task<IResult> ListWaitsForRunCore(HttpContext http, WorkflowVNextStore store, DeviceAuthClaims claims, string runId, CancellationToken cancellationToken)
    {
        try
        {
            // For waits, the store reports a missing run by throwing
            // WorkflowVNextNotFoundException rather than returning null. The catch below maps that
            // to a 404.
            var result = await store.ListWaitsForRunAsync(claims.AccountId, runId, cancellationToken);
            // The anonymous projection decides exactly which wait fields are serialized. A field
            // added to the wait type stays out of the response until it is listed here.
            return Results.Json(new
            {
                items = result.Select(wait => new
                {
                    wait.Id,
                    wait.InstanceId,
                    wait.RunId,
                    wait.NodeId,
                    wait.WaitKind,
                    wait.DueAt,
                    wait.Timezone,
                    wait.Clock,
                    wait.Status,
                    wait.Released,
                    wait.ConsumesConcurrencySlot,
                    wait.ConcurrencyPolicy,
                    wait.CreatedAt,
                    wait.DueMarkedAt,
                    wait.ResumedAt,
                    wait.CancelledAt
                })
            }, JsonOptions);
        }
        catch (WorkflowVNextNotFoundException)
        {
            return NotFound();
        }
    }

    public static Task<IResult> CancelRun(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, [FromServices] WorkflowVNextRunCancellationSignals cancellationSignals, string runId, CancellationToken cancellationToken)
    {
        // The first check is made against the run id and does not require designer status.
        // Draft-snapshot runs get a stricter second check in the core method.
        var authorized = Authorize(http, auth, "workflows.manage", runId, requireDesigner: false);
        if (authorized.Failure is not null) return Task.FromResult(authorized.Failure);
        return CancelRunCore(http, auth, store, cancellationSignals, authorized.Claims!, runId, cancellationToken);
    }

    private static async Task<IResult> CancelRunCore(
        HttpContext http,
        DeviceAuthService auth,
        WorkflowVNextStore store,
        WorkflowVNextRunCancellationSignals cancellationSignals,
        DeviceAuthClaims claims,
        string runId,
        CancellationToken cancellationToken)
    {
        try
        {
            var accountId = claims.AccountId;
            // A missing run is thrown, not returned, so that it shares the 404 path with a
            // store-raised not-found.
            var run = await store.GetRunAsync(accountId, runId, cancellationToken)
                ?? throw new WorkflowVNextNotFoundException();
            // A run executing a draft snapshot is authorized again against its source definition,
            // with designer status and the source's project and workspace. The already-validated
            // claims are reused instead of authenticating the request a second time.
            if (run.ExecutionSourceKind == "draft-snapshot")
            {
                var source = await store.GetExecutionSourceAsync(accountId, runId, cancellationToken);
                var authorized = Authorize(
                    http,
                    auth,
                    action: "workflows.manage",
                    resourceId: source.DefinitionId,
                    requireDesigner: true,
                    source.ProjectId,
                    source.WorkspaceId,
                    validatedClaims: claims);
                if (authorized.Failure is not null) return authorized.Failure;
            }
            // The store transition happens first. The in-process signal is raised only afterwards,
            // and only when the returned state is "cancelled" or "outcome-unknown". For example, a
            // result in any other state leaves any running execution unsignalled.
            var result = await store.CancelRunAsync(accountId, runId, cancellationToken);
            if (result.State is "cancelled" or "outcome-unknown") cancellationSignals.Cancel(runId);
            return Results.Json(result, JsonOptions);
        }
        catch (WorkflowVNextNotFoundException)
        {
            // Not-found from either the lookup above or the store's cancel call ends up here.
            return NotFound();
        }
        catch (Exception ex) when (IsInvalidDraftExecutionSource(ex))
        {
            // Exceptions that IsInvalidDraftExecutionSource recognizes are reported as 404, as if
            // the run did not exist. Every other exception propagates.
            return NotFound();
        }
    }
}
