/*
 * Holds the result records for account memory writes, searches, listings and provider health, plus
 * a helper that authorizes reads of account resources from an HTTP request. The helper checks the
 * bearer token, resolves the registered application from the claims, and then applies either the
 * workflow-designer rules or the general code:session rule. It returns either an error result with
 * null claims or a null error with claims, so callers must check Error before using Claims.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.CodeAgent.Memory;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;

namespace Dramenex.Code.Server;

internal sealed record AccountMemoryWriteResult(string Id, string Provider)
{
    /// <summary>
    /// A null id is stored as an empty string; this constructor also sets Status and Error
    /// explicitly.
    /// </summary>
    public AccountMemoryWriteResult(string id, string provider, string status, string? error = null)
        : this(id ?? string.Empty, provider)
    {
        Status = status;
        Error = error;
    }

    /// <summary>
    /// This default applies only when the primary constructor is used without setting Status.
    /// </summary>
    public string Status { get; init; } = "outcome_unknown";
    public string? Error { get; init; }
}

internal sealed record AccountMemoryHit(
    string Id,
    string EntityType,
    string WorkspaceId,
    string Preview,
    double Similarity,
    DateTimeOffset? CreatedAt,
    string Provider,
    string? SourceId = null,
    AgentMemoryScope? Scope = null);

internal sealed record MemoryProviderHealth(string Provider, bool Healthy, string Detail);
internal sealed record AccountMemoryListResult(AccountMemoryListStatus Status, IReadOnlyList<AccountMemoryHit> Hits, bool HasMore, string? NextCursor);

internal static class AccountResourceReadAuthorization
{
    public static (IResult? Error, DeviceAuthClaims Claims) AuthorizeCodeOrWorkflowDesignerRead(
        HttpContext http,
        DeviceAuthService auth,
        AccountAuthorizationPolicy authorization,
        string workflowDesignerScope,
        string action)
    {
        var authorizationHeader = http.Request.Headers.Authorization.ToString();
        // An empty or whitespace header is rejected with 401 before any token validation is tried.
        if (string.IsNullOrWhiteSpace(authorizationHeader))
            return (Results.Json(new { error = "missing_authorization", error_description = "Authorization header is required." }, statusCode: StatusCodes.Status401Unauthorized), null!);
        DeviceAuthClaims claims;
        try { claims = auth.ValidateBearer(authorizationHeader); }
        catch (DeviceAuthException ex) { return (Results.Json(new { error = ex.Code, error_description = ex.Message }, statusCode: StatusCodes.Status401Unauthorized), null!); }
        RegisteredApplication application;
        // Failing to resolve the application gives 403 rather than 401, because the token itself
        // was already accepted.
        try { application = RegisteredApplications.Resolve(claims.Product, claims.ApplicationId); }
        catch (AccountAuthorizationException ex) { return (Results.Json(new { error = ex.Code }, statusCode: StatusCodes.Status403Forbidden), null!); }
        // Only this exact application id (ordinal, case-sensitive) gets the scope-plus-policy
        // path.
        if (string.Equals(application.Id, "app.dramenex-workflow-designer", StringComparison.Ordinal))
        {
            if (!claims.Scopes.Contains(workflowDesignerScope, StringComparer.Ordinal))
                return (Results.Json(new { error = "insufficient_scope", error_description = "Missing required scope." }, statusCode: StatusCodes.Status403Forbidden), null!);
            try { authorization.Authorize(claims, action); }
            catch (AccountAuthorizationException ex) { return (Results.Json(new { error = ex.Code }, statusCode: StatusCodes.Status403Forbidden), null!); }
            return (null, claims);
        }
        // Any other application only needs code:session here, and the workflowDesignerScope and
        // action arguments are not checked.
        return claims.Scopes.Contains("code:session", StringComparer.Ordinal)
            ? (null, claims)
            : (Results.Json(new { error = "insufficient_scope", error_description = "Missing required scope." }, statusCode: StatusCodes.Status403Forbidden), null!);
    }
}
