/*
 * Exposes HTTP routes for recording Project Intelligence data and serving publications, plus the
 * shared helpers those routes use. Session routes read and cap the request body, validate a
 * machine bearer token, deserialize a JSON request and pass it with the execution-grant header to
 * a recording service. They then publish a best-effort account invalidation and map the service's
 * result code to an HTTP status. Publication routes instead authorize an account against a project
 * and action, then call the publication service. Invalidation failures after a successful write
 * are logged and never change the response.
 */
using System.Text;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Dramenex.Code.Server;

internal static partial class ProjectIntelligenceEndpoints
{
    /// <summary>
    /// Resolves the caller's account context for one project and action, returning either an
    /// account or a ready error result. A blank projectId fails with 400 before the token is
    /// examined. A bad bearer token gives 401 and a refused authorization gives 403. On success
    /// Error is null and callers dereference Account directly.
    /// </summary>
    private static (AuthorizedAccountContext? Account, IResult? Error) Authorize(
        HttpContext http,
        DeviceAuthService auth,
        string projectId,
        string action)
    {
        if (string.IsNullOrWhiteSpace(projectId))
        {
            return (null, Results.Json(new { error = "missing_project" }, statusCode: 400));
        }
        try
        {
            var claims = auth.ValidateBearer(http.Request.Headers.Authorization.ToString());
            // The authorization service is resolved per request from the request's service
            // provider, not taken as a route parameter.
            var authorization = http.RequestServices.GetRequiredService<ApplicationAuthorizationService>();
            // The resource is built from the token's own AccountId plus the requested projectId,
            // so the check ties the caller's account to that project.
            return (authorization.Authorize(claims, action, AuthorizationResource.ForProject(
                claims.AccountId,
                projectId)), null);
        }
        catch (DeviceAuthException exception)
        {
            return (null, Results.Json(new { error = exception.Code, message = exception.Message }, statusCode: 401));
        }
        catch (AccountAuthorizationException exception)
        {
            return (null, Results.Json(new { error = exception.Code, message = exception.Message }, statusCode: 403));
        }
    }

    /// <summary>
    /// Same bearer check as Authorize's first step, but without any project or action check; it
    /// returns the raw device claims. The 401 body is serialized with JsonOptions.
    /// </summary>
    private static (DeviceAuthClaims? Machine, IResult? Error) ValidateMachineBearer(
        HttpContext http,
        DeviceAuthService auth)
    {
        try
        {
            return (auth.ValidateBearer(http.Request.Headers.Authorization.ToString()), null);
        }
        catch (DeviceAuthException exception)
        {
            return (null, Results.Json(new { error = exception.Code, message = exception.Message }, JsonOptions, statusCode: 401));
        }
    }

    /// <summary>
    /// Returns null when the request may proceed, otherwise a 413 result.
    /// </summary>
    private static IResult? LimitRequestBody(HttpContext http, long maximumBytes)
    {
        // Only catches a declared Content-Length over the limit. A request without the header has
        // a null length, the lifted comparison is false, and enforcement falls to the server
        // feature below.
        if (http.Request.ContentLength > maximumBytes)
        {
            return Results.Json(new { error = "request_too_large" }, statusCode: 413);
        }
        var feature = http.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
        // The feature becomes read-only once the body has started being read, so this must run
        // before deserialization. When it is read-only or absent, only the header check above
        // applies.
        if (feature is { IsReadOnly: false })
        {
            feature.MaxRequestBodySize = maximumBytes;
        }

        return null;
    }

    /// <summary>
    /// Maps grant exception codes to statuses, for example "grant_expired" gives 403,
    /// "revision_conflict" gives 409, and any unlisted code gives 400.
    /// </summary>
    private static IResult SessionGrantError(ProjectIntelligenceSessionExecutionGrantException ex) =>
        Results.Json(new { error = ex.Code, message = ex.Message }, JsonOptions, statusCode: ex.Code switch
        {
            "grant_not_found" or "selected_work_item_not_current" or "work_item_not_found" => 404,
            "grant_revoked" or "grant_expired" or "issuer_revoked" or "issuer_projects_manage_revoked" => 403,
            "revision_conflict" or "terminal_work_item" or "session_not_owner" => 409,
            _ => 400,
        });

    /// <summary>
    /// Sends the same payload of session, code and revision to the "project-intelligence" and then
    /// "project-progress" invalidation channels. The calls run in order, so if the first throws,
    /// the second is not sent.
    /// </summary>
    private static async Task InvalidateSessionProjectIntelligenceAsync(
        HttpContext http,
        string accountId,
        string sessionId,
        string code,
        long revision,
        CancellationToken cancellationToken)
    {
        // Runs after a write has already committed, so every failure is swallowed and logged
        // rather than turned into an error response.
        try
        {
            var controlEvents = http.RequestServices.GetRequiredService<ControlEventPublisher>();
            var payload = new { sessionId, code, revision };
            await controlEvents.InvalidateAccountAsync(accountId, "project-intelligence", payload, cancellationToken)
                .ConfigureAwait(false);
            await controlEvents.InvalidateAccountAsync(accountId, "project-progress", payload, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException ex)
        {
            // Cancellation is logged only at debug level. The logger factory is optional, so
            // logging is skipped when none is registered.
            http.RequestServices.GetService<ILoggerFactory>()
                ?.CreateLogger("ProjectIntelligenceEndpoints")
                .LogDebug(ex, "Session Project Intelligence invalidation was canceled after a write for {SessionId}", sessionId);
        }
        catch (Exception ex)
        {
            http.RequestServices.GetService<ILoggerFactory>()
                ?.CreateLogger("ProjectIntelligenceEndpoints")
                .LogWarning(ex, "Session Project Intelligence invalidation failed after a write for {SessionId}", sessionId);
        }
    }

    /// <summary>
    /// Registers the decision capture endpoint for machine principals acting under a session
    /// execution grant.
    /// </summary>
    private static void MapDecisionCaptureRoutes(WebApplication app)
    {
        app.MapPost("/v1/sessions/{sessionId}/project-intelligence/decisions", async (
            HttpContext http,
            DeviceAuthService auth,
            IDbContextFactory<CellDbContext> contextFactory,
            ProjectIntelligenceStore store,
            ProjectIntelligenceSessionExecutionGrantService grants,
            string sessionId,
            CancellationToken cancellationToken) =>
        {
            // Same 8192-byte two-step cap that LimitRequestBody applies, written inline here.
            if (http.Request.ContentLength > 8192)
            {
                return Results.Json(new { error = "request_too_large" }, statusCode: 413);
            }
            var feature = http.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
            if (feature is { IsReadOnly: false })
            {
                feature.MaxRequestBodySize = 8192;
            }
            DeviceAuthClaims machine;
            try
            {
                // The token is validated before the body is read, so unauthenticated requests
                // never reach JSON deserialization.
                machine = auth.ValidateBearer(http.Request.Headers.Authorization.ToString());
            }
            catch (DeviceAuthException ex)
            {
                // This 401 carries only the error code, not the exception message.
                return Results.Json(new { error = ex.Code }, JsonOptions, statusCode: 401);
            }
            ProjectIntelligenceDecisionCaptureRequest request;
            try
            {
                // Uses SessionGrantJsonOptions for reading the request, while responses are
                // written with JsonOptions.
                request = await JsonSerializer.DeserializeAsync<ProjectIntelligenceDecisionCaptureRequest>(
                        http.Request.Body,
                        SessionGrantJsonOptions,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (JsonException)
            {
                return Results.Json(new { error = "invalid_json" }, JsonOptions, statusCode: 400);
            }
            // A missing header yields an empty string, which is passed to the service unchecked.
            var token = http.Request.Headers["X-Dramenex-Project-Intelligence-Execution-Grant"].ToString();
            // A new capture service is built per request from the injected database factory, store
            // and grant service.
            var service = new ProjectIntelligenceDecisionCaptureService(contextFactory, store, grants);
            var result = await service.RecordAsync(machine, token, sessionId, request, cancellationToken)
                .ConfigureAwait(false);
            // Invalidation depends on whether the result carries an AccountId, not on Ok. A failed
            // result that still names an account also publishes an invalidation.
            if (result.AccountId is not null)
            {
                try
                {
                    // The payload lets listeners identify the project, session, decision and work
                    // item that changed.
                    await http.RequestServices.GetRequiredService<ControlEventPublisher>()
                        .InvalidateAccountAsync(
                            result.AccountId,
                            "project-intelligence",
                            new { projectId = result.ProjectId, sessionId, decisionId = result.DecisionId, workItemId = result.WorkItemId },
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException ex)
                {
                    http.RequestServices.GetService<ILoggerFactory>()
                        ?.CreateLogger("ProjectIntelligenceEndpoints")
                        .LogDebug(ex, "Decision capture invalidation was canceled after recording {SessionId}", sessionId);
                }
                catch (Exception ex)
                {
                    http.RequestServices.GetService<ILoggerFactory>()
                        ?.CreateLogger("ProjectIntelligenceEndpoints")
                        .LogWarning(ex, "Decision capture invalidation failed after recording {SessionId}", sessionId);
                }
            }
            // A successful result is returned whole as JSON with 200. A failure returns only its
            // code, for example "decision_write_conflict" gives 409, "source_message_not_found"
            // gives 404, and an unlisted code gives 400.
            return result.Ok
                ? Results.Json(result, JsonOptions)
                : Results.Json(new { error = result.Code }, JsonOptions, statusCode: result.Code switch
                {
                    "invalid_grant_token" or "grant_not_found" or "grant_revoked" or "grant_expired"
                        or "grant_scope_mismatch" or "workspace_scope_mismatch"
                        or "trusted_session_required" or "session_scope_mismatch"
                        or "triage_grant_requires_maintenance_surface"
                        or "project_triage_session_required" or "triage_grant_must_be_unbound"
                        or "decision_grant_scope_mismatch"
                        or "issuer_revoked" or "issuer_projects_manage_revoked" => 403,
                    "source_message_not_found" or "selected_work_item_not_current" => 404,
                    "source_write_conflict" or "evidence_write_conflict" or "decision_write_conflict"
                        or "work_item_link_conflict" => 409,
                    "trusted_machine_principal_required" => 401,
                    _ => 400,
                });
        });
    }


    /// <summary>
    /// Registers the markdown artifact endpoint. It follows the same sequence as decision capture
    /// but with its own request type, service and status table.
    /// </summary>
    private static void MapMarkdownArtifactRoutes(WebApplication app)
    {
        app.MapPost("/v1/sessions/{sessionId}/project-intelligence/markdown-artifacts", async (
            HttpContext http,
            DeviceAuthService auth,
            ProjectIntelligenceStore store,
            ProjectIntelligenceSessionExecutionGrantService grants,
            string sessionId,
            CancellationToken cancellationToken) =>
        {
            // Same 8192-byte cap as the decision route.
            if (http.Request.ContentLength > 8192)
            {
                return Results.Json(new { error = "request_too_large" }, statusCode: 413);
            }
            var feature = http.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
            if (feature is { IsReadOnly: false })
            {
                feature.MaxRequestBodySize = 8192;
            }
            DeviceAuthClaims machine;
            try
            {
                machine = auth.ValidateBearer(http.Request.Headers.Authorization.ToString());
            }
            catch (DeviceAuthException ex)
            {
                // Unlike the decision route, this 401 includes the exception message.
                return Results.Json(new { error = ex.Code, message = ex.Message }, JsonOptions, statusCode: 401);
            }
            ProjectIntelligenceMarkdownArtifactRequest request;
            try
            {
                request = await JsonSerializer.DeserializeAsync<ProjectIntelligenceMarkdownArtifactRequest>(
                        http.Request.Body,
                        SessionGrantJsonOptions,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (JsonException)
            {
                return Results.Json(new { error = "invalid_json" }, JsonOptions, statusCode: 400);
            }
            var token = http.Request.Headers["X-Dramenex-Project-Intelligence-Execution-Grant"].ToString();
            // This service is built without the database context factory that decision capture
            // uses.
            var service = new ProjectIntelligenceMarkdownArtifactService(store, grants);
            var result = await service.RecordAsync(machine, token, sessionId, request, cancellationToken)
                .ConfigureAwait(false);
            // Here invalidation is published only for successful results, and the success response
            // is returned from inside this branch.
            if (result.Ok)
            {
                try
                {
                    // AccountId is passed without a null check on the success path.
                    await http.RequestServices.GetRequiredService<ControlEventPublisher>()
                        .InvalidateAccountAsync(
                            result.AccountId,
                            "project-intelligence",
                            new { projectId = result.ProjectId, sessionId, workItemId = result.WorkItemId },
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException ex)
                {
                    http.RequestServices.GetService<ILoggerFactory>()
                        ?.CreateLogger("ProjectIntelligenceEndpoints")
                        .LogDebug(ex, "Markdown artifact invalidation was canceled after recording {SessionId}", sessionId);
                }
                catch (Exception ex)
                {
                    http.RequestServices.GetService<ILoggerFactory>()
                        ?.CreateLogger("ProjectIntelligenceEndpoints")
                        .LogWarning(ex, "Markdown artifact invalidation failed after recording {SessionId}", sessionId);
                }
                return Results.Json(result, JsonOptions);
            }

            // "project_intelligence_disabled" is listed explicitly with 400, the same status as
            // the default arm. "bound_work_item_required" is treated as a 403 here.
            return Results.Json(new { error = result.Code }, JsonOptions, statusCode: result.Code switch
            {
                "invalid_grant_token" or "grant_not_found" or "grant_revoked" or "grant_expired"
                    or "grant_scope_mismatch" or "workspace_scope_mismatch"
                    or "bound_work_item_required"
                    or "trusted_session_required" or "session_scope_mismatch"
                    or "project_triage_grant_requires_maintenance_surface"
                    or "project_triage_session_required"
                    or "issuer_revoked" or "issuer_projects_manage_revoked" => 403,
                "work_item_not_found" or "selected_work_item_not_current" => 404,
                "project_intelligence_disabled" => 400,
                "source_write_conflict" or "evidence_write_conflict" or "work_item_link_conflict" => 409,
                "trusted_machine_principal_required" => 401,
                _ => 400,
            });
        });
    }

    /// <summary>The process routes (ProjectIntelligenceEndpoints.Processes.cs).</summary>
    static partial void MapProcessRoutes(WebApplication app);

    /// <summary>
    /// Registers the account-facing publication routes: preparation needs "projects.manage", while
    /// fetching an artifact needs only "projects.read".
    /// </summary>
    private static void MapPublicationPreparationRoutes(WebApplication app)
    {
        app.MapGet("/v1/projects/{projectId}/intelligence/publications/prepare", async (
            HttpContext http,
            DeviceAuthService auth,
            ProjectIntelligencePublicationService publications,
            string projectId,
            CancellationToken cancellationToken) =>
        {
            // A non-null error already holds the 400, 401 or 403 result built by Authorize.
            var (account, error) = Authorize(http, auth, projectId, "projects.manage");
            if (error is not null)
            {
                return error;
            }
            // The claimId query value becomes an empty string when absent, and the service
            // receives it as is.
            var result = await publications.PrepareAsync(
                account!,
                projectId,
                http.Request.Query["claimId"].ToString(),
                cancellationToken);
            // Ok gives 200, "project_not_found" or "claim_not_found" gives 404, and every other
            // failure gives 409. The full result object is returned as the body in all three
            // cases.
            var status = result.Ok
                ? StatusCodes.Status200OK
                : result.Code is "project_not_found"
                    or "claim_not_found"
                    ? StatusCodes.Status404NotFound
                    : StatusCodes.Status409Conflict;
            return Results.Json(result, JsonOptions, statusCode: status);
        });

        app.MapGet("/v1/projects/{projectId}/intelligence/publications/{manifestId}/artifact", async (
            HttpContext http,
            DeviceAuthService auth,
            ProjectIntelligencePublicationService publications,
            string projectId,
            string manifestId,
            CancellationToken cancellationToken) =>
        {
            // A read permission is enough here, unlike preparation, which requires manage.
            var (account, error) = Authorize(http, auth, projectId, "projects.read");
            if (error is not null)
            {
                return error;
            }
            var artifact = await publications.GetArtifactAsync(
                account!, projectId, manifestId, cancellationToken);
            // A null artifact yields a bare 404 with no JSON body. Otherwise the artifact string
            // is returned as UTF-8 markdown text.
            return artifact is null ? Results.NotFound() : Results.Text(
                artifact, "text/markdown; charset=utf-8");
        });

    }
}
