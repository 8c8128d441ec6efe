using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Extensions.Abstractions.Middleware;
using Microsoft.Extensions.Options;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    // Left out of the build (NotYetBuilt): a route of the first commit's map (BundledLocalRuntime.2.Projects), moved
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
    }
}
