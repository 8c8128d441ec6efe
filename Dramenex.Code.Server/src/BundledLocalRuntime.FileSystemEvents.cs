using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Daemon.Sessions;

namespace Dramenex.Code.Server;

// The machine's file-change report (POST /v3/machines/{machineId}/filesystem-events), moved out of
// BundledLocalRuntime.AnalyticsHandlers unchanged, and the machine's terminal report (/pty-events).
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

    /// <summary>
    /// Machine agents report PTY output and exit (the relay of BundledLocalRuntime.RuntimeMachineRoutes's
    /// /api/runtime-machine/local/pty/event). The bearer must have sessions:write and own the route machine.
    /// </summary>
    private static async Task<IResult> PtyEvent(HttpContext http, DeviceAuthService auth, ControlEventPublisher controlEvents, string machineId)
    {
        var (denied, claims) = AuthorizeWithClaims(http, auth, "sessions:write");
        if (denied is not null)
        {
            return denied;
        }

        if (!await auth.MachineBelongsToBearerAccountAsync(http.Request.Headers.Authorization.ToString(), machineId, http.RequestAborted).ConfigureAwait(false))
        {
            return Results.Json(new { error = "machine_not_found" }, statusCode: StatusCodes.Status404NotFound);
        }

        var body = await http.Request.ReadFromJsonAsync<PtyEventBody>(JsonOptions, http.RequestAborted);
        // Only "output" and "exit" events with a non-blank PTY id are relayed. Anything else
        // gets 400.
        if (body is null || string.IsNullOrWhiteSpace(body.PtyId) || body.Event is not ("output" or "exit"))
        {
            return Results.Json(new { error = "invalid_pty_event" }, statusCode: StatusCodes.Status400BadRequest);
        }

        // The event's timestamp is the body's T when positive, otherwise the server's current
        // Unix time in milliseconds.
        var evt = JsonSerializer.Serialize(new
        {
            type = "pty",
            @event = body.Event,
            ptyId = body.PtyId,
            data = body.Data,
            exitCode = body.ExitCode,
            signal = body.Signal,
            seq = body.Seq,
            stream = body.Stream,
            sessionId = body.SessionId,
            workspaceId = body.WorkspaceId,
            machineId,
            windowId = body.WindowId,
            t = body.T > 0 ? body.T : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        }, JsonOptions);
        // Publishing is not awaited, so the 200 can return before delivery and a publish
        // failure does not change the response.
        _ = controlEvents.PublishSerializedAsync(claims.AccountId, evt);

        // Only an exit drops the tracked PTY. Output events leave it in place.
        if (body.Event == "exit")
        {
            PtySessions.TryRemove((claims.AccountId, body.PtyId), out _);
        }

        return Results.Ok();
    }

    /// <summary>
    /// Whether a reported path lies within the watch's depth: the same rule as the daemon's
    /// FileSystemWatchHub (depth 0 passes direct children only; depth counts the separators of the
    /// path relative to the root; a path outside the root never passes).
    /// </summary>
    private static bool IsWithinDepth(string root, string path, int maxDepth)
    {
        var comparison = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        static string TrimPath(string value) => value.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (maxDepth <= 0)
            return string.Equals(TrimPath(Path.GetDirectoryName(path) ?? string.Empty), TrimPath(root), comparison);
        var relative = Path.GetRelativePath(root, path);
        if (relative == ".." ||
            relative.StartsWith(".." + Path.DirectorySeparatorChar, comparison) ||
            relative.StartsWith(".." + Path.AltDirectorySeparatorChar, comparison))
            return false;
        return relative.Count(ch => ch == Path.DirectorySeparatorChar || ch == Path.AltDirectorySeparatorChar) <= maxDepth;
    }
}
