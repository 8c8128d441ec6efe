using Dramenex.Auth;
using Dramenex.Extensions.Abstractions.Git;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Dramenex.Code.Server;

static class GitProviderEndpoints
{
    public static void MapRoutes(WebApplication app)
    {
        app.MapGet("/v1/git/providers", async (HttpContext http, DeviceAuthService auth, InstalledGitProviderRegistry registry) =>
            await Authenticated(http, auth, actor =>
            {
                actor.Demand("integrations.read");
                return Task.FromResult<IResult>(Results.Json(new { providers = registry.ListProviders(), diagnostics = registry.ListDiagnostics() }));
            }));

        app.MapPost("/v1/git/providers/{providerId}/connect", async (HttpContext http, DeviceAuthService auth, GitProviderAccountService accounts, string providerId, GitConnectRequest request, CancellationToken ct) =>
            await Authenticated(http, auth, async actor =>
            {
                var result = await accounts.ConnectAsync(actor, Uri.UnescapeDataString(providerId), request, ct);
                return Results.Json(result);
            }));

        app.MapPost("/v1/git/providers/{providerId}/connect/{flowId}/complete", async (HttpContext http, DeviceAuthService auth, GitProviderAccountService accounts, string providerId, string flowId, GitCompleteBody body, CancellationToken ct) =>
            await Authenticated(http, auth, async actor =>
            {
                var result = await accounts.CompleteAsync(actor, Uri.UnescapeDataString(providerId), flowId, body.CallbackUrl, ct);
                return Results.Json(result);
            }));

        app.MapDelete("/v1/git/providers/{providerId}/connect/{flowId}", async (HttpContext http, DeviceAuthService auth, GitProviderAccountService accounts, string providerId, string flowId) =>
            await Authenticated(http, auth, actor =>
            {
                accounts.Cancel(actor, Uri.UnescapeDataString(providerId), flowId);
                return Task.FromResult<IResult>(Results.Json(new { ok = true }));
            }));

        app.MapGet("/v1/git/accounts/{id}/repositories", async (HttpContext http, DeviceAuthService auth, GitProviderAccountService accounts, string id, string? search, int? page, int? pageSize, string? cursor, CancellationToken ct) =>
            await Authenticated(http, auth, async actor =>
            {
                var result = await accounts.RepositoriesAsync(actor, id, new GitProviderRepositoryQuery { Search = search, Page = page, PageSize = pageSize, Cursor = cursor }, ct);
                return Results.Json(result);
            }));

        app.MapPost("/v1/git/accounts/{id}/requests", async (HttpContext http, DeviceAuthService auth, GitProviderAccountService accounts, string id, GitProviderApiOperation operation, CancellationToken ct) =>
            await Authenticated(http, auth, async actor =>
            {
                var result = await accounts.SendApiAsync(actor, id, operation, ct);
                return Results.Json(result);
            }));

        app.MapGet("/v1/git/authorization/callback", async (HttpContext http, GitProviderAccountService accounts, CancellationToken ct) =>
        {
            http.Response.Headers.CacheControl = "no-store";
            http.Response.Headers.ContentSecurityPolicy = "default-src 'none'; style-src 'unsafe-inline'; frame-ancestors 'none'";
            http.Response.Headers["Referrer-Policy"] = "no-referrer";
            try
            {
                var result = await accounts.AcceptCallbackAsync(http.Request.GetEncodedUrl(), ct);
                var message = result.Kind == "pending"
                    ? "Authorization received. Return to Accounts to finish connecting."
                    : "Authorization did not complete. Return to Accounts and connect again.";
                return Results.Content("<!doctype html><meta charset=utf-8><title>Connect account</title><p>" + message + "</p>", "text/html");
            }
            catch (GitProviderException)
            {
                return Results.Content("Authorization is no longer available. Return to Accounts and connect again.", "text/plain", null, statusCode: 400);
            }
        });
    }

    static async Task<IResult> Authenticated(HttpContext http, DeviceAuthService auth, Func<AuthorizedAccountContext, Task<IResult>> operation)
    {
        var (failure, actor) = ContributionConfigurationEndpoints.Authenticate(http, auth);
        if (failure is not null) return failure;
        http.Response.Headers.CacheControl = "no-store";
        try { return await operation(actor!); }
        catch (GitProviderException ex) { return Results.Json(new { code = ex.Code, message = ex.Message }, statusCode: ex.StatusCode is >= 400 and <= 599 ? ex.StatusCode : 400); }
        catch (AccountAuthorizationException ex) { return Results.Json(new { code = ex.Code, message = ex.Message }, statusCode: StatusCodes.Status403Forbidden); }
        catch (OperationCanceledException) { return Results.Json(new { code = "operation_cancelled" }, statusCode: StatusCodes.Status409Conflict); }
        catch { return Results.Json(new { code = "provider_request_failed", message = "The provider request could not be completed." }, statusCode: StatusCodes.Status502BadGateway); }
    }

    internal sealed record GitCompleteBody(string CallbackUrl = null);
}
