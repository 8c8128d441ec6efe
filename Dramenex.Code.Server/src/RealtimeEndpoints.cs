/*
 * Maps POST /v1/realtime/token, which exchanges a device bearer credential for a control-hub token
 * that expires after five minutes. The response carries the token, its expiry in Unix milliseconds
 * and the hub path. Authentication problems return 401, and a valid credential lacking the
 * required scope returns 403.
 */
using Dramenex.Auth;

namespace Dramenex.Code.Server;

internal static class RealtimeEndpoints
{
    public static void MapRoutes(WebApplication app)
    {
        app.MapPost(
            "/v1/realtime/token",
            (HttpContext http, DeviceAuthService auth, JwtAccessTokenService jwt) =>
            {
                var authorization = http.Request.Headers.Authorization.ToString();
                // An absent or blank Authorization header is rejected before the auth service is
                // called.
                if (string.IsNullOrWhiteSpace(authorization))
                    return Results.Json(
                        new { error = "missing_authorization" },
                        statusCode: 401
                    );
                try
                {
                    var claims = auth.ValidateBearer(authorization);
                    // Scope matching is ordinal and case-sensitive, so "Sessions:Read" does not
                    // satisfy it.
                    if (!claims.Scopes.Contains("sessions:read", StringComparer.Ordinal))
                        return Results.Json(
                            new { error = "insufficient_scope" },
                            statusCode: 403
                        );
                    var (token, expiresAt) = jwt.IssueControlHubToken(
                        claims,
                        TimeSpan.FromMinutes(5)
                    );
                    // Keeps the freshly issued token out of HTTP caches.
                    http.Response.Headers.CacheControl = "no-store";
                    return Results.Ok(
                        new
                        {
                            token,
                            expiresAtUnixMillis = expiresAt.ToUnixTimeMilliseconds(),
                            hubPath = "/hubs/control",
                        }
                    );
                }
                catch (DeviceAuthException ex)
                {
                    return Results.Json(
                        new { error = ex.Code, message = ex.Message },
                        statusCode: 401
                    );
                }
            }
        );
    }
}
