/*
 * Registers the bundled local runtime's runtime-machine HTTP endpoints: PTY cleanup and PTY event
 * relay, project and workspace create/read/update/delete, session reads, and reconciling an
 * execution environment's sessions. The data store, the control event publisher, the environment
 * store and the coordination store are resolved once when routes are mapped, and every handler
 * shares those instances. Every handler begins with an authorization helper and checks a scope.
 * Most then call the store and turn null results into 404 and caught exceptions into 400 JSON
 * errors. PTY cleanup also checks the machine route, writer leases and execution grants before it
 * forwards to the daemon, and both PTY routes prune the shared PtySessions map.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Auth;
using Dramenex.Daemon.Sessions;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    /// <summary>
    /// Extension method that maps all routes onto the given builder. Routes are added in the order
    /// shown.
    /// </summary>
    public static IEndpointRouteBuilder MapBundledRuntimeEndpoints(this IEndpointRouteBuilder app)
    {
        // A registered store takes priority, and its HomeDir is reused. That directory is also
        // passed to route checks and daemon RPCs, not only to the store.
        var configuredStore = app.ServiceProvider.GetService<BundledLocalDataStore>();
        // Fallback home combines the lowercased user name and the app instance id. For example,
        // user "Alice" gives "/tmp/dramenex-alice-hosted-" followed by the instance id.
        var homeDir = configuredStore?.HomeDir ?? Path.Combine(
            "/tmp",
            $"dramenex-{Environment.UserName.ToLowerInvariant()}-hosted-{AppInstanceId.Get(app.ServiceProvider)}");
        // Resolved once at mapping time. Each handler closure captures this same store, so a store
        // created here lives as long as the route table.
        var store = configuredStore ?? CreateStore(app.ServiceProvider, homeDir);
        ControlEventPublisher controlEvents = app.ServiceProvider.GetRequiredService<ControlEventPublisher>();
        var environmentStore = app.ServiceProvider.GetRequiredService<ExecutionEnvironmentStore>();
        var coordinationStore = app.ServiceProvider.GetRequiredService<CellCoordinationStore>();

        // Terminate or signal PTYs, proxied to the owning daemon, which matches by identity.
        app.MapPost("/api/runtime-machine/local/pty/cleanup", async Task<IResult> (HttpContext http, DeviceAuthService auth, AccountAuthorizationPolicy policy, MachineExecutionGrantAuthorizer executionAuthorizer, string machineId, PtyCleanupBody body) =>
        {
            // The client from this check supplies the AccountId used for ownership filtering, the
            // lease check, grant authorization and map removal below.
            var (authDenied, client) = AuthorizeClientExecution(http, auth, policy);
            if (authDenied is not null)
            {
                return authDenied;
            }

            // The machine control route is verified before any session is looked at. A denial here
            // leaves PTY state untouched.
            var routeDenied = await EnsureMachineControlRouteAsync(http, auth, homeDir, client.AccountId, machineId).ConfigureAwait(false);
            if (routeDenied is not null)
            {
                return routeDenied;
            }
            var daemonRouter = http.RequestServices.GetRequiredService<DaemonControlRouter>();

            // A body with no selector is rejected before matching, so an empty request cannot
            // reach the session filter.
            if (!body.HasSelector)
            {
                return Results.Json(new { cleaned = false, count = false, error = "cleanup_selector_required" }, statusCode: StatusCodes.Status400BadRequest);
            }

            // Keeps only sessions this account owns on this machine that also match the selector.
            // ToArray takes a snapshot, so the removals at the end cannot disturb the grouping.
            var cleanupSessions = PtySessions.Values
                .Where(session => session.IsOwnedBy(client.AccountId, machineId) && body.Matches(session))
                .ToArray();
            var cleanedPtyIds = new List<string>();
            try
            {
                // Each distinct (environment, workspace root, session) gets one lease check, one
                // grant and one daemon call. For example, three PTYs spread over two sessions in
                // the same environment and root produce two groups and two RPCs.
                foreach (var group in cleanupSessions.GroupBy(session => (session.ExecutionEnvironmentId, session.WorkspaceRoot, session.SessionId)))
                {
                    // An early return here, or at any later denial, skips the removal loop.
                    // PtySessions is therefore pruned only when every group succeeds.
                    var cleanupLeaseDenied = EnsureSessionWriterLease(store, coordinationStore, client.AccountId, group.Key.SessionId);
                    if (cleanupLeaseDenied is not null)
                    {
                        return cleanupLeaseDenied;
                    }

                    // One terminal.use authorization covers the whole group and passes every PTY's
                    // working directory together.
                    var authorization = await executionAuthorizer.AuthorizeAsync(
                        client,
                        machineId,
                        group.Key.SessionId,
                        "terminal.use",
                        group.Select(session => session.Cwd).ToArray(),
                        http.RequestAborted).ConfigureAwait(false);
                    // Each PTY in the group is checked against the single grant returned for its
                    // group.
                    foreach (var session in group)
                    {
                        EnsurePtyAuthorizationMatches(session, authorization);
                    }
                    // The forwarded request carries the caller's selector fields rather than the
                    // group key. The group key only chooses which environment and workspace root
                    // the RPC is routed to. The final argument is a 60_000 timeout value.
                    var forwarded = await InvokeDaemonMachineRpcAsync(
                        daemonRouter,
                        homeDir,
                        client.AccountId,
                        machineId,
                        group.Key.ExecutionEnvironmentId,
                        group.Key.WorkspaceRoot,
                        "pty.cleanup",
                        new PtyCleanupRequest(body.PtyId, body.SessionId, body.WorkspaceId, machineId, body.WindowId, body.Signal),
                        http.RequestAborted,
                        60_000).ConfigureAwait(false);
                    // A failed daemon call is returned to the caller as the daemon produced it.
                    // Any groups after it are not attempted.
                    if (!DaemonMachineRpcSucceeded(forwarded))
                    {
                        return DaemonMachineRpcResult(forwarded);
                    }
                    // A missing JSON payload or a null PtyIds list adds nothing instead of failing
                    // the request.
                    var cleanup = forwarded.Json?.Deserialize<PtyCleanupResponse>(JsonOptions);
                    cleanedPtyIds.AddRange(cleanup?.PtyIds ?? []);
                }
            }
            catch (ExecutionGrantException ex)
            {
                // Grant failures from any group become a denial response, and no map entries are
                // removed.
                return ExecutionGrantDenied(ex);
            }
            // Only ids the daemon reported as cleaned are removed. Entries are keyed by (account,
            // ptyId), so another account's PTY with the same id is unaffected.
            foreach (var ptyId in cleanedPtyIds)
            {
                PtySessions.TryRemove((client.AccountId, ptyId), out _);
            }

            // Count is the total of ids reported by all groups. For example, groups reporting 1
            // and 2 ids give a count of 3.
            return Results.Json(new PtyCleanupResponse(true, cleanedPtyIds.Count, cleanedPtyIds, null));
        });

        // Receives PTY output and exit reports for a machine and relays them as control events to
        // the owning account.
        app.MapPost("/api/runtime-machine/local/pty/event", async Task<IResult> (HttpContext http, DeviceAuthService auth, string machineId) =>
        {
            var (denied, claims) = AuthorizeWithClaims(http, auth, "sessions:write");
            if (denied is not null)
            {
                return denied;
            }

            // A machine that belongs to a different account gets the same 404 as one that does not
            // exist.
            if (!await auth.MachineBelongsToBearerAccountAsync(http.Request.Headers.Authorization.ToString(), machineId, http.RequestAborted).ConfigureAwait(false))
            {
                return Results.Json(new { error = "machine_not_found" }, statusCode: StatusCodes.Status404NotFound);
            }

            var body = await http.Request.ReadFromJsonAsync<PtyEventBody>(JsonOptions, http.RequestAborted);
            // Only "output" and "exit" events with a non-blank PtyId pass. A null body from an
            // empty request is rejected here too.
            if (body is null || string.IsNullOrWhiteSpace(body.PtyId) || body.Event is not ("output" or "exit"))
            {
                return Results.Json(new { error = "invalid_pty_event" }, statusCode: StatusCodes.Status400BadRequest);
            }

            // The timestamp falls back to the current Unix time in milliseconds when T is zero or
            // negative.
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
            // Publishing is not awaited. The 200 response does not depend on whether the event was
            // delivered.
            _ = controlEvents.PublishSerializedAsync(claims.AccountId, evt);

            // Only exit drops the tracked PTY. Output leaves the entry in place so later cleanup
            // can still find it.
            if (body.Event == "exit")
            {
                PtySessions.TryRemove((claims.AccountId, body.PtyId), out _);
            }

            return Results.Ok();
        });

        app.MapGet("/api/runtime-machine/local/projects", (HttpContext http, DeviceAuthService auth) =>
        {
            var (denied, claims) = AuthorizeWithClaims(http, auth, "code:session");
            // Lists projects for the caller's account only.
            return denied ?? Results.Json(store.ListProjects(claims.AccountId), JsonOptions);
        });

        app.MapPost("/api/runtime-machine/local/projects", async (HttpContext http, DeviceAuthService auth, BundledLocalRuntime.CreateProjectBody body, ProjectIntelligenceProjectStateService projectState, CancellationToken cancellationToken) =>
        {
            var (denied, claims) = AuthorizeWithClaims(http, auth, "code:session");
            if (denied is not null)
            {
                return denied;
            }

            // Whitespace-only titles are rejected before the store is called.
            if (string.IsNullOrWhiteSpace(body.Title))
            {
                return Results.Json(new { error = "title_required" }, statusCode: StatusCodes.Status400BadRequest);
            }

            object project;
            try
            {
                // Any exception from the store becomes a 400 with its message as the error code.
                project = store.CreateProject(claims.AccountId, body.Title, body.Description, body.Workspace);
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status400BadRequest);
            }

            // The project is serialized to a JsonObject so an initialization field can be
            // attached. A result that does not serialize to an object becomes an empty object.
            var projectNode = JsonSerializer.SerializeToNode(project, JsonOptions) as JsonObject ?? new JsonObject();
            // Created projects expose their id under "id". The bootstrap route reads "projectId"
            // instead.
            var projectId = projectNode["id"]?.GetValue<string>();
            await AddProjectIntelligenceInitializationAsync(
                projectNode,
                http,
                claims,
                projectState,
                projectId,
                body.Description,
                cancellationToken).ConfigureAwait(false);
            return Results.Json(projectNode, JsonOptions);
        });

        // Delegates to the store's ensure operation; store exceptions map to 400 as in create.
        app.MapPost("/api/runtime-machine/local/projects/imported", (HttpContext http, DeviceAuthService auth, BundledLocalDataStore.EnsureImportedProjectInput body) =>
        {
            var (denied, claims) = AuthorizeWithClaims(http, auth, "code:session");
            if (denied is not null)
            {
                return denied;
            }

            try
            {
                return Results.Json(store.EnsureImportedProject(claims.AccountId, body), JsonOptions);
            }
            catch (Exception ex)
            {
                return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status400BadRequest);
            }
        });

        app.MapDelete("/api/runtime-machine/local/projects/{projectId}", (HttpContext http, DeviceAuthService auth, string projectId) =>
        {
            var (denied, claims) = AuthorizeWithClaims(http, auth, "code:session");
            if (denied is not null)
            {
                return denied;
            }

            // A null purge result means the project was not found for this account.
            var purge = store.DeleteProject(claims.AccountId, projectId);
            if (purge is null)
            {
                return Results.Json(new { error = "project_not_found" }, statusCode: StatusCodes.Status404NotFound);
            }

            return Results.Json(purge, JsonOptions);
        });

        app.MapGet("/api/runtime-machine/local/projects/{projectId}/memory", (HttpContext http, DeviceAuthService auth, string projectId) =>
        {
            var (denied, claims) = AuthorizeWithClaims(http, auth, "code:session");
            if (denied is not null)
            {
                return denied;
            }

            // Returns an empty array for an existing project and never reads any stored memory.
            return store.ProjectExists(claims.AccountId, projectId)
                ? Results.Json(Array.Empty<object>(), JsonOptions)
                : Results.Json(new { error = "project_not_found" }, statusCode: StatusCodes.Status404NotFound);
        });

        app.MapPost("/api/runtime-machine/local/projects/bootstrap", async (HttpContext http, DeviceAuthService auth, ProjectIntelligenceProjectStateService projectState, BundledLocalRuntime.BootstrapProjectBody body) =>
        {
            var (denied, claims) = AuthorizeWithClaims(http, auth, "code:session");
            if (denied is not null)
            {
                return denied;
            }

            // Both the environment id and the cwd are required before the environment is resolved.
            if (string.IsNullOrWhiteSpace(body.ExecutionEnvironmentId))
            {
                return Results.Json(new { error = "execution_environment_id_required" }, statusCode: StatusCodes.Status400BadRequest);
            }

            if (string.IsNullOrWhiteSpace(body.Cwd))
            {
                return Results.Json(new { error = "cwd_required" }, statusCode: StatusCodes.Status400BadRequest);
            }

            try
            {
                // The project must name an account-owned environment; its snapshot supplies the
                // environment id and name.
                var environment = await environmentStore.ResolveAsync(
                    claims.AccountId,
                    body.ExecutionEnvironmentId,
                    http.RequestAborted).ConfigureAwait(false);
                // The environment id and name come from the resolved environment, not from the
                // body. The cwd is trimmed before it is stored.
                var project = store.BootstrapProject(claims.AccountId, new BundledLocalDataStore.BootstrapProjectInput
                {
                    ExecutionEnvironmentId = environment.Id,
                    Cwd = body.Cwd.Trim(),
                    EnvironmentName = environment.Name,
                    Model = body.Model,
                });
                var projectNode = JsonSerializer.SerializeToNode(project, JsonOptions) as JsonObject ?? new JsonObject();
                var projectId = projectNode["projectId"]?.GetValue<string>();
                // A reused project keeps its existing state. Initialization is skipped and a fixed
                // status block with null retry fields is returned.
                if (projectNode["reused"]?.GetValue<bool>() == true)
                {
                    projectNode["projectIntelligenceInitialization"] = new JsonObject
                    {
                        ["status"] = "reused_existing",
                        ["code"] = "existing_project_preserved",
                        ["retryPath"] = null,
                        ["retryBody"] = null,
                        ["issues"] = null,
                    };
                }
                else
                {
                    // A newly bootstrapped project is initialized without a description.
                    await AddProjectIntelligenceInitializationAsync(
                        projectNode,
                        http,
                        claims,
                        projectState,
                        projectId,
                        null,
                        http.RequestAborted).ConfigureAwait(false);
                }
                return Results.Json(projectNode, JsonOptions);
            }
            catch (Exception ex)
            {
                // Failures from environment resolution, the store or initialization all surface as
                // 400 with the exception message.
                return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status400BadRequest);
            }
        });

        app.MapGet("/api/runtime-machine/local/workspaces", (HttpContext http, DeviceAuthService auth) =>
        {
            var (denied, claims) = AuthorizeWithClaims(http, auth, "code:session");
            // The list is wrapped under a "workspaces" key rather than returned as a bare array.
            return denied ?? Results.Json(new { workspaces = store.ListWorkspaces(claims.AccountId) }, JsonOptions);
        });

        app.MapGet("/api/runtime-machine/local/workspaces/{workspaceId}", (HttpContext http, DeviceAuthService auth, string workspaceId) =>
        {
            var (denied, claims) = AuthorizeWithClaims(http, auth, "code:session");
            if (denied is not null)
            {
                return denied;
            }

            // Lookups are scoped to the caller's account; a missing workspace gives 404.
            var workspace = store.GetWorkspace(claims.AccountId, workspaceId);
            return workspace is not null
                ? Results.Json(workspace, JsonOptions)
                : Results.Json(new { error = "workspace_not_found" }, statusCode: StatusCodes.Status404NotFound);
        });

        app.MapPost("/api/runtime-machine/local/workspaces", (HttpContext http, DeviceAuthService auth, BundledLocalDataStore.CreateWorkspaceInput body) =>
        {
            var (denied, claims) = AuthorizeWithClaims(http, auth, "code:session");
            if (denied is not null)
            {
                return denied;
            }

            try
            {
                var workspace = store.CreateWorkspace(claims.AccountId, body);
                return Results.Json(workspace, JsonOptions);
            }
            catch (InvalidOperationException ex) when (ex.Message == "project_not_found")
            {
                return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status400BadRequest);
            }
        });

        app.MapPatch("/api/runtime-machine/local/workspaces/{workspaceId}", (HttpContext http, DeviceAuthService auth, string workspaceId, BundledLocalDataStore.PatchWorkspaceInput body) =>
        {
            var (denied, claims) = AuthorizeWithClaims(http, auth, "code:session");
            if (denied is not null)
            {
                return denied;
            }

            try
            {
                // A null result means the workspace itself was not found.
                var workspace = store.PatchWorkspace(claims.AccountId, workspaceId, body);
                return workspace is not null
                    ? Results.Json(workspace, JsonOptions)
                    : Results.Json(new { error = "workspace_not_found" }, statusCode: StatusCodes.Status404NotFound);
            }
            catch (InvalidOperationException ex) when (ex.Message == "project_not_found")
            {
                // The same store error maps to 404 on patch, unlike the 400 on create.
                return Results.Json(new { error = "project_not_found" }, statusCode: StatusCodes.Status404NotFound);
            }
        });

        app.MapDelete("/api/runtime-machine/local/workspaces/{workspaceId}", (HttpContext http, DeviceAuthService auth, string workspaceId) =>
        {
            var (denied, claims) = AuthorizeWithClaims(http, auth, "code:session");
            if (denied is not null)
            {
                return denied;
            }

            // Delete returns the store's purge result; null means no such workspace for this
            // account.
            var purge = store.DeleteWorkspace(claims.AccountId, workspaceId);
            if (purge is null)
            {
                return Results.Json(new { error = "workspace_not_found" }, statusCode: StatusCodes.Status404NotFound);
            }

            return Results.Json(purge, JsonOptions);
        });

        app.MapGet("/api/runtime-machine/local/sessions", (HttpContext http, DeviceAuthService auth) =>
        {
            var (denied, claims) = AuthorizeWithClaims(http, auth, "sessions:read");
            // Session reads need the sessions:read scope, not code:session.
            return denied ?? Results.Json(new { sessions = store.ListSessions(claims.AccountId) }, JsonOptions);
        });

        app.MapGet("/api/runtime-machine/local/sessions/{sessionId}", (HttpContext http, DeviceAuthService auth, string sessionId) =>
        {
            var (denied, claims) = AuthorizeWithClaims(http, auth, "sessions:read");
            if (denied is not null)
            {
                return denied;
            }

            var session = store.GetSession(claims.AccountId, sessionId);
            return session is not null
                ? Results.Json(new { session }, JsonOptions)
                : Results.Json(new { error = "session_not_found" }, statusCode: StatusCodes.Status404NotFound);
        });

        // Only machine principals reconcile, and only environments bound to their own machine.
        app.MapPost("/api/runtime-machine/local/execution-environments/{executionEnvironmentId}/sessions/reconcile", async Task<IResult> (HttpContext http, DeviceAuthService auth, string executionEnvironmentId, BundledLocalRuntime.ReconcileExecutionEnvironmentSessionsBody? body) =>
        {
            var (denied, claims) = AuthorizeWithClaims(http, auth, "sessions:write");
            if (denied is not null)
            {
                return denied;
            }

            // Non-machine principals get the same 404 as a missing environment.
            if (claims.PrincipalKind != "machine")
            {
                return Results.Json(new { error = "execution_environment_not_found" }, statusCode: StatusCodes.Status404NotFound);
            }

            var owned = await environmentStore.FindAsync(
                claims.AccountId,
                executionEnvironmentId,
                http.RequestAborted).ConfigureAwait(false);
            // The environment must exist for this account and be bound to the caller's machine,
            // compared ordinally.
            if (owned is null || !string.Equals(owned.MachineId, claims.MachineId, StringComparison.Ordinal))
            {
                return Results.Json(new { error = "execution_environment_not_found" }, statusCode: StatusCodes.Status404NotFound);
            }

            // A null body passes null active session ids through. How null is treated is up to the
            // store.
            var (closedCount, reconciledCount) = store.ReconcileExecutionEnvironmentSessions(
                claims.AccountId,
                executionEnvironmentId,
                body?.ActiveSessionIds);
            return Results.Json(new { closedCount, reconciledCount }, JsonOptions);
        });

        // Returning the builder allows further mapping calls to be chained.
        return app;
    }
}
