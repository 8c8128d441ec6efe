/*
 * Maps four HTTP routes under /v1/suite that list installed applications and read, create and
 * grant access to suite resources. Every handler first calls Authorize, which validates the bearer
 * header and checks an account-scoped action, then reads the cell home directory and gets the host
 * instance id before handing the work to a catalogue or resource service. Authorization failures
 * become JSON error results instead of propagating, while other exceptions escape the handlers.
 */
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Dramenex.Code.Server;

internal static class SuiteInventoryEndpoints
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; the route handlers
    /// share this instance, while Authorize's error results use the default options.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new(System.Text.Json.JsonSerializerDefaults.Web);

    public static void MapRoutes(WebApplication app)
    {
        // Listing needs only account.read. GetService returns null when no launch resolver is
        // registered, and the catalogue is then built with a null resolver.
        app.MapGet("/v1/suite/applications", async (HttpContext http, DeviceAuthService auth, IInstalledApplicationRegistry registry, CancellationToken cancellationToken) =>
        {
            var (failure, account) = Authorize(http, auth, "account.read");
            if (failure is not null) return failure;
            var home = http.RequestServices.GetRequiredService<CellDatabaseOptions>().HomeDirectory;
            var hostInstanceId = await HostInstanceIdentity.GetOrCreateAsync(home, cancellationToken);
            var launchResolver = http.RequestServices.GetService<IInstalledApplicationLaunchResolver>();
            var catalogue = await new SuiteApplicationCatalogService().BuildAsync(registry, hostInstanceId, home, cancellationToken, launchResolver);
            return Results.Json(catalogue, Json);
        });

        app.MapGet("/v1/suite/resources/{kind}/{id}", async (HttpContext http, DeviceAuthService auth, IInstalledApplicationRegistry registry, IProviderApplicationGrantStore providerGrants, SuiteResourceReferenceService resources, string kind, string id, CancellationToken cancellationToken) =>
        {
            var (failure, account) = Authorize(http, auth, "account.read");
            if (failure is not null) return failure;
            try
            {
                var home = http.RequestServices.GetRequiredService<CellDatabaseOptions>().HomeDirectory;
                var hostInstanceId = await HostInstanceIdentity.GetOrCreateAsync(home, cancellationToken);
                // The reference is scoped to the caller's account and application taken from the
                // authorized context, not from the route.
                var reference = await resources.ResolveAsync(home, account.AccountId, account.ApplicationId, kind, id, registry, hostInstanceId, providerGrants, null, cancellationToken);
                return Results.Json(reference, Json);
            }
            catch (AccountAuthorizationException ex)
            {
                // A denial while resolving answers 403, whereas the create and grant routes map
                // the same exception type to 400.
                return Results.Json(new { error = ex.Code, detail = ex.Message }, Json, statusCode: 403);
            }
        });

        // Creating requires account.manage. The body is bound as a raw JsonObject and passed to
        // PutAsync as is, together with a host context built from the caller's account,
        // application and principal ids and the host instance id.
        app.MapPost("/v1/suite/resources", async (HttpContext http, DeviceAuthService auth, SuiteResourceReferenceService resources, System.Text.Json.Nodes.JsonObject document, CancellationToken cancellationToken) =>
        {
            var (failure, account) = Authorize(http, auth, "account.manage");
            if (failure is not null) return failure;
            try
            {
                var home = http.RequestServices.GetRequiredService<CellDatabaseOptions>().HomeDirectory;
                var hostInstanceId = await HostInstanceIdentity.GetOrCreateAsync(home, cancellationToken);
                var reference = await resources.PutAsync(home, document, new SuiteResourceHostContext(account.AccountId, account.ApplicationId, account.PrincipalId, hostInstanceId), cancellationToken);
                return Results.Json(reference, Json);
            }
            catch (AccountAuthorizationException ex)
            {
                return Results.Json(new { error = ex.Code, detail = ex.Message }, Json, statusCode: 400);
            }
        });

        app.MapPost("/v1/suite/resources/{kind}/{id}/grants", async (HttpContext http, DeviceAuthService auth, SuiteResourceReferenceService resources, string kind, string id, SuiteResourceGrantRequest request, CancellationToken cancellationToken) =>
        {
            var (failure, account) = Authorize(http, auth, "account.manage");
            if (failure is not null) return failure;
            try
            {
                var home = http.RequestServices.GetRequiredService<CellDatabaseOptions>().HomeDirectory;
                var hostInstanceId = await HostInstanceIdentity.GetOrCreateAsync(home, cancellationToken);
                // A missing body or a missing Enabled field yields an enabled grant, and an absent
                // ExpiresAt stays null; for example, posting {} grants access with no expiry.
                await resources.GrantAsync(home, new SuiteResourceGrant(account.AccountId, account.ApplicationId, kind, id, request?.Enabled ?? true, request?.ExpiresAt, account.PrincipalId), new SuiteResourceHostContext(account.AccountId, account.ApplicationId, account.PrincipalId, hostInstanceId), cancellationToken);
                return Results.Json(new { ok = true }, Json);
            }
            catch (AccountAuthorizationException ex)
            {
                return Results.Json(new { error = ex.Code, detail = ex.Message }, Json, statusCode: 400);
            }
        });
    }

    /// <summary>
    /// Both fields are nullable so an omitted value can be told apart from false or zero.
    /// </summary>
    internal sealed record SuiteResourceGrantRequest(bool? Enabled, long? ExpiresAt);

    /// <summary>
    /// Returns exactly one non-null member: either a ready error result or the authorized account
    /// context.
    /// </summary>
    private static (IResult? Failure, AuthorizedAccountContext? Account) Authorize(HttpContext http, DeviceAuthService auth, string action)
    {
        var header = http.Request.Headers.Authorization.ToString();
        // An empty or whitespace-only header is rejected with 401 before any token validation
        // runs.
        if (string.IsNullOrWhiteSpace(header))
            return (Results.Json(new { error = "missing_authorization" }, statusCode: 401), null);
        try
        {
            var claims = auth.ValidateBearer(header);
            var authorization = http.RequestServices.GetRequiredService<ApplicationAuthorizationService>();
            // The checked resource is the account named in the validated claims, so a caller is
            // only authorized against its own account.
            var account = authorization.Authorize(claims, action, AuthorizationResource.ForAccount(claims.AccountId));
            return (null, account);
        }
        catch (DeviceAuthException ex)
        {
            return (Results.Json(new { error = ex.Code, detail = ex.Message }, statusCode: 401), null);
        }
        catch (AccountAuthorizationException ex)
        {
            return (Results.Json(new { error = ex.Code, detail = ex.Message }, statusCode: 403), null);
        }
    }
}
