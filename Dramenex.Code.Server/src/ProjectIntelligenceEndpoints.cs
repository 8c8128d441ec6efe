/*
 * Maps the project intelligence HTTP API onto the web application and turns each request into one
 * call on a store or grant service. Project routes authorize the caller against the route's
 * projectId with a "projects.read" or "projects.manage" scope. Session routes instead validate a
 * device bearer token and forward an execution or read grant header for the service to check. Most
 * handlers follow the same order: cap the body size, authenticate, deserialize JSON, call the
 * service, then map the returned or thrown code to an HTTP status. After a successful write that
 * is not an idempotent replay, the handler publishes an account invalidation event, and any
 * failure there is only logged.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Dramenex.Auth;
using Dramenex.Contracts.ProjectIntelligence;
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace Dramenex.Code.Server;

internal static partial class ProjectIntelligenceEndpoints
{
    /// <summary>
    /// Runs the eight Map*Routes registrations first, then maps every project and session
    /// intelligence route below on the same app. Each handler resolves its services by parameter
    /// injection and runs once per request, so nothing is shared between requests except those
    /// injected services.
    /// </summary>
    public static void MapRoutes(WebApplication app)
    {
        MapPublicationPreparationRoutes(app);
        MapSourceCaptureRoutes(app);
        MapSourceAnalysisRoutes(app);
        MapMarkdownArtifactRoutes(app);
        MapDecisionCaptureRoutes(app);
        MapReleaseCaptureRoutes(app);
        MapWorkbenchRetryRoutes(app);
        MapProcessRoutes(app);

        // Publishes a whole intelligence manifest. The body carries the manifest and an
        // idempotency key, so a client can retry the same write and get the stored outcome back
        // instead of a second publication.
        app.MapPost("/v1/projects/{projectId}/intelligence/publications",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligencePublicationService publications,
                string projectId,
                CancellationToken cancellationToken) =>
            {
                // Authorize returns the acting principal plus an error result. When the error
                // result is non-null it is returned unchanged, so every later step can assume
                // actor is authorized for this projectId with the "projects.manage" scope.
                var (actor, unauthorized) = Authorize(http, auth, projectId, "projects.manage");
                if (unauthorized != null)
                {
                    return unauthorized;
                }

                // 96 * 1024 = 98,304 bytes. ContentLength is a nullable long, and a null value
                // compares false here, so a body sent without a Content-Length passes this check
                // and is bounded only by the server limit set below.
                if (http.Request.ContentLength > 96 * 1024)
                {
                    return Results.Json(new { error = "request_too_large" }, statusCode: StatusCodes.Status413PayloadTooLarge);
                }
                // Lowers the server's own body cap so that a chunked or undeclared body also stops
                // at 98,304 bytes. The feature is read-only once the body has started being read,
                // and in that case the cap is left as it was.
                var bodyLimit = http.Features.Get<IHttpMaxRequestBodySizeFeature>();
                if (bodyLimit is not null && !bodyLimit.IsReadOnly)
                {
                    bodyLimit.MaxRequestBodySize = 96 * 1024;
                }

                ProjectIntelligencePublicationWriteBody? body;
                try
                {
                    // A body that is empty or not valid JSON throws JsonException and becomes a
                    // 400. The literal JSON null yields a null body, which the identity check
                    // below then rejects.
                    body = await JsonSerializer.DeserializeAsync<ProjectIntelligencePublicationWriteBody>(
                        http.Request.Body,
                        JsonOptions,
                        cancellationToken);
                }
                catch (JsonException)
                {
                    return Results.Json(new { error = "invalid_json" }, statusCode: StatusCodes.Status400BadRequest);
                }

                // Rejects the write unless the manifest scope names both the route's project and
                // the caller's own account, with ordinal (case-sensitive) comparison, and the
                // idempotency key holds a non-blank value. For example, a manifest scoped to a
                // different account under the same project URL gets publication_identity_mismatch.
                if (body?.Manifest?.Scope is null
                    || !string.Equals(body.Manifest.Scope.ProjectId, projectId, StringComparison.Ordinal)
                    || !string.Equals(body.Manifest.Scope.AccountId, actor.AccountId, StringComparison.Ordinal)
                    || string.IsNullOrWhiteSpace(body.IdempotencyKey))
                {
                    return Results.Json(new { error = "publication_identity_mismatch" }, statusCode: StatusCodes.Status400BadRequest);
                }

                // The publication service receives the validated manifest and key. Its result
                // reports success, whether this was a replay of an earlier identical request, and
                // a code on failure.
                var result = await publications.PublishAsync(
                    actor,
                    body.Manifest,
                    body.IdempotencyKey,
                    cancellationToken);
                if (result.Ok)
                {
                    // A replayed publication changed nothing new, so no invalidation is sent for
                    // it. Only the first successful write under an idempotency key notifies
                    // listeners.
                    if (!result.Replayed)
                    {
                        try
                        {
                            // Looks up ControlEventPublisher from request services instead of
                            // taking it as a handler parameter. Because the lookup sits inside the
                            // try block, a failed resolution is logged like any other invalidation
                            // failure.
                            var invalidations = http.RequestServices.GetRequiredService<ControlEventPublisher>();
                            // Publishes a "project-intelligence" invalidation for the caller's
                            // account, carrying the project, manifest id and new revision. The
                            // publication is already committed at this point, so the response
                            // stays 200 even if this call fails.
                            await invalidations.InvalidateAccountAsync(
                                actor.AccountId,
                                "project-intelligence",
                                new { projectId, manifestId = result.Manifest?.ManifestId, revision = result.Revision },
                                cancellationToken);
                        }
                        catch (OperationCanceledException ex)
                        {
                            // A canceled request after the commit only earns a debug entry, since
                            // the write itself succeeded. This catch must precede the general
                            // Exception catch because it is the more specific type.
                            var loggerFactory = http.RequestServices.GetService<ILoggerFactory>();
                            loggerFactory?.CreateLogger("ProjectIntelligenceEndpoints")
                                .LogDebug(ex, "Project intelligence invalidation was canceled after publication {ProjectId}", projectId);
                        }
                        catch (Exception ex)
                        {
                            // Any other invalidation failure is logged as a warning and swallowed.
                            // The client still receives the successful publication result.
                            var loggerFactory = http.RequestServices.GetService<ILoggerFactory>();
                            loggerFactory?.CreateLogger("ProjectIntelligenceEndpoints")
                                .LogWarning(ex, "Project intelligence invalidation failed for {ProjectId}", projectId);
                        }
                    }

                    return Results.Json(result, JsonOptions, statusCode: StatusCodes.Status200OK);
                }

                // Maps service failure codes to statuses: project_not_found gives 404;
                // revision_conflict and idempotency_key_reused give 409; any other code gives 400.
                // The full result object is returned as the body, so clients can read the code.
                var status = result.Code switch
                {
                    "project_not_found" => StatusCodes.Status404NotFound,
                    "revision_conflict" or "idempotency_key_reused" => StatusCodes.Status409Conflict,
                    _ => StatusCodes.Status400BadRequest
                };
                return Results.Json(result, JsonOptions, statusCode: status);
            });

        // Reads the current manifest for one manifestId with the "projects.read" scope. A null
        // from the service becomes a bare 404 with no JSON body.
        app.MapGet("/v1/projects/{projectId}/intelligence/publications/{manifestId}",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligencePublicationService publications,
                string projectId,
                string manifestId,
                CancellationToken cancellationToken) =>
            {
                var (actor, unauthorized) = Authorize(http, auth, projectId, "projects.read");
                if (unauthorized != null)
                {
                    return unauthorized;
                }

                var manifest = await publications.GetCurrentAsync(actor, projectId, manifestId, cancellationToken);
                return manifest is null
                    ? Results.NotFound()
                    : Results.Json(manifest, JsonOptions, statusCode: StatusCodes.Status200OK);
            });

        // Lists records for the project, optionally filtered by kind, with keyset paging through
        // the afterRecordId cursor.
        app.MapGet("/v1/projects/{projectId}/intelligence/records",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceStore store,
                string projectId,
                CancellationToken cancellationToken) =>
            {
                var (actor, unauthorized) = Authorize(http, auth, projectId, "projects.read");
                if (unauthorized != null)
                {
                    return unauthorized;
                }

                // A missing kind query value reads as an empty string. It is passed to the store
                // as null, which means no filter.
                var kind = http.Request.Query["kind"].ToString();
                // A missing or non-numeric limit falls back to 100. The value is clamped to 1..200
                // later, so limit=500 lists 200 records and limit=0 or limit=-3 lists 1.
                var limit = int.TryParse(http.Request.Query["limit"], out var parsedLimit) ? parsedLimit : 100;
                var after = http.Request.Query["afterRecordId"].ToString();
                // The cursor must be at most 200 characters long and contain no control
                // characters. It is accepted only together with a kind, because next-page cursors
                // are only ever issued for kind-filtered listings.
                if (after.Length > 200
                    || after.Any(char.IsControl)
                    || (after.Length > 0 && string.IsNullOrWhiteSpace(kind)))
                {
                    return Results.BadRequest(new { error = "invalid_record_cursor" });
                }
                // The cursor argument comes after cancellationToken in this call. An empty
                // afterRecordId becomes null, meaning the listing starts from the beginning.
                var records = await store.ListAsync(
                    actor,
                    projectId,
                    string.IsNullOrWhiteSpace(kind) ? null : kind,
                    Math.Clamp(limit, 1, 200),
                    cancellationToken,
                    string.IsNullOrEmpty(after) ? null : after);
                // The store returns null when the project is not visible to the actor, and that
                // becomes a 404.
                return records is null
                    ? Results.NotFound()
                    : Results.Json(new
                    {
                        records,
                        nextAfterRecordId = records.Count == Math.Clamp(limit, 1, 200)
                            && !string.IsNullOrWhiteSpace(kind)
                            ? records[^1].RecordId
                            : null as string
                    }, JsonOptions, statusCode: StatusCodes.Status200OK);
            });

        // Returns the current context snapshot for a session, seen from a client with project read
        // access. sessionId has no route segment, so the framework binds it from the query string,
        // and because it is non-nullable a request without it is rejected before the handler runs.
        app.MapGet("/v1/projects/{projectId}/intelligence/current-context",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceSessionExecutionGrantService grants,
                IDbContextFactory<CellDbContext> contextFactory,
                WorkflowRuntimeOptions runtimeOptions,
                string projectId,
                string sessionId,
                CancellationToken cancellationToken) =>
            {
                var (actor, unauthorized) = Authorize(http, auth, projectId, "projects.read");
                if (unauthorized != null)
                {
                    return unauthorized;
                }

                // workspaceId is optional. When it is blank, no workspace scope is resolved and
                // projectScope stays null.
                var workspaceId = http.Request.Query["workspaceId"].ToString();
                ProjectIntelligenceScope? projectScope = null;
                if (!string.IsNullOrWhiteSpace(workspaceId))
                {
                    // Resolves the workspace against the local home directory and the caller's
                    // account. A null result means the workspace could not be resolved at all, and
                    // that is rejected as invalid_workspace_scope.
                    var workspaceScope = await ProjectIntelligenceWorkspaceScopeResolver.ResolveLocalWorkspaceAsync(
                        contextFactory,
                        runtimeOptions.HomeDir,
                        actor.AccountId,
                        projectId,
                        workspaceId,
                        cancellationToken).ConfigureAwait(false);
                    if (workspaceScope is null)
                    {
                        return Results.Json(
                            new { error = "invalid_workspace_scope" },
                            statusCode: StatusCodes.Status400BadRequest);
                    }

                    // A workspace that exists but is not local falls back to no project scope
                    // instead of failing. The workspaceId itself is still passed on to the grant
                    // service below.
                    if (workspaceScope.Code == "workspace_not_local")
                    {
                        projectScope = null;
                    }
                    else if (!workspaceScope.Ok)
                    {
                        // Any other non-Ok resolution is returned as a 400 carrying the resolver's
                        // own code as the error.
                        return Results.Json(
                            new { error = workspaceScope.Code },
                            statusCode: StatusCodes.Status400BadRequest);
                    }
                    else
                    {
                        // On success the resolver guarantees a Workspace, so its Scope narrows the
                        // context to that workspace.
                        projectScope = workspaceScope.Workspace!.Scope;
                    }
                }

                // The execution grant header is forwarded as-is. When the header is absent,
                // StringValues.ToString() yields an empty string, and the service decides what
                // that means.
                var result = await grants.GetClientCurrentContextAsync(
                    actor,
                    projectId,
                    projectScope,
                    string.IsNullOrWhiteSpace(workspaceId) ? null : workspaceId,
                    sessionId,
                    http.Request.Headers["X-Dramenex-Project-Intelligence-Execution-Grant"].ToString(),
                    cancellationToken);
                if (result.Ok)
                {
                    return Results.Json(result.Snapshot, JsonOptions, statusCode: StatusCodes.Status200OK);
                }

                // Mapping: project_not_found and current_context_unavailable give 404,
                // snapshot_too_large gives 413 and invalid_project_scope gives 400. Any other code
                // gives 503, since it is treated as a temporary failure. The body always uses the
                // error "current_context_unavailable" with the specific code as reason.
                var status = result.Code switch
                {
                    "project_not_found" or "current_context_unavailable" => StatusCodes.Status404NotFound,
                    "snapshot_too_large" => StatusCodes.Status413PayloadTooLarge,
                    "invalid_project_scope" => StatusCodes.Status400BadRequest,
                    _ => StatusCodes.Status503ServiceUnavailable
                };
                return Results.Json(
                    new { error = "current_context_unavailable", reason = result.Code },
                    JsonOptions,
                    statusCode: status);
            });

        // Issues a read grant for this project. The route asks only for "projects.read" because
        // the grant confers read access.
        app.MapPost("/v1/projects/{projectId}/intelligence/mcp-read-grants",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceReadGrantService grants,
                string projectId,
                CancellationToken cancellationToken) =>
            {
                var (actor, unauthorized) = Authorize(http, auth, projectId, "projects.read");
                if (unauthorized is not null)
                {
                    return unauthorized;
                }

                IssueProjectIntelligenceReadGrantRequest? request;
                try
                {
                    request = await JsonSerializer.DeserializeAsync<IssueProjectIntelligenceReadGrantRequest>(
                        http.Request.Body,
                        JsonOptions,
                        cancellationToken);
                }
                catch (JsonException)
                {
                    return Results.Json(new { error = "invalid_json" }, statusCode: StatusCodes.Status400BadRequest);
                }

                // Valid JSON that is just null deserializes to a null request and gets the same
                // invalid_json error as malformed input.
                if (request is null)
                {
                    return Results.Json(new { error = "invalid_json" }, statusCode: StatusCodes.Status400BadRequest);
                }

                try
                {
                    // The grant service signals refusals by throwing
                    // ProjectIntelligenceReadGrantException instead of returning a result code, so
                    // the mapping happens in the catch below.
                    var issued = await grants.IssueAsync(actor, projectId, request, cancellationToken);
                    return Results.Json(issued, JsonOptions, statusCode: StatusCodes.Status200OK);
                }
                catch (ProjectIntelligenceReadGrantException ex)
                {
                    // Only client_principal_required becomes 403; every other grant refusal
                    // becomes 400. The exception message is passed through to the client alongside
                    // the code.
                    var status = ex.Code == "client_principal_required" ? StatusCodes.Status403Forbidden : StatusCodes.Status400BadRequest;
                    return Results.Json(new { error = ex.Code, message = ex.Message }, JsonOptions, statusCode: status);
                }
            });

        // Revokes a read grant. The route's projectId is used for the authorization check, and
        // revocation is keyed by the actor and grantId.
        app.MapDelete("/v1/projects/{projectId}/intelligence/mcp-read-grants/{grantId}",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceReadGrantService grants,
                string projectId,
                string grantId,
                CancellationToken cancellationToken) =>
            {
                var (actor, unauthorized) = Authorize(http, auth, projectId, "projects.read");
                if (unauthorized is not null)
                {
                    return unauthorized;
                }

                try
                {
                    await grants.RevokeAsync(actor, grantId, cancellationToken);
                    return Results.Ok(new { ok = true });
                }
                catch (ProjectIntelligenceReadGrantException ex)
                {
                    // grant_not_found gives 404; other refusal codes give 400. Success returns
                    // {"ok": true}.
                    var status = ex.Code == "grant_not_found" ? StatusCodes.Status404NotFound : StatusCodes.Status400BadRequest;
                    return Results.Json(new { error = ex.Code, message = ex.Message }, JsonOptions, statusCode: status);
                }
            });

        // Returns the project's progress snapshot. The status mapping matches the client
        // current-context route, with "progress_unavailable" as the error and the service code as
        // reason.
        app.MapGet("/v1/projects/{projectId}/intelligence/progress",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceStore store,
                string projectId,
                CancellationToken cancellationToken) =>
            {
                var (actor, unauthorized) = Authorize(http, auth, projectId, "projects.read");
                if (unauthorized != null)
                {
                    return unauthorized;
                }

                var result = await store.GetProgressAsync(actor, projectId, cancellationToken);
                if (result.Ok)
                {
                    return Results.Json(result.Snapshot, JsonOptions, statusCode: StatusCodes.Status200OK);
                }

                var status = result.Code switch
                {
                    "project_not_found" => StatusCodes.Status404NotFound,
                    "snapshot_too_large" => StatusCodes.Status413PayloadTooLarge,
                    "invalid_project_scope" => StatusCodes.Status400BadRequest,
                    _ => StatusCodes.Status503ServiceUnavailable
                };
                return Results.Json(
                    new { error = "progress_unavailable", reason = result.Code },
                    JsonOptions,
                    statusCode: status);
            });

        // Issues a session execution grant, which lets a session act on a selected work item.
        // Unlike most project routes, the body cap is applied here before authorization, so an
        // oversized request is refused without checking credentials first.
        app.MapPost("/v1/projects/{projectId}/intelligence/session-execution-grants",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceSessionExecutionGrantService grants,
                string projectId,
                CancellationToken cancellationToken) =>
            {
                // LimitRequestBody returns a non-null result when the request is refused for size.
                // 16 * 1024 = 16,384 bytes.
                var bodyLimitResult = LimitRequestBody(http, 16 * 1024);
                if (bodyLimitResult is not null)
                {
                    return bodyLimitResult;
                }

                var (actor, unauthorized) = Authorize(http, auth, projectId, "projects.manage");
                if (unauthorized is not null)
                {
                    return unauthorized;
                }

                IssueProjectIntelligenceSessionExecutionGrantRequest? request;
                try
                {
                    // Grant requests are read with SessionGrantJsonOptions rather than
                    // JsonOptions, while responses are still written with JsonOptions.
                    request = await JsonSerializer.DeserializeAsync<IssueProjectIntelligenceSessionExecutionGrantRequest>(
                        http.Request.Body,
                        SessionGrantJsonOptions,
                        cancellationToken);
                }
                catch (JsonException)
                {
                    return Results.Json(new { error = "invalid_json" }, statusCode: StatusCodes.Status400BadRequest);
                }

                if (request is null)
                {
                    return Results.Json(new { error = "invalid_json" }, statusCode: StatusCodes.Status400BadRequest);
                }

                try
                {
                    var issued = await grants.IssueAsync(actor, projectId, request, cancellationToken);
                    return Results.Json(issued, JsonOptions, statusCode: StatusCodes.Status200OK);
                }
                catch (ProjectIntelligenceSessionExecutionGrantException ex)
                {
                    // Mapping: project_not_found, selected_work_item_not_current and
                    // work_item_not_found give 404; grant_supersession_conflict and
                    // active_grant_invariant_violation give 409; client_principal_required gives
                    // 403; any other code gives 400.
                    var status = ex.Code is "project_not_found"
                        or "selected_work_item_not_current"
                        or "work_item_not_found"
                        ? StatusCodes.Status404NotFound
                        : ex.Code is "grant_supersession_conflict" or "active_grant_invariant_violation"
                            ? StatusCodes.Status409Conflict
                            : ex.Code == "client_principal_required"
                                ? StatusCodes.Status403Forbidden
                                : StatusCodes.Status400BadRequest;
                    return Results.Json(new { error = ex.Code, message = ex.Message }, JsonOptions, statusCode: status);
                }
                catch (AccountAuthorizationException ex)
                {
                    return Results.Json(new { error = ex.Code, message = ex.Message }, JsonOptions, statusCode: StatusCodes.Status403Forbidden);
                }
            });

        // Looks up the active execution grant for a session. sessionId is required from the query
        // string, while workspaceId and executionEnvironmentId are optional and sent to the
        // service as empty strings when missing.
        app.MapGet("/v1/projects/{projectId}/intelligence/session-execution-grants/current",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceSessionExecutionGrantService grants,
                string projectId,
                string sessionId,
                string? workspaceId,
                string? executionEnvironmentId,
                CancellationToken cancellationToken) =>
            {
                var (actor, unauthorized) = Authorize(http, auth, projectId, "projects.manage");
                if (unauthorized is not null)
                {
                    return unauthorized;
                }

                try
                {
                    var snapshot = await grants.GetCurrentGrantAsync(
                        actor,
                        projectId,
                        sessionId ?? string.Empty,
                        workspaceId ?? string.Empty,
                        executionEnvironmentId ?? string.Empty,
                        cancellationToken);
                    // When there is no current grant, the response is 200 with the literal JSON
                    // body null rather than a 404, so "no grant" can be told apart from an error.
                    return snapshot is null
                        ? Results.Content("null", "application/json")
                        : Results.Json(snapshot, JsonOptions, statusCode: StatusCodes.Status200OK);
                }
                catch (ProjectIntelligenceSessionExecutionGrantException ex)
                {
                    // Mapping: project_not_found and session_scope_mismatch give 404,
                    // project_intelligence_disabled gives 400, and any other code gives 409.
                    var status = ex.Code is "project_not_found" or "session_scope_mismatch"
                        ? StatusCodes.Status404NotFound
                        : ex.Code == "project_intelligence_disabled"
                            ? StatusCodes.Status400BadRequest
                            : StatusCodes.Status409Conflict;
                    return Results.Json(new { error = ex.Code, message = ex.Message }, JsonOptions, statusCode: status);
                }
                catch (AccountAuthorizationException ex)
                {
                    return Results.Json(new { error = ex.Code, message = ex.Message }, JsonOptions, statusCode: StatusCodes.Status403Forbidden);
                }
            });

        // Revokes a session execution grant. Every grant exception here is reported as 404
        // regardless of its code.
        app.MapDelete("/v1/projects/{projectId}/intelligence/session-execution-grants/{grantId}",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceSessionExecutionGrantService grants,
                string projectId,
                string grantId,
                CancellationToken cancellationToken) =>
            {
                var (actor, unauthorized) = Authorize(http, auth, projectId, "projects.manage");
                if (unauthorized is not null)
                {
                    return unauthorized;
                }

                try
                {
                    await grants.RevokeAsync(actor, projectId, grantId, cancellationToken);
                    return Results.Ok(new { ok = true });
                }
                catch (ProjectIntelligenceSessionExecutionGrantException ex)
                {
                    return Results.Json(new { error = ex.Code, message = ex.Message }, JsonOptions, statusCode: StatusCodes.Status404NotFound);
                }
            });

        // Lets a machine running a session update the status of its selected work item. The caller
        // authenticates with a device bearer token plus the execution grant header instead of a
        // project scope.
        app.MapPost("/v1/sessions/{sessionId}/project-intelligence/work-item-status",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceSessionExecutionGrantService grants,
                string sessionId,
                CancellationToken cancellationToken) =>
            {
                // The 16,384-byte cap is applied before the bearer is validated.
                var bodyLimitResult = LimitRequestBody(http, 16 * 1024);
                if (bodyLimitResult is not null)
                {
                    return bodyLimitResult;
                }

                DeviceAuthClaims machine;
                try
                {
                    // Validates the Authorization header directly. A DeviceAuthException becomes
                    // 401 carrying the exception's code and message.
                    machine = auth.ValidateBearer(http.Request.Headers.Authorization.ToString());
                }
                catch (DeviceAuthException ex)
                {
                    return Results.Json(new { error = ex.Code, message = ex.Message }, JsonOptions, statusCode: StatusCodes.Status401Unauthorized);
                }

                ProjectIntelligenceSessionExecutionStatusRequest? request;
                try
                {
                    request = await JsonSerializer.DeserializeAsync<ProjectIntelligenceSessionExecutionStatusRequest>(
                        http.Request.Body,
                        SessionGrantJsonOptions,
                        cancellationToken);
                }
                catch (JsonException)
                {
                    return Results.Json(new { error = "invalid_json" }, statusCode: StatusCodes.Status400BadRequest);
                }

                if (request is null)
                {
                    return Results.Json(new { error = "invalid_json" }, statusCode: StatusCodes.Status400BadRequest);
                }

                try
                {
                    // The grant token ties the request to a grant issued for this session. An
                    // absent header is passed on as an empty string.
                    var grantToken = http.Request.Headers["X-Dramenex-Project-Intelligence-Execution-Grant"].ToString();
                    var result = await grants.SetSelectedWorkItemStatusAsync(
                        machine,
                        grantToken,
                        sessionId,
                        request,
                        cancellationToken);
                    // An Ok result whose code is "accepted" triggers a session-level invalidation.
                    // Ok results with any other code return 200 with nothing published.
                    if (result.Ok)
                    {
                        if (result.Code == "accepted")
                        {
                            await InvalidateSessionProjectIntelligenceAsync(
                                http,
                                machine.AccountId,
                                sessionId,
                                result.Code,
                                result.Revision,
                                cancellationToken);
                        }

                        return Results.Json(result, JsonOptions, statusCode: StatusCodes.Status200OK);
                    }

                    // A non-Ok result maps revision_conflict to 409 and every other code to 400,
                    // with the full result as the body.
                    var status = result.Code == "revision_conflict"
                        ? StatusCodes.Status409Conflict
                        : StatusCodes.Status400BadRequest;
                    return Results.Json(result, JsonOptions, statusCode: status);
                }
                catch (ProjectIntelligenceSessionExecutionGrantException ex)
                {
                    // Mapping: grant_not_found, selected_work_item_not_current and
                    // work_item_not_found give 404; grant_revoked, grant_expired, issuer_revoked
                    // and issuer_projects_manage_revoked give 403; project_intelligence_disabled
                    // gives 400; trusted_machine_principal_required gives 403; any other code
                    // gives 409. For example, grant_expired yields 403.
                    var status = ex.Code is "grant_not_found"
                        or "selected_work_item_not_current"
                        or "work_item_not_found"
                        ? StatusCodes.Status404NotFound
                        : ex.Code is "grant_revoked"
                            or "grant_expired"
                            or "issuer_revoked"
                            or "issuer_projects_manage_revoked"
                            ? StatusCodes.Status403Forbidden
                            : ex.Code == "project_intelligence_disabled"
                                ? StatusCodes.Status400BadRequest
                                : ex.Code == "trusted_machine_principal_required"
                                    ? StatusCodes.Status403Forbidden
                                    : StatusCodes.Status409Conflict;
                    return Results.Json(new { error = ex.Code, message = ex.Message }, JsonOptions, statusCode: status);
                }
            });

        // Marks the selected work item complete, with a 64 * 1024 = 65,536-byte body cap. Every
        // result from the service is returned with 200, accepted or not, and only thrown grant
        // exceptions produce error statuses, through SessionGrantError.
        app.MapPost("/v1/sessions/{sessionId}/project-intelligence/work-item-complete",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceSessionExecutionGrantService grants,
                string sessionId,
                CancellationToken cancellationToken) =>
            {
                var bodyLimitResult = LimitRequestBody(http, 64 * 1024);
                if (bodyLimitResult is not null)
                {
                    return bodyLimitResult;
                }

                // ValidateMachineBearer returns the machine claims together with an error result.
                // A non-null error result is returned unchanged.
                var (machine, unauthorized) = ValidateMachineBearer(http, auth);
                if (unauthorized is not null)
                {
                    return unauthorized;
                }

                ProjectIntelligenceCompleteWorkItemRequest? request;
                try
                {
                    request = await JsonSerializer.DeserializeAsync<ProjectIntelligenceCompleteWorkItemRequest>(
                        http.Request.Body,
                        SessionGrantJsonOptions,
                        cancellationToken);
                }
                catch (JsonException)
                {
                    return Results.Json(new { error = "invalid_json" }, statusCode: StatusCodes.Status400BadRequest);
                }

                if (request is null)
                {
                    return Results.Json(new { error = "invalid_json" }, statusCode: StatusCodes.Status400BadRequest);
                }

                try
                {
                    var result = await grants.CompleteSelectedWorkItemAsync(
                        machine,
                        http.Request.Headers["X-Dramenex-Project-Intelligence-Execution-Grant"].ToString(),
                        sessionId,
                        request,
                        cancellationToken);
                    // Only an Ok result with the "accepted" code triggers the session
                    // invalidation.
                    if (result.Ok && result.Code == "accepted")
                    {
                        await InvalidateSessionProjectIntelligenceAsync(
                            http,
                            machine.AccountId,
                            sessionId,
                            result.Code,
                            result.Revision,
                            cancellationToken);
                    }

                    return Results.Json(result, JsonOptions, statusCode: StatusCodes.Status200OK);
                }
                catch (ProjectIntelligenceSessionExecutionGrantException ex)
                {
                    return SessionGrantError(ex);
                }
            });

        // Reads the work item currently selected for the session. It has no body, so no size cap
        // is applied, and the machine bearer plus the grant header are the only inputs beyond the
        // route.
        app.MapGet("/v1/sessions/{sessionId}/project-intelligence/selected-work-item",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceSessionExecutionGrantService grants,
                string sessionId,
                CancellationToken cancellationToken) =>
            {
                var (machine, unauthorized) = ValidateMachineBearer(http, auth);
                if (unauthorized is not null)
                {
                    return unauthorized;
                }

                try
                {
                    var snapshot = await grants.ReadSelectedWorkItemAsync(
                        machine,
                        http.Request.Headers["X-Dramenex-Project-Intelligence-Execution-Grant"].ToString(),
                        sessionId,
                        cancellationToken);
                    return Results.Json(snapshot, JsonOptions, statusCode: StatusCodes.Status200OK);
                }
                catch (ProjectIntelligenceSessionExecutionGrantException ex)
                {
                    return SessionGrantError(ex);
                }
            });

        // Persists a quick work item from the session under a 24 * 1024 = 24,576-byte cap. The
        // flow matches work-item-complete: every returned result gives 200, and thrown grant
        // exceptions are mapped by SessionGrantError.
        app.MapPost("/v1/sessions/{sessionId}/project-intelligence/quick-work-item",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceSessionExecutionGrantService grants,
                string sessionId,
                CancellationToken cancellationToken) =>
            {
                var bodyLimitResult = LimitRequestBody(http, 24 * 1024);
                if (bodyLimitResult is not null)
                {
                    return bodyLimitResult;
                }

                var (machine, unauthorized) = ValidateMachineBearer(http, auth);
                if (unauthorized is not null)
                {
                    return unauthorized;
                }

                ProjectIntelligenceQuickWorkItemRequest? request;
                try
                {
                    request = await JsonSerializer.DeserializeAsync<ProjectIntelligenceQuickWorkItemRequest>(
                        http.Request.Body,
                        SessionGrantJsonOptions,
                        cancellationToken);
                }
                catch (JsonException)
                {
                    return Results.Json(new { error = "invalid_json" }, statusCode: StatusCodes.Status400BadRequest);
                }

                if (request is null)
                {
                    return Results.Json(new { error = "invalid_json" }, statusCode: StatusCodes.Status400BadRequest);
                }

                try
                {
                    var result = await grants.PersistQuickWorkItemAsync(
                        machine,
                        http.Request.Headers["X-Dramenex-Project-Intelligence-Execution-Grant"].ToString(),
                        sessionId,
                        request,
                        cancellationToken);
                    // Invalidation follows only an accepted, Ok result, with the revision the
                    // service reports.
                    if (result.Ok && result.Code == "accepted")
                    {
                        await InvalidateSessionProjectIntelligenceAsync(
                            http,
                            machine.AccountId,
                            sessionId,
                            result.Code,
                            result.Revision,
                            cancellationToken);
                    }

                    return Results.Json(result, JsonOptions, statusCode: StatusCodes.Status200OK);
                }
                catch (ProjectIntelligenceSessionExecutionGrantException ex)
                {
                    return SessionGrantError(ex);
                }
            });

        app.MapPost("/v1/sessions/{sessionId}/project-intelligence/todos",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceSessionExecutionGrantService grants,
                string sessionId,
                CancellationToken cancellationToken) =>
            {
                var bodyLimitResult = LimitRequestBody(http, 512 * 1024);
                if (bodyLimitResult is not null)
                {
                    return bodyLimitResult;
                }

                var (machine, unauthorized) = ValidateMachineBearer(http, auth);
                if (unauthorized is not null)
                {
                    return unauthorized;
                }

                ProjectIntelligenceTodoSnapshotRequest? request;
                try
                {
                    request = await JsonSerializer.DeserializeAsync<ProjectIntelligenceTodoSnapshotRequest>(
                        http.Request.Body,
                        SessionGrantJsonOptions,
                        cancellationToken);
                }
                catch (JsonException)
                {
                    return Results.Json(new { error = "invalid_json" }, statusCode: StatusCodes.Status400BadRequest);
                }

                if (request is null)
                {
                    return Results.Json(new { error = "invalid_json" }, statusCode: StatusCodes.Status400BadRequest);
                }

                try
                {
                    var result = await grants.PersistTodoSnapshotAsync(
                        machine,
                        http.Request.Headers["X-Dramenex-Project-Intelligence-Execution-Grant"].ToString(),
                        sessionId,
                        request,
                        cancellationToken);
                    // As with the other session writes, only an accepted, Ok result publishes an
                    // invalidation.
                    if (result.Ok && result.Code == "accepted")
                    {
                        await InvalidateSessionProjectIntelligenceAsync(
                            http,
                            machine.AccountId,
                            sessionId,
                            result.Code,
                            result.Revision,
                            cancellationToken);
                    }

                    return Results.Json(result, JsonOptions, statusCode: StatusCodes.Status200OK);
                }
                catch (ProjectIntelligenceSessionExecutionGrantException ex)
                {
                    return SessionGrantError(ex);
                }
            });

        // Persists the session's standing goal under a 24,576-byte cap, using the same
        // authentication, deserialization and result handling as the quick work item route.
        app.MapPost("/v1/sessions/{sessionId}/project-intelligence/standing-goal",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceSessionExecutionGrantService grants,
                string sessionId,
                CancellationToken cancellationToken) =>
            {
                var bodyLimitResult = LimitRequestBody(http, 24 * 1024);
                if (bodyLimitResult is not null)
                {
                    return bodyLimitResult;
                }

                var (machine, unauthorized) = ValidateMachineBearer(http, auth);
                if (unauthorized is not null)
                {
                    return unauthorized;
                }

                ProjectIntelligenceStandingGoalRequest? request;
                try
                {
                    request = await JsonSerializer.DeserializeAsync<ProjectIntelligenceStandingGoalRequest>(
                        http.Request.Body,
                        SessionGrantJsonOptions,
                        cancellationToken);
                }
                catch (JsonException)
                {
                    return Results.Json(new { error = "invalid_json" }, statusCode: StatusCodes.Status400BadRequest);
                }

                if (request is null)
                {
                    return Results.Json(new { error = "invalid_json" }, statusCode: StatusCodes.Status400BadRequest);
                }

                try
                {
                    var result = await grants.PersistStandingGoalAsync(
                        machine,
                        http.Request.Headers["X-Dramenex-Project-Intelligence-Execution-Grant"].ToString(),
                        sessionId,
                        request,
                        cancellationToken);
                    // Only an accepted, Ok result publishes an invalidation; any other result
                    // returns 200 without one.
                    if (result.Ok && result.Code == "accepted")
                    {
                        await InvalidateSessionProjectIntelligenceAsync(
                            http,
                            machine.AccountId,
                            sessionId,
                            result.Code,
                            result.Revision,
                            cancellationToken);
                    }

                    return Results.Json(result, JsonOptions, statusCode: StatusCodes.Status200OK);
                }
                catch (ProjectIntelligenceSessionExecutionGrantException ex)
                {
                    return SessionGrantError(ex);
                }
            });

        // Returns the current context to a session machine. Access rests on a read grant header,
        // and an execution grant header is also forwarded.
        app.MapGet("/v1/sessions/{sessionId}/project-intelligence/current-context",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceSessionExecutionGrantService grants,
                WorkflowRuntimeOptions runtimeOptions,
                string sessionId,
                CancellationToken cancellationToken) =>
            {
                DeviceAuthClaims claims;
                try
                {
                    // A DeviceAuthException from bearer validation becomes 401 before any grant
                    // header is examined.
                    claims = auth.ValidateBearer(http.Request.Headers.Authorization.ToString());
                }
                catch (DeviceAuthException ex)
                {
                    return Results.Json(new { error = ex.Code, message = ex.Message }, JsonOptions, statusCode: StatusCodes.Status401Unauthorized);
                }
                try
                {
                    var readGrant = http.Request.Headers["X-Dramenex-Project-Intelligence-Read-Grant"].ToString();
                    var sessionGrant = http.Request.Headers["X-Dramenex-Project-Intelligence-Execution-Grant"].ToString();
                    var workspaceId = http.Request.Query["workspaceId"].ToString();
                    // workspaceId is required on this route, unlike the project-side
                    // current-context route where it is optional.
                    if (string.IsNullOrWhiteSpace(workspaceId))
                    {
                        return Results.Json(new { error = "workspace_required" }, JsonOptions, statusCode: StatusCodes.Status400BadRequest);
                    }

                    // The session grant is passed last, after cancellationToken, to the service,
                    // which checks both grants against the claims, session and workspace.
                    var result = await grants.GetCurrentContextAsync(
                        claims,
                        readGrant,
                        sessionId,
                        workspaceId,
                        runtimeOptions,
                        cancellationToken,
                        sessionGrant);
                    // Any non-Ok result becomes 503 whatever its code, with the code exposed as
                    // reason.
                    return result.Ok
                        ? Results.Json(result.Snapshot, JsonOptions, statusCode: StatusCodes.Status200OK)
                        : Results.Json(new { error = "current_context_unavailable", reason = result.Code }, JsonOptions, statusCode: StatusCodes.Status503ServiceUnavailable);
                }
                catch (ProjectIntelligenceReadGrantException ex)
                {
                    // Read grant refusals: grant_expired and grant_revoked give 403,
                    // grant_not_found and grant_scope_mismatch give 404, and any other code falls
                    // back to 403.
                    var status = ex.Code is "grant_expired" or "grant_revoked"
                        ? StatusCodes.Status403Forbidden
                        : ex.Code is "grant_not_found" or "grant_scope_mismatch"
                            ? StatusCodes.Status404NotFound
                            : StatusCodes.Status403Forbidden;
                    return Results.Json(new { error = ex.Code, message = ex.Message }, JsonOptions, statusCode: status);
                }
                catch (ProjectIntelligenceSessionExecutionGrantException ex)
                {
                    // Execution grant refusals: project_not_found and grant_not_found give 404,
                    // issuer_revoked and issuer_projects_read_revoked give 403,
                    // project_intelligence_disabled gives 400, and any other code gives 503.
                    var status = ex.Code is "project_not_found" or "grant_not_found"
                        ? StatusCodes.Status404NotFound
                        : ex.Code is "issuer_revoked" or "issuer_projects_read_revoked"
                            ? StatusCodes.Status403Forbidden
                            : ex.Code == "project_intelligence_disabled"
                                ? StatusCodes.Status400BadRequest
                                : StatusCodes.Status503ServiceUnavailable;
                    return Results.Json(new { error = ex.Code, message = ex.Message }, JsonOptions, statusCode: status);
                }
            });

        // Returns a page of project activity. limit and before are bound from the query string,
        // and limit defaults to 50 when it is omitted.
        app.MapGet("/v1/projects/{projectId}/intelligence/activity",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceStore store,
                string projectId,
                int? limit,
                string? before,
                CancellationToken cancellationToken) =>
            {
                var (actor, unauthorized) = Authorize(http, auth, projectId, "projects.read");
                if (unauthorized != null)
                {
                    return unauthorized;
                }

                // Range checks on limit and the before cursor are done by the store. It reports
                // them as invalid_limit or invalid_cursor, which map to 400 below.
                var result = await store.GetActivityAsync(
                    actor,
                    projectId,
                    limit ?? 50,
                    before,
                    cancellationToken);
                if (result.Ok)
                {
                    return Results.Json(result.Page, JsonOptions, statusCode: StatusCodes.Status200OK);
                }

                // Mapping: project_not_found gives 404; invalid_project_scope, invalid_limit and
                // invalid_cursor give 400; any other code gives 503, with "activity_unavailable"
                // as the error.
                var status = result.Code switch
                {
                    "project_not_found" => StatusCodes.Status404NotFound,
                    "invalid_project_scope" or "invalid_limit" or "invalid_cursor" => StatusCodes.Status400BadRequest,
                    _ => StatusCodes.Status503ServiceUnavailable
                };
                return Results.Json(
                    new { error = "activity_unavailable", reason = result.Code },
                    JsonOptions,
                    statusCode: status);
            });

        // Reads the current version of one record by kind and id. A null from the store becomes a
        // bare 404.
        app.MapGet("/v1/projects/{projectId}/intelligence/records/{recordKind}/{recordId}",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceStore store,
                string projectId,
                string recordKind,
                string recordId,
                CancellationToken cancellationToken) =>
            {
                var (actor, unauthorized) = Authorize(http, auth, projectId, "projects.read");
                if (unauthorized != null)
                {
                    return unauthorized;
                }

                var record = await store.GetAsync(actor, projectId, recordKind, recordId, cancellationToken);
                return record == null
                    ? Results.NotFound()
                    : Results.Json(record, JsonOptions, statusCode: StatusCodes.Status200OK);
            });

        // Reads one past revision of a record. The :long route constraint means a non-numeric
        // revision segment does not match this route at all.
        app.MapGet("/v1/projects/{projectId}/intelligence/records/{recordKind}/{recordId}/revisions/{revision:long}",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceStore store,
                string projectId,
                string recordKind,
                string recordId,
                long revision,
                CancellationToken cancellationToken) =>
            {
                var (actor, unauthorized) = Authorize(http, auth, projectId, "projects.read");
                if (unauthorized != null)
                {
                    return unauthorized;
                }

                var record = await store.GetRevisionAsync(actor, projectId, recordKind, recordId, revision, cancellationToken);
                return record == null
                    ? Results.NotFound()
                    : Results.Json(record, JsonOptions, statusCode: StatusCodes.Status200OK);
            });

        // Submits a correction to a claim. It requires both the "projects.manage" scope and a
        // client principal.
        app.MapPost("/v1/projects/{projectId}/intelligence/claims/{claimId}/corrections",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceStore store,
                string projectId,
                string claimId,
                CancellationToken cancellationToken) =>
            {
                var (actor, unauthorized) = Authorize(http, auth, projectId, "projects.manage");
                if (unauthorized != null)
                {
                    return unauthorized;
                }

                // A principal that is authorized but is not a client is refused with 403 before
                // the body is read.
                if (!actor.IsClient)
                {
                    return Results.Json(
                        new { error = "client_principal_required" },
                        statusCode: StatusCodes.Status403Forbidden);
                }

                // Same 98,304-byte cap as publications: a declared length above it is refused up
                // front, and the server limit covers bodies without a declared length.
                if (http.Request.ContentLength > 96 * 1024)
                {
                    return Results.Json(new { error = "request_too_large" }, statusCode: StatusCodes.Status413PayloadTooLarge);
                }
                var bodyLimit = http.Features.Get<IHttpMaxRequestBodySizeFeature>();
                if (bodyLimit is not null && !bodyLimit.IsReadOnly)
                {
                    bodyLimit.MaxRequestBodySize = 96 * 1024;
                }

                ProjectIntelligenceClaimCorrectionRequest? body;
                try
                {
                    body = await JsonSerializer.DeserializeAsync<ProjectIntelligenceClaimCorrectionRequest>(
                        http.Request.Body,
                        JsonOptions,
                        cancellationToken);
                }
                catch (JsonException)
                {
                    return Results.Json(new { error = "invalid_json" }, statusCode: StatusCodes.Status400BadRequest);
                }

                // A JSON null body gets correction_body_required rather than invalid_json, unlike
                // the other routes.
                if (body is null)
                {
                    return Results.Json(new { error = "correction_body_required" }, statusCode: StatusCodes.Status400BadRequest);
                }

                // The store applies the correction. Its result follows the same pattern as
                // publications, with Replayed marking an idempotent repeat that needs no
                // invalidation.
                var result = await store.CorrectClaimAsync(actor, projectId, claimId, body, cancellationToken);
                if (result.Ok)
                {
                    if (!result.Replayed)
                    {
                        try
                        {
                            var invalidations = http.RequestServices.GetRequiredService<ControlEventPublisher>();
                            // The invalidation payload names the claim and the new revision. A
                            // failure here is logged and does not change the 200 response.
                            await invalidations.InvalidateAccountAsync(
                                actor.AccountId,
                                "project-intelligence",
                                new { projectId, claimId, revision = result.Revision },
                                cancellationToken);
                        }
                        catch (OperationCanceledException ex)
                        {
                            var loggerFactory = http.RequestServices.GetService<ILoggerFactory>();
                            loggerFactory?.CreateLogger("ProjectIntelligenceEndpoints")
                                .LogDebug(ex, "Project intelligence invalidation was canceled after committing {ProjectId}", projectId);
                        }
                        catch (Exception ex)
                        {
                            var loggerFactory = http.RequestServices.GetService<ILoggerFactory>();
                            loggerFactory?.CreateLogger("ProjectIntelligenceEndpoints")
                                .LogWarning(ex, "Project intelligence invalidation failed for {ProjectId}", projectId);
                        }
                    }

                    return Results.Json(result, JsonOptions, statusCode: StatusCodes.Status200OK);
                }

                // A concurrent write that the store asks to be retried becomes 503 with
                // Retry-After set to 1 second, so a client can retry the same correction shortly
                // after.
                if (result.Code == "concurrent_write_retry")
                {
                    http.Response.Headers["Retry-After"] = "1";
                    return Results.Json(
                        result,
                        JsonOptions,
                        statusCode: StatusCodes.Status503ServiceUnavailable);
                }

                // Mapping: project_not_found and record_not_found give 404; revision_conflict,
                // idempotency_key_reused and claim_not_correctable give 409;
                // client_principal_required gives 403; any other code gives 400.
                var status = result.Code switch
                {
                    "project_not_found" or "record_not_found" => StatusCodes.Status404NotFound,
                    "revision_conflict" or "idempotency_key_reused" or "claim_not_correctable" =>
                        StatusCodes.Status409Conflict,
                    "client_principal_required" => StatusCodes.Status403Forbidden,
                    _ => StatusCodes.Status400BadRequest
                };
                return Results.Json(result, JsonOptions, statusCode: status);
            });

        // Writes a record transition with its payload for the kind and id named in the route. It
        // uses the same 98,304-byte body cap and idempotency key handling as publications.
        app.MapPut("/v1/projects/{projectId}/intelligence/records/{recordKind}/{recordId}",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceStore store,
                string projectId,
                string recordKind,
                string recordId,
                CancellationToken cancellationToken) =>
            {
                var (actor, unauthorized) = Authorize(http, auth, projectId, "projects.manage");
                if (unauthorized != null)
                {
                    return unauthorized;
                }

                if (http.Request.ContentLength > 96 * 1024)
                {
                    return Results.Json(new { error = "request_too_large" }, statusCode: StatusCodes.Status413PayloadTooLarge);
                }
                var bodyLimit = http.Features.Get<IHttpMaxRequestBodySizeFeature>();
                if (bodyLimit is not null && !bodyLimit.IsReadOnly)
                {
                    bodyLimit.MaxRequestBodySize = 96 * 1024;
                }

                ProjectIntelligenceWriteBody? body;
                try
                {
                    body = await JsonSerializer.DeserializeAsync<ProjectIntelligenceWriteBody>(
                        http.Request.Body,
                        JsonOptions,
                        cancellationToken);
                }
                catch (JsonException)
                {
                    return Results.Json(new { error = "invalid_json" }, statusCode: StatusCodes.Status400BadRequest);
                }

                // Every identity in the transition must match the request: record kind and id
                // against the route, the scope's project against the route, the scope's account
                // against the caller, and the idempotency key must be non-blank. For example, a
                // body naming recordId "a" sent to .../records/work_item/b gets
                // record_identity_mismatch.
                if (body?.Transition?.Scope is null
                    || !string.Equals(body.Transition.RecordKind, recordKind, StringComparison.Ordinal)
                    || !string.Equals(body.Transition.RecordId, recordId, StringComparison.Ordinal)
                    || !string.Equals(body.Transition.Scope.ProjectId, projectId, StringComparison.Ordinal)
                    || !string.Equals(body.Transition.Scope.AccountId, actor.AccountId, StringComparison.Ordinal)
                    || string.IsNullOrWhiteSpace(body.IdempotencyKey))
                {
                    return Results.Json(new { error = "record_identity_mismatch" }, statusCode: StatusCodes.Status400BadRequest);
                }

                var result = await store.WriteAsync(
                    actor,
                    body.Transition,
                    body.Payload,
                    body.IdempotencyKey,
                    cancellationToken);
                if (result.Ok)
                {
                    if (!result.Replayed)
                    {
                        // The payload is built once and shared by both invalidation events below.
                        var invalidationPayload = new
                        {
                            projectId,
                            recordKind,
                            recordId,
                            revision = result.Revision,
                        };
                        // The "project-intelligence" invalidation is sent for every non-replayed
                        // write, in its own try block so that a failure here does not stop the
                        // progress invalidation below.
                        try
                        {
                            var invalidations = http.RequestServices.GetRequiredService<ControlEventPublisher>();
                            await invalidations.InvalidateAccountAsync(
                                actor.AccountId,
                                "project-intelligence",
                                invalidationPayload,
                                cancellationToken);
                        }
                        catch (OperationCanceledException ex)
                        {
                            var loggerFactory = http.RequestServices.GetService<ILoggerFactory>();
                            loggerFactory?.CreateLogger("ProjectIntelligenceEndpoints")
                                .LogDebug(ex, "Project activity invalidation was canceled after committing {ProjectId}", projectId);
                        }
                        catch (Exception ex)
                        {
                            var loggerFactory = http.RequestServices.GetService<ILoggerFactory>();
                            loggerFactory?.CreateLogger("ProjectIntelligenceEndpoints")
                                .LogWarning(ex, "Project activity invalidation failed for {ProjectId}", projectId);
                        }

                        // Writes to work_item or work_step records also publish a
                        // "project-progress" invalidation, because these kinds feed the progress
                        // snapshot. Any other kind only sends the first event.
                        if (recordKind is "work_item" or "work_step")
                        {
                            try
                            {
                                var invalidations = http.RequestServices.GetRequiredService<ControlEventPublisher>();
                                await invalidations.InvalidateAccountAsync(
                                    actor.AccountId,
                                    "project-progress",
                                    invalidationPayload,
                                    cancellationToken);
                            }
                            catch (OperationCanceledException ex)
                            {
                                var loggerFactory = http.RequestServices.GetService<ILoggerFactory>();
                                loggerFactory?.CreateLogger("ProjectIntelligenceEndpoints")
                                    .LogDebug(ex, "Project progress invalidation was canceled after committing {ProjectId}", projectId);
                            }
                            catch (Exception ex)
                            {
                                var loggerFactory = http.RequestServices.GetService<ILoggerFactory>();
                                loggerFactory?.CreateLogger("ProjectIntelligenceEndpoints")
                                    .LogWarning(ex, "Project progress invalidation failed for {ProjectId}", projectId);
                            }
                        }
                    }

                    return Results.Json(result, JsonOptions, statusCode: StatusCodes.Status200OK);
                }

                // Mapping: project_not_found and record_not_found give 404; revision_conflict and
                // idempotency_key_reused give 409; any other code gives 400, with the full result
                // as the body.
                var status = result.Code switch
                {
                    "project_not_found" or "record_not_found" => StatusCodes.Status404NotFound,
                    "revision_conflict" or "idempotency_key_reused" => StatusCodes.Status409Conflict,
                    _ => StatusCodes.Status400BadRequest
                };
                return Results.Json(result, JsonOptions, statusCode: status);
            });
    }
}
