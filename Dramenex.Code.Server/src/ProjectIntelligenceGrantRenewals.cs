/*
 * Exposes one POST endpoint that renews a session's two project-intelligence grants, a read grant
 * and an execution grant, for a device-authenticated caller. The handler checks the request size,
 * authenticates the bearer token, parses the JSON body, and resolves the workbench resume policy
 * for the caller's account and session. Only then does it pass both tokens and that policy to the
 * renewal service. Each stage returns early with a JSON error object, and grant exceptions become
 * 403 or 409 according to their code.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal static class ProjectIntelligenceGrantRenewalEndpoints
{
    /// <summary>
    /// Web defaults read property names case-insensitively and write them in camelCase; the same
    /// options parse the request and serialize responses.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    internal static void Map(IEndpointRouteBuilder app)
    {
        app.MapPost(
            "/v1/sessions/{sessionId}/project-intelligence/renew-grants",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceGrantRenewalService renewal,
                BundledLocalDataStore store,
                IDbContextFactory<CellDbContext> contextFactory,
                string sessionId,
                CancellationToken cancellationToken) =>
            {
                // Responses carry grant identifiers and expiries, so caches are told not to keep
                // them.
                http.Response.Headers.CacheControl = "no-store";
                // Only a declared Content-Length over 8192 bytes is rejected here; a request
                // without that header skips this check.
                if (http.Request.ContentLength is > 8192)
                {
                    return Results.Json(new { error = "request_too_large" }, statusCode: StatusCodes.Status413PayloadTooLarge);
                }

                DeviceAuthClaims machine;
                try
                {
                    // Authentication runs before the body is read, so an unauthenticated caller
                    // gets 401 even when its JSON is malformed.
                    machine = auth.ValidateBearer(http.Request.Headers.Authorization.ToString());
                }
                catch (DeviceAuthException exception)
                {
                    return Results.Json(new { error = exception.Code, message = exception.Message }, statusCode: StatusCodes.Status401Unauthorized);
                }

                RenewProjectIntelligenceGrantPairRequest? body;
                try
                {
                    body = await JsonSerializer
                        .DeserializeAsync<RenewProjectIntelligenceGrantPairRequest>(http.Request.Body, JsonOptions, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (JsonException)
                {
                    return Results.Json(new { error = "invalid_json" }, statusCode: StatusCodes.Status400BadRequest);
                }

                // A body that is the JSON literal null deserializes to null and is rejected here,
                // as is a missing session id or either missing token.
                if (body is null
                    || string.IsNullOrWhiteSpace(sessionId)
                    || string.IsNullOrWhiteSpace(body.ReadGrantToken)
                    || string.IsNullOrWhiteSpace(body.ExecutionGrantToken))
                {
                    return Results.Json(new { error = "invalid_request" }, statusCode: StatusCodes.Status400BadRequest);
                }

                try
                {
                    // The policy lookup uses the account from the bearer token, not any value from
                    // the request body.
                    var policy = await store.ResolveWorkbenchResumePolicyAsync(contextFactory, machine.AccountId, sessionId, cancellationToken)
                        .ConfigureAwait(false);
                    // A session whose policy cannot be resolved is reported as a conflict, and
                    // renewal is never attempted.
                    if (policy is null)
                    {
                        return Results.Json(new { error = "workbench_session_policy_required" }, statusCode: StatusCodes.Status409Conflict);
                    }

                    var result = await renewal.RenewWorkbenchPairAsync(
                        machine,
                        sessionId,
                        body.ReadGrantToken,
                        body.ExecutionGrantToken,
                        policy,
                        cancellationToken).ConfigureAwait(false);
                    return Results.Json(result, JsonOptions);
                }
                catch (ProjectIntelligenceReadGrantException exception)
                {
                    // Codes for a revoked issuer or grant, a revoked read permission, an expired
                    // grant or an unqualified machine principal give 403; any other read-grant
                    // code gives 409.
                    int status = exception.Code is "trusted_machine_principal_required" or "issuer_revoked" or "issuer_projects_read_revoked" or "grant_revoked" or "grant_expired"
                        ? StatusCodes.Status403Forbidden
                        : StatusCodes.Status409Conflict;
                    return Results.Json(new { error = exception.Code, message = exception.Message }, JsonOptions, statusCode: status);
                }
                catch (ProjectIntelligenceSessionExecutionGrantException exception)
                {
                    // Uses the same mapping as the read grant, except that the manage-permission
                    // revocation code replaces the read one.
                    int status = exception.Code is "trusted_machine_principal_required" or "issuer_revoked" or "issuer_projects_manage_revoked" or "grant_revoked" or "grant_expired"
                        ? StatusCodes.Status403Forbidden
                        : StatusCodes.Status409Conflict;
                    return Results.Json(new { error = exception.Code, message = exception.Message }, JsonOptions, statusCode: status);
                }
                catch (InvalidOperationException exception) when (exception.Message.StartsWith("workbench_session_policy_", StringComparison.Ordinal))
                {
                    // Only messages starting with the workbench_session_policy_ prefix are caught,
                    // and the message itself becomes the error code; any other
                    // InvalidOperationException propagates.
                    return Results.Json(new { error = exception.Message }, JsonOptions, statusCode: StatusCodes.Status409Conflict);
                }
            });
    }
}

/// <summary>
/// Pairs each grant's identifier with its expiry in milliseconds, plus the Renewed and
/// WorkItemStillRunning flags.
/// </summary>
internal sealed record RenewProjectIntelligenceGrantPairResponse(
    string ReadGrantId,
    long ReadExpiresAtMs,
    string ExecutionGrantId,
    long ExecutionExpiresAtMs,
    bool Renewed,
    bool WorkItemStillRunning);
