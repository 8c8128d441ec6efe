/*
 * Serves read and refresh endpoints for an integration account's provider status, and holds a rule
 * check for whether a saved provider account may read that status. The GET route uses
 * code-or-workflow-designer read authorization. The POST refresh route requires a bearer token
 * with the code:session scope. Both routes then authorize the account context for
 * integrations.read, ask the status service for a snapshot, and map its exceptions to HTTP
 * results. Evaluate returns null when access is established, or a failure carrying a status, a
 * code and a message.
 */
using Dramenex.Auth;
using Dramenex.Extensions.Abstractions.Llm;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

internal sealed record LlmAccountStatusAuthorizationFailure(
    string Status,
    string Code,
    string Message);

internal static class LlmAccountStatusAuthorization
{
    /// <summary>
    /// Checks run in a fixed order and the first failure wins, so a missing auth method is reported
    /// before any missing scope. A declaration needing nothing passes without any auth method.
    /// </summary>
    public static LlmAccountStatusAuthorizationFailure? Evaluate(
        LlmProviderAccountStatusDeclaration declaration,
        string authMethodId,
        LlmProviderAuthMethod? authMethod,
        IReadOnlyList<string> grantedScopes,
        IReadOnlyList<string> availableCredentialSlots,
        bool scopesProviderObserved = false)
    {
        ArgumentNullException.ThrowIfNull(declaration);
        ArgumentNullException.ThrowIfNull(grantedScopes);
        ArgumentNullException.ThrowIfNull(availableCredentialSlots);
        if (declaration.RequiredScopes.Count == 0 &&
            declaration.CredentialBindings.Count == 0)
        {
            return null;
        }
        // Scope checks are trusted only when the provider reported the scopes, so this fails even
        // if grantedScopes happens to contain every required scope.
        if (declaration.RequiredScopes.Count > 0 && !scopesProviderObserved)
        {
            return new LlmAccountStatusAuthorizationFailure(
                "unavailable",
                "scope_provenance_unknown",
                "The saved provider account does not contain provider-confirmed status scopes.");
        }
        if (string.IsNullOrWhiteSpace(authMethodId) || authMethod is null)
        {
            return new LlmAccountStatusAuthorizationFailure(
                "unavailable",
                "authorization_provenance_unknown",
                "The saved authorization method does not establish access to provider status.");
        }
        // Matching is ordinal and case-sensitive, so a required "Status.Read" is not met by a
        // granted "status.read".
        if (declaration.RequiredScopes.Any(required =>
            !grantedScopes.Contains(required, StringComparer.Ordinal)))
        {
            return new LlmAccountStatusAuthorizationFailure(
                "not-authorized",
                "required_scope_missing",
                "The saved provider account is not authorized to read provider status.");
        }
        // The auth method must declare every binding the status needs; this is a provenance gap
        // and yields "unavailable", not a request for more credentials.
        if (declaration.CredentialBindings.Any(required =>
            !authMethod.CredentialBindings.Contains(required, StringComparer.Ordinal)))
        {
            return new LlmAccountStatusAuthorizationFailure(
                "unavailable",
                "credential_binding_provenance_unknown",
                "The saved authorization method does not establish which provider credentials status may use.");
        }
        // A binding declared by the auth method but absent from the available slots means the user
        // can still supply it, hence "additional-auth-required".
        if (declaration.CredentialBindings.Any(required =>
            !availableCredentialSlots.Contains(required, StringComparer.Ordinal)))
        {
            return new LlmAccountStatusAuthorizationFailure(
                "additional-auth-required",
                "required_credential_binding_missing",
                "Additional credentials are required to read provider status.");
        }
        return null;
    }
}

internal static class LlmAccountStatusEndpoints
{
    /// <summary>
    /// Both routes share ReadAsync and differ only in forceRefresh and in which caller
    /// authorization it applies.
    /// </summary>
    public static void MapRoutes(Microsoft.AspNetCore.Builder.WebApplication app)
    {
        app.MapGet(
            "/v1/llm/accounts/{accountId}/status",
            async (
                Microsoft.AspNetCore.Http.HttpContext http,
                DeviceAuthService auth,
                AccountAuthorizationPolicy authorization,
                LlmAccountStatusService status,
                string accountId) => await ReadAsync(
                    http,
                    auth,
                    authorization,
                    status,
                    accountId,
                    forceRefresh: false));
        app.MapPost(
            "/v1/llm/accounts/{accountId}/status/refresh",
            async (
                Microsoft.AspNetCore.Http.HttpContext http,
                DeviceAuthService auth,
                AccountAuthorizationPolicy authorization,
                LlmAccountStatusService status,
                string accountId) => await ReadAsync(
                    http,
                    auth,
                    authorization,
                    status,
                    accountId,
                    forceRefresh: true));
    }

    private static async Task<Microsoft.AspNetCore.Http.IResult> ReadAsync(
        Microsoft.AspNetCore.Http.HttpContext http,
        DeviceAuthService auth,
        AccountAuthorizationPolicy authorization,
        LlmAccountStatusService status,
        string integrationAccountId,
        bool forceRefresh)
    {
        // These headers are set before any early return, so error responses are not cached either.
        http.Response.Headers.CacheControl = "no-store";
        http.Response.Headers.Pragma = "no-cache";
        // An empty id or one longer than 200 characters gets 404 before any authorization runs.
        if (integrationAccountId.Length is 0 or > 200)
            return Microsoft.AspNetCore.Http.Results.NotFound();
        // A refresh forces a provider call, so it is limited to code-session tokens. A plain read
        // also accepts workflow designer callers.
        var (failure, claims) = forceRefresh
            ? AuthorizeCodeSession(http, auth)
            : AccountResourceReadAuthorization.AuthorizeCodeOrWorkflowDesignerRead(
                http,
                auth,
                authorization,
                "integrations:read",
                "integrations.read");
        if (failure is not null)
            return failure;
        AuthorizedAccountContext context;
        try
        {
            // This runs after the route-level check passes, and a denial here becomes 403 with the
            // policy's error code.
            context = authorization.Authorize(claims!, "integrations.read");
        }
        catch (AccountAuthorizationException error)
        {
            return Microsoft.AspNetCore.Http.Results.Json(
                new { error = error.Code },
                statusCode: 403);
        }
        try
        {
            // Service exceptions map to distinct results: 404 for an unknown account, 409 when the
            // provider account changed, and 401 when the principal lost access. Any other
            // exception propagates.
            var snapshot = await status
                .GetAsync(
                    context,
                    claims!,
                    integrationAccountId,
                    forceRefresh,
                    http.RequestAborted)
                .ConfigureAwait(false);
            return Microsoft.AspNetCore.Http.Results.Json(
                snapshot,
                statusCode: 200);
        }
        catch (LlmAccountStatusNotFoundException)
        {
            return Microsoft.AspNetCore.Http.Results.NotFound();
        }
        catch (LlmAccountStatusChangedException)
        {
            return Microsoft.AspNetCore.Http.Results.Conflict(
                new { error = "provider_account_changed" });
        }
        catch (LlmAccountStatusPrincipalNotAuthorizedException)
        {
            return Microsoft.AspNetCore.Http.Results.Json(
                new { error = "principal_no_longer_authorized" },
                statusCode: 401);
        }
    }

    /// <summary>
    /// Returns either a failure result with null claims or null with the validated claims.
    /// </summary>
    private static (Microsoft.AspNetCore.Http.IResult? Failure,
        DeviceAuthClaims? Claims) AuthorizeCodeSession(
        Microsoft.AspNetCore.Http.HttpContext http,
        DeviceAuthService auth)
    {
        var authorization =
            http.Request.Headers.Authorization.ToString();
        // A missing or blank Authorization header gets 401 before any token validation.
        if (string.IsNullOrWhiteSpace(authorization))
        {
            return (
                Microsoft.AspNetCore.Http.Results.Json(
                    new { error = "missing_authorization" },
                    statusCode: 401),
                null);
        }
        try
        {
            var claims = auth.ValidateBearer(authorization);
            // A valid token without the exact code:session scope gets 403 rather than 401, because
            // the caller is authenticated.
            if (!claims.Scopes.Contains(
                    "code:session",
                    StringComparer.Ordinal))
            {
                return (
                    Microsoft.AspNetCore.Http.Results.Json(
                        new { error = "insufficient_scope" },
                        statusCode: 403),
                    null);
            }
            return (null, claims);
        }
        catch (DeviceAuthException error)
        {
            // A rejected bearer token becomes 401 carrying the validation error code.
            return (
                Microsoft.AspNetCore.Http.Results.Json(
                    new { error = error.Code },
                    statusCode: 401),
                null);
        }
    }
}
