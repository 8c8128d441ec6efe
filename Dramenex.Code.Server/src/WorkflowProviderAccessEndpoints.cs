/*
 * Exposes GET, PUT and DELETE on one route that read, enable or revoke the grant letting the
 * workflow runtime application act on a caller's provider account. Each handler first runs
 * Authorize, which admits only a device-bound client of the code application holding the named
 * permission. It then checks in the cell database that the provider account belongs to the caller
 * before touching the grant store. An unowned account answers 404, and every success returns the
 * same small record with the account, the runtime application id and its enabled state.
 */
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Dramenex.Code.Server;

internal static class WorkflowProviderAccessEndpoints
{
    /// <summary>
    /// Application id under which every grant here is listed, upserted and revoked; GET matches
    /// store rows against it exactly.
    /// </summary>
    private const string RuntimeApplicationId = "app.dramenex-workflow-runtime";

    public static void MapRoutes(WebApplication app)
    {
        app.MapGet("/v1/integrations/{providerAccountId}/workflow-runtime-access", async (
            HttpContext http,
            DeviceAuthService auth,
            [Microsoft.AspNetCore.Mvc.FromServices] CellDatabaseOptions databaseOptions,
            [Microsoft.AspNetCore.Mvc.FromServices] IProviderApplicationGrantStore grants,
            string providerAccountId,
            CancellationToken cancellationToken) =>
        {
            // Reading needs only account.read, while PUT and DELETE require account.manage.
            var (error, auth0) = Authorize(http, auth, "account.read");
            if (error is not null) return error;
            var accountId = auth0!.AccountId;
            if (!await IsOwnedProviderAccountAsync(databaseOptions, accountId, providerAccountId, cancellationToken)) return NotFound();
            var rows = await grants.ListAsync(accountId, providerAccountId, cancellationToken).ConfigureAwait(false);
            // Grants for other applications on the same provider account are ignored, and no
            // matching row reads as disabled.
            var grant = rows.FirstOrDefault(item => item.ApplicationId == RuntimeApplicationId);
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            return Results.Json(new WorkflowRuntimeAccessResponse(
                providerAccountId,
                RuntimeApplicationId,
                grant is { Enabled: true } && (grant.ExpiresAt is not { } expiresAt || expiresAt > now)));
        });

        app.MapPut("/v1/integrations/{providerAccountId}/workflow-runtime-access", async (
            HttpContext http,
            DeviceAuthService auth,
            [Microsoft.AspNetCore.Mvc.FromServices] CellDatabaseOptions databaseOptions,
            [Microsoft.AspNetCore.Mvc.FromServices] IProviderApplicationGrantStore grants,
            string providerAccountId,
            System.Text.Json.JsonElement body,
            CancellationToken cancellationToken) =>
        {
            var (error, auth0) = Authorize(http, auth, "account.manage");
            if (error is not null) return error;
            // Only an exact-empty object body is accepted.
            if (body.ValueKind != System.Text.Json.JsonValueKind.Object || body.EnumerateObject().Any())
                return Results.Json(new { error = "workflow_provider_access_request_invalid" }, statusCode: 400);
            var accountId = auth0!.AccountId;
            if (!await IsOwnedProviderAccountAsync(databaseOptions, accountId, providerAccountId, cancellationToken)) return NotFound();
            try
            {
                // Upserts the runtime grant with the code application id and the values true and
                // null; the response reports enabled as true without rereading the store.
                await grants.UpsertAsync(accountId, providerAccountId, RuntimeApplicationId, "app.dramenex-code", true, null, cancellationToken).ConfigureAwait(false);
            }
            catch (AccountAuthorizationException)
            {
                // A store authorization failure gets the same not-found answer as an unowned
                // account, so callers cannot tell the two apart.
                return NotFound();
            }
            return Results.Json(new WorkflowRuntimeAccessResponse(providerAccountId, RuntimeApplicationId, true));
        });

        app.MapDelete("/v1/integrations/{providerAccountId}/workflow-runtime-access", async (
            HttpContext http,
            DeviceAuthService auth,
            [Microsoft.AspNetCore.Mvc.FromServices] CellDatabaseOptions databaseOptions,
            [Microsoft.AspNetCore.Mvc.FromServices] IProviderApplicationGrantStore grants,
            string providerAccountId,
            CancellationToken cancellationToken) =>
        {
            var (error, auth0) = Authorize(http, auth, "account.manage");
            if (error is not null) return error;
            var accountId = auth0!.AccountId;
            if (!await IsOwnedProviderAccountAsync(databaseOptions, accountId, providerAccountId, cancellationToken)) return NotFound();
            await grants.RevokeAsync(accountId, providerAccountId, RuntimeApplicationId, cancellationToken).ConfigureAwait(false);
            // Reports disabled whether or not a grant existed before the revoke.
            return Results.Json(new WorkflowRuntimeAccessResponse(providerAccountId, RuntimeApplicationId, false));
        });
    }

    private static async Task<bool> IsOwnedProviderAccountAsync(CellDatabaseOptions options, string accountId, string providerAccountId, CancellationToken cancellationToken)
    {
        // Builds a fresh context from the injected options for each check and disposes it when the
        // method returns.
        await using var db = new CellDbContext(CellDbContextFactory.CreateOptions(options));
        // Matches both the caller's account id and the provider account id, so an id owned by
        // another account yields false; AsNoTracking keeps this read-only query from tracking
        // entities.
        return await db.IntegrationAccounts.AsNoTracking().AnyAsync(row => row.AccountId == accountId && row.Id == providerAccountId, cancellationToken).ConfigureAwait(false);
    }

    private static (IResult? Error, AuthorizedAccountContext? Context) Authorize(HttpContext http, DeviceAuthService auth, string action)
    {
        var header = http.Request.Headers.Authorization.ToString();
        // A missing or blank Authorization header fails with 401 before any token validation.
        if (string.IsNullOrWhiteSpace(header)) return (Results.Json(new { error = "missing_authorization" }, statusCode: 401), null);
        try
        {
            var claims = auth.ValidateBearer(header);
            // The action is checked against a resource built from the token's own account id, so
            // the permission applies to the caller's account.
            var context = http.RequestServices.GetRequiredService<ApplicationAuthorizationService>().Authorize(claims, action,
                AuthorizationResource.ForAccount(claims.AccountId));
            // Even an authorized token is refused with 403 unless it comes from the code
            // application, is a client and carries a non-blank device id; callers use Context only
            // when Error is null.
            return context.ApplicationId != "app.dramenex-code" || !context.IsClient || string.IsNullOrWhiteSpace(context.ClientDeviceId)
                ? (Results.Json(new { error = "code_client_required" }, statusCode: 403), null)
                : (null, context);
        }
        catch (DeviceAuthException ex) { return (Results.Json(new { error = ex.Code }, statusCode: 401), null); }
        catch (AccountAuthorizationException ex) { return (Results.Json(new { error = ex.Code }, statusCode: 403), null); }
    }

    private static IResult NotFound() => Results.NotFound(new { error = "provider_account_not_found" });
    private sealed record WorkflowRuntimeAccessResponse(string ProviderAccountId, string ApplicationId, bool Enabled);
}
