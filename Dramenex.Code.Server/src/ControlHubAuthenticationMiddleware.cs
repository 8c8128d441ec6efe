/*
 * Guards requests under /hubs/control, while every other path goes straight through. A hub request
 * must first pass a browser-origin check, which answers 403, and then carry a control-hub token,
 * which answers 401 when missing or invalid. The token comes from a Bearer header or the
 * access_token query value and is checked by JwtAccessTokenService. It then becomes http.User and
 * a successful authentication result before the rest of the pipeline runs. After that the token is
 * removed from the query, and hub responses are marked no-store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Dramenex.Auth;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;


namespace Dramenex.Code.Server;

internal static class ControlHubAuthenticationMiddleware
{
    /// <summary>
    /// StartsWithSegments matches whole path segments, so "/hubs/control/negotiate" is guarded but
    /// "/hubs/controller" is not.
    /// </summary>
    private const string HubPath = "/hubs/control";

    public static void Use(WebApplication app)
    {
        app.Use(async (http, next) =>
        {
            if (!http.Request.Path.StartsWithSegments(HubPath))
            {
                await next();
                return;
            }

            // The origin check runs before the token is read, so a rejected cross-site browser
            // request gets 403 even when it carries a valid token.
            if (!ValidateBrowserOrigin(
                http.Request.Headers.Origin.ToString(),
                http.Request.Headers["Sec-Fetch-Site"].ToString()))
            {
                http.Response.StatusCode = StatusCodes.Status403Forbidden;
                http.Response.Headers.CacheControl = "no-store";
                await http.Response.WriteAsJsonAsync(
                    new { error = "cross_site_request_rejected" },
                    http.RequestAborted);
                return;
            }

            var token = ReadToken(http.Request);
            // A blank or whitespace token never reaches validation and gets the missing_hub_token
            // error.
            if (string.IsNullOrWhiteSpace(token))
            {
                await WriteUnauthorizedAsync(http, "missing_hub_token");
                return;
            }

            try
            {
                var claims = http.RequestServices
                    .GetRequiredService<JwtAccessTokenService>()
                    .ValidateControlHubToken(token);
                // PrincipalId appears twice, as NameIdentifier and as principal_id, and token_use
                // is fixed to "control_hub" whatever the token held.
                var identityClaims = new List<Claim>
                {
                    new(ClaimTypes.NameIdentifier, claims.PrincipalId),
                    new("account_id", claims.AccountId),
                    new("principal_id", claims.PrincipalId),
                    new("principal_kind", claims.PrincipalKind),
                    new("device_id", claims.DeviceId),
                    new("token_use", "control_hub"),
                };
                // azp is added only when ApplicationId is non-blank, so consumers must treat that
                // claim as optional.
                if (!string.IsNullOrWhiteSpace(claims.ApplicationId))
                {
                    identityClaims.Add(new Claim("azp", claims.ApplicationId));
                }
                http.User = new ClaimsPrincipal(new ClaimsIdentity(
                    identityClaims,
                    "DramenexControlHub"));
                // Later components that read IAuthenticateResultFeature see a success carrying
                // http.User, with ExpiresUtc taken from the token's expiry.
                http.Features.Set<IAuthenticateResultFeature>(new HubAuthenticateResultFeature
                {
                    AuthenticateResult = Microsoft.AspNetCore.Authentication.AuthenticateResult.Success(
                        new Microsoft.AspNetCore.Authentication.AuthenticationTicket(
                            http.User,
                            new Microsoft.AspNetCore.Authentication.AuthenticationProperties
                            {
                                ExpiresUtc = claims.ExpiresAt,
                            },
                            "DramenexControlHub")),
                });

                // The token is removed from both Query and QueryString, matching the key in any
                // case, so code further down never sees it. For example, "?id=1&access_token=x"
                // becomes "?id=1", and repeated values of other keys are kept.
                if (http.Request.Query.ContainsKey("access_token"))
                {
                    var queryWithoutToken = http.Request.Query
                        .Where(pair => !string.Equals(pair.Key, "access_token", StringComparison.OrdinalIgnoreCase))
                        .ToDictionary(
                            pair => pair.Key,
                            pair => pair.Value,
                            StringComparer.OrdinalIgnoreCase);
                    http.Request.Query = new QueryCollection(queryWithoutToken);
                    http.Request.QueryString = QueryString.Create(queryWithoutToken
                        .SelectMany(pair => pair.Value.Select(value => new KeyValuePair<string, string>(pair.Key, value))));
                }

                http.Response.Headers.CacheControl = "no-store";
                await next();
            }
            catch (Exception ex) when (ex is SecurityTokenException or ArgumentException)
            {
                // Because next() runs inside the try block, a SecurityTokenException or
                // ArgumentException thrown further down the pipeline also ends here as
                // invalid_hub_token. Any other exception propagates.
                await WriteUnauthorizedAsync(http, "invalid_hub_token");
            }
        });
    }

    /// <summary>
    /// A request passes when Origin is blank or allowed, and Sec-Fetch-Site is not "cross-site" in
    /// any case, unless the origin is loopback or packaged Tauri. For example, a blank origin with
    /// a blank Sec-Fetch-Site passes.
    /// </summary>
    internal static bool ValidateBrowserOrigin(string origin, string fetchSite)
    {
        return (string.IsNullOrWhiteSpace(origin)
                || CellWebHost.IsAllowedCredentialedCorsOrigin(origin))
            && (!string.Equals(fetchSite, "cross-site", StringComparison.OrdinalIgnoreCase)
                || CellWebHost.IsLoopbackHttpOrigin(origin)
                || CellWebHost.IsPackagedTauriOrigin(origin));
    }

    private static string ReadToken(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        // A Bearer header takes precedence over the query. A non-Bearer Authorization header, such
        // as Basic, falls through to the query, and "Bearer  abc " yields "abc".
        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return header["Bearer ".Length..].Trim();
        }

        return request.Query["access_token"].ToString();
    }

    /// <summary>
    /// Shared by both 401 paths, so every rejection is JSON of the form {"error": code} and is
    /// marked no-store.
    /// </summary>
    private static async Task WriteUnauthorizedAsync(HttpContext http, string error)
    {
        http.Response.StatusCode = StatusCodes.Status401Unauthorized;
        http.Response.ContentType = "application/json";
        http.Response.Headers.CacheControl = "no-store";
        await http.Response.WriteAsJsonAsync(
            new { error },
            http.RequestAborted);
    }

    /// <summary>
    /// Settable holder, so the middleware can publish its own authentication result without running
    /// an authentication handler.
    /// </summary>
    private sealed class HubAuthenticateResultFeature : IAuthenticateResultFeature
    {
        public Microsoft.AspNetCore.Authentication.AuthenticateResult? AuthenticateResult { get; set; }
    }
}
