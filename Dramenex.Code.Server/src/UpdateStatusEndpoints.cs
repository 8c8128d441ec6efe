/*
 * Serves the desktop update endpoints (status, check, download and apply), and each one answers
 * only loopback callers and returns 404 to anyone else. Every status change from the update
 * service is forwarded as a "desktop-update" control-event invalidation. When the caller's account
 * can be resolved, the download route also records a background task. It writes an initial running
 * snapshot, then throttled progress snapshots chained one after another, then a terminal snapshot
 * once the download returns. Each later write carries a higher producer version.
 */
using System.Net;
using System.Text.Json;
using Dramenex.Analytics.Db;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Contracts;
using Dramenex.Daemon;
using Dramenex.CodeAgent;
using Dramenex.LiteRt;
using Dramenex.NativeProcessIsolation;
using Dramenex.Roaming;
using Dramenex.ServiceCatalog;
using Dramenex.Extensions.Abstractions;
using Dramenex.Extensions.Abstractions.Events;
using Dramenex.Extensions.Broker;
using Dramenex.ExtensionHost;
using Dramenex.PlatformServices.Update;
using Dramenex.Wire;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.WebSockets;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Npgsql;
using ModelContextProtocol.AspNetCore;

namespace Dramenex.Code.Server;

internal sealed class UnavailableExecutionNativePublishedWorkPlanRuntimeEvidenceAuthority : IExecutionNativePublishedWorkPlanRuntimeEvidenceAuthority
{
    /// <summary>
    /// Checks for cancellation, then resolves every request to null.
    /// </summary>
    public Task<ExecutionNativePublishedWorkPlanRuntimeEvidence?> ResolveAsync(ExecutionNativePublishedWorkPlanRuntimeEvidenceRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<ExecutionNativePublishedWorkPlanRuntimeEvidence?>(null);
    }
}

internal sealed class UnboundExtensionEventHandler : IExtensionEventHandler
{
    /// <summary>
    /// Returns a Retry result with reason "sidecar_unbound" for every envelope.
    /// </summary>
    public Task<HandlerResult> HandleAsync(ExtensionEventEnvelope envelope, CancellationToken cancellationToken = default) =>
        Task.FromResult<HandlerResult>(new HandlerResult.Retry("sidecar_unbound"));
}

internal static class UpdateStatusEndpoints
{
    internal static void MapRoutes(
        WebApplication app,
        UpdateStatusService service,
        ControlEventPublisher controlEvents)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(controlEvents);
        // The handler is attached for the service's lifetime and its task is discarded, so
        // invalidation failures are not observed here; the status state and download percent
        // travel in the tuple slots named SourceVersion and DataResidencyVersion.
        service.StatusChanged += status =>
            _ = controlEvents.InvalidateAllAsync(
                "desktop-update",
                (TargetId: "status-changed", SourceVersion: status.State, DataResidencyVersion: status.DownloadPercent));
        // Non-loopback callers get 404 rather than 403, so the route looks absent to them.
        app.MapGet("/v1/desktop/update-status", (HttpContext http) => IsLoopbackRequest(http)
            ? Results.Json(service.GetStatus())
            : Results.NotFound());
        app.MapPost("/v1/desktop/update/check", async (HttpContext http) => IsLoopbackRequest(http)
            ? Results.Json(await service.CheckForUpdatesAsync().ConfigureAwait(false))
            : Results.NotFound());
        app.MapPost("/v1/desktop/update/download", async (HttpContext http, DeviceAuthService auth, BackgroundTaskStore tasks) =>
        {
            if (!IsLoopbackRequest(http))
            {
                return Results.NotFound();
            }
            // A null account means the download still runs, but no task is recorded and no
            // progress handler is attached.
            var accountId = TryResolveTaskAccount(http, auth);
            var initialStatus = service.GetStatus();
            var startedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var taskId = $"task_desktop_update_{Guid.NewGuid():N}";
            var sourceId = initialStatus.LatestVersion ?? initialStatus.CurrentVersion;
            var taskWriteGate = new object();
            Task progressWrites = Task.CompletedTask;
            // Starts at 1 to match the version of the initial upsert below.
            long producerVersion = 1;
            // Starting at -5 lets a first report of 0% pass the 5-point throttle, since 0 - (-5) =
            // 5.
            int lastQueuedProgress = -5;
            bool acceptProgress = true;
            Action<UpdateStatus>? trackProgress = null;
            if (accountId is not null)
            {
                // Sent in the response headers so the caller can look up the tracked task.
                http.Response.Headers["X-Dramenex-Task-Id"] = taskId;
                await tasks.UpsertAsync(accountId, CreateDownloadTask(
                    taskId, sourceId, "running", "Downloading Dramenex update.",
                    initialStatus.DownloadPercent, warningCode: null, errorCode: null, startedAt, finishedAt: null,
                    producerVersion: 1), "server").ConfigureAwait(false);
                trackProgress = status =>
                {
                    if (status.State != "downloading" || status.DownloadPercent is not { } percent)
                    {
                        return;
                    }
                    lock (taskWriteGate)
                    {
                        // Progress is queued only in steps of at least 5 points, and 100% always
                        // passes; for example, after 10, a report of 13 is dropped and 15 is
                        // queued. Once acceptProgress is cleared, late events are ignored.
                        if (!acceptProgress || percent < 100 && percent - lastQueuedProgress < 5)
                        {
                            return;
                        }
                        lastQueuedProgress = percent;
                        // The version is incremented under the lock, so snapshots are numbered in
                        // the order they are queued.
                        var version = ++producerVersion;
                        var snapshot = CreateDownloadTask(
                            taskId, sourceId, "running", $"Downloading Dramenex update ({percent}%).", percent,
                            warningCode: null, errorCode: null, startedAt, finishedAt: null, version);
                        // Each upsert is chained onto the previous one, so writes run one at a
                        // time in version order. Unwrap makes the chain wait for the async upsert
                        // itself rather than only its start.
                        progressWrites = progressWrites.ContinueWith(async _ =>
                        {
                            try
                            {
                                await tasks.UpsertAsync(accountId, snapshot, "server").ConfigureAwait(false);
                            }
                            catch
                            {
                                // Progress persistence is best-effort; downloading remains authoritative.
                            }
                        }, default, TaskContinuationOptions.None, TaskScheduler.Default).Unwrap();
                    }
                };
                service.StatusChanged += trackProgress;
            }
            var result = await service.DownloadUpdateAsync().ConfigureAwait(false);
            if (accountId is not null)
            {
                long terminalVersion;
                Task pendingProgress;
                lock (taskWriteGate)
                {
                    // Progress is closed and the terminal version is taken in the same lock. The
                    // terminal snapshot therefore outranks every queued progress version.
                    acceptProgress = false;
                    terminalVersion = ++producerVersion;
                    pendingProgress = progressWrites;
                }
                if (trackProgress is not null)
                {
                    service.StatusChanged -= trackProgress;
                }
                // Waiting for queued progress writes keeps a late progress upsert from landing
                // after the terminal one.
                await pendingProgress.ConfigureAwait(false);
                // "no-update" counts as success and is recorded as a warning code. Any other
                // reason except "downloaded" becomes the error code of a failed task.
                var succeeded = result.Reason is "downloaded" or "no-update";
                await tasks.UpsertAsync(accountId, CreateDownloadTask(
                    taskId, initialStatus.LatestVersion ?? result.Status.LatestVersion ?? result.Status.CurrentVersion,
                    succeeded ? "succeeded" : "failed", result.Message,
                    succeeded && result.Reason == "downloaded" ? 100 : result.Status.DownloadPercent,
                    warningCode: result.Reason == "no-update" ? result.Reason : null,
                    errorCode: succeeded ? null : result.Reason,
                    startedAt, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), terminalVersion), "server").ConfigureAwait(false);
            }
            return Results.Json(result);
        });
        app.MapPost("/v1/desktop/update/apply", async (HttpContext http) => IsLoopbackRequest(http)
            ? Results.Json(await service.ApplyUpdateAsync().ConfigureAwait(false))
            : Results.NotFound());
    }

    /// <summary>
    /// A missing remote address is treated as non-loopback.
    /// </summary>
    internal static bool IsLoopbackRequest(HttpContext http)
    {
        var remote = http.Connection.RemoteIpAddress;
        return remote is not null && IPAddress.IsLoopback(remote);
    }

    private static string? TryResolveTaskAccount(HttpContext http, DeviceAuthService auth)
    {
        // Prefers an authorized context already stored in Items under this key. Otherwise it
        // validates the bearer header and returns the account only if the token carries the
        // "sessions:write" scope.
        if (http.Items["dramenex.auth-v3.authorized-context"] is AuthorizedAccountContext context)
        {
            return context.AccountId;
        }
        try
        {
            var claims = auth.ValidateBearer(http.Request.Headers.Authorization.ToString());
            return claims.Scopes.Contains("sessions:write", StringComparer.Ordinal) ? claims.AccountId : null;
        }
        catch (DeviceAuthException)
        {
            // An invalid token leaves the download untracked instead of failing the request.
            return null;
        }
    }

    /// <summary>
    /// Builds snapshots with kind "desktop.update", a total of 100 in "percent" units, and no
    /// cancel option. It passes startedAt twice and then finishedAt ?? startedAt, so while the task
    /// is running that third timestamp equals the start time.
    /// </summary>
    private static BackgroundTaskSnapshot CreateDownloadTask(string taskId,
        string? sourceId,
        string state,
        string summary,
        int? progress,
        string? warningCode,
        string? errorCode,
        long startedAt,
        long? finishedAt,
        long producerVersion) =>
        new(
            taskId,
            "desktop.update",
            sourceId,
            ParentTaskId: null,
            MachineId: null,
            ProjectId: null,
            WorkspaceId: null,
            SessionId: null,
            state,
            "Download Dramenex update",
            summary,
            progress is null ? null : progress.Value,
            100,
            "percent",
            DeepLink: null,
            CanCancel: false,
            warningCode,
            errorCode,
            startedAt,
            startedAt,
            finishedAt ?? startedAt,
            finishedAt,
            ProducerVersion: producerVersion);
}
