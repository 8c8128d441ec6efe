/*
 * Serves a GET endpoint that reports an execution's foundation readiness, limited to the caller's
 * account. A request must pass an id check, bearer-token validation and an "executions.read"
 * authorization before the runtime is queried. Each failure returns its own status code and error
 * string.
 */
using Dramenex.Auth;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Dramenex.Code.Server;

internal static class ExecutionFoundationEndpoints
{
    public static void MapRoutes(WebApplication app)
    {
        app.MapGet("/v1/executions/{executionId}/foundation-readiness", async (
            HttpContext http,
            DeviceAuthService auth,
            ApplicationAuthorizationService applications,
            ExecutionFoundationRuntime foundation,
            string executionId,
            CancellationToken cancellationToken) =>
        {
            // Empty, whitespace-only or over-256-character ids are rejected before any token work.
            if (string.IsNullOrWhiteSpace(executionId) || executionId.Length > 256)
                return Results.BadRequest(new { error = "invalid_execution_id" });
            var authorization = http.Request.Headers.Authorization.ToString();
            if (string.IsNullOrWhiteSpace(authorization))
                return Results.Json(new { error = "missing_authorization" }, statusCode: 401);

            DeviceAuthClaims claims;
            // Token validation failures become 401, while permission denials become 403.
            try
            {
                claims = auth.ValidateBearer(authorization);
                // The resource uses the account id from the validated token, not a value from the
                // request.
                applications.Authorize(claims, "executions.read",
                    AuthorizationResource.ForExecution(claims.AccountId, executionId, null));
            }
            catch (DeviceAuthException ex)
            {
                return Results.Json(new { error = ex.Code }, statusCode: 401);
            }
            catch (AccountAuthorizationException ex)
            {
                return Results.Json(new { error = ex.Code }, statusCode: 403);
            }

            var readiness = await foundation.InspectExecutionAsync(
                claims.AccountId, executionId, cancellationToken).ConfigureAwait(false);
            // A null readiness result means no matching execution for this account, so it returns
            // 404.
            return readiness is null
                ? Results.NotFound(new { error = "execution_not_found" })
                : Results.Json(readiness);
        });
    }
}
