using Dramenex.Auth;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Dramenex.Code.Server;

// Left out of the build (NotYetBuilt): handlers moved unchanged from BundledLocalRuntime.AnalyticsHandlers whose calls stand
// nowhere in this version: the managed CLI proxy runtime's restart and update (ManagedCliProxyAccountService.RestartAsync,
// CheckForUpdateAsync); the daemon has no verb that restarts or updates its CLIProxy companion (ManagedCliProxyRuntime
// launches none), so there is nothing yet for them to do.
internal static partial class BundledLocalRuntime
{
    private static async Task<IResult> ManagedProviderRestart(HttpContext http, DeviceAuthService auth, ManagedCliProxyAccountService managedCliProxyAccounts, string id)
    {
        var (denied, claims) = AuthorizeWithClaims(http, auth, "code:session");
        if (denied is not null) return denied;

        var runtimeDemand = http.RequestServices.GetService<ICellDaemonRuntimeDemand>();
        // The runtime check is optional. Without a registered ICellDaemonRuntimeDemand the call
        // goes straight through. With one, a false result stops the request with 503 before the
        // provider service is touched.
        if (runtimeDemand is not null
            && !await runtimeDemand.EnsureRuntimeAsync(claims.AccountId, http.RequestAborted).ConfigureAwait(false))
            return Results.Json(new { error = "managed_provider_machine_unavailable" }, statusCode: 503);

        var status = await managedCliProxyAccounts.RestartAsync(claims.AccountId, id, http.RequestAborted).ConfigureAwait(false);
        return status is null
            ? Results.Json(new { error = "managed_provider_not_found" }, statusCode: 404)
            : Results.Json(status, JsonOptions);
    }

    private static async Task<IResult> ManagedProviderCheckForUpdate(HttpContext http, DeviceAuthService auth, ManagedCliProxyAccountService managedCliProxyAccounts, string id)
    {
        var (denied, claims) = AuthorizeWithClaims(http, auth, "code:session");
        if (denied is not null) return denied;

        var runtimeDemand = http.RequestServices.GetService<ICellDaemonRuntimeDemand>();
        // This is the same optional runtime gate as restart, with 503 when the runtime can't be
        // ensured.
        if (runtimeDemand is not null
            && !await runtimeDemand.EnsureRuntimeAsync(claims.AccountId, http.RequestAborted).ConfigureAwait(false))
            return Results.Json(new { error = "managed_provider_machine_unavailable" }, statusCode: 503);

        var status = await managedCliProxyAccounts.CheckForUpdateAsync(claims.AccountId, id, http.RequestAborted).ConfigureAwait(false);
        return status is null
            ? Results.Json(new { error = "managed_provider_not_found" }, statusCode: 404)
            : Results.Json(status, JsonOptions);
    }
}
