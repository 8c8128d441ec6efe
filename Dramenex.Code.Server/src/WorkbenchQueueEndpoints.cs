/*
 * Serves HTTP endpoints that read and change the workbench queue state of a project. The GET route
 * needs the "projects.read" action, checks that the project exists, and returns the stored
 * registration or a paused default. The POST route needs "projects.manage", checks the project,
 * caps and parses the JSON body, and validates it. When the request asks the queue to run, it also
 * requires a stored workbench plan. It then writes through the data store against an expected
 * revision and turns store error codes into HTTP status codes. Both routes share the Authorize
 * helper and the web-default JSON options.
 */
using System.Text.Json;
using Dramenex.Auth;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;

namespace Dramenex.Code.Server;

internal sealed record WorkbenchQueueSetRequest(
    string WorkspaceId,
    long ExpectedRevision,
    bool Running);

internal sealed record WorkbenchQueueResponse(
    long Revision,
    string Status,
    string? WorkspaceId,
    string? LastError,
    DateTimeOffset? UpdatedAtUtc)
{
    /// <summary>
    /// A project with no registration gets revision 0, status "paused" and null fields, so clients
    /// see a paused queue instead of an error.
    /// </summary>
    public static WorkbenchQueueResponse From(WorkbenchQueueRegistration? registration)
    {
        return registration is null
            ? new WorkbenchQueueResponse(0, "paused", null, null, null)
            : new WorkbenchQueueResponse(
                registration.Revision,
                registration.Status,
                registration.WorkspaceId,
                registration.LastError,
                registration.UpdatedAtUtc);
    }
}

internal static class WorkbenchQueueEndpoints
{
    /// <summary>
    /// 8 * 1024 = 8192 bytes, used both for the declared-length check and for the server read
    /// limit.
    /// </summary>
    private const long MaxRequestBodyBytes = 8 * 1024;
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive property matching, so a JSON field
    /// "workspaceId" binds to WorkspaceId.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static void MapRoutes(WebApplication app)
    {
        app.MapGet(
            "/v1/projects/{projectId}/intelligence/workbench-queue",
            (
                HttpContext http,
                DeviceAuthService auth,
                BundledLocalDataStore dataStore,
                string projectId) =>
            {
                // The caller claims are dropped here because the read only needs the authorized
                // account.
                var (context, _, failure) = Authorize(http, auth, projectId, "projects.read");
                if (failure is not null)
                    return failure;

                return dataStore.FindProject(context.AccountId, projectId) is null
                    ? Results.NotFound(new { error = "project_not_found" })
                    : Results.Json(
                        WorkbenchQueueResponse.From(dataStore.GetWorkbenchQueue(context.AccountId, projectId)),
                        JsonOptions);
            });

        app.MapPost(
            "/v1/projects/{projectId}/intelligence/workbench-queue",
            async (
                HttpContext http,
                DeviceAuthService auth,
                BundledLocalDataStore dataStore,
                ProjectIntelligenceStore intelligenceStore,
                string projectId,
                CancellationToken cancellationToken) =>
            {
                var (actor, caller, failure) = Authorize(http, auth, projectId, "projects.manage");
                if (failure is not null)
                    return failure;

                if (dataStore.FindProject(actor.AccountId, projectId) is null)
                    return Results.NotFound(new { error = "project_not_found" });
                // This check only applies when the client declares a length; a request without
                // Content-Length leaves the value null, fails the pattern, and relies on the limit
                // set just below.
                if (http.Request.ContentLength is > MaxRequestBodyBytes)
                    return Results.Json(new { error = "request_too_large" }, statusCode: StatusCodes.Status413PayloadTooLarge);
                // When the server still allows changes, this applies the same 8192-byte cap to the
                // body as it is read, which also covers bodies with no declared length.
                if (http.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } bodySize)
                    bodySize.MaxRequestBodySize = MaxRequestBodyBytes;

                WorkbenchQueueSetRequest? body;
                try
                {
                    body = await JsonSerializer.DeserializeAsync<WorkbenchQueueSetRequest>(
                        http.Request.Body,
                        JsonOptions,
                        cancellationToken);
                }
                catch (JsonException)
                {
                    return Results.Json(new { error = "invalid_json" }, statusCode: StatusCodes.Status400BadRequest);
                }

                // ExpectedRevision 0 passes, and that is the revision From reports for a project
                // with no registration yet.
                if (body is null ||
                    string.IsNullOrWhiteSpace(body.WorkspaceId) ||
                    body.WorkspaceId.Length > 200 ||
                    body.ExpectedRevision < 0)
                {
                    return Results.Json(
                        new { error = "invalid_workbench_queue_request" },
                        statusCode: StatusCodes.Status400BadRequest);
                }

                // The plan lookup only runs when starting the queue; a request to pause (Running
                // false) skips it.
                if (body.Running)
                {
                    var plan = await intelligenceStore.GetAsync(
                        actor,
                        projectId,
                        "workbench_plan",
                        "workbench",
                        cancellationToken);
                    if (plan is null)
                    {
                        return Results.Json(
                            new { error = "workbench_plan_required" },
                            statusCode: StatusCodes.Status409Conflict);
                    }
                }

                try
                {
                    // Receives the caller claims rather than the authorized context, plus the
                    // revision the client last saw for the optimistic check.
                    var registration = dataStore.SetWorkbenchQueue(
                        caller,
                        projectId,
                        body.WorkspaceId,
                        body.ExpectedRevision,
                        body.Running);
                    return Results.Json(WorkbenchQueueResponse.From(registration), JsonOptions);
                }
                catch (InvalidOperationException exception)
                {
                    // The store reports failures as InvalidOperationException messages that are
                    // error codes; any unknown message falls back to 400 and is still returned as
                    // the error field.
                    var statusCode = exception.Message switch
                    {
                        "project_not_found" => StatusCodes.Status404NotFound,
                        "workspace_not_found" => StatusCodes.Status404NotFound,
                        "workspace_project_mismatch" => StatusCodes.Status400BadRequest,
                        "revision_conflict" => StatusCodes.Status409Conflict,
                        _ => StatusCodes.Status400BadRequest,
                    };
                    return Results.Json(new { error = exception.Message }, JsonOptions, statusCode: statusCode);
                }
            });
    }

    /// <summary>
    /// On any failure, Context is null! and only Failure is set, so callers must check Failure
    /// before they use Context. The checks run in this order: a blank projectId gives 400, an
    /// invalid bearer gives 401 and a denied action gives 403.
    /// </summary>
    private static (AuthorizedAccountContext Context, DeviceAuthClaims? Caller, IResult? Failure)
        Authorize(HttpContext http, DeviceAuthService auth, string projectId, string action)
    {
        if (string.IsNullOrWhiteSpace(projectId))
        {
            return (null!, null, Results.Json(new { error = "missing_project" }, statusCode: 400));
        }

        try
        {
            // A missing Authorization header reaches ValidateBearer as an empty string.
            var claims = auth.ValidateBearer(http.Request.Headers.Authorization.ToString());
            var authorization = http.RequestServices.GetRequiredService<ApplicationAuthorizationService>();
            var context = authorization.Authorize(
                claims,
                action,
                AuthorizationResource.ForProject(claims.AccountId, projectId));
            return (context, claims, null);
        }
        catch (DeviceAuthException exception)
        {
            return (null!, null, Results.Json(new { error = exception.Code, message = exception.Message }, statusCode: 401));
        }
        catch (AccountAuthorizationException exception)
        {
            return (null!, null, Results.Json(new { error = exception.Code, message = exception.Message }, statusCode: 403));
        }
    }
}

