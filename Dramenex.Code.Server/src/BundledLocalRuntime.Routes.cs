/*
 * Route handlers that authorize a caller, check the target machine or session, and then either
 * relay a request to that machine's daemon or update the stored machine settings. A directory
 * listing passes client execution authorization and a machine route check, resolves the requested
 * path through the execution grant authorizer under "files.read", and relays a listDirectory RPC.
 * Session-scoped posts go through ForwardSessionDaemonPostAsync, which needs a running execution
 * environment on a reachable daemon, may take a writer lease for run requests, lets optional hooks
 * reshape the JSON body, and publishes an invalidation after success. A rollback helper revokes
 * what a failed session start issued and deletes the reserved session.
 */
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Daemon.Sessions;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime {
    /// <summary>
    /// Checks run in this order: client authorization, the machine route, a non-blank path, grant
    /// resolution, and then the RPC, so an unavailable machine is reported before a missing path.
    /// </summary>
    private static async Task<IResult> HandleListDirectoryAsync(
        HttpContext http,
        DeviceAuthService auth,
        AccountAuthorizationPolicy policy,
        string machineId,
        ListDirectoryBody body,
        string homeDir,
        MachineExecutionGrantAuthorizer executionAuthorizer) {
        var authorized = AuthorizeClientExecution(http, auth, policy);
        if (authorized.Error is not null) {
            return authorized.Error;
        }
        var account = authorized.Client;

        // A non-null result means the machine route is unavailable and is returned as is. Null
        // means continue.
        var machineUnavailable = await EnsureMachineControlRouteAsync(http, auth, homeDir, account.AccountId, machineId).ConfigureAwait(false);
        if (machineUnavailable is not null) {
            return machineUnavailable;
        }

        var router = http.RequestServices.GetRequiredService<DaemonControlRouter>();

        // A blank or whitespace-only path gets a 400 before any grant is consulted.
        if (string.IsNullOrWhiteSpace(body.Path)) {
            return Results.Json(new {
                success = false,
                error = "path_required",
            }, statusCode: 400);
        }

        try {
            // The trimmed path is sent as a one-item list, so ResolvedPaths[0] is its resolved
            // form. The daemon receives that resolved path, not the raw input.
            var authorization = await executionAuthorizer.AuthorizeAsync(
                account,
                machineId,
                body.SessionId,
                "files.read",
                [body.Path.Trim()],
                http.RequestAborted).ConfigureAwait(false);
            var allowedPath = authorization.ResolvedPaths[0];

            // Single() requires the grant to carry exactly one allowed root. Otherwise it throws,
            // and the generic catch below turns that into a success=false body.
            var forwarded = await InvokeDaemonMachineRpcAsync(
                router,
                homeDir,
                account.AccountId,
                machineId,
                authorization.Grant.ExecutionEnvironmentId,
                authorization.Grant.AllowedRoots.Single(),
                "listDirectory",
                new ListDirectoryRequest(allowedPath),
                http.RequestAborted,
                60000).ConfigureAwait(false);
            // Both a failed RPC and a reply without a JSON payload are mapped by
            // DaemonMachineRpcFailure.
            if (!forwarded.Success || forwarded.Json is not { } json) {
                return DaemonMachineRpcFailure(forwarded);
            }

            // success is true only if the reply deserializes and reports Success. A null reply
            // gives success false with null entries and error. Entries are re-projected to
            // lowercase field names.
            var rpcResponse = JsonSerializer.Deserialize<ListDirectoryResponse>(json, JsonOptions);
            return Results.Json(new {
                success = rpcResponse?.Success == true,
                entries = rpcResponse?.Entries?.Select(entry => new {
                    name = entry.Name,
                    path = entry.Path,
                    type = entry.Type,
                    size = entry.Size,
                    modified = entry.Modified,
                }),
                error = rpcResponse?.Error,
            }, JsonOptions);
        } catch (ExecutionGrantException exception) {
            // Grant denials get their own response. Any other exception returns its message with
            // no explicit status code, so the status stays 200.
            return ExecutionGrantDenied(exception);
        } catch (Exception exception) {
            return Results.Json(new {
                success = false,
                error = exception.Message,
            });
        }
    }

    /// <summary>
    /// Updates display name and project root for a machine the caller's account owns, mirrors them
    /// into the local daemon profile when one exists, and notifies clients.
    /// </summary>
    private static async Task<IResult> HandleMachineSettingsUpdateAsync(
        HttpContext http,
        DeviceAuthService auth,
        string machineId,
        MachineSettingsBody body,
        string homeDir,
        ControlEventPublisher controlEvents) {
        var (failure, claims) = AuthorizeWithClaims(http, auth, ["code:session"]);
        if (failure is not null) {
            return failure;
        }

        var machines = await auth.ListMachinesForAccountAsync(claims!.AccountId, http.RequestAborted).ConfigureAwait(false);
        // Only unrevoked machines with an ordinally equal id qualify. SingleOrDefault throws if
        // two unrevoked entries share the id.
        var machine = machines.Machines.SingleOrDefault(candidate =>
            candidate.RevokedAtMs is null
            && string.Equals(candidate.MachineId, machineId, StringComparison.Ordinal));
        if (machine is null) {
            return Results.Json(new { error = "machine_not_found" }, statusCode: 404);
        }

        // A null ProjectRoot skips validation and passes null onward. A non-null value must
        // normalize as an absolute path for the machine's platform, else 400.
        string? normalizedProjectRoot = null;
        if (body.ProjectRoot is not null
            && !ExecutionTargetPathPolicy.TryNormalizeAbsoluteForPlatform(body.ProjectRoot, machine.Platform, out normalizedProjectRoot)) {
            return Results.Json(new { error = "machine_project_root_invalid", message = "projectRoot must be an absolute path for the machine platform." }, statusCode: 400);
        }

        // The raw Authorization header is passed along. A false result is also reported as 404
        // machine_not_found.
        var settingsUpdated = await auth.UpdateMachineSettingsAsync(
            http.Request.Headers.Authorization.ToString(),
            machineId,
            body.DisplayName,
            normalizedProjectRoot,
            http.RequestAborted).ConfigureAwait(false);
        if (!settingsUpdated) {
            return Results.Json(new { error = "machine_not_found" }, statusCode: 404);
        }

        // The local profile is touched only when a runtime home directory resolves for this
        // machine.
        if (TryResolveMachineRuntime(homeDir, machineId, out var runtimeHomeDir, out _)) {
            LocalDaemonProbe.UpdateProfile(runtimeHomeDir, machineId, body.DisplayName, normalizedProjectRoot);
        }

        // Fire-and-forget with CancellationToken.None, so the notice is neither awaited nor
        // cancelled with the request.
        _ = controlEvents.InvalidateAccountAsync(
            claims.AccountId,
            "entities",
            new { entity = "machine", id = machineId, operation = "settings" },
            CancellationToken.None);

        return Results.Ok(new { ok = true, machineId });
    }

    /// <summary>
    /// Always replaces the model but keeps the role's own integration account when set. For
    /// example, a role with IntegrationAccountId null and "acct" passed in ends with "acct".
    /// </summary>
    private static StartCodeSessionTeamRoleBody WithEffectiveModel(
        StartCodeSessionTeamRoleBody role,
        string effectiveModel,
        string? integrationAccountId) {
        return role with { Model = effectiveModel, IntegrationAccountId = role.IntegrationAccountId ?? integrationAccountId };
    }

    /// <summary>
    /// Undoes a partial session start in a fixed order: workbench admission rollback, each issued
    /// provider lease, then the execution, read and project-intelligence execution grants, skipping
    /// any that are null, and finally the reserved session row. CancellationToken.None keeps the
    /// cleanup running even after the request aborts.
    /// </summary>
    private static async Task RollbackStartedCodeSessionAsync(
        AuthorizedAccountContext clientContext,
        WorkbenchLaunchAdmission? workbenchAdmission,
        WorkbenchSessionLaunchFence workbenchFence,
        List<IssueProviderCredentialLeaseResponse> issuedLeases,
        ProviderCredentialLeaseService providerLeases,
        IssueExecutionGrantResponse? executionGrant,
        ExecutionGrantService executionGrants,
        IssueProjectIntelligenceReadGrantResponse? workbenchReadGrant,
        ProjectIntelligenceReadGrantService projectIntelligenceReadGrants,
        IssueProjectIntelligenceSessionExecutionGrantResponse? workbenchExecutionGrant,
        ProjectIntelligenceSessionExecutionGrantService projectIntelligenceExecutionGrants,
        string projectId,
        BundledLocalDataStore store,
        DeviceAuthClaims claims,
        BundledLocalDataStore.ReservedSession reservedSession) {
        if (workbenchAdmission is not null) {
            await workbenchFence.RollbackKnownFailureAsync(clientContext, workbenchAdmission, CancellationToken.None).ConfigureAwait(false);
        }
        foreach (var lease in issuedLeases) {
            await providerLeases.RevokeAsync(clientContext, lease.LeaseId, CancellationToken.None).ConfigureAwait(false);
        }
        if (executionGrant is not null) {
            await executionGrants.RevokeAsync(clientContext, executionGrant.GrantId, CancellationToken.None).ConfigureAwait(false);
        }
        if (workbenchReadGrant is not null) {
            await projectIntelligenceReadGrants.RevokeAsync(clientContext, workbenchReadGrant.GrantId, CancellationToken.None).ConfigureAwait(false);
        }
        if (workbenchExecutionGrant is not null) {
            await projectIntelligenceExecutionGrants.RevokeAsync(clientContext, projectId, workbenchExecutionGrant.GrantId, CancellationToken.None).ConfigureAwait(false);
        }
        store.DeleteSession(claims.AccountId, reservedSession.Id);
    }

    /// <summary>
    /// Shared path for session-scoped daemon POSTs. Each check returns early with its own error,
    /// and the body is parsed only after all environment checks pass.
    /// </summary>
    private static async Task<IResult> ForwardSessionDaemonPostAsync(
        HttpContext http,
        DeviceAuthService auth,
        BundledLocalDataStore store,
        ExecutionEnvironmentStore environmentStore,
        string homeDir,
        CellCoordinationStore coordinationStore,
        InstalledLlmProviderRegistry llmProviders,
        ControlEventPublisher controlEvents,
        string sessionId,
        string daemonApiPath,
        int timeoutMs = 60000,
        bool resolveRunModel = false,
        string? invalidationTopic = null,
        Func<HttpContext, string, JsonElement?, Task<(JsonElement?, IResult?)>>? scopeBody = null) {
        var (failure, claims) = AuthorizeWithClaims(http, auth, ["code:session"]);
        if (failure is not null) {
            return failure;
        }

        // The lookup is scoped to the caller's account, so a session id owned by another account
        // yields 404.
        var session = store.FindSession(claims!.AccountId, sessionId);
        if (session is null) {
            return Results.Json(new { error = "session_not_found" }, statusCode: 404);
        }
        if (string.IsNullOrWhiteSpace(session.ExecutionEnvironmentId)) {
            return Results.Json(new { error = "session_execution_environment_required" }, statusCode: 409);
        }

        var executionEnvironment = await environmentStore.FindAsync(claims.AccountId, session.ExecutionEnvironmentId, http.RequestAborted).ConfigureAwait(false);
        if (executionEnvironment is null) {
            return Results.Json(new { error = "execution_environment_not_found" }, statusCode: 409);
        }
        // Only the exact ordinal state "running" passes. Any other state, such as "stopped",
        // returns 409 along with that state.
        if (!string.Equals(executionEnvironment.LifecycleState, "running", StringComparison.Ordinal)) {
            return Results.Json(new {
                error = "execution_environment_not_running",
                executionEnvironmentId = executionEnvironment.Id,
                lifecycleState = executionEnvironment.LifecycleState,
            }, statusCode: 409);
        }

        var daemonRouter = http.RequestServices.GetRequiredService<DaemonControlRouter>();
        // 503 when the environment has no machine id or the router reports that machine's daemon
        // unreachable for this account.
        if (string.IsNullOrWhiteSpace(executionEnvironment.MachineId)
            || !daemonRouter.IsReachable(homeDir, claims.AccountId, executionEnvironment.MachineId)) {
            return Results.Json(new {
                error = "execution_environment_daemon_unavailable",
                executionEnvironmentId = executionEnvironment.Id,
            }, statusCode: 503);
        }

        // Only "/agent-sessions/run" on a session with a project takes a writer lease for this
        // environment. Failure returns 409 with the store's reason, and other daemon paths skip
        // this.
        if (string.Equals(daemonApiPath, "/agent-sessions/run", StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(session.ProjectId)
            && !coordinationStore.TryAcquireWriterLease(claims.AccountId, session.ProjectId, executionEnvironment.Id, false, WriterLeaseDurationMs, out _, out var fenceReason)) {
            return Results.Json(new {
                error = "stale_writer_fence",
                message = fenceReason,
                executionEnvironmentId = executionEnvironment.Id,
            }, statusCode: 409);
        }

        JsonElement? requestBody = null;
        // The body is parsed only when Content-Length is positive, so a request without that
        // header forwards a null body. Clone keeps the element usable after the document is
        // disposed.
        if (http.Request.ContentLength is > 0) {
            try {
                using var document = await JsonDocument.ParseAsync(http.Request.Body);
                requestBody = document.RootElement.Clone();
            } catch (JsonException) {
                return Results.Json(new { error = "invalid_json" }, statusCode: 400);
            }
        }

        // The scope hook may replace the body or end the request with its own result. It runs
        // before run-model resolution, so that step sees the scoped body.
        if (scopeBody is not null) {
            var (scopedBody, scopeFailure) = await scopeBody(http, claims.AccountId, requestBody).ConfigureAwait(false);
            if (scopeFailure is not null) {
                return scopeFailure;
            }
            requestBody = scopedBody;
        }

        if (resolveRunModel) {
            var (runModelFailure, runBody) = await ResolveDaemonRunBodyAsync(store, llmProviders, claims.AccountId, requestBody, executionEnvironment.MachineId).ConfigureAwait(false);
            if (runModelFailure is not null) {
                return runModelFailure;
            }
            requestBody = runBody;
        }

        var result = await daemonRouter.ForwardPostAsync(
            homeDir,
            claims.AccountId,
            executionEnvironment.MachineId,
            daemonApiPath,
            sessionId,
            requestBody,
            timeoutMs,
            http.RequestAborted).ConfigureAwait(false);
        // Invalidation is sent only when a topic was given and the daemon result counts as
        // successful. The daemon result is returned unchanged either way.
        if (invalidationTopic is not null && IsSuccessfulResult(result)) {
            _ = controlEvents.InvalidateAccountAsync(
                claims.AccountId,
                invalidationTopic,
                new { sessionId, reason = "daemon-mutation" },
                CancellationToken.None);
        }
        return result;
    }

    /// <summary>
    /// Abort forwards to "/agent-sessions/abort" with a 10000 timeout and no run-model resolution,
    /// invalidation topic or body hook. The writer lease is skipped because the path is not the run
    /// path.
    /// </summary>
    private static async Task<IResult> HandleSessionAbortAsync(
        HttpContext http,
        DeviceAuthService auth,
        BundledLocalDataStore store,
        ExecutionEnvironmentStore environmentStore,
        string homeDir,
        CellCoordinationStore coordinationStore,
        InstalledLlmProviderRegistry llmProviders,
        ControlEventPublisher controlEvents,
        string sessionId) {
        return await ForwardSessionDaemonPostAsync(
            http,
            auth,
            store,
            environmentStore,
            homeDir,
            coordinationStore,
            llmProviders,
            controlEvents,
            sessionId,
            "/agent-sessions/abort",
            10000);
    }
}
