/*
 * Exposes three account-scoped HTTP routes for durable executions: read a snapshot, request
 * cancellation, and page through output. Each handler first calls Authorize, which validates the
 * bearer token and checks the named action against the execution resource. If Authorize returns an
 * error result, the handler returns it unchanged; otherwise it queries the store under the token's
 * account id.
 */
using Dramenex.Auth;
using System.Text.Json;

namespace Dramenex.Code.Server;

internal static class DurableExecutionEndpoints
{
    /// <summary>
    /// Web defaults give camelCase property names when the snapshot and output page are written as
    /// JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static void MapRoutes(WebApplication app)
    {
        app.MapGet("/v1/executions/{executionId}", async (
            HttpContext http,
            DeviceAuthService auth,
            DurableExecutionStore executions,
            string executionId,
            CancellationToken cancellationToken) =>
        {
            var authorized = Authorize(http, auth, "executions.read", executionId);
            if (authorized.Error is not null) return authorized.Error;
            var snapshot = await executions.GetAsync(authorized.Claims!.AccountId, executionId, cancellationToken);
            // A null snapshot becomes a 404 with execution_not_found.
            return snapshot is null
                ? Results.Json(new { error = "execution_not_found" }, statusCode: StatusCodes.Status404NotFound)
                : Results.Json(snapshot, JsonOptions);
        });

        app.MapPost("/v1/executions/{executionId}/cancel", async (
            HttpContext http,
            DeviceAuthService auth,
            DurableExecutionStore executions,
            string executionId,
            CancellationToken cancellationToken) =>
        {
            var authorized = Authorize(http, auth, "executions.cancel", executionId);
            if (authorized.Error is not null) return authorized.Error;
            // Cancellation is checked against the executions.cancel action rather than
            // executions.read; a null result is also returned as a 404.
            var snapshot = await executions.RequestCancelAsync(authorized.Claims!.AccountId, executionId, cancellationToken);
            return snapshot is null
                ? Results.Json(new { error = "execution_not_found" }, statusCode: StatusCodes.Status404NotFound)
                : Results.Json(snapshot, JsonOptions);
        });

        app.MapGet("/v1/executions/{executionId}/output", async (
            HttpContext http,
            DeviceAuthService auth,
            DurableExecutionStore executions,
            string executionId,
            CancellationToken cancellationToken) =>
        {
            var authorized = Authorize(http, auth, "executions.read", executionId);
            if (authorized.Error is not null) return authorized.Error;
            // A missing or non-numeric cursor reads as 0, and negative values are raised to 0, so
            // cursor=-5 starts at 0.
            var cursor = int.TryParse(http.Request.Query["cursor"], out var parsedCursor)
                ? Math.Max(0, parsedCursor) : 0;
            try
            {
                var page = await executions.ReadOutputAsync(authorized.Claims!.AccountId, executionId, cursor, cancellationToken);
                return Results.Json(page, JsonOptions);
            }
            catch (InvalidOperationException error) when (error.Message == "execution_not_found")
            {
                return Results.Json(new { error = "execution_not_found" }, statusCode: StatusCodes.Status404NotFound);
            }
        });
    }

    private static (IResult? Error, DeviceAuthClaims? Claims) Authorize(HttpContext http, DeviceAuthService auth, string action, string executionId)
    {
        var header = http.Request.Headers.Authorization.ToString();
        // An empty Authorization header returns 401 missing_authorization before any token is
        // parsed.
        if (string.IsNullOrWhiteSpace(header)) return (Results.Json(new { error = "missing_authorization" }, statusCode: StatusCodes.Status401Unauthorized), null);
        // A bad token (DeviceAuthException) gives 401, while a valid token lacking permission for
        // the action (AccountAuthorizationException) gives 403; both carry the exception's code
        // and message.
        try
        {
            var claims = auth.ValidateBearer(header);
            var authorization = http.RequestServices.GetRequiredService<ApplicationAuthorizationService>();
            // The resource is built from the token's own account id, so the permission check
            // covers this execution id within the caller's account.
            authorization.Authorize(claims, action, AuthorizationResource.ForExecution(claims.AccountId, executionId));
            return (null, claims);
        }
        catch (DeviceAuthException error)
        {
            return (Results.Json(new { error = error.Code, message = error.Message }, statusCode: StatusCodes.Status401Unauthorized), null);
        }
        catch (AccountAuthorizationException error)
        {
            return (Results.Json(new { error = error.Code, message = error.Message }, statusCode: StatusCodes.Status403Forbidden), null);
        }
    }
}
