using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Analytics.Db;
using Dramenex.Daemon.Sessions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Dramenex.Code.Server;

// Left out of the build (NotYetBuilt): handlers moved unchanged from BundledLocalRuntime.22 whose calls stand
// nowhere in this version: the machine file-system event (IsWithinDepth) and the managed CLI proxy runtime's
// status, discovery, restart and update (ManagedCliProxyAccountService.GetStatusAsync, DiscoverAsync,
// RestartAsync, CheckForUpdateAsync).
internal static partial class BundledLocalRuntime
{
    private static async Task<IResult> FileSystemEvent(HttpContext http, DeviceAuthService auth, ControlEventPublisher controlEvents, string machineId)
    {
        var (denied, claims) = AuthorizeWithClaims(http, auth, "sessions:write");
        if (denied is not null) return denied;

        // Machine ownership is checked against the bearer token before the body is read, so a
        // foreign machine id gets a 404 without its payload being parsed.
        var belongs = await auth.MachineBelongsToBearerAccountAsync(
            http.Request.Headers.Authorization.ToString(),
            machineId,
            http.RequestAborted).ConfigureAwait(false);
        if (!belongs)
            return Results.Json(new { error = "machine_not_found" }, statusCode: 404);

        var change = await http.Request.ReadFromJsonAsync<FileSystemChangeEvent>(JsonOptions, http.RequestAborted).ConfigureAwait(false);
        // Type must be exactly "fs" by ordinal comparison, so "FS" fails. Only the four listed
        // actions pass.
        if (change is null
            || !string.Equals(change.Type, "fs", StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(change.WatchId)
            || change.Action is not ("created" or "changed" or "deleted" or "renamed")
            || string.IsNullOrWhiteSpace(change.Path))
            return Results.Json(new { error = "invalid_filesystem_event" }, statusCode: 400);

        // Every lookup or ownership failure returns the same 404, so the response doesn't reveal
        // whether the watch is missing, belongs to another machine, or the path is outside its
        // depth. The key pairs the account with the watch id, so a watch id from another account
        // never matches.
        if (!FileSystemWatches.TryGetValue((claims.AccountId, change.WatchId), out var watch)
            || !watch.IsOwnedBy(claims.AccountId, machineId)
            || !IsWithinDepth(watch.Root, change.Path, watch.MaxDepth)
            || (!string.IsNullOrWhiteSpace(change.OldPath) && !IsWithinDepth(watch.Root, change.OldPath, watch.MaxDepth)))
            return Results.Json(new { error = "filesystem_watch_not_found" }, statusCode: 404);

        // SessionId comes from the stored watch and MachineId from the route, never from the
        // request body.
        var payload = JsonSerializer.Serialize(new
        {
            change.Type,
            change.WatchId,
            change.Action,
            change.Path,
            change.OldPath,
            change.T,
            watch.SessionId,
            MachineId = machineId,
        }, JsonOptions);
        // The event is published to the account from the token, not to any account named in the
        // body.
        await controlEvents.PublishSerializedAsync(claims.AccountId, payload, null, http.RequestAborted).ConfigureAwait(false);
        return Results.Json(new { ok = true });
    }

    private static async Task<IResult> ManagedProviderStatus(HttpContext http, DeviceAuthService auth, ManagedCliProxyAccountService managedCliProxyAccounts, string id)
    {
        var (denied, claims) = AuthorizeWithClaims(http, auth, "code:session");
        if (denied is not null) return denied;

        // A null status means no provider with this id for this account and becomes a 404.
        var status = await managedCliProxyAccounts.GetStatusAsync(claims.AccountId, id, http.RequestAborted).ConfigureAwait(false);
        return status is null
            ? Results.Json(new { error = "managed_provider_not_found" }, statusCode: 404)
            : Results.Json(status, JsonOptions);
    }

    private static async Task<IResult> ManagedProviderDiscover(HttpContext http, DeviceAuthService auth, ManagedCliProxyAccountService managedCliProxyAccounts)
    {
        var (denied, claims) = AuthorizeWithClaims(http, auth, "code:session");
        if (denied is not null) return denied;

        var availability = await managedCliProxyAccounts.DiscoverAsync(claims.AccountId, http.RequestAborted).ConfigureAwait(false);
        return Results.Json(availability, JsonOptions);
    }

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
