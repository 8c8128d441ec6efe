using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;

namespace Dramenex.Code.Server;

/// <summary>
/// Answers a request that [Authorize] or RequireAuthorization refuses. The cell registers no
/// authentication scheme (its middleware signs callers in before authorization runs), so the
/// default challenge would look one up and throw; a refusal is 401, or 403 when signed in.
/// </summary>
internal sealed class CellAuthorizationResultHandler : IAuthorizationMiddlewareResultHandler
{
    public Task HandleAsync(RequestDelegate next, HttpContext context, AuthorizationPolicy policy, PolicyAuthorizationResult authorizeResult)
    {
        if (authorizeResult.Succeeded)
            return next(context);
        context.Response.StatusCode = authorizeResult.Forbidden ? StatusCodes.Status403Forbidden : StatusCodes.Status401Unauthorized;
        context.Response.Headers.CacheControl = "no-store";
        return context.Response.WriteAsJsonAsync(
            new { error = authorizeResult.Forbidden ? "forbidden" : "missing_authorization" },
            context.RequestAborted);
    }
}
