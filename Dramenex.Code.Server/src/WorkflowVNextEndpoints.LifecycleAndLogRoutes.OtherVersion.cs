/*
 * Maps the HTTP endpoints that change or read a workflow instance's lifecycle (run, update, pause,
 * resume, cancel a run, restart its service, reconcile) and that read or append run and instance
 * logs, inspections and slug lookups. Every handler calls Authorize for a permission on a target,
 * returns its error early, then calls WorkflowVNextStore methods scoped to the caller's AccountId
 * and serializes the result with the shared JsonOptions. Each lifecycle change runs its work
 * inside WriteAsync and copies the returned instance's Etag into the ETag response header. The
 * read handlers catch WorkflowVNextNotFoundException themselves and answer NotFound. Run-scoped
 * routes load the run first, so that runs built from a draft snapshot are authorized against their
 * definition, project and workspace rather than against the run id.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Dramenex.Code.Server;

internal static partial class WorkflowVNextEndpoints
{
    /// <summary>
    /// Registers the instance lifecycle routes. Reads check "workflows.read" and changes check
    /// "workflows.manage". Each route also requires an authenticated caller through
    /// RequireAuthorization.
    /// </summary>
    private static void MapLifecycleRoutes(WebApplication app)
    {
        // Starts an immediate run of the instance and answers 201 Created with the resulting
        // snapshot rather than the default 200.
        app.MapPost("/api/workflow/vnext/instances/{instanceId}/run", async (HttpContext http, Dramenex.Auth.DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string instanceId, CancellationToken cancellationToken) =>
        {
            // Authorization is checked against the route's instance id before the body is read, so
            // a refused caller never has its request body parsed.
            var authorized = Authorize(http, auth, "workflows.manage", instanceId);
            if (authorized.Error is not null) return authorized.Error;
            // Parsing the body, the store call and building the response all happen in the
            // delegate handed to WriteAsync, so exceptions raised there reach WriteAsync instead
            // of this route.
            return await WriteAsync(http, async () =>
            {
                var request = await ReadObjectAsync(http, cancellationToken);
                // The ?. chains let a null request pass null inputs. "inputs" wins over
                // "inputSnapshot": a body holding only {"inputSnapshot":{...}} still supplies
                // inputs, a body with both uses "inputs", and a key that is missing or JSON null
                // counts as absent.
                var snapshot = await store.RunNowAsync(authorized.Claims.AccountId, instanceId, request?["inputs"] ?? request?["inputSnapshot"], CommandId(request, http), cancellationToken);
                // The header is set only after the store call has returned, so a failed change
                // never sends an ETag.
                http.Response.Headers.ETag = snapshot.Instance.Etag;
                return Results.Json(snapshot, JsonOptions, statusCode: StatusCodes.Status201Created);
            });
        }).RequireAuthorization();

        // Replaces the instance's definition, input snapshot, triggers and services from the body.
        // Each field that is missing or JSON null is passed to the store as null.
        app.MapPut("/api/workflow/vnext/instances/{instanceId}", async (HttpContext http, Dramenex.Auth.DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string instanceId, CancellationToken cancellationToken) =>
        {
            var authorized = Authorize(http, auth, "workflows.manage", instanceId);
            if (authorized.Error is not null) return authorized.Error;
            return await WriteAsync(http, async () =>
            {
                var request = await ReadObjectAsync(http, cancellationToken);
                // UpdateAsync takes the IfMatch value before the command id, while
                // PauseInstanceAsync and ResumeInstanceAsync take them the other way round. Keep
                // each call matched to its own store signature.
                var snapshot = await store.UpdateAsync(authorized.Claims.AccountId, instanceId, request?["definition"], request?["inputSnapshot"], request?["triggers"], request?["services"], WorkflowVNextEndpoints.IfMatch(http), WorkflowVNextEndpoints.CommandId(request, http), cancellationToken);
                http.Response.Headers.ETag = snapshot.Instance.Etag;
                return Results.Json(snapshot, JsonOptions);
            });
        }).RequireAuthorization();

        // The body is read only to obtain the command id. The IfMatch value comes from the
        // request, and the snapshot is returned with its Etag.
        app.MapPost("/api/workflow/vnext/instances/{instanceId}/pause", async (HttpContext http, Dramenex.Auth.DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string instanceId, CancellationToken cancellationToken) =>
        {
            var authorized = Authorize(http, auth, "workflows.manage", instanceId);
            if (authorized.Error is not null) return authorized.Error;
            return await WriteAsync(http, async () =>
            {
                var request = await ReadObjectAsync(http, cancellationToken);
                var snapshot = await store.PauseInstanceAsync(authorized.Claims.AccountId, instanceId, CommandId(request, http), IfMatch(http), cancellationToken);
                http.Response.Headers.ETag = snapshot.Instance.Etag;
                return Results.Json(snapshot, JsonOptions);
            });
        }).RequireAuthorization();

        // Works like the pause route, calling ResumeInstanceAsync with the same arguments in the
        // same order.
        app.MapPost("/api/workflow/vnext/instances/{instanceId}/resume", async (HttpContext http, Dramenex.Auth.DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string instanceId, CancellationToken cancellationToken) =>
        {
            var authorized = Authorize(http, auth, "workflows.manage", instanceId);
            if (authorized.Error is not null) return authorized.Error;
            return await WriteAsync(http, async () =>
            {
                var request = await ReadObjectAsync(http, cancellationToken);
                var snapshot = await store.ResumeInstanceAsync(authorized.Claims.AccountId, instanceId, CommandId(request, http), IfMatch(http), cancellationToken);
                http.Response.Headers.ETag = snapshot.Instance.Etag;
                return Results.Json(snapshot, JsonOptions);
            });
        }).RequireAuthorization();

        // Cancels one run of the instance. WorkflowVNextRunCancellationSignals is injected so the
        // handler can raise a signal for the run id once the store has recorded the cancellation.
        app.MapPost("/api/workflow/vnext/instances/{instanceId}/runs/{runId}/cancel", async (HttpContext http, Dramenex.Auth.DeviceAuthService auth, [FromServices] WorkflowVNextStore store, [FromServices] WorkflowVNextRunCancellationSignals cancellationSignals, string instanceId, string runId, CancellationToken cancellationToken) =>
        {
            var authorized = Authorize(http, auth, "workflows.manage", instanceId);
            if (authorized.Error is not null) return authorized.Error;
            return await WriteAsync(http, async () =>
            {
                var request = await ReadObjectAsync(http, cancellationToken);
                var snapshot = await store.CancelRunAsync(authorized.Claims.AccountId, instanceId, runId, CommandId(request, http), cancellationToken);
                // The signal is raised only after CancelRunAsync returns, and only when the stored
                // run ended up "cancelled" or "outcome-unknown". If snapshot.Run is null or in any
                // other state the pattern fails and no signal is sent. A store exception skips
                // this line entirely.
                if (snapshot.Run?.State is "cancelled" or "outcome-unknown") cancellationSignals.Cancel(runId);
                http.Response.Headers.ETag = snapshot.Instance.Etag;
                return Results.Json(snapshot, JsonOptions);
            });
        }).RequireAuthorization();

        // Restarts the instance's service. The body supplies only the command id, and no IfMatch
        // value is passed to the store.
        app.MapPost("/api/workflow/vnext/instances/{instanceId}/restart-service", async (HttpContext http, Dramenex.Auth.DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string instanceId, CancellationToken cancellationToken) =>
        {
            var authorized = Authorize(http, auth, "workflows.manage", instanceId);
            if (authorized.Error is not null) return authorized.Error;
            return await WriteAsync(http, async () =>
            {
                var request = await ReadObjectAsync(http, cancellationToken);
                var snapshot = await store.RestartServiceAsync(authorized.Claims.AccountId, instanceId, CommandId(request, http), cancellationToken);
                http.Response.Headers.ETag = snapshot.Instance.Etag;
                return Results.Json(snapshot, JsonOptions);
            });
        }).RequireAuthorization();

        // The lifecycle read needs only "workflows.read" and does not go through WriteAsync, yet
        // it still sets the ETag header from the instance. Only WorkflowVNextNotFoundException
        // becomes NotFound; any other exception leaves the handler.
        app.MapGet("/api/workflow/vnext/instances/{instanceId}/lifecycle", async (HttpContext http, Dramenex.Auth.DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string instanceId, CancellationToken cancellationToken) =>
        {
            var authorized = Authorize(http, auth, "workflows.read", instanceId);
            if (authorized.Error is not null) return authorized.Error;
            try
            {
                var lifecycle = await store.GetLifecycleAsync(authorized.Claims.AccountId, instanceId, cancellationToken);
                http.Response.Headers.ETag = lifecycle.Instance.Etag;
                return Results.Json(lifecycle, JsonOptions);
            }
            catch (WorkflowVNextNotFoundException) { return NotFound(); }
        }).RequireAuthorization();

        // Reconcile reads no request body, so no command id reaches the store, and its third
        // argument is fixed to false for this route.
        app.MapPost("/api/workflow/vnext/instances/{instanceId}/reconcile", async (HttpContext http, Dramenex.Auth.DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string instanceId, CancellationToken cancellationToken) =>
        {
            var authorized = Authorize(http, auth, "workflows.manage", instanceId);
            if (authorized.Error is not null) return authorized.Error;
            return await WriteAsync(http, async () =>
            {
                var snapshot = await store.ReconcileInstanceLifecycleAsync(authorized.Claims.AccountId, instanceId, false, cancellationToken);
                http.Response.Headers.ETag = snapshot.Instance.Etag;
                return Results.Json(snapshot, JsonOptions);
            });
        }).RequireAuthorization();
    }

    /// <summary>
    /// Registers the run and instance log, inspection and slug routes, under the same rules as
    /// MapLifecycleRoutes.
    /// </summary>
    private static void MapLogAndInspectionRoutes(WebApplication app)
    {
        // Run-scoped reads cannot pick their permission target until data is loaded. The caller is
        // authenticated, the run is looked up under that account, and only then is the check made.
        app.MapGet("/api/workflow/vnext/runs/{runId}/logs", async (HttpContext http, Dramenex.Auth.DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string runId, CancellationToken cancellationToken) =>
        {
            // The try also covers authentication and the source lookup. A missing run, a missing
            // source, or an exception accepted by IsInvalidDraftExecutionSource all answer
            // NotFound.
            try
            {
                // The claims resolved here are handed to Authorize below, so the caller is
                // identified once and reused.
                var (authenticationError, claims) = Authenticate(http, auth);
                if (authenticationError is not null) return authenticationError;
                var target = await store.GetRunAsync(claims.AccountId, runId, cancellationToken);
                // A run that the store does not return for this account answers 404 before any
                // permission is checked.
                if (target is null) return NotFound();
                // Only a kind exactly equal to "draft-snapshot" (ordinal, case-sensitive) loads an
                // execution source; for any other kind, source stays null.
                var source = target.ExecutionSourceKind == "draft-snapshot"
                    ? await store.GetExecutionSourceAsync(claims.AccountId, runId, cancellationToken)
                    : null;
                // With a draft source, the check targets source.DefinitionId and passes true with
                // its ProjectId and WorkspaceId; without one it targets the run id with false and
                // null scopes. Example: draft run r1 from definition d7 is checked as d7, while an
                // ordinary run r1 is checked as r1.
                var authorized = Authorize(
                    http,
                    auth,
                    "workflows.read",
                    source?.DefinitionId ?? runId,
                    source is not null,
                    source?.ProjectId,
                    source?.WorkspaceId,
                    claims);
                if (authorized.Error is not null) return authorized.Error;
                // ReadLogQuery(http) supplies the query the store uses to page this run's logs,
                // and the page is returned as the store built it.
                var page = await store.ListRunLogsAsync(authorized.Claims.AccountId, runId, ReadLogQuery(http), cancellationToken);
                return Results.Json(page, JsonOptions);
            }
            catch (WorkflowVNextNotFoundException) { return NotFound(); }
            catch (Exception exception) when (IsInvalidDraftExecutionSource(exception)) { return NotFound(); }
        }).ProducesProblem(StatusCodes.Status404NotFound).RequireAuthorization();

        // Appends one log entry to a run and answers 201 with the stored entry. Unlike the
        // lifecycle changes, no ETag header is set.
        app.MapPost("/api/workflow/vnext/runs/{runId}/logs", async (HttpContext http, Dramenex.Auth.DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string runId, CancellationToken cancellationToken) =>
        {
            // This first check uses "workflows.manage" on the run id. For draft-snapshot runs it
            // is repeated below against the source, and that second result replaces authorized, so
            // its Claims feed AppendLogAsync.
            var authorized = Authorize(http, auth, "workflows.manage", runId);
            if (authorized.Error is not null) return authorized.Error;
            return await WriteAsync(http, async () =>
            {
                // A missing run is thrown as WorkflowVNextNotFoundException into WriteAsync,
                // rather than returned as NotFound the way the read routes do it.
                var target = await store.GetRunAsync(authorized.Claims.AccountId, runId, cancellationToken) ?? throw new WorkflowVNextNotFoundException();
                if (target.ExecutionSourceKind == "draft-snapshot")
                {
                    WorkflowVNextExecutionSource source;
                    try
                    {
                        // The lookup sits in its own try so that a source rejected by
                        // IsInvalidDraftExecutionSource ends the request with NotFound. Any other
                        // exception continues out to WriteAsync.
                        source = await store.GetExecutionSourceAsync(authorized.Claims.AccountId, runId, cancellationToken);
                    }
                    catch (Exception exception) when (IsInvalidDraftExecutionSource(exception))
                    {
                        return NotFound();
                    }
                    // The re-check passes true, the source's project and workspace, and the claims
                    // already resolved, with the definition as its target instead of the run.
                    authorized = Authorize(
                        http,
                        auth,
                        "workflows.manage",
                        source.DefinitionId,
                        true,
                        source.ProjectId,
                        source.WorkspaceId,
                        authorized.Claims);
                    if (authorized.Error is not null) return authorized.Error;
                }
                // This route parses the body itself instead of calling ReadObjectAsync. The
                // JsonDocument's raw text is reparsed into a mutable JsonNode, and AsObject
                // requires the root to be a JSON object. The document is disposed when the
                // delegate ends.
                using var document = await System.Text.Json.JsonDocument.ParseAsync(http.Request.Body, cancellationToken: cancellationToken);
                var request = System.Text.Json.Nodes.JsonNode.Parse(document.RootElement.GetRawText())!.AsObject();
                // Missing fields fall back to defaults: level "information", message "", and
                // "log-node" for both source and eventKind. The optional ids, attemptNumber, dueAt
                // and applicationId become null. GetValue throws when a present field has another
                // JSON type, for example "attemptNumber":"2".
                var log = await store.AppendLogAsync(authorized.Claims.AccountId, runId, new WorkflowVNextLogWrite(
                    request["level"]?.GetValue<string>() ?? "information",
                    request["message"]?.GetValue<string>() ?? "",
                    request["fields"],
                    request["nodeId"]?.GetValue<string>(),
                    request["attemptId"]?.GetValue<string>(),
                    request["attemptNumber"]?.GetValue<int>(),
                    request["correlationId"]?.GetValue<string>(),
                    request["causationId"]?.GetValue<string>(),
                    request["source"]?.GetValue<string>() ?? "log-node",
                    request["eventKind"]?.GetValue<string>() ?? "log-node",
                    request["dueAt"]?.GetValue<long>(),
                    request["applicationId"]?.GetValue<string>()), cancellationToken);
                return Results.Json(log, JsonOptions, statusCode: StatusCodes.Status201Created);
            });
        }).RequireAuthorization();

        // Exports the run's whole log in one response, using the same authenticate, load, then
        // authorize sequence as the paged log read.
        app.MapGet("/api/workflow/vnext/runs/{runId}/logs/export", async (HttpContext http, Dramenex.Auth.DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string runId, CancellationToken cancellationToken) =>
        {
            try
            {
                var (authenticationError, claims) = Authenticate(http, auth);
                if (authenticationError is not null) return authenticationError;
                var target = await store.GetRunAsync(claims.AccountId, runId, cancellationToken);
                if (target is null) return NotFound();
                var source = target.ExecutionSourceKind == "draft-snapshot"
                    ? await store.GetExecutionSourceAsync(claims.AccountId, runId, cancellationToken)
                    : null;
                var authorized = Authorize(
                    http,
                    auth,
                    "workflows.read",
                    source?.DefinitionId ?? runId,
                    source is not null,
                    source?.ProjectId,
                    source?.WorkspaceId,
                    claims);
                if (authorized.Error is not null) return authorized.Error;
                // A missing or blank format becomes "json". Any other value is passed to the store
                // unchanged, and only "ndjson" in any letter case gets application/x-ndjson.
                // Example: format=NDJSON gives x-ndjson, while format=csv returns the store's
                // payload labelled application/json.
                var format = http.Request.Query["format"].ToString();
                if (string.IsNullOrWhiteSpace(format)) format = "json";
                var payload = await store.ExportRunLogsAsync(authorized.Claims.AccountId, runId, format, cancellationToken);
                return string.Equals(format, "ndjson", StringComparison.OrdinalIgnoreCase)
                    ? Results.Text(payload, "application/x-ndjson")
                    : Results.Text(payload, "application/json");
            }
            catch (WorkflowVNextNotFoundException) { return NotFound(); }
            catch (Exception exception) when (IsInvalidDraftExecutionSource(exception)) { return NotFound(); }
        }).ProducesProblem(StatusCodes.Status404NotFound).RequireAuthorization();

        // Run inspection uses the same draft-aware authorization as the log reads before it calls
        // InspectRunAsync.
        app.MapGet("/api/workflow/vnext/runs/{runId}/inspection", async (HttpContext http, Dramenex.Auth.DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string runId, CancellationToken cancellationToken) =>
        {
            try
            {
                var (authenticationError, claims) = Authenticate(http, auth);
                if (authenticationError is not null) return authenticationError;
                var target = await store.GetRunAsync(claims.AccountId, runId, cancellationToken);
                if (target is null) return NotFound();
                var source = target.ExecutionSourceKind == "draft-snapshot"
                    ? await store.GetExecutionSourceAsync(claims.AccountId, runId, cancellationToken)
                    : null;
                var authorized = Authorize(
                    http,
                    auth,
                    "workflows.read",
                    source?.DefinitionId ?? runId,
                    source is not null,
                    source?.ProjectId,
                    source?.WorkspaceId,
                    claims);
                if (authorized.Error is not null) return authorized.Error;
                var inspection = await store.InspectRunAsync(authorized.Claims.AccountId, runId, cancellationToken);
                return Results.Json(inspection, JsonOptions);
            }
            catch (WorkflowVNextNotFoundException) { return NotFound(); }
            catch (Exception exception) when (IsInvalidDraftExecutionSource(exception)) { return NotFound(); }
        }).ProducesProblem(StatusCodes.Status404NotFound).RequireAuthorization();

        // Instance log reads authorize against the instance id directly. The check sits outside
        // the try, so only the store's not-found exception is mapped to NotFound here.
        app.MapGet("/api/workflow/vnext/instances/{instanceId}/logs", async (HttpContext http, Dramenex.Auth.DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string instanceId, CancellationToken cancellationToken) =>
        {
            var authorized = Authorize(http, auth, "workflows.read", instanceId);
            if (authorized.Error is not null) return authorized.Error;
            try
            {
                var page = await store.ListInstanceLogsAsync(authorized.Claims.AccountId, instanceId, ReadLogQuery(http), cancellationToken);
                return Results.Json(page, JsonOptions);
            }
            catch (WorkflowVNextNotFoundException) { return NotFound(); }
        }).RequireAuthorization();

        // Follows the same pattern as the instance log route and returns InspectInstanceAsync's
        // result.
        app.MapGet("/api/workflow/vnext/instances/{instanceId}/inspection", async (HttpContext http, Dramenex.Auth.DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string instanceId, CancellationToken cancellationToken) =>
        {
            var authorized = Authorize(http, auth, "workflows.read", instanceId);
            if (authorized.Error is not null) return authorized.Error;
            try
            {
                var inspection = await store.InspectInstanceAsync(authorized.Claims.AccountId, instanceId, cancellationToken);
                return Results.Json(inspection, JsonOptions);
            }
            catch (WorkflowVNextNotFoundException) { return NotFound(); }
        }).RequireAuthorization();

        // Resolves a slug within the single workspace named by the workspaceId query value and
        // returns the Lookup part of the store's result.
        app.MapGet("/api/workflow/vnext/slugs/{slug}", async (HttpContext http, Dramenex.Auth.DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string slug, CancellationToken cancellationToken) =>
        {
            var queryValues = http.Request.Query["workspaceId"];
            // Only a lone workspaceId value is used; no value or repeated values collapse to "".
            // Example: ?workspaceId=a&workspaceId=b has Count 2, so "" is authorized and the
            // request then gets invalid_workspace, while no query at all gets missing_workspace.
            var workspaceId = queryValues.Count == 1 ? queryValues[0] ?? "" : "";
            // Authorization runs before the query checks, so a refused caller gets the
            // authorization error even when the query is malformed. The workspace id serves as
            // both the target and the workspace scope, with false and no project.
            var authorized = Authorize(http, auth, "workflows.read", workspaceId, false, null, workspaceId);
            if (authorized.Error is not null) return authorized.Error;
            if (queryValues.Count > 1) return Results.Json(new { error = "invalid_workspace" }, statusCode: StatusCodes.Status400BadRequest);
            if (string.IsNullOrWhiteSpace(workspaceId)) return Results.Json(new { error = "missing_workspace" }, statusCode: StatusCodes.Status400BadRequest);
            try
            {
                // The workspace is confirmed under the caller's account before the slug is
                // resolved within it.
                await store.RequireWorkspaceAsync(authorized.Claims.AccountId, workspaceId, cancellationToken);
                var result = await store.GetSlugStatusAsync(authorized.Claims.AccountId, workspaceId, slug, cancellationToken);
                // A null result means no match and answers 404. The catches below map validation
                // failures to 400 with their diagnostics, and an ambiguous slug to 409.
                return result is null ? NotFound() : Results.Json(result.Lookup, JsonOptions);
            }
            catch (WorkflowVNextNotFoundException) { return NotFound(); }
            catch (WorkflowVNextValidationException exception) { return Results.Json(new { error = "workflow_vnext_invalid", diagnostics = exception.Diagnostics }, statusCode: StatusCodes.Status400BadRequest); }
            catch (WorkflowVNextSlugAmbiguousException) { return Results.Json(new { error = "ambiguous_slug" }, statusCode: StatusCodes.Status409Conflict); }
        }).RequireAuthorization();

        // Takes every step of the slug route above but returns result.Status instead of
        // result.Lookup, so a change to either route should be mirrored in the other.
        app.MapGet("/api/workflow/vnext/slugs/{slug}/status", async (HttpContext http, Dramenex.Auth.DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string slug, CancellationToken cancellationToken) =>
        {
            var queryValues = http.Request.Query["workspaceId"];
            var workspaceId = queryValues.Count == 1 ? queryValues[0] ?? "" : "";
            var authorized = Authorize(http, auth, "workflows.read", workspaceId, false, null, workspaceId);
            if (authorized.Error is not null) return authorized.Error;
            if (queryValues.Count > 1) return Results.Json(new { error = "invalid_workspace" }, statusCode: StatusCodes.Status400BadRequest);
            if (string.IsNullOrWhiteSpace(workspaceId)) return Results.Json(new { error = "missing_workspace" }, statusCode: StatusCodes.Status400BadRequest);
            try
            {
                await store.RequireWorkspaceAsync(authorized.Claims.AccountId, workspaceId, cancellationToken);
                var result = await store.GetSlugStatusAsync(authorized.Claims.AccountId, workspaceId, slug, cancellationToken);
                return result is null ? NotFound() : Results.Json(result.Status, JsonOptions);
            }
            catch (WorkflowVNextNotFoundException) { return NotFound(); }
            catch (WorkflowVNextValidationException exception) { return Results.Json(new { error = "workflow_vnext_invalid", diagnostics = exception.Diagnostics }, statusCode: StatusCodes.Status400BadRequest); }
            catch (WorkflowVNextSlugAmbiguousException) { return Results.Json(new { error = "ambiguous_slug" }, statusCode: StatusCodes.Status409Conflict); }
        }).RequireAuthorization();
    }
}
