/*
 * Maps the HTTP routes for contribution configuration: listing, resolving contracts, reading,
 * validating, writing, resetting, diffing and migrating configurations, plus OAuth, secret
 * rotation, health, leases, grants and dialect migration. Every handler first resolves the caller
 * from the bearer Authorization header, either with Authenticate alone or with Authorize, which
 * also checks an action and resource derived from the scope and ids; a non-null failure is
 * returned unchanged. The resolved account is then handed to ContributionConfigurationService or
 * ContributionConfigurationLifecycleService. Most results pass through ToResult, which turns
 * failure codes into HTTP statuses, and request bodies become write records through ToWrite, which
 * also picks up the If-Match header.
 */
using System.Text.Json;
using System.Linq;
using Dramenex.Auth;
using Dramenex.Contracts.Extensions;

namespace Dramenex.Code.Server;

internal static class ContributionConfigurationEndpoints
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the list route and ToResult
    /// pass these options, while the authentication failure responses are built without them.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Service parameters are injected, complex types such as the request bodies bind from the JSON
    /// body, and plain string parameters not named in the route template bind from the query
    /// string.
    /// </summary>
    public static void MapRoutes(WebApplication app)
    {
        // Both scope and packageId are required query values. Listing is authorized as a read with
        // no project, workspace or session id, so the resource is derived from the scope alone.
        app.MapGet("/v1/contribution-configuration", async (
            HttpContext http,
            DeviceAuthService auth,
            ContributionConfigurationService configurations,
            string scope,
            string packageId,
            CancellationToken cancellationToken) =>
        {
            var (failure, account) = Authorize(http, auth, scope, write: false);
            if (failure is not null) return failure;
            // The list is serialized directly, so it never gets ToResult's error-code status
            // mapping.
            return Results.Json(
                await configurations.ListAsync(account!, scope, packageId, cancellationToken),
                Json);
        });
        // The literal "contract" segment takes precedence over the "{id}" route below, so it is
        // not read as an id. The optional project, workspace and session ids only steer Authorize;
        // ResolveContractAsync does not receive them.
        app.MapGet("/v1/contribution-configuration/contract", async (
            HttpContext http,
            DeviceAuthService auth,
            ContributionConfigurationService configurations,
            string packageId,
            string contributionId,
            string configurationId,
            string scope,
            string? kind,
            string? projectId,
            string? workspaceId,
            string? sessionId,
            CancellationToken cancellationToken) =>
        {
            var (failure, account) = Authorize(http, auth, scope, write: false, projectId, workspaceId, sessionId);
            if (failure is not null) return failure;
            return ToResult(await configurations.ResolveContractAsync(
                account!,
                packageId,
                contributionId,
                configurationId,
                scope,
                kind,
                cancellationToken));
        });
        // Only Authenticate runs here, with no scope-based check; the account and id go straight
        // to GetAsync.
        app.MapGet("/v1/contribution-configuration/{id}", async (
            HttpContext http,
            DeviceAuthService auth,
            ContributionConfigurationService configurations,
            string id,
            CancellationToken cancellationToken) =>
        {
            var (failure, account) = Authenticate(http, auth);
            if (failure is not null) return failure;
            return ToResult(await configurations.GetAsync(account!, id, cancellationToken));
        });
        // Validation takes the same body as the PUT but is authorized with write false, so a
        // caller with read access can validate without being allowed to save.
        app.MapPost("/v1/contribution-configuration/validate", async (
            HttpContext http,
            DeviceAuthService auth,
            ContributionConfigurationService configurations,
            ContributionConfigurationRequest request,
            CancellationToken cancellationToken) =>
        {
            var (failure, account) = Authorize(
                http,
                auth,
                request.Scope,
                write: false,
                request.ProjectId,
                request.WorkspaceId,
                request.SessionId);
            if (failure is not null) return failure;
            return ToResult(await configurations.ValidateAsync(
                account!, ToWrite(request, http), cancellationToken));
        });
        // The save is authorized as a write for the body's scope and ids; ExpectedRevision from
        // the body and the If-Match header both reach PutAsync through ToWrite.
        app.MapPut("/v1/contribution-configuration", async (
            HttpContext http,
            DeviceAuthService auth,
            ContributionConfigurationService configurations,
            ContributionConfigurationRequest request,
            CancellationToken cancellationToken) =>
        {
            var (failure, account) = Authorize(
                http,
                auth,
                request.Scope,
                write: true,
                request.ProjectId,
                request.WorkspaceId,
                request.SessionId);
            if (failure is not null) return failure;
            return ToResult(await configurations.PutAsync(
                account!, ToWrite(request, http), cancellationToken));
        });
        // Reset, like diff and migrate below, only authenticates the caller and identifies the
        // configuration by route id.
        app.MapPost("/v1/contribution-configuration/{id}/reset", async (
            HttpContext http,
            DeviceAuthService auth,
            ContributionConfigurationService configurations,
            string id,
            CancellationToken cancellationToken) =>
        {
            var (failure, account) = Authenticate(http, auth);
            if (failure is not null) return failure;
            return ToResult(await configurations.ResetAsync(account!, id, cancellationToken));
        });
        app.MapPost("/v1/contribution-configuration/{id}/diff", async (
            HttpContext http,
            DeviceAuthService auth,
            ContributionConfigurationService configurations,
            string id,
            CancellationToken cancellationToken) =>
        {
            var (failure, account) = Authenticate(http, auth);
            if (failure is not null) return failure;
            return ToResult(await configurations.DiffAsync(account!, id, cancellationToken));
        });
        // A body without Strategy migrates with "apply".
        app.MapPost("/v1/contribution-configuration/{id}/migrate", async (
            HttpContext http,
            DeviceAuthService auth,
            ContributionConfigurationService configurations,
            string id,
            ContributionConfigurationMigrateRequest request,
            CancellationToken cancellationToken) =>
        {
            var (failure, account) = Authenticate(http, auth);
            if (failure is not null) return failure;
            return ToResult(await configurations.MigrateAsync(
                account!, id, request.Strategy ?? "apply", cancellationToken));
        });
        // Authorized as a write for the body's scope and ids. A blank scope becomes "account" and
        // a blank slot "oauth"; Authorize applies the same scope fallback, so the check and the
        // request agree.
        app.MapPost("/v1/contribution-configuration/oauth/start", async (
            HttpContext http,
            DeviceAuthService auth,
            ContributionConfigurationLifecycleService lifecycle,
            ContributionOAuthStartBody body,
            CancellationToken cancellationToken) =>
        {
            var (failure, account) = Authorize(
                http, auth, body.Scope, true,
                body.ProjectId, body.WorkspaceId, body.SessionId);
            if (failure is not null) return failure;
            return ToResult(await lifecycle.StartOAuthAsync(account!, new ContributionOAuthStartRequest(
                account!.AccountId,
                body.PackageId,
                body.PackageDigest,
                body.ContributionId,
                body.ConfigurationId,
                string.IsNullOrWhiteSpace(body.Scope) ? "account" : body.Scope,
                string.IsNullOrWhiteSpace(body.Slot) ? "oauth" : body.Slot,
                body.AuthorizationUrl,
                body.TokenUrl,
                body.ClientId,
                body.Scopes,
                body.RedirectUri,
                body.ConfigurationRowId), cancellationToken));
        });
        // The callback only authenticates. The optional embedded configuration is converted only
        // when present; otherwise null goes to CompleteOAuthAsync.
        app.MapPost("/v1/contribution-configuration/oauth/callback", async (
            HttpContext http,
            DeviceAuthService auth,
            ContributionConfigurationLifecycleService lifecycle,
            ContributionOAuthCallbackBody body,
            CancellationToken cancellationToken) =>
        {
            var (failure, account) = Authenticate(http, auth);
            if (failure is not null) return failure;
            ContributionConfigurationWrite? configuration = null;
            if (body.Configuration is not null)
                configuration = ToWrite(body.Configuration, http);
            return ToResult(await lifecycle.CompleteOAuthAsync(
                account!, body.State, body.Code, configuration, cancellationToken));
        });
        // Only a null Slot falls back to "oauth"; an empty or blank slot is passed on as given.
        app.MapPost("/v1/contribution-configuration/{id}/oauth/refresh", async (
            HttpContext http,
            DeviceAuthService auth,
            ContributionConfigurationLifecycleService lifecycle,
            string id,
            ContributionOAuthSlotBody body,
            CancellationToken cancellationToken) =>
        {
            var (failure, account) = Authenticate(http, auth);
            if (failure is not null) return failure;
            return ToResult(await lifecycle.RefreshOAuthAsync(
                account!, id, body.Slot ?? "oauth", cancellationToken));
        });
        app.MapPost("/v1/contribution-configuration/{id}/oauth/logout", async (
            HttpContext http,
            DeviceAuthService auth,
            ContributionConfigurationLifecycleService lifecycle,
            string id,
            ContributionOAuthSlotBody body,
            CancellationToken cancellationToken) =>
        {
            var (failure, account) = Authenticate(http, auth);
            if (failure is not null) return failure;
            return ToResult(await lifecycle.LogoutOAuthAsync(
                account!, id, body.Slot ?? "oauth", cancellationToken));
        });
        // The slot comes from the route; a missing Value is passed as an empty string.
        app.MapPost("/v1/contribution-configuration/{id}/secrets/{slot}/rotate", async (
            HttpContext http,
            DeviceAuthService auth,
            ContributionConfigurationLifecycleService lifecycle,
            string id,
            string slot,
            ContributionSecretRotateBody body,
            CancellationToken cancellationToken) =>
        {
            var (failure, account) = Authenticate(http, auth);
            if (failure is not null) return failure;
            return ToResult(await lifecycle.RotateSecretAsync(
                account!, id, slot, body.Value ?? "", cancellationToken));
        });
        app.MapGet("/v1/contribution-configuration/{id}/health", async (
            HttpContext http,
            DeviceAuthService auth,
            ContributionConfigurationLifecycleService lifecycle,
            string id,
            CancellationToken cancellationToken) =>
        {
            var (failure, account) = Authenticate(http, auth);
            if (failure is not null) return failure;
            return ToResult(await lifecycle.HealthAsync(account!, id, cancellationToken));
        });
        // A missing SessionId is passed as an empty string rather than rejected here.
        app.MapPost("/v1/contribution-configuration/{id}/leases", async (
            HttpContext http,
            DeviceAuthService auth,
            ContributionConfigurationLifecycleService lifecycle,
            string id,
            ContributionLeaseBody body,
            CancellationToken cancellationToken) =>
        {
            var (failure, account) = Authenticate(http, auth);
            if (failure is not null) return failure;
            return ToResult(await lifecycle.IssueLeaseAsync(
                account!, id, body.SessionId ?? "", cancellationToken));
        });
        // Grant runs synchronously. Without an ApplicationId in the body, the caller's own
        // application is granted.
        app.MapPost("/v1/contribution-configuration/{id}/grants", async (
            HttpContext http,
            DeviceAuthService auth,
            ContributionConfigurationLifecycleService lifecycle,
            string id,
            ContributionGrantBody body,
            CancellationToken cancellationToken) =>
        {
            var (failure, account) = Authenticate(http, auth);
            if (failure is not null) return failure;
            return ToResult(lifecycle.Grant(
                account!, id, body.ApplicationId ?? account!.ApplicationId));
        });
        // Revocation is synchronous, takes no cancellation token, and reads the application id
        // from the route.
        app.MapDelete("/v1/contribution-configuration/{id}/grants/{applicationId}", (
            HttpContext http,
            DeviceAuthService auth,
            ContributionConfigurationLifecycleService lifecycle,
            string id,
            string applicationId) =>
        {
            var (failure, account) = Authenticate(http, auth);
            if (failure is not null) return failure;
            return ToResult(lifecycle.RevokeGrant(account!, id, applicationId));
        });
        // Always authorized as an account-scope write, whatever the records contain.
        app.MapPost("/v1/contribution-configuration/migrate-dialect", async (
            HttpContext http,
            DeviceAuthService auth,
            ContributionConfigurationLifecycleService lifecycle,
            ContributionDialectMigrateBody body,
            CancellationToken cancellationToken) =>
        {
            var (failure, account) = Authorize(http, auth, "account", true);
            if (failure is not null) return failure;
            // A missing Records array becomes empty, and each record is converted before the
            // single call, so a conversion failure stops the whole request.
            var records = (body.Records ?? Array.Empty<ContributionDialectRecordBody>())
                .Select(ContributionDialectBodies.ToDialectRecord)
                .ToArray();
            return ToResult(await lifecycle.MigrateDialectAsync(
                account!,
                records,
                body.Strategy ?? "apply",
                cancellationToken));
        });
    }

    /// <summary>
    /// Builds the service's write record positionally; positions six, seven and sixteen are filled
    /// with default or null rather than from the request. An absent If-Match header yields an empty
    /// string, and a blank Origin becomes "user".
    /// </summary>
    private static ContributionConfigurationWrite ToWrite(
        ContributionConfigurationRequest request,
        HttpContext http) =>
        new(
            request.PackageId,
            request.PackageDigest,
            request.ContributionId,
            request.ConfigurationId,
            request.Scope,
            default,
            null,
            request.Values,
            request.ResourceId,
            request.ProjectId,
            request.WorkspaceId,
            request.SessionId,
            request.PrincipalId,
            request.Kind,
            request.Context,
            null,
            request.ExpectedRevision,
            http.Request.Headers.IfMatch.ToString(),
            string.IsNullOrWhiteSpace(request.Origin) ? "user" : request.Origin);

    /// <summary>
    /// Ok results are serialized whole with status 200. Failures return an object carrying the code
    /// as "error" plus every result part, nulls included under the web defaults. The status comes
    /// from the code: for example "revision_conflict" gives 409 and "resource_forbidden" gives 404,
    /// the same as "configuration_not_found". Any unlisted or null code gives 400.
    /// </summary>
    private static IResult ToResult(ContributionConfigurationResult result) =>
        result.Ok
            ? Results.Json(result, Json)
            : Results.Json(
                new {
                    error = result.Code,
                    diff = result.Diff,
                    configuration = result.Configuration,
                    diagnostics = result.Diagnostics,
                    oauth = result.OAuth,
                    lease = result.Lease,
                    grants = result.Grants,
                    health = result.Health,
                    migration = result.Migration
                },
                Json,
                statusCode: result.Code switch
                {
                    "configuration_not_found" or "resource_forbidden" => StatusCodes.Status404NotFound,
                    "revision_conflict" or "digest_not_active" or "manifest_authority_refused" => StatusCodes.Status409Conflict,
                    "package_not_active" or "package_not_installed" => StatusCodes.Status404NotFound,
                    "contribution_not_declared" or "package_not_verifiable" => StatusCodes.Status403Forbidden,
                    "application_mismatch" or "account_mismatch" or "action_forbidden" => StatusCodes.Status403Forbidden,
                    _ => StatusCodes.Status400BadRequest
                });

    /// <summary>
    /// Internal rather than private, so other classes can use it. A blank header returns 401
    /// "missing_authorization" without calling the auth service. Token failures
    /// (DeviceAuthException) map to 401 and policy refusals (AccountAuthorizationException) to 403;
    /// any other exception propagates.
    /// </summary>
    internal static (IResult? Failure, AuthorizedAccountContext? Account) Authenticate(
        HttpContext http,
        DeviceAuthService auth)
    {
        var header = http.Request.Headers.Authorization.ToString();
        if (string.IsNullOrWhiteSpace(header))
            return (Results.Json(new { error = "missing_authorization" }, statusCode: StatusCodes.Status401Unauthorized), null);
        try
        {
            // The whole header value, scheme included, is handed to ValidateBearer.
            var claims = auth.ValidateBearer(header);
            // Resolved from the request's services on each call; GetRequiredService throws if the
            // policy is not registered.
            var policy = http.RequestServices.GetRequiredService<AccountAuthorizationPolicy>();
            return (null, policy.Create(claims));
        }
        catch (DeviceAuthException ex)
        {
            return (Results.Json(
                new { error = ex.Code, detail = ex.Message },
                statusCode: StatusCodes.Status401Unauthorized), null);
        }
        catch (AccountAuthorizationException ex)
        {
            return (Results.Json(
                new { error = ex.Code, detail = ex.Message },
                statusCode: StatusCodes.Status403Forbidden), null);
        }
    }

    /// <summary>
    /// Same header check and exception-to-status mapping as Authenticate, plus an application-level
    /// authorization for the action and resource derived from scope, ids and the write flag.
    /// </summary>
    private static (IResult? Failure, AuthorizedAccountContext? Account) Authorize(
        HttpContext http,
        DeviceAuthService auth,
        string scope,
        bool write,
        string? projectId = null,
        string? workspaceId = null,
        string? sessionId = null)
    {
        var header = http.Request.Headers.Authorization.ToString();
        if (string.IsNullOrWhiteSpace(header))
            return (Results.Json(new { error = "missing_authorization" }, statusCode: StatusCodes.Status401Unauthorized), null);
        try
        {
            var claims = auth.ValidateBearer(header);
            var applications = http.RequestServices
                .GetRequiredService<ApplicationAuthorizationService>();
            var policy = http.RequestServices.GetRequiredService<AccountAuthorizationPolicy>();
            // This ambient context only feeds AuthorizationFor; the context returned to the caller
            // comes from the application check below.
            var ambient = policy.Create(claims);
            // A blank scope is treated as "account" before the action and resource are derived.
            var (authorizationAction, resource) = ContributionConfigurationService.AuthorizationFor(
                ambient,
                string.IsNullOrWhiteSpace(scope) ? "account" : scope,
                projectId,
                workspaceId,
                sessionId,
                write);
            // Either exception type thrown here is caught below, so a refusal becomes 403 or 401
            // instead of escaping the handler.
            var account = applications.Authorize(
                claims, authorizationAction, resource);
            return (null, account);
        }
        catch (DeviceAuthException ex)
        {
            return (Results.Json(
                new { error = ex.Code, detail = ex.Message },
                statusCode: StatusCodes.Status401Unauthorized), null);
        }
        catch (AccountAuthorizationException ex)
        {
            return (Results.Json(
                new { error = ex.Code, detail = ex.Message },
                statusCode: StatusCodes.Status403Forbidden), null);
        }
    }
}
