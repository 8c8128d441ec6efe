using Dramenex.Auth;
using Microsoft.AspNetCore.Http;

namespace Dramenex.Code.Server;

/// <summary>
/// The background-task routes of the cell. The tasks themselves are written through
/// BackgroundTaskStore by the routes that start them (extensions, execution environments); these
/// routes list, read, cancel and remove them for the signed-in account, on the paths the daemon's
/// loopback API uses for the same operations.
/// </summary>
internal static class BackgroundTaskEndpoints
{
    public static void MapRoutes(WebApplication app)
    {
        ArgumentNullException.ThrowIfNull(app);
        app.MapGet("/v1/background-tasks", async (HttpContext http, DeviceAuthService auth, BackgroundTaskStore tasks, CancellationToken cancellationToken) =>
        {
            var (error, claims) = BundledLocalRuntime.AuthorizeWithClaims(http, auth, "code:session");
            if (error is not null) return error;
            var query = http.Request.Query;
            var list = await tasks.ListAsync(claims.AccountId, new BackgroundTaskQuery(
                IncludeActive: query["includeActive"] != "false",
                IncludeRecent: query["includeRecent"] != "false",
                SessionId: NullIfEmpty(query["sessionId"]),
                WorkspaceId: NullIfEmpty(query["workspaceId"]),
                MachineId: NullIfEmpty(query["machineId"]),
                ExecutionEnvironmentId: NullIfEmpty(query["executionEnvironmentId"]),
                Limit: int.TryParse(query["limit"], out var limit) ? limit : 50,
                SinceMs: long.TryParse(query["since"], out var since) ? since : null), cancellationToken);
            return Results.Json(new { tasks = list });
        });
        app.MapGet("/v1/background-tasks/{taskId}", async (HttpContext http, DeviceAuthService auth, BackgroundTaskStore tasks, string taskId, CancellationToken cancellationToken) =>
        {
            var (error, claims) = BundledLocalRuntime.AuthorizeWithClaims(http, auth, "code:session");
            if (error is not null) return error;
            var task = await tasks.FindAsync(claims.AccountId, taskId, cancellationToken);
            return task is null ? Results.NotFound(new { error = "task_not_found" }) : Results.Json(task);
        });
        app.MapPost("/v1/background-tasks/cancel", async (HttpContext http, DeviceAuthService auth, BackgroundTaskStore tasks, CancelBody? body, CancellationToken cancellationToken) =>
        {
            var (error, claims) = BundledLocalRuntime.AuthorizeWithClaims(http, auth, "code:session");
            if (error is not null) return error;
            if (string.IsNullOrWhiteSpace(body?.TaskId)) return Results.BadRequest(new { error = "task_id_required" });
            var task = await tasks.RequestCancellationAsync(claims.AccountId, body.TaskId, cancellationToken);
            // A task that cannot be cancelled or has finished comes back unchanged, so ok says
            // whether a cancellation now stands.
            return task is null
                ? Results.NotFound(new { error = "task_not_found" })
                : Results.Json(new { ok = task.State is BackgroundTaskStates.Cancelling, taskId = task.Id, task });
        });
        app.MapDelete("/v1/background-tasks/{taskId}", async (HttpContext http, DeviceAuthService auth, BackgroundTaskStore tasks, string taskId, CancellationToken cancellationToken) =>
        {
            var (error, claims) = BundledLocalRuntime.AuthorizeWithClaims(http, auth, "code:session");
            if (error is not null) return error;
            var result = await tasks.DeleteTerminalAsync(claims.AccountId, taskId, cancellationToken);
            if (result.Task is null) return Results.NotFound(new { error = "task_not_found" });
            return result.Deleted
                ? Results.Json(new { ok = true, taskId })
                : Results.Json(new { error = "task_active", task = result.Task }, statusCode: StatusCodes.Status409Conflict);
        });
        app.MapPost("/v1/background-tasks/clear", async (HttpContext http, DeviceAuthService auth, BackgroundTaskStore tasks, CancellationToken cancellationToken) =>
        {
            var (error, claims) = BundledLocalRuntime.AuthorizeWithClaims(http, auth, "code:session");
            if (error is not null) return error;
            var cleared = await tasks.ClearTerminalAsync(claims.AccountId, cancellationToken);
            return Results.Json(new { ok = true, cleared });
        });
    }

    private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    private sealed record CancelBody(string? TaskId);
}
