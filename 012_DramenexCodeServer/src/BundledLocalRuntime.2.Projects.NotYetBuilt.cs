using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Extensions.Abstractions.Middleware;
using Microsoft.Extensions.Options;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    // Left out of the build (NotYetBuilt): routes of the first commit's map (BundledLocalRuntime.2.Projects), moved
    // here unchanged, whose handlers call what stands nowhere in this version (see README).
    private static void MapProjectAndSessionRoutesNotYetBuilt(
        WebApplication app,
        string homeDir,
        BundledLocalDataStore store,
        InstalledLlmProviderRegistry llmProviders,
        InstalledStorageProviderRegistry storageProviders,
        CellCoordinationStore coordinationStore,
        ExecutionEnvironmentStore environmentStore,
        ControlEventPublisher controlEvents)
    {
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
                var response = await projectService.CreateAsync(actor, new ProjectCreateRequest(body.Description, body.Project), ct);
                return Results.Json(
                    new ProjectCreateResponse(response.Project with { Device = null }),
                    RestJsonOptions.Default,
                    statusCode: StatusCodes.Status201Created);
            }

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

        app.MapGet("/v1/workspaces/{workspaceId}", (HttpContext context, DeviceAuthService deviceAuth, string workspaceId) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            if (!store.WorkspaceExists(actor.AccountId, workspaceId))
                return Results.NotFound();

            return Results.Ok(new
            {
                workspace = store.ListWorkspaces(actor.AccountId)
                    .First(workspace => string.Equals(workspace.Id, workspaceId, StringComparison.Ordinal)),
                projects = store.ListProjects(actor.AccountId, workspaceId),
            });
        });

        app.MapPost("/v1/projects/{projectId}/materializations", async (
            HttpContext context,
            DeviceAuthService deviceAuth,
            BackgroundTaskStore backgroundTaskStore,
            string projectId,
            MaterializeWorkspaceBody body) =>
        {
            var actor = RequireAccount(context, deviceAuth);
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
                return Results.Ok(await CreateMaterializationAsync(actor, backgroundTaskStore, body, taskBody));
            }
            catch (InvalidOperationException ex)
            {
                return Results.Problem(detail: ex.Message, statusCode: StatusCodes.Status404NotFound);
            }
        });

        app.MapGet("/v1/integrations/{id}/managed-runtime", async (HttpContext context, DeviceAuthService deviceAuth, ManagedCliProxyAccountService managedCliProxyAccounts, string id) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            var normalizedId = NormalizeRequired(id, nameof(id));
            var integration = store.GetIntegration(actor.AccountId, normalizedId);
            if (!IsManagedCliProxyIntegration(integration))
                throw DeviceAuthException.Validation("Integration is not a managed CLIProxyAPI runtime.", "managed_runtime_required");

            var observation = managedCliProxyAccounts.ObserveDbRuntime(normalizedId);
            var runtime = BuildManagedCliProxyRuntime(normalizedId, observation.HostRuntime, observation.GuestRuntime, observation.Contracts);
            return Results.Ok(new { ok = true, integration, runtime });
        });

        app.MapGet("/v1/llm/cliproxy/discovery", async (HttpContext context, DeviceAuthService deviceAuth, ManagedCliProxyAccountService managedCliProxyAccounts) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            var loaded = await managedCliProxyAccounts.LoadAsync(actor.AccountId, context.RequestAborted);
            string? error = null;
            try
            {
                var managementKey = loaded.RequiresDbDisabledReconcile
                    ? managedCliProxyAccounts.ArmancioIntegration?.ResolveManagementKey() ?? loaded.Integration.ApiKey
                    : loaded.Integration.ApiKey;
                await managedCliProxyAccounts.RefreshProxyAccountsAsync(managementKey, context.RequestAborted);
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            var providers = await managedCliProxyAccounts.BuildProvidersAsync(actor.AccountId, context.RequestAborted);
            return Results.Ok(new
            {
                ok = true,
                providers,
                error,
            });
        });

        app.MapPost("/v1/integrations/{id}/managed-runtime/restart", async (HttpContext context, DeviceAuthService deviceAuth, ManagedCliProxyAccountService managedCliProxyAccounts, string id) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            var normalizedId = NormalizeRequired(id, nameof(id));
            var integration = store.GetIntegration(actor.AccountId, normalizedId);
            if (!IsManagedCliProxyIntegration(integration))
                throw DeviceAuthException.Validation("Integration is not a managed CLIProxyAPI runtime.", "managed_runtime_required");

            var operation = await managedCliProxyAccounts.RestartStaticAsync(normalizedId, context.RequestAborted);
            store.MarkIntegrationPublishState(actor.AccountId, normalizedId, "restarted");
            var refreshed = store.GetIntegration(actor.AccountId, normalizedId) ?? integration;
            return Results.Ok(new { ok = true, operation, integration = refreshed, runtime = refreshed.ManagedRuntime });
        });

        app.MapPost("/v1/integrations/{id}/managed-runtime/update", async (HttpContext context, DeviceAuthService deviceAuth, ManagedCliProxyAccountService managedCliProxyAccounts, string id) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            var normalizedId = NormalizeRequired(id, nameof(id));
            var integration = store.GetIntegration(actor.AccountId, normalizedId);
            if (!IsManagedCliProxyIntegration(integration))
                throw DeviceAuthException.Validation("Integration is not a managed CLIProxyAPI runtime.", "managed_runtime_required");

            var operation = await managedCliProxyAccounts.UpdateStaticAsync(normalizedId, context.RequestAborted);
            store.MarkIntegrationPublishState(actor.AccountId, normalizedId, "updated");
            var refreshed = store.GetIntegration(actor.AccountId, normalizedId) ?? integration;
            return Results.Ok(new { ok = true, operation, integration = refreshed, runtime = refreshed.ManagedRuntime });
        });

        app.MapPost("/v1/kv", async (HttpContext context, DeviceAuthService deviceAuth) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            var body = await ReadOptionalJsonAsync<KvSetBody>(context.Request, context.RequestAborted) ?? new KvSetBody();
            return Results.Ok(store.SetKeyValue(
                actor.AccountId,
                body.Key ?? "",
                body.Value ?? "",
                body.Size ?? 0,
                body.SyncToLan == true));
        });

        app.MapGet("/v1/usage", async (HttpContext context, DeviceAuthService deviceAuth) =>
        {
            var actor = RequireAccount(context, deviceAuth);
            AdvanceEffectiveRequestClock(context);
            var analyticsRequest = ResolveAnalyticsRequest(context, actor, queryLimit: 5_000);
            var usage = (await analyticsDb.Events.QueryAsync(analyticsRequest, context.RequestAborted))
                .Where(record => record.EventKind == "usage.snapshot.observed")
                .GroupBy(record => JsonValueAt(record.PayloadJson, "$.sessionId") ?? record.EntityId, StringComparer.Ordinal)
                .Select(group =>
                {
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
    }
}
