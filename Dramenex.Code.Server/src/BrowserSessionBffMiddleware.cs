using System.Security.Claims;
using System.Security.Cryptography;
using Dramenex.Auth;
using Dramenex.Crypto;
using Microsoft.Extensions.Options;

namespace Dramenex.Code.Server;

/// <summary>
/// Signs in browser requests that carry the session cookie and a request proof instead of an
/// Authorization header. The authorized context is handed to the routes under the item key they
/// read and as the request's user; a route still demands its own action on it. Requests without a valid browser session pass
/// on unchanged, so the route answers them as unauthenticated.
/// </summary>
internal static class BrowserSessionBffMiddleware
{
    internal const string AuthorizedContextItemKey = "dramenex.auth-v3.authorized-context";

    public static void Use(WebApplication app) => app.Use(async (http, next) =>
    {
        if (string.IsNullOrWhiteSpace(http.Request.Headers.Authorization)
            && http.RequestServices.GetService<BrowserSessionService>() is { } sessions)
        {
            var options = http.RequestServices.GetRequiredService<IOptions<DeviceAuthOptions>>().Value;
            // A route with a body is reached with a proof over that body's hash (X-Dramenex-Content-SHA256).
            string? contentSha256 = null;
            if (http.Request.Headers.ContainsKey("X-Dramenex-Content-SHA256")
                && (http.Request.ContentLength > 0 || http.Request.Headers.TransferEncoding.Count > 0))
            {
                http.Request.EnableBuffering();
                contentSha256 = Base64Codec.Encode(await SHA256.HashDataAsync(http.Request.Body, http.RequestAborted).ConfigureAwait(false));
                http.Request.Body.Position = 0;
            }
            if (DeviceAuthEndpoints.TryGetBrowserSession(http, options, out var cookie, out var proof, out _, contentSha256)
                && proof is not null)
            {
                try
                {
                    var authorized = await sessions.AuthorizeAsync(
                        cookie,
                        http.Request.Method,
                        $"{http.Request.PathBase}{http.Request.Path}{http.Request.QueryString}",
                        proof,
                        "account.read",
                        http.RequestAborted).ConfigureAwait(false);
                    http.Items[AuthorizedContextItemKey] = authorized;
                    // Routes that require an authenticated user (the /api/extensions groups) see the session's principal.
                    http.User = new ClaimsPrincipal(new ClaimsIdentity(
                        [new Claim("account_id", authorized.AccountId), new Claim("principal_id", authorized.PrincipalId)],
                        "DramenexBrowserSession"));
                }
                catch (Exception ex) when (ex is DeviceAuthException or AccountAuthorizationException)
                {
                }
            }
        }
        await next();
    });
}
