using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db.Snapshot;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Dramenex.Code.Server;

/// <summary>
/// The state the session route handlers of .AgentSessionRouteHandlers (AgentSessionRouteHandlers) and .ResumeCodeSession
/// (CodeSessionEndpoints) share, and the forwarders MapDaemonCodeSessionRoutes, MapMemoryPackRoutes
/// and .WorkflowRunAndMemoryForwarding call.
/// </summary>
internal static partial class BundledLocalRuntime
{
    private sealed partial class AgentSessionRouteHandlers(
        string homeDir,
        BundledLocalDataStore store,
        InstalledLlmProviderRegistry llmProviders,
        CellCoordinationStore coordinationStore,
        ControlEventPublisher controlEvents,
        ExecutionEnvironmentStore environmentStore)
    {
        /// <summary>
        /// Binds the captured stores to the shared abort handler.
        /// </summary>
        internal Task<IResult> AbortAsync(HttpContext http, DeviceAuthService auth, string sessionId)
            => HandleSessionAbortAsync(http, auth, store, environmentStore, homeDir, coordinationStore, llmProviders, controlEvents, sessionId);

        /// <summary>
        /// Binds the captured stores to ForwardSessionDaemonPostAsync. A scopeBody, when given,
        /// yields either a replacement body or a result that ends the request, as
        /// ScopeCheckpointControlBodyAsync does.
        /// </summary>
        private Task<IResult> ForwardSessionControlAsync(
            HttpContext http,
            DeviceAuthService auth,
            string sessionId,
            string daemonApiPath,
            int timeoutMs,
            bool resolveRunModel,
            string? invalidationTopic,
            Func<HttpContext, string, JsonElement?, Task<(JsonElement?, IResult?)>>? scopeBody)
            => ForwardSessionDaemonPostAsync(
                http,
                auth,
                store,
                environmentStore,
                homeDir,
                coordinationStore,
                llmProviders,
                controlEvents,
                sessionId,
                daemonApiPath,
                timeoutMs,
                resolveRunModel,
                invalidationTopic,
                scopeBody);
    }

    private sealed partial class CodeSessionEndpoints(
        string homeDir,
        BundledLocalDataStore store,
        InstalledLlmProviderRegistry llmProviders,
        CellCoordinationStore coordinationStore,
        ExecutionEnvironmentStore environmentStore)
    {
        /// <summary>
        /// The comparison is exact and case-sensitive; null and any other spelling give false.
        /// </summary>
        private static bool IsCanonicalRuntimeMode(string? runtimeMode)
            => runtimeMode is "none" or "magentic" or "group" or "plain-chat";

        /// <summary>
        /// The witness of a resume the daemon confirmed for this very session; a recovery also
        /// needs its completion proof. Anything else gives null.
        /// </summary>
        private static CellCoordinationStore.LaunchWitness? BuildConfirmedResumeWitness(
            ResumeSpawnDispatchOutcome outcome,
            string sessionId,
            string machineId,
            string workspaceId,
            string? projectId,
            string executionEnvironmentId,
            string cwd,
            bool recovery,
            bool recoveryCompleted)
        {
            // The daemon must report Started for this exact session id (ordinal). A recovery also
            // needs recoveryCompleted.
            if (outcome.Kind != ResumeSpawnDispatchKind.Started
                || !string.Equals(outcome.SessionId, sessionId, StringComparison.Ordinal)
                || (recovery && !recoveryCompleted))
            {
                return null;
            }
            // The witness id is a new GUID in "N" form (32 hex digits, no hyphens), and the time
            // is in Unix milliseconds. machineId fills both machine positions.
            return new CellCoordinationStore.LaunchWitness(
                Guid.NewGuid().ToString("N"),
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                sessionId,
                machineId,
                machineId,
                cwd,
                workspaceId,
                projectId,
                executionEnvironmentId,
                null,
                null);
        }

        /// <summary>Revokes each lease; a failed revocation does not stop the others.</summary>
        private static async Task BestEffortRevokeLeasesAsync(
            ProviderCredentialLeaseService providerLeases,
            AuthorizedAccountContext client,
            IEnumerable<IssueProviderCredentialLeaseResponse> leases)
        {
            // CancellationToken.None lets revocation run even after the request is cancelled. Each
            // exception is swallowed so the remaining leases are still tried.
            foreach (var lease in leases)
            {
                try
                {
                    await providerLeases.RevokeAsync(client, lease.LeaseId, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception)
                {
                }
            }
        }
    }

    /// <summary>
    /// Binds a checkpoint request to the session's own workspace: the daemon checks the checkpoint
    /// metadata against workspaceRoot, which is taken from the workspace row, never from the caller.
    /// A revert names the checkpoint it restores.
    /// </summary>
    private static Task<(JsonElement?, IResult?)> ScopeCheckpointControlBodyAsync(
        BundledLocalDataStore store,
        string accountId,
        string sessionId,
        string operation,
        JsonElement? body,
        CancellationToken cancellationToken)
    {
        // This is the only cancellation check, because the rest runs synchronously.
        cancellationToken.ThrowIfCancellationRequested();
        var session = store.FindSession(accountId, sessionId);
        // A blank WorkspaceId skips the lookup. A missing session, workspace or Cwd all give 409.
        var workspace = string.IsNullOrWhiteSpace(session?.WorkspaceId) ? null : store.FindWorkspace(accountId, session.WorkspaceId);
        if (workspace is null || string.IsNullOrWhiteSpace(workspace.Cwd))
        {
            return Task.FromResult<(JsonElement?, IResult?)>((null, Results.Json(new { error = "checkpoint_workspace_required" }, statusCode: StatusCodes.Status409Conflict)));
        }
        // Any operation starting with "revert" (ordinal) needs a non-blank checkpointId or
        // checkpoint_id, or it gets 400.
        if (operation.StartsWith("revert", StringComparison.Ordinal)
            && ReadMemoryRouteString(body, "checkpointId") is null
            && ReadMemoryRouteString(body, "checkpoint_id") is null)
        {
            return Task.FromResult<(JsonElement?, IResult?)>((null, Results.Json(new { error = "checkpoint_id_required" }, statusCode: StatusCodes.Status400BadRequest)));
        }
        // workspaceRoot is set first, and the caller's workspaceRoot and workspace_root are
        // skipped so they cannot override it. A body that is not an object adds nothing.
        var scoped = new Dictionary<string, object?>(StringComparer.Ordinal) { ["workspaceRoot"] = workspace.Cwd };
        if (body is { ValueKind: JsonValueKind.Object } value)
        {
            foreach (var property in value.EnumerateObject())
            {
                if (!property.NameEquals("workspaceRoot") && !property.NameEquals("workspace_root"))
                {
                    scoped[property.Name] = property.Value;
                }
            }
        }
        return Task.FromResult<(JsonElement?, IResult?)>((JsonSerializer.SerializeToElement(scoped), null));
    }

    /// <summary>A non-blank string property of the request body, else null.</summary>
    private static string? ReadMemoryRouteString(JsonElement? body, string name)
        => body is { ValueKind: JsonValueKind.Object } value
           && value.TryGetProperty(name, out var property)
           && property.ValueKind == JsonValueKind.String
           && !string.IsNullOrWhiteSpace(property.GetString())
            ? property.GetString()!.Trim()
            : null;

    /// <summary>
    /// Body for a daemon memory call without a workspace: the server-resolved environment, machine
    /// and session ids, then the caller's other properties.
    /// </summary>
    private static JsonElement MergeExecutionEnvironmentBody(
        string executionEnvironmentId,
        string machineId,
        string? sessionId,
        JsonElement? body)
    {
        // Server ids are set first, and the caller's camelCase and snake_case copies of all three
        // are dropped.
        var merged = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["executionEnvironmentId"] = executionEnvironmentId,
            ["machineId"] = machineId,
        };
        // When sessionId is null, no session id is sent at all, because the caller's copy is still
        // dropped.
        if (sessionId is not null)
        {
            merged["sessionId"] = sessionId;
        }
        if (body is { ValueKind: JsonValueKind.Object } value)
        {
            foreach (var property in value.EnumerateObject())
            {
                if (!property.NameEquals("executionEnvironmentId") && !property.NameEquals("execution_environment_id")
                    && !property.NameEquals("machineId") && !property.NameEquals("machine_id")
                    && !property.NameEquals("sessionId") && !property.NameEquals("session_id"))
                {
                    merged[property.Name] = property.Value;
                }
            }
        }
        return JsonSerializer.SerializeToElement(merged);
    }

    /// <summary>
    /// Forwards an import call (history scan, import run, distill) to the daemon of the caller's
    /// own machine membership; an account without a running daemon gets 503.
    /// </summary>
    private static async Task<IResult> ProxyImportSessionRouteAsync(
        HttpContext http,
        DeviceAuthService auth,
        string daemonApiPath,
        int timeoutMs)
    {
        var (denied, claims) = AuthorizeWithClaims(http, auth, ["code:session"]);
        if (denied is not null)
        {
            return denied;
        }
        JsonElement? body = null;
        // The body is read only with a positive Content-Length. A body without one is forwarded as
        // null.
        if (http.Request.ContentLength > 0)
        {
            try
            {
                using var document = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: http.RequestAborted).ConfigureAwait(false);
                // Clone is needed because the document is disposed when the using block ends.
                body = document.RootElement.Clone();
            }
            catch (JsonException)
            {
                return Results.Json(new { error = "invalid_json" }, statusCode: StatusCodes.Status400BadRequest);
            }
        }
        // Without a loopback endpoint for the account's daemon, the result is 503.
        if (!TryResolveRequestAccountDaemonLoopbackApiEndpoint(http, claims.AccountId, out var endpoint) || endpoint is null)
        {
            return Results.Json(new { error = "daemon_unreachable" }, statusCode: StatusCodes.Status503ServiceUnavailable);
        }
        return await DaemonLoopbackApiProxy.ForwardPostAsync(endpoint, daemonApiPath, null, body, timeoutMs).ConfigureAwait(false);
    }

    /// <summary>
    /// Forwards /v1/workspaces/{id}/memory-pack/{subPath} to the daemon's
    /// /workspaces/memory-pack/{subPath} on the workspace's running machine, with the server-owned
    /// workspace fields merged into the body (a GET's query values stand for its body).
    /// </summary>
    private static async Task<IResult> ProxyMemoryPackRouteAsync(
        HttpContext http,
        DeviceAuthService auth,
        string workspaceId,
        string subPath,
        BundledLocalDataStore store,
        ExecutionEnvironmentStore environmentStore,
        string homeDir)
    {
        var (denied, claims) = AuthorizeWithClaims(http, auth, ["code:session"]);
        if (denied is not null)
        {
            return denied;
        }
        // Empty, "." and ".." segments are rejected, so "a//b" or "../x" cannot leave
        // /workspaces/memory-pack/.
        if (string.IsNullOrWhiteSpace(subPath) || subPath.Split('/').Any(segment => segment is "" or "." or ".."))
        {
            return Results.Json(new { error = "memory_pack_route_not_found" }, statusCode: StatusCodes.Status404NotFound);
        }
        var workspace = store.FindWorkspace(claims.AccountId, workspaceId);
        if (workspace is null)
        {
            return Results.Json(new { error = "workspace_not_found" }, statusCode: StatusCodes.Status404NotFound);
        }
        if (string.IsNullOrWhiteSpace(workspace.ExecutionEnvironmentId))
        {
            return Results.Json(new { error = "execution_environment_required" }, statusCode: StatusCodes.Status409Conflict);
        }
        var environment = await environmentStore
            .FindAsync(claims.AccountId, workspace.ExecutionEnvironmentId, http.RequestAborted)
            .ConfigureAwait(false);
        if (environment is null)
        {
            return Results.Json(new { error = "execution_environment_not_found" }, statusCode: StatusCodes.Status404NotFound);
        }
        // Only the exact state "running" passes. Any other state is returned in the 409 body.
        if (!string.Equals(environment.LifecycleState, "running", StringComparison.Ordinal))
        {
            return Results.Json(
                new { error = "execution_environment_not_running", state = environment.LifecycleState },
                statusCode: StatusCodes.Status409Conflict);
        }
        var machineId = environment.MachineId;
        if (string.IsNullOrWhiteSpace(machineId))
        {
            return Results.Json(new { error = "machine_not_found" }, statusCode: StatusCodes.Status404NotFound);
        }
        // The machine control route is checked before the body is read, so its failure answers
        // first.
        var routeFailure = await EnsureMachineControlRouteAsync(http, auth, homeDir, claims.AccountId, machineId).ConfigureAwait(false);
        if (routeFailure is not null)
        {
            return routeFailure;
        }
        JsonElement? body = null;
        if (http.Request.ContentLength > 0)
        {
            try
            {
                using var document = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: http.RequestAborted).ConfigureAwait(false);
                body = document.RootElement.Clone();
            }
            catch (JsonException)
            {
                return Results.Json(new { error = "invalid_json" }, statusCode: StatusCodes.Status400BadRequest);
            }
        }
        else if (http.Request.Query.Count > 0)
        {
            // Without a body, the query values become a flat string map. Repeated keys are joined
            // by StringValues, so ?a=1&a=2 gives "1,2".
            body = JsonSerializer.SerializeToElement(http.Request.Query.ToDictionary(pair => pair.Key, pair => pair.Value.ToString(), StringComparer.Ordinal));
        }
        // The server-owned workspace, environment and machine values go into the body sent to the
        // daemon.
        var merged = MergeMemoryPackBody(workspaceId, workspace, environment.Id, body, machineId);
        var daemonRouter = http.RequestServices.GetRequiredService<DaemonControlRouter>();
        // The daemon call has a 30000 ms (30 s) timeout and follows the request's cancellation.
        return await daemonRouter.ForwardPostAsync(
            homeDir,
            claims.AccountId,
            machineId,
            "/workspaces/memory-pack/" + subPath,
            null,
            merged,
            30000,
            http.RequestAborted).ConfigureAwait(false);
    }
}
