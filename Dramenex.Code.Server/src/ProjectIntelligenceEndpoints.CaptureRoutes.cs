/*
 * Registers four POST endpoints that accept JSON bodies for project intelligence: release capture
 * for a session, source analysis, source capture, and retry of a blocked workbench item. Most
 * handlers follow the same pipeline: limit the body size, authenticate, deserialize the request,
 * and pass it to a service built for that request from the injected context factory and store.
 * After a write, a handler publishes an account invalidation event through ControlEventPublisher.
 * It logs any failure of that event instead of returning it. Finally it turns the service's result
 * code into an HTTP status. Release capture authenticates a device bearer token plus an execution
 * grant header, while the other three call Authorize with "projects.manage".
 */
using System.Text.Json;
using Dramenex.Code.Server;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Dramenex.Code.Server;

internal static partial class ProjectIntelligenceEndpoints
{
    /// <summary>
    /// Maps the session-scoped release capture endpoint, which checks the body size before
    /// authenticating and uses SessionGrantJsonOptions for deserialization.
    /// </summary>
    private static void MapReleaseCaptureRoutes(WebApplication app)
    {
        app.MapPost(
            "/v1/sessions/{sessionId}/project-intelligence/releases",
            async (
                HttpContext http,
                DeviceAuthService auth,
                IDbContextFactory<CellDbContext> contextFactory,
                ProjectIntelligenceStore store,
                ProjectIntelligenceSessionExecutionGrantService grants,
                string sessionId,
                CancellationToken cancellationToken) =>
            {
                // Rejects early when the declared length is over 32768 bytes. A request without
                // Content-Length has a null ContentLength, so the `is > x` pattern is false and
                // the request falls through to the server-side limit below.
                if (http.Request.ContentLength is > 32 * 1024)
                {
                    return Results.Json(new { code = "request_too_large" }, statusCode: 413);
                }

                // The feature may be absent, so the property pattern also covers null. It is
                // read-only once the body has started being read, and then the limit cannot be
                // changed and is left as it is.
                var maxRequestBodySize =
                    http.Features.Get<IHttpMaxRequestBodySizeFeature>();

                if (maxRequestBodySize is { IsReadOnly: false })
                {
                    maxRequestBodySize.MaxRequestBodySize = 32 * 1024;
                }

                // The caller is a device identified by its bearer token, not an account principal
                // from Authorize, so a DeviceAuthException becomes a 401 carrying the exception's
                // own code.
                DeviceAuthClaims machine;

                try
                {
                    // A missing Authorization header converts to an empty string through
                    // StringValues.ToString, and ValidateBearer is left to reject it.
                    machine = auth.ValidateBearer(
                        http.Request.Headers.Authorization.ToString());
                }
                catch (DeviceAuthException error)
                {
                    return Results.Json(
                        new { code = error.Code },
                        JsonOptions,
                        statusCode: 401);
                }

                ProjectIntelligenceReleaseCaptureRequest? request;

                try
                {
                    // Only malformed JSON is turned into a 400 here. Other exceptions, including
                    // cancellation, propagate out of the handler.
                    request = await JsonSerializer.DeserializeAsync<
                    ProjectIntelligenceReleaseCaptureRequest>(
                        http.Request.Body,
                        SessionGrantJsonOptions,
                        cancellationToken).ConfigureAwait(false);
                }
                catch (JsonException)
                {
                    return Results.Json(
                        new { code = "invalid_json" },
                        JsonOptions,
                        statusCode: 400);
                }

                // The grant token comes from a custom header. ToString yields an empty string when
                // the header is absent and joins repeated values with commas, and the service
                // receives that string as it is.
                var grantToken =
                    http.Request.Headers[
                        "X-Dramenex-Project-Intelligence-Execution-Grant"];

                // A new capture service is created per request. It shares the injected context
                // factory, store and grant service but keeps no state between calls.
                var service = new ProjectIntelligenceReleaseCaptureService(
                    contextFactory,
                    store,
                    grants);

                var result = await service.RecordAsync(
                    machine,
                    grantToken.ToString(),
                    sessionId,
                    request!,
                    cancellationToken).ConfigureAwait(false);

                // The invalidation runs on any sign of written data, such as a source id, a
                // release id or at least one relation, even when the overall result is not Ok.
                // Clients therefore refresh after a partial write that still ends in an error
                // status.
                if (result.SourceId is not null
                    || result.ReleaseId is not null
                    || result.Relations is { Count: > 0 })
                {
                    try
                    {
                        // The payload carries identifiers and a relation count, with Relations
                        // treated as zero when null. The request's token is passed, so an aborted
                        // client can cancel the publish after the data has already been recorded.
                        await http.RequestServices.GetRequiredService<
                        ControlEventPublisher>().InvalidateAccountAsync(
                        result.AccountId,
                        "project-intelligence",
                        new
                        {
                            projectId = result.ProjectId,
                            sessionId,
                            releaseId = result.ReleaseId,
                            workItemId = result.WorkItemId,
                            relationCount = result.Relations?.Count ?? 0
                        },
                        cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException error)
                    {
                        // The OperationCanceledException clause must come before the general
                        // Exception clause, or the general one would catch it first and C# rejects
                        // the order. Cancellation after recording is logged at debug level and
                        // does not change the response.
                        var loggerFactory =
                            http.RequestServices.GetService<
                                Microsoft.Extensions.Logging.
                                ILoggerFactory>();

                        loggerFactory?
                            .CreateLogger(nameof(ProjectIntelligenceEndpoints))
                            .LogDebug(
                                error,
                                "Release capture invalidation was canceled after recording {SessionId}",
                                sessionId);
                    }
                    catch (Exception error)
                    {
                        // Any other publish failure is logged as a warning and ignored. The
                        // recorded release stays committed and the result below is still returned.
                        // GetService may return null, and the null-conditional then skips logging.
                        var loggerFactory =
                            http.RequestServices.GetService<
                                Microsoft.Extensions.Logging.
                                ILoggerFactory>();

                        loggerFactory?
                            .CreateLogger(nameof(ProjectIntelligenceEndpoints))
                            .LogWarning(
                                error,
                                "Release capture invalidation failed after recording {SessionId}",
                                sessionId);
                    }
                }

                // Success returns 200 with the whole result serialized through JsonOptions.
                if (result.Ok)
                {
                    return Results.Json(result, JsonOptions);
                }

                // A nested conditional chooses the status. Grant, scope, revocation and
                // selected-item codes give 403, not-found codes give 404, and a revision mismatch
                // or any of the four write conflicts gives 409.
                // "trusted_machine_principal_required" gives 401 and every other code gives 400.
                // For example, "grant_expired" stops at the first test with 403, while
                // "source_write_conflict" fails the 403, 404 and revision tests and matches the
                // conflict list with 409.
                var statusCode = result.Code is
                    "invalid_grant_token"
                    or "grant_not_found"
                    or "grant_revoked"
                    or "grant_expired"
                    or "grant_scope_mismatch"
                    or "workspace_scope_mismatch"
                    or "trusted_session_required"
                    or "session_scope_mismatch"
                    or "selected_work_item_not_current"
                    or "issuer_projects_manage_revoked"
                    or "selected_work_item_archived"
                    or "issuer_revoked"
                    or "bound_release_work_item_required"
                        ? 403
                        : result.Code is
                        "source_message_not_found"
                        or "selected_release_work_item_not_current"
                            ? 404
                            : result.Code ==
                              "included_work_item_revision_mismatch"
                                ? 409
                                : result.Code is
                                  "release_write_conflict"
                                or "source_write_conflict"
                                or "evidence_write_conflict"
                                or "release_relation_write_conflict"
                                    ? 409
                            : result.Code ==
                              "trusted_machine_principal_required"
                                ? 401
                                : 400;

                // Error responses still carry the full result, so the client sees the code
                // together with any ids that were set.
                return Results.Json(result, JsonOptions, statusCode: statusCode);
            });
    }

    /// <summary>
    /// Maps the source analysis endpoint, which requires an account actor with "projects.manage"
    /// and a client principal before it reads the body.
    /// </summary>
    private static void MapSourceAnalysisRoutes(WebApplication app)
    {
        app.MapPost(
            "/v1/projects/{projectId}/intelligence/source-analysis",
            async (
                HttpContext http,
                DeviceAuthService auth,
                IDbContextFactory<CellDbContext> contextFactory,
                ProjectIntelligenceStore store,
                WorkflowRuntimeOptions runtimeOptions,
                string projectId,
                CancellationToken cancellationToken) =>
            {
                // Authorize returns either an actor or a ready-made rejection result. The actor is
                // only used after the rejection has been checked to be null.
                var (actor, rejected) = Authorize(
                    http,
                    auth,
                    projectId,
                    "projects.manage");

                if (rejected is not null)
                {
                    return rejected;
                }

                // Only client principals may analyze sources. The service can also report
                // "client_principal_required", and the switch below maps that code to the same
                // 403.
                if (!actor.IsClient)
                {
                    return Results.Json(
                        new { code = "client_principal_required" },
                        statusCode: 403);
                }

                // Analysis bodies may be up to 163840 bytes (160 × 1024), five times the release
                // capture limit. The same declared-length check and server-side limit are applied
                // as in release capture.
                if (http.Request.ContentLength is > 160 * 1024)
                {
                    return Results.Json(new { code = "request_too_large" }, statusCode: 413);
                }

                var maxRequestBodySize =
                    http.Features.Get<IHttpMaxRequestBodySizeFeature>();

                if (maxRequestBodySize is { IsReadOnly: false })
                {
                    maxRequestBodySize.MaxRequestBodySize = 160 * 1024;
                }

                ProjectIntelligenceSourceAnalysisRequest? request;

                try
                {
                    // Unlike the session-grant endpoints, this body is read with JsonOptions.
                    request = await JsonSerializer.DeserializeAsync<
                    ProjectIntelligenceSourceAnalysisRequest>(
                        http.Request.Body,
                        JsonOptions,
                        cancellationToken).ConfigureAwait(false);
                }
                catch (JsonException)
                {
                    return Results.Json(new { code = "invalid_json" }, statusCode: 400);
                }

                // The service receives WorkflowRuntimeOptions as well as the context factory and
                // store, and it is created fresh for each request.
                var service = new ProjectIntelligenceSourceAnalysisService(
                    contextFactory,
                    store,
                    runtimeOptions);
                var result = await service.AnalyzeAsync(
                    actor,
                    projectId,
                    request!,
                    cancellationToken).ConfigureAwait(false);

                // An event is published only for a successful analysis in which at least one
                // candidate is "created" or "updated". An analysis that only reports unchanged
                // candidates publishes nothing.
                if (result.Ok &&
                    result.Candidates is not null &&
                    result.Candidates.Any(
                        candidate =>
                            candidate.Status is "created" or "updated"))
                {
                    try
                    {
                        // The payload reports the total candidate count, not only the changed
                        // ones, along with the session id the service returned.
                        await http.RequestServices
                            .GetRequiredService<ControlEventPublisher>()
                            .InvalidateAccountAsync(
                                actor.AccountId,
                                "project-intelligence",
                                new
                                {
                                    projectId,
                                    sessionId = result.SessionId,
                                    candidateCount = result.Candidates.Count
                                },
                                cancellationToken)
                            .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException error)
                    {
                        // A publish canceled after the commit is logged at debug level, and the
                        // successful result is still returned.
                        http.RequestServices
                            .GetService<Microsoft.Extensions.Logging.ILoggerFactory>()?
                            .CreateLogger(
                                nameof(ProjectIntelligenceEndpoints))
                            .LogDebug(
                                error,
                                "PI analysis invalidation canceled after commit {ProjectId}",
                                projectId);
                    }
                    catch (Exception error)
                    {
                        // A failed publish is only logged, because the analysis has already been
                        // committed and the response should not report it as failing.
                        http.RequestServices
                            .GetService<Microsoft.Extensions.Logging.ILoggerFactory>()?
                            .CreateLogger(
                                nameof(ProjectIntelligenceEndpoints))
                            .LogWarning(
                                error,
                                "PI analysis invalidation failed after commit {ProjectId}",
                                projectId);
                    }
                }

                // On success the result is returned with status 200.
                if (result.Ok)
                {
                    return Results.Json(result, JsonOptions);
                }

                // Not-found codes give 404, principal and scope codes give 403, snapshot,
                // idempotency and write conflicts give 409, and oversize plans or results give
                // 413. Invalid requests and an unavailable branch give 400.
                // "workspace_root_unavailable" and any code not listed both give 503, so an
                // unknown failure is reported as the service being unavailable, not as a client
                // error.
                var statusCode = result.Code switch
                {
                    "session_not_found"
                    or "workspace_not_found"
                    or "repository_not_found" => 404
                    ,
                    "client_principal_required"
                    or "session_scope_mismatch"
                    or "host_capture_unsupported" => 403
                    ,
                    "analysis_snapshot_changed"
                    or "capture_write_conflict"
                    or "idempotency_key_reused"
                    or "capture_retry_snapshot_changed"
                    or "capture_scope_changed" => 409
                    ,
                    "capture_plan_too_large"
                    or "capture_result_too_large" => 413
                    ,
                    "workspace_root_unavailable" => 503
                    ,
                    "invalid_selected_paths"
                    or "invalid_analysis_request"
                    or "invalid_capture_request"
                    or "repository_branch_unavailable" => 400
                    ,
                    _ => 503
                };

                // Failures return the full result body with the chosen status.
                return Results.Json(
                    result,
                    JsonOptions,
                    statusCode: statusCode);
            });
    }

    /// <summary>
    /// Maps the source capture endpoint. Its authorization, client check, 163840-byte limit and
    /// deserialization match source analysis.
    /// </summary>
    private static void MapSourceCaptureRoutes(WebApplication app)
    {
        app.MapPost(
            "/v1/projects/{projectId}/intelligence/source-captures",
            async (
                HttpContext http,
                DeviceAuthService auth,
                IDbContextFactory<CellDbContext> contextFactory,
                ProjectIntelligenceStore store,
                WorkflowRuntimeOptions runtimeOptions,
                string projectId,
                CancellationToken cancellationToken) =>
            {
                // Same gate as analysis: Authorize with "projects.manage" must succeed before
                // anything else runs.
                var (actor, rejected) = Authorize(
                    http,
                    auth,
                    projectId,
                    "projects.manage");

                if (rejected is not null)
                {
                    return rejected;
                }

                // Non-client principals receive 403 before the body is read.
                if (!actor.IsClient)
                {
                    return Results.Json(
                        new { code = "client_principal_required" },
                        statusCode: 403);
                }

                // A declared length over 163840 bytes is refused with 413. Undeclared lengths rely
                // on the server-side limit set next.
                if (http.Request.ContentLength is > 160 * 1024)
                {
                    return Results.Json(new { code = "request_too_large" }, statusCode: 413);
                }

                var maxRequestBodySize =
                    http.Features.Get<IHttpMaxRequestBodySizeFeature>();

                if (maxRequestBodySize is { IsReadOnly: false })
                {
                    maxRequestBodySize.MaxRequestBodySize = 160 * 1024;
                }

                ProjectIntelligenceSourceCaptureRequest? request;

                try
                {
                    // Deserialized with JsonOptions, and only a JsonException becomes a 400.
                    request = await JsonSerializer.DeserializeAsync<
                    ProjectIntelligenceSourceCaptureRequest>(
                        http.Request.Body,
                        JsonOptions,
                        cancellationToken).ConfigureAwait(false);
                }
                catch (JsonException)
                {
                    return Results.Json(new { code = "invalid_json" }, statusCode: 400);
                }

                // A capture service is built per request from the shared factory, store and
                // runtime options.
                var service = new ProjectIntelligenceSourceCaptureService(
                    contextFactory,
                    store,
                    runtimeOptions);
                var result = await service.CaptureAsync(
                    actor,
                    projectId,
                    request!,
                    cancellationToken).ConfigureAwait(false);

                // The success branch returns 200 whether or not an event was published.
                if (result.Ok)
                {
                    // When the service marks the result as replayed, no event is published, so
                    // repeating a request with the same result does not trigger a second
                    // invalidation.
                    if (!result.Replayed)
                    {
                        try
                        {
                            // The payload includes the snapshot digest, so listeners can tell
                            // which captured snapshot the change refers to.
                            await http.RequestServices.GetRequiredService<
                            ControlEventPublisher>().InvalidateAccountAsync(
                                actor.AccountId,
                                "project-intelligence",
                                new
                                {
                                    projectId,
                                    sessionId = result.SessionId,
                                    snapshotDigest = result.SnapshotDigest
                                },
                                cancellationToken);
                        }
                        catch (OperationCanceledException error)
                        {
                            // Cancellation of the publish after the capture committed is only
                            // logged at debug level.
                            http.RequestServices.GetService<
                            Microsoft.Extensions.Logging.ILoggerFactory>()?.
                        CreateLogger(
                                nameof(ProjectIntelligenceEndpoints))
                                .LogDebug(
                                    error,
                                    "Project intelligence capture invalidation was canceled after committing {ProjectId}",
                                    projectId);
                        }
                        catch (Exception error)
                        {
                            http.RequestServices.GetService<
                            Microsoft.Extensions.Logging.ILoggerFactory>()?.
                        CreateLogger(
                                nameof(ProjectIntelligenceEndpoints))
                                .LogWarning(
                                    error,
                                    "Project intelligence capture invalidation failed for {ProjectId}",
                                    projectId);
                        }
                    }

                    return Results.Json(result, JsonOptions);
                }

                // Mirrors the analysis mapping without "analysis_snapshot_changed" or
                // "invalid_analysis_request". If the service returns either code here, it falls to
                // the default 503.
                var statusCode = result.Code switch
                {
                    "session_not_found"
                    or "workspace_not_found"
                    or "repository_not_found" => 404
                    ,
                    "client_principal_required"
                    or "session_scope_mismatch"
                    or "host_capture_unsupported" => 403
                    ,
                    "capture_write_conflict"
                    or "idempotency_key_reused"
                    or "capture_retry_snapshot_changed"
                    or "capture_scope_changed" => 409
                    ,
                    "capture_plan_too_large"
                    or "capture_result_too_large" => 413
                    ,
                    "workspace_root_unavailable" => 503
                    ,
                    "invalid_selected_paths"
                    or "invalid_capture_request"
                    or "repository_branch_unavailable" => 400
                    ,
                    _ => 503
                };

                // Failures return the full result with the mapped status.
                return Results.Json(
                    result,
                    JsonOptions,
                    statusCode: statusCode);
            });
    }

    /// <summary>
    /// Maps the retry endpoint for a single work item. It needs both "projects.manage" and
    /// "sessions.execute" and accepts at most 4096 bytes.
    /// </summary>
    private static void MapWorkbenchRetryRoutes(WebApplication app)
    {
        app.MapPost(
            "/v1/projects/{projectId}/intelligence/work-items/{workItemId}/retry",
            async (
                HttpContext http,
                DeviceAuthService auth,
                IDbContextFactory<CellDbContext> contextFactory,
                ProjectIntelligenceStore store,
                string projectId,
                string workItemId,
                CancellationToken cancellationToken) =>
            {
                // The route's projectId is authorized first. The workItemId is passed on
                // unchecked, and the service checks it against the project.
                var (actor, rejected) = Authorize(
                    http,
                    auth,
                    projectId,
                    "projects.manage");

                if (rejected is not null)
                {
                    return rejected;
                }

                try
                {
                    // A second permission is demanded on the same actor. Its
                    // AccountAuthorizationException code is returned with 403, so a caller who can
                    // manage projects but not execute sessions is refused.
                    actor.Demand("sessions.execute");
                }
                catch (AccountAuthorizationException error)
                {
                    return Results.Json(
                        new { code = error.Code },
                        JsonOptions,
                        statusCode: 403);
                }

                // The limit here is 4096 bytes, and this 413 body is serialized with JsonOptions,
                // unlike the other endpoints' size rejections.
                if (http.Request.ContentLength is > 4096)
                {
                    return Results.Json(
                        new { code = "request_too_large" },
                        JsonOptions,
                        statusCode: 413);
                }

                var maxRequestBodySize =
                    http.Features.Get<IHttpMaxRequestBodySizeFeature>();

                if (maxRequestBodySize is { IsReadOnly: false })
                {
                    maxRequestBodySize.MaxRequestBodySize = 4096;
                }

                ProjectIntelligenceWorkbenchRetryRequest? request;

                try
                {
                    // Like release capture, this body is read with SessionGrantJsonOptions, not
                    // JsonOptions.
                    request = await JsonSerializer.DeserializeAsync<
                    ProjectIntelligenceWorkbenchRetryRequest>(
                        http.Request.Body,
                        SessionGrantJsonOptions,
                        cancellationToken).ConfigureAwait(false);
                }
                catch (JsonException)
                {
                    return Results.Json(
                        new { code = "invalid_json" },
                        JsonOptions,
                        statusCode: 400);
                }

                // The retry service is built with only the context factory and store, and it is
                // awaited in the same expression.
                var result = await new ProjectIntelligenceWorkbenchRetryService(
                    contextFactory,
                    store)
                    .RetryAsync(
                        actor,
                        projectId,
                        workItemId,
                        request!,
                        cancellationToken)
                    .ConfigureAwait(false);

                // Success returns the whole result, while failures return only the code and
                // revision.
                if (result.Ok)
                {
                    // A replayed retry publishes no events, as with source capture.
                    if (!result.Replayed)
                    {
                        try
                        {
                            // Two events with the same payload are sent in order, first
                            // "project-intelligence" and then "project-progress". They share one
                            // try block, so if the first throws, the second is never sent.
                            await http.RequestServices.GetRequiredService<
                            ControlEventPublisher>().InvalidateAccountAsync(
                                actor.AccountId,
                                "project-intelligence",
                                new
                                {
                                    projectId,
                                    workItemId,
                                    sessionId = result.SessionId,
                                    revision = result.Revision
                                },
                                cancellationToken).ConfigureAwait(false);

                            // The second event carries identical identifiers, so listeners for
                            // progress can refresh the same work item revision.
                            await http.RequestServices.GetRequiredService<
                                ControlEventPublisher>()
                                .InvalidateAccountAsync(
                                    actor.AccountId,
                                    "project-progress",
                                    new
                                    {
                                        projectId,
                                        workItemId,
                                        sessionId = result.SessionId,
                                        revision = result.Revision
                                    },
                                    cancellationToken)
                                .ConfigureAwait(false);
                        }
                        catch (OperationCanceledException error)
                        {
                            // Cancellation after the retry committed is logged at debug level, and
                            // the successful result is still returned.
                            http.RequestServices.GetService<
                            Microsoft.Extensions.Logging.ILoggerFactory>()?.
                        CreateLogger(
                                    nameof(ProjectIntelligenceEndpoints))
                                .LogDebug(
                                    error,
                                    "Workbench retry invalidation was canceled after committing {WorkItemId}",
                                    workItemId);
                        }
                        catch (Exception error)
                        {
                            http.RequestServices.GetService<
                            Microsoft.Extensions.Logging.ILoggerFactory>()?.
                        CreateLogger(
                                    nameof(ProjectIntelligenceEndpoints))
                                .LogWarning(
                                    error,
                                    "Workbench retry invalidation failed after committing {WorkItemId}",
                                    workItemId);
                        }
                    }

                    return Results.Json(result, JsonOptions);
                }

                // Missing project or work item gives 404. Revision conflicts, reused idempotency
                // keys, items that are not blocked and unowned current work give 409. The three
                // authorization codes give 403, and every other code gives 400.
                var statusCode = result.Code switch
                {
                    "project_not_found"
                    or "work_item_not_found" => 404
                    ,
                    "revision_conflict"
                    or "idempotency_key_reused"
                    or "work_item_not_blocked"
                    or "workbench_current_work_not_owned" => 409
                    ,
                    "action_forbidden"
                    or "account_mismatch"
                    or "resource_forbidden" => 403
                    ,
                    _ => 400
                };

                // The error body is cut down to the code and the revision the service reported. A
                // client that gets a 409 "revision_conflict" can read the revision from it before
                // trying again.
                return Results.Json(
                    new
                    {
                        code = result.Code,
                        revision = result.Revision
                    },
                    JsonOptions,
                    statusCode: statusCode);
            });
    }
}
