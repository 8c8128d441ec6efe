using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Extensions.Abstractions.Middleware;
using Microsoft.Extensions.Options;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    // The first commit's map of projects, workspaces, sessions, integrations, account defaults, kv, usage and
    // analytics (from BundledLocalRuntime.AccountAndMachineRoutes); MapRoutes calls it. Where a handler class holds a route's handler the
    // path goes to it (the lambdas it replaced: .ProjectAndSessionRoutes.OtherVersion); the session reconcile route: .2.Projects.NotYetBuilt.
    private static void MapProjectAndSessionRoutes(
        WebApplication app,
        string homeDir,
        BundledLocalDataStore store,
        InstalledLlmProviderRegistry llmProviders,
        InstalledStorageProviderRegistry storageProviders,
        CellCoordinationStore coordinationStore,
        ExecutionEnvironmentStore environmentStore,
        ControlEventPublisher controlEvents)
    {
        // These handler objects are built once per mapping and shared by every request.
        var endpoints = new EndpointHandlers(store, controlEvents, coordinationStore);
        var accountRoutes = new AccountRouteHandlers(homeDir, store, coordinationStore, environmentStore);
        var analyticsDb = new RouteAnalyticsDb(app.Services);
        var blockIfCoordinationStoreActive = new CoordinationStoreActivityGate();

        app.MapGet("/v1/projects", async (HttpContext context, DeviceAuthService deviceAuth) =>
        {
            var actor = await RequireRestAccountAsync(context, deviceAuth);
            return Results.Ok(new
            {
                items = store.ListProjects(actor.AccountId),
            });
        });

        app.MapPost("/v1/projects", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            CreateProjectBody body,
            ProjectIntelligenceProjectStateService? projectService,
            CancellationToken ct) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            if (projectService is not null)
            {
                // Device is cleared from the project before it is returned, and the answer is 201.
                var response = await projectService.CreateAsync(actor, new ProjectCreateRequest(body.Description, body.Project), ct);
                return Results.Json(
                    new ProjectCreateResponse(response.Project with { Device = null }),
                    RestJsonOptions.Default,
                    statusCode: StatusCodes.Status201Created);
            }

            // Used only when no project state service is registered, which is why the parameter is
            // nullable.
            return Results.Json(
                store.CreateProject(actor.AccountId, body),
                statusCode: StatusCodes.Status201Created);
        });

        app.MapPost("/v1/projects/bootstrap", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            ProjectIntelligenceProjectStateService? projectService,
            BootstrapProjectBody body) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            if (projectService is not null)
            {
                // This path answers 200, while the store fallback below answers 201. The name
                // falls back from the identity's folder name to the project name, then to "".
                return Results.Json(await projectService.BootstrapAsync(
                    actor,
                    await InferProjectBootstrapDeviceIdAsync(context, deviceAuth, body.DeviceId),
                    body.CanonicalProjectPath,
                    body.Identity?.FolderName ?? body.Project?.Name ?? "",
                    body.Identity,
                    body.Project,
                    body.Workspace,
                    context.RequestAborted));
            }

            return Results.Json(
                store.BootstrapProject(actor, body),
                statusCode: StatusCodes.Status201Created);
        });

        app.MapPost("/v1/projects/import/ensure", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            BundledLocalDataStore.EnsureImportedProjectInput input) =>
        {
            var actor = await RequireRestAccountAsync(context, deviceAuth);
            return Results.Ok(store.EnsureImportedProject(actor.AccountId, input));
        });

        app.MapDelete("/v1/projects/{projectId}", (HttpContext context, DeviceAuthService deviceAuth, string projectId) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            // Answers 200 whether or not anything was removed; the deleted flag tells which.
            return Results.Ok(new { projectId, deleted = store.DeleteProject(actor.AccountId, projectId) });
        });

        app.MapGet("/v1/projects/{projectId}/environments", (HttpContext context, DeviceAuthService deviceAuth, string projectId) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            // Checked first so an unknown project gives 404 rather than an empty list.
            if (!store.ProjectExists(actor.AccountId, projectId))
                return Results.NotFound();

            return Results.Ok(store.ListProjectRuntimeEnvironments(actor.AccountId, projectId));
        });

        app.MapGet("/v1/workspaces", async (HttpContext context, DeviceAuthService deviceAuth) =>
        {
            var actor = await RequireRestAccountAsync(context, deviceAuth);
            return Results.Ok(new
            {
                items = store.ListWorkspaces(actor.AccountId),
            });
        });

        app.MapPost("/v1/workspaces", (HttpContext context, DeviceAuthService deviceAuth, BundledLocalDataStore.CreateWorkspaceInput input) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            try
            {
                return Results.Json(
                    store.CreateWorkspace(actor.AccountId, input),
                    statusCode: StatusCodes.Status201Created);
            }
            catch (InvalidOperationException ex)
            {
                // The store's InvalidOperationException becomes a 404 carrying its message.
                return Results.Problem(detail: ex.Message, statusCode: StatusCodes.Status404NotFound);
            }
        });

        app.MapGet("/v1/workspaces/{workspaceId}", (HttpContext context, DeviceAuthService deviceAuth, string workspaceId) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            // Existence is checked first so a missing workspace gives 404 instead of a null
            // workspace.
            if (!store.WorkspaceExists(actor.AccountId, workspaceId))
                return Results.NotFound();

            return Results.Ok(new
            {
                workspace = store.GetWorkspace(actor.AccountId, workspaceId),
                projects = store.ListProjects(actor.AccountId, workspaceId),
            });
        });

        app.MapPatch("/v1/workspaces/{workspaceId}", (
            HttpContext context,
            DeviceAuthService deviceAuth,
            string workspaceId,
            BundledLocalDataStore.PatchWorkspaceInput input) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            return Results.Ok(store.PatchWorkspace(
                actor.AccountId,
                workspaceId,
                input));
        });

        app.MapDelete("/v1/workspaces/{workspaceId}", (HttpContext context, DeviceAuthService deviceAuth, string workspaceId) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            return Results.Ok(new { workspaceId, deleted = store.DeleteWorkspace(actor.AccountId, workspaceId) });
        });

        app.MapGet("/v1/sessions", async (HttpContext context, DeviceAuthService deviceAuth) =>
        {
            var actor = await RequireRestAccountAsync(context, deviceAuth);
            return Results.Ok(new
            {
                items = store.ListSessions(actor.AccountId),
            });
        });

        app.MapGet("/v1/sessions/{sessionId}", async (HttpContext context, DeviceAuthService deviceAuth, string sessionId) =>
        {
            var actor = await RequireRestAccountAsync(context, deviceAuth);
            var session = store.GetSession(actor.AccountId, sessionId);
            return session is null
                ? Results.Problem(detail: "Session was not found on this server.", statusCode: StatusCodes.Status404NotFound)
                : Results.Ok(session);
        });

        // Moves the listed sessions onto one execution environment. It answers with the effective
        // device id, the ids actually moved, the environment record and the control-context values
        // the plan derived.
        app.MapPost("/v1/execution-environments/{executionEnvironmentId}/sessions/reconcile", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            string executionEnvironmentId,
            ReconcileExecutionEnvironmentSessionsBody body) =>
        {
            var actor = await RequireRestAccountAsync(context, deviceAuth);
            // Both ids are normalized before planning, so a missing value fails the request before
            // any lookup or write happens.
            var normalizedMachineId = NormalizeRequired(body.MachineId, nameof(body.MachineId));
            var normalizedExecutionEnvironmentId = NormalizeRequired(executionEnvironmentId, nameof(executionEnvironmentId));
            // From here on only the plan's Effective ids are used. The device id from the request
            // context may replace or refine the body's values, so do not write the raw inputs.
            var plan = CellSessionExecutionEnvironmentRebindPlanner.Plan(
                GetDeviceId(context),
                normalizedMachineId,
                normalizedExecutionEnvironmentId);

            var localControlContextProof = new
            {
                machineIdHeader = plan.ControlContextMachineId,
                executionEnvironmentIdHeader = plan.ControlContextExecutionEnvironmentId,
                deviceModeHeader = plan.ControlContextDeviceMode,
            };

            // The cast lets the stored record and the built projection share one type for ??. When
            // the store has no such environment, a projection stands in, so the response always
            // carries an environment.
            var environment = (object?)await environmentStore.FindAsync(actor.AccountId, plan.EffectiveExecutionEnvironmentId, context.RequestAborted)
                ?? CreateControlExecutionEnvironmentProjection(
                    actor,
                    plan.EffectiveDeviceId,
                    plan.EffectiveExecutionEnvironmentId);

            var updatedSessionIds = new List<string>();
            // A null id list counts as empty, and the response then lists no updated sessions. Ids
            // with no session for this account are skipped silently and left out of
            // updatedSessionIds. A repeated id is written and listed once per occurrence.
            foreach (var sessionId in body.SessionIds ?? [])
            {
                var normalizedSessionId = sessionId.Trim();
                var session = store.FindSession(actor.AccountId, normalizedSessionId);
                if (session is null)
                    continue;

                // With no Kestrel listen port the change is written to the local session metadata
                // database under homeDir. Otherwise it goes through the shared store, after the
                // coordination gate lets it pass. Both paths write the same effective device and
                // environment ids taken from the plan.
                if (app.GetKestrelListenPortOrDefault() == null)
                {
                    // The database is opened per session and disposed at the end of each
                    // iteration, so nothing stays open between sessions or after the response.
                    using var cell = BundledLocalRuntime.OpenLocalSessionMetadataDb(homeDir);
                    await cell.UpdateSessionExecutionEnvironmentAsync(
                        actor.AccountId,
                        normalizedSessionId,
                        plan.EffectiveDeviceId,
                        plan.EffectiveExecutionEnvironmentId,
                        context.RequestAborted);
                    // The project binding is rewritten only for sessions that already have a
                    // project, so it carries the new device and environment too. Sessions without
                    // a project get only the environment update.
                    if (session.ProjectId is not null)
                    {
                        await cell.SetSessionProjectAsync(
                            actor.AccountId,
                            normalizedSessionId,
                            session.ProjectId,
                            plan.EffectiveDeviceId,
                            plan.EffectiveExecutionEnvironmentId,
                            context.RequestAborted);
                    }
                }
                else
                {
                    // One gate is shared by every reconcile request, and it is awaited before each
                    // write. A long id list can therefore pause between sessions.
                    await blockIfCoordinationStoreActive.WaitIfActiveAsync(context.RequestAborted);
                    store.ReassignSessionExecutionEnvironment(actor.AccountId, normalizedSessionId, plan.EffectiveDeviceId, plan.EffectiveExecutionEnvironmentId);
                }
                // An id is recorded only after its write finished. If a write throws midway, the
                // request fails and no list is returned.
                updatedSessionIds.Add(normalizedSessionId);
            }

            return Results.Ok(new
            {
                deviceId = plan.EffectiveDeviceId,
                updatedSessionIds,
                environment,
                localControlContextProof,
            });
        });

        app.MapPost("/v1/sessions", endpoints.CreateSessionAsync);

        app.MapPost("/v1/sessions/import", endpoints.ImportSessionAsync);

        app.MapDelete("/v1/sessions/{sessionId}", endpoints.DeleteSessionAsync);

        app.MapPost("/v1/sessions/{sessionId}/archive", endpoints.ArchiveSessionAsync);

        app.MapPatch("/v1/sessions/{sessionId}/metadata", endpoints.UpdateSessionMetadataAsync);

        app.MapPatch("/v1/sessions/{sessionId}/agent-state", endpoints.UpdateSessionAgentStateAsync);

        app.MapPost("/v1/sessions/{sessionId}/active", endpoints.SetSessionActiveAsync);

        app.MapPost("/v1/sessions/{sessionId}/attention", endpoints.SetSessionAttentionAsync);

        app.MapPost("/v1/devices/self/heartbeat", HandleDeviceHeartbeat);

        app.MapGet("/v1/projects/{projectId}", (HttpContext context, DeviceAuthService deviceAuth, string projectId) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            var project = store.GetProject(actor.AccountId, projectId);
            return project is null ? Results.NotFound() : Results.Ok(project);
        });

        app.MapPatch("/v1/projects/{projectId}", (
            HttpContext context,
            DeviceAuthService deviceAuth,
            string projectId,
            BundledLocalDataStore.PatchProjectInput input) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            var project = store.PatchProject(actor.AccountId, projectId, input);
            // A null result covers an unknown project and answers 404.
            return project is null ? Results.NotFound() : Results.Ok(project);
        });

        app.MapGet("/v1/projects/{projectId}/materializations", (HttpContext context, DeviceAuthService deviceAuth, string projectId) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            // No existence check here, so an unknown project gets whatever list the store returns
            // for it.
            return Results.Ok(new { items = store.ListMaterializations(actor.AccountId, projectId) });
        });

        app.MapPost("/v1/projects/{projectId}/materializations", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            BackgroundTaskStore backgroundTaskStore,
            string projectId,
            MaterializeWorkspaceBody body) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            // Defaults to "best_effort" freshness when the body gives none. The payload uses
            // RestJsonOptions.Default, so its field casing matches the REST responses.
            var taskBody = new StartFileTaskBody
            {
                Title = body.Title,
                TaskKind = "workspace_materialization",
                SourceType = "project",
                SourceId = projectId,
                TargetType = "machine",
                TargetId = body.TargetMachineId,
                PayloadJson = JsonSerializer.Serialize(new
                {
                    sourceProjectId = projectId,
                    targetMachineId = body.TargetMachineId,
                    targetRootPath = body.TargetRootPath,
                    freshnessPolicy = body.FreshnessPolicy ?? "best_effort",
                }, RestJsonOptions.Default)
            };

            try
            {
                // CreateMaterializationAsync reports a missing project or environment as
                // InvalidOperationException. The message, for example project_not_found, becomes
                // the 404 detail.
                return Results.Ok(await CreateMaterializationAsync(actor, backgroundTaskStore, body, taskBody));
            }
            catch (InvalidOperationException ex)
            {
                return Results.Problem(detail: ex.Message, statusCode: StatusCodes.Status404NotFound);
            }
        });

        app.MapPost("/v1/sessions/{sessionId}/handoff", accountRoutes.HandOffSessionAsync);

        app.MapGet("/v1/integrations", accountRoutes.ListIntegrations);

        app.MapPost("/v1/integrations", accountRoutes.CreateIntegrationAsync);

        app.MapPatch("/v1/integrations/{id}", accountRoutes.UpdateIntegrationAsync);

        app.MapDelete("/v1/integrations/{id}", accountRoutes.DeleteIntegrationAsync);

        app.MapGet("/v1/integrations/{id}/managed-runtime", ManagedProviderStatus);

        app.MapGet("/v1/llm/cliproxy/discovery", ManagedProviderDiscover);

        app.MapGet("/v1/account/defaults", accountRoutes.GetAccountDefaults);

        // PUT /v1/account/defaults, GET /v1/kv/{key} and GET /v1/kv: MapAccountDefaultsAndKvEndpoints (.AccountDefaultsAndAnalyticsRoutes).

        app.MapPost("/v1/kv", async (HttpContext context, DeviceAuthService deviceAuth) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            // A missing body is treated as an empty one: key and value become "", size becomes 0,
            // and LAN sync happens only on an explicit true.
            var body = await ReadOptionalJsonAsync<KvSetBody>(context.Request, context.RequestAborted) ?? new KvSetBody();
            return Results.Ok(store.SetKeyValue(
                actor.AccountId,
                body.Key ?? "",
                body.Value ?? "",
                body.Size ?? 0,
                body.SyncToLan == true));
        });

        // Sign-in is still required, but the answer is a fixed all-zero total. The request body is
        // never read.
        app.MapPost("/v1/usage", (HttpContext context, DeviceAuthService deviceAuth) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            _ = actor;
            return Results.Json(new
            {
                totalPrompt = 0,
                totalCompletion = 0,
                totalTokens = 0,
                totalCost = 0.0,
                sessionStart = 0,
                sessionEnd = 0,
            }, RestJsonOptions.Default);
        });

        app.MapGet("/v1/usage", async (HttpContext context, DeviceAuthService deviceAuth) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            // This runs before the analytics request is resolved, so the period and dateRange come
            // after the clock step. Keep this order.
            AdvanceEffectiveRequestClock(context);
            // At most 5,000 events are read, so sessions whose snapshots fall past that cap are
            // absent from the list.
            var analyticsRequest = ResolveAnalyticsRequest(context, actor, queryLimit: 5_000);
            // One item per session: the payload's sessionId, else EntityId, compared ordinally.
            // Snapshots for s1 at t=1, 2, 3 and for s2 at t=5 give two items: s2 first, then s1
            // built from its t=3 record.
            var usage = (await analyticsDb.Events.QueryAsync(analyticsRequest, context.RequestAborted))
                .Where(record => record.EventKind == "usage.snapshot.observed")
                .GroupBy(record => JsonValueAt(record.PayloadJson, "$.sessionId") ?? record.EntityId, StringComparer.Ordinal)
                .Select(group =>
                {
                    // Groups from GroupBy are never empty, so First cannot throw here.
                    var latest = group.OrderByDescending(record => record.ObservedUtc).First();
                    return new
                    {
                        sessionId = JsonValueAt(latest.PayloadJson, "$.sessionId") ?? latest.EntityId,
                        serverId = JsonValueAt(latest.PayloadJson, "$.serverId"),
                        projectId = JsonValueAt(latest.PayloadJson, "$.projectId"),
                        workspaceId = JsonValueAt(latest.PayloadJson, "$.workspaceId"),
                        agent = JsonValueAt(latest.PayloadJson, "$.agent"),
                        locationInfo = JsonValueAt(latest.PayloadJson, "$.locationInfo"),
                        harness = JsonValueAt(latest.PayloadJson, "$.harness"),
                        model = JsonValueAt(latest.PayloadJson, "$.model"),
                        usage = latest.PayloadJson?["usage"],
                        source = JsonValueAt(latest.PayloadJson, "$.source"),
                        startedAt = latest.ObservedUtc,
                        lastEventAt = latest.ObservedUtc,
                        eventId = latest.EventId,
                    };
                })
                .OrderByDescending(item => item.lastEventAt)
                .ToArray();

            return Results.Json(new
            {
                period = analyticsRequest.Period,
                dateRange = new
                {
                    start = analyticsRequest.StartUtc.ToString("O"),
                    end = analyticsRequest.EndUtc.ToString("O"),
                },
                appQuery = Nullable(analyticsRequest.AppQuery),
                items = usage,
            }, RestJsonOptions.Default);
        });

        app.MapPost("/v1/analytics/events", async (HttpContext context, DeviceAuthService deviceAuth) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            AdvanceEffectiveRequestClock(context);
            // Unlike the kv route, the body is required here.
            var body = await ReadJsonAsync<AnalyticsEventBody>(context.Request, context.RequestAborted);
            var result = await analyticsDb.Events.AppendAsync(
                await ResolveAnalyticsEventRequestAsync(context, actor, body),
                context.RequestAborted);
            return Results.Json(result, RestJsonOptions.Default);
        });

        app.MapGet("/v1/analytics/summary", AnalyticsSummary);

        app.MapGet("/v1/analytics/tools", AnalyticsTools);

        app.MapGet("/v1/analytics/turns", AnalyticsTurnDurations);

        app.MapGet("/v1/analytics/heatmap", AnalyticsHeatmap);

        app.MapGet("/v1/analytics/home", AnalyticsHome);

        app.MapGet("/v1/analytics/daily", AnalyticsDaily);

        app.MapGet("/v1/analytics/model-daily", AnalyticsModelDaily);

        app.MapGet("/v1/analytics/composition", AnalyticsComposition);

        // GET /v1/projects/{projectId}/analytics, /v1/analytics/agents and the session breakdown
        // (/v1/analytics/sessions/{sessionId}/breakdown): MapAnalyticsReadEndpoints (.AccountDefaultsAndAnalyticsRoutes).

        // Started by the code agent's child-session client (and, in process, the Workbench queue).
        app.MapPost("/v1/agent-sessions", (HttpContext http, StartCodeSessionBody body) => StartCodeSessionAsync(http, body));

        // A materialization is the project's workspace on the target environment (the one the body names, else the
        // target machine's default), kept "preparing" until a copy lands, and a queued file task that tells of it.
        async Task<object> CreateMaterializationAsync(AccountActor actor, BackgroundTaskStore backgroundTaskStore, MaterializeWorkspaceBody body, StartFileTaskBody taskBody)
        {
            // An absent source id becomes "", and ProjectExists then decides whether the call may
            // go on.
            var projectId = taskBody.SourceId ?? "";
            if (!store.ProjectExists(actor.AccountId, projectId))
                throw new InvalidOperationException("project_not_found");
            var machineId = NormalizeOptional(taskBody.TargetId);
            // Resolution order is: the body's environment id if given; else the first environment
            // listed for the target machine, if that machine is known; else failure. Both misses
            // throw execution_environment_not_found, which the route turns into a 404. These
            // lookups use CancellationToken.None, so a client abort does not stop them.
            var environment = NormalizeOptional(body.ExecutionEnvironmentId) is { } environmentId
                ? await environmentStore.ResolveAsync(actor.AccountId, environmentId, CancellationToken.None)
                : machineId is not null && await environmentStore.HasMachineAsync(actor.AccountId, machineId, CancellationToken.None)
                    ? (await environmentStore.ListForMachineAsync(actor.AccountId, machineId, CancellationToken.None)).FirstOrDefault()
                        ?? throw new InvalidOperationException("execution_environment_not_found")
                    : throw new InvalidOperationException("execution_environment_not_found");
            var workspace = store.EnsureWorkspaceRow(actor.AccountId, new BundledLocalDataStore.EnsureWorkspaceInput
            {
                ProjectId = projectId,
                ExecutionEnvironmentId = environment.Id,
                EnvironmentName = environment.Name,
                Cwd = body.Cwd,
                WorkspaceRoot = NormalizeOptional(body.TargetRootPath) ?? body.WorkspaceRoot,
            });
            // One timestamp serves both CreatedAt and UpdatedAt, so a new task shows no gap
            // between them.
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The id is "task_" plus 32 hex digits from the N format. The task starts queued,
            // cannot be cancelled, and takes the default title when the body's title is blank.
            var task = (await backgroundTaskStore.UpsertAsync(actor.AccountId, new BackgroundTaskSnapshot(
                Id: "task_" + Guid.NewGuid().ToString("N"),
                Kind: taskBody.TaskKind,
                SourceId: taskBody.SourceId,
                ParentTaskId: null,
                MachineId: environment.MachineId,
                ProjectId: projectId,
                WorkspaceId: workspace.Id,
                SessionId: null,
                State: "queued",
                Title: NormalizeOptional(taskBody.Title) ?? "Materialize workspace",
                Summary: workspace.Cwd,
                ProgressCurrent: null,
                ProgressTotal: null,
                ProgressUnit: null,
                DeepLink: $"/projects/{projectId}",
                CanCancel: false,
                WarningCode: null,
                ErrorCode: null,
                CreatedAt: now,
                StartedAt: null,
                UpdatedAt: now,
                FinishedAt: null,
                ProducerVersion: 0,
                ExecutionEnvironmentId: environment.Id), "server")).Task;
            // The workspace is read back after EnsureWorkspaceRow, so the response shows the
            // stored row. The payload is parsed from PayloadJson, with "{}" when it is null.
            return new
            {
                materialization = store.GetWorkspace(actor.AccountId, workspace.Id),
                task,
                payload = JsonSerializer.Deserialize<JsonElement>(taskBody.PayloadJson ?? "{}"),
            };
        }
    }
}
