using System.Text.Json;
using Dramenex.Auth;

namespace Dramenex.Code.Server;

/// <summary>
/// Maps the admin routes for extension event consumers. Reads need account.read, and retry, skip,
/// disable and cursor recovery need account.manage.
/// </summary>
internal static class ExtensionEventAdminEndpoints
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static void MapRoutes(WebApplication app)
    {
        app.MapGet("/v1/extension-events/consumers", async (
            HttpContext http,
            DeviceAuthService auth,
            ExtensionEventAdministration admin,
            CancellationToken cancellationToken) =>
        {
            // Authorize returns either an error or an account, never both, so account is only
            // dereferenced after the error check.
            var (error, account) = Authorize(http, auth, "account.read");
            if (error is not null) return error;
            var consumers = await admin.ListConsumersAsync(account!.AccountId, cancellationToken);
            return Results.Json(consumers, Json);
        });

        app.MapGet("/v1/extension-events/consumers/{consumerId}", async (
            HttpContext http,
            DeviceAuthService auth,
            ExtensionEventAdministration admin,
            string consumerId,
            CancellationToken cancellationToken) =>
        {
            var (error, account) = Authorize(http, auth, "account.read");
            if (error is not null) return error;
            var consumer = await admin.GetConsumerAsync(account!.AccountId, consumerId, cancellationToken);
            // This not-found body matches the code that ToResult maps to 404.
            return consumer is null ? Results.Json(new { error = "consumer_not_found" }, statusCode: 404) : Results.Json(consumer, Json);
        });

        app.MapGet("/v1/extension-events/dead-letters", async (
            HttpContext http,
            DeviceAuthService auth,
            ExtensionEventAdministration admin,
            CancellationToken cancellationToken) =>
        {
            var (error, account) = Authorize(http, auth, "account.read");
            if (error is not null) return error;
            // A missing or blank consumerId query lists dead letters for every consumer in the
            // account, not for a consumer with an empty id.
            var consumerId = http.Request.Query["consumerId"].ToString();
            var records = await admin.ListDeadLettersAsync(account!.AccountId, string.IsNullOrWhiteSpace(consumerId) ? null : consumerId, cancellationToken);
            return Results.Json(records, Json);
        });

        app.MapPost("/v1/extension-events/consumers/{consumerId}/retry", async (
            HttpContext http,
            DeviceAuthService auth,
            ExtensionEventAdministration admin,
            string consumerId,
            CancellationToken cancellationToken) =>
            await MutateAsync(http, auth, admin, consumerId, admin.RetryAsync, cancellationToken));

        app.MapPost("/v1/extension-events/consumers/{consumerId}/skip", async (
            HttpContext http,
            DeviceAuthService auth,
            ExtensionEventAdministration admin,
            string consumerId,
            CancellationToken cancellationToken) =>
            await MutateAsync(http, auth, admin, consumerId, admin.SkipAsync, cancellationToken));

        app.MapPost("/v1/extension-events/consumers/{consumerId}/disable", async (
            HttpContext http,
            DeviceAuthService auth,
            ExtensionEventAdministration admin,
            string consumerId,
            CancellationToken cancellationToken) =>
            await MutateAsync(http, auth, admin, consumerId, admin.DisableAsync, cancellationToken));

        app.MapPost("/v1/extension-events/consumers/{consumerId}/recover-cursor", async (
            HttpContext http,
            DeviceAuthService auth,
            ExtensionEventAdministration admin,
            string consumerId,
            ExtensionCursorRecoverRequest request,
            CancellationToken cancellationToken) =>
        {
            var (error, account) = Authorize(http, auth, "account.manage");
            if (error is not null) return error;
            // A missing body or policy is passed on as an empty string, and the administration
            // decides how to answer it.
            var result = await admin.RecoverCursorAsync(account!, consumerId, request?.Policy ?? "", cancellationToken);
            return ToResult(result);
        });
    }

    /// <summary>
    /// Shared by retry, skip and disable. Each one needs manage permission and takes the same
    /// account, consumer id and token.
    /// </summary>
    private static async Task<IResult> MutateAsync(
        HttpContext http,
        DeviceAuthService auth,
        ExtensionEventAdministration admin,
        string consumerId,
        Func<AuthorizedAccountContext, string, CancellationToken, Task<ExtensionEventAdminResult>> action,
        CancellationToken cancellationToken)
    {
        var (error, account) = Authorize(http, auth, "account.manage");
        if (error is not null) return error;
        var result = await action(account!, consumerId, cancellationToken);
        return ToResult(result);
    }

    /// <summary>
    /// Only consumer_not_found becomes 404. Every other failure code is 400, and success returns
    /// the whole result.
    /// </summary>
    private static IResult ToResult(ExtensionEventAdminResult result)
    {
        return result.Ok
            ? Results.Json(result, Json)
            : Results.Json(new { error = result.Code }, Json, statusCode: result.Code == "consumer_not_found" ? 404 : 400);
    }

    /// <summary>
    /// The resource is always the token's own account, so a caller can never reach another
    /// account's consumers. A missing header or invalid token gives 401, and a failed permission
    /// check gives 403. Other exceptions are not caught here.
    /// </summary>
    private static (IResult? Error, AuthorizedAccountContext? Account) Authorize(HttpContext http, DeviceAuthService auth, string action)
    {
        var header = http.Request.Headers.Authorization.ToString();
        if (string.IsNullOrWhiteSpace(header)) return (Results.Json(new { error = "missing_authorization" }, statusCode: 401), null);
        try
        {
            var claims = auth.ValidateBearer(header);
            var authorization = http.RequestServices.GetRequiredService<ApplicationAuthorizationService>();
            return (null, authorization.Authorize(claims, action, AuthorizationResource.ForAccount(claims.AccountId)));
        }
        catch (DeviceAuthException ex)
        {
            return (Results.Json(new { error = ex.Code, message = ex.Message }, statusCode: 401), null);
        }
        catch (AccountAuthorizationException ex)
        {
            return (Results.Json(new { error = ex.Code, message = ex.Message }, statusCode: 403), null);
        }
    }

    /// <summary>
    /// Bound from the JSON request body.
    /// </summary>
    private sealed record ExtensionCursorRecoverRequest(string Policy);
}
