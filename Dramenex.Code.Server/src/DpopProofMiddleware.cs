/*
 * Adds request middleware that, unless the per-request policy still allows legacy bearer tokens,
 * requires a verified DPoP proof bound to the request before calling the next step. A failed proof
 * ends the request with a 401 JSON error. A passing proof stores the verifier's nonce in
 * HttpContext.Items and, when the bearer header validates, sets http.User from its account and
 * principal ids. AbsoluteRequestUris supplies the URLs a proof may be bound to.
 */
using System.Security.Claims;
using Dramenex.Auth;

namespace Dramenex.Code.Server;

internal static class DpopProofMiddleware
{
    public static void Use(WebApplication app) => app.Use(async (http, next) =>
    {
        var service = http.RequestServices.GetRequiredService<DeviceAuthService>();
        var policy = service.PolicyFor(http);
        if (!policy.AllowLegacyBearer)
        {
            var contract = http.RequestServices.GetRequiredService<RelayContractOptions>();
            var authorization = http.Request.Headers.Authorization.ToString();
            // The proof is skipped only when the policy allows fallback and the unescaped request
            // path equals the configured code path exactly, so a percent-encoded spelling of that
            // path also matches.
            var fallback = policy.AllowDpopFallback && Uri.UnescapeDataString(http.Request.Path.Value ?? "") == contract.CodePath;
            if (!fallback)
            {
                var verified = await http.RequestServices.GetRequiredService<DpopBindingVerifier>()
                    .VerifyAsync(http.Request.Headers.Authorization.ToString(), http.Request.Headers["DPoP"].ToString(), http.Request.Method,
                        AbsoluteRequestUris(http.Request, contract.AllowedOrigins), authorization, http.RequestAborted).ConfigureAwait(false);
                // The message falls back to the error code, and both fall back to InvalidProof, so
                // the 401 body always has a code and a message.
                if (!verified.Success) { await WriteErrorAsync(http, verified.Error ?? DpopProofError.InvalidProof, verified.Detail ?? verified.Error ?? DpopProofError.InvalidProof).ConfigureAwait(false); return; }
                http.Items[DpopBindingVerifier.ContextItemKey] = verified.Nonce;
                // Routes that require an authenticated user (the /api/extensions groups) see the bearer's principal.
                if (!string.IsNullOrWhiteSpace(authorization))
                {
                    // A bearer token that fails validation is ignored here; the request continues
                    // with the default unauthenticated user, and each route decides whether it
                    // needs one.
                    try
                    {
                        var claims = service.ValidateBearer(authorization);
                        http.User = new ClaimsPrincipal(new ClaimsIdentity(
                            [new Claim("account_id", claims.AccountId), new Claim("principal_id", claims.PrincipalId)],
                            "DramenexBearer"));
                    }
                    catch (DeviceAuthException)
                    {
                    }
                }
            }
        }
        // Reached when legacy bearer tokens are allowed, when fallback applies, or after a proof
        // passes.
        await next();
    });

    /// <summary>The absolute request target a holder must sign, rebuilt from the incoming request.</summary>
    internal static Uri AbsoluteRequestUri(HttpRequest request)
        => new Uri($"{request.Scheme}://{request.Host}{request.PathBase}{request.Path}{request.QueryString}",
            UriKind.Absolute);

    /// <summary>The browser-visible absolute URLs a DPoP proof may bind, across every
    /// configured Relay origin. The ht claim is computed by the browser against the exact
    /// URL it navigated to; an accepted origin must authenticate either hostname spelling.
    /// Only the current request URL when no public origins are configured.</summary>
    internal static IReadOnlyCollection<Uri> AbsoluteRequestUris(HttpRequest request,
        IReadOnlyCollection<string> allowedOrigins)
    {
        var current = AbsoluteRequestUri(request);
        // With no origins configured, only the URL rebuilt from the incoming request is accepted.
        if (allowedOrigins.Count == 0) return new[] { current };
        var pathAndQuery = $"{request.PathBase}{request.Path}{request.QueryString}";
        // Keys are scheme plus authority, and the current request's origin goes in first; TryAdd
        // keeps that first entry, so a configured origin with the same scheme and host adds no
        // duplicate.
        var uris = new Dictionary<string, Uri>(StringComparer.Ordinal)
        {
            [current.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped)] = current
        };
        foreach (var origin in allowedOrigins)
        {
            // Entries that are not absolute URIs are skipped. Only a configured origin's scheme
            // and authority are kept: any path it has is dropped, and the request's path base,
            // path and query are appended.
            if (!Uri.TryCreate(origin, UriKind.Absolute, out Uri? configuredOrigin)) continue;
            var alternate = new Uri(configuredOrigin.GetLeftPart(UriPartial.Authority) + pathAndQuery, UriKind.Absolute);
            uris.TryAdd(alternate.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped), alternate);
        }
        return uris.Values;
    }

    private static async Task WriteErrorAsync(HttpContext http, string code, string message)
    {
        // The error is sent as a 401 with no-store so that the response is not cached.
        http.Response.StatusCode = 401;
        http.Response.ContentType = "application/json";
        http.Response.Headers.CacheControl = "no-store";
        await http.Response.WriteAsJsonAsync(new { error = code, message }, http.RequestAborted);
    }
}
