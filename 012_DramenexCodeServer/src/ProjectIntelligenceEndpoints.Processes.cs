using System.Text;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Dramenex.Code.Server;

// Another version's process routes: they run on workflow instances, launch tokens and durable
// workflow records this build does not have, and no client calls them, so this file stays out of
// the build and MapRoutes maps no process routes.
internal static partial class ProjectIntelligenceEndpoints
{
    /// <summary>
    /// Eligible providers are evaluated at the current time in Unix milliseconds.
    /// </summary>
    private static async Task<IReadOnlyList<WorkflowVNextProviderAccountChoice>> ProcessProviders(
        HttpContext http,
        string accountId,
        CancellationToken ct) => await WorkflowVNextProviderAccountCatalog.ListEligibleAsync(
            accountId,
            http.RequestServices.GetRequiredService<BundledLocalDataStore>(),
            http.RequestServices.GetRequiredService<InstalledLlmProviderRegistry>(),
            http.RequestServices.GetRequiredService<IInstalledPackageDirectory>(),
            http.RequestServices.GetRequiredService<Dramenex.Extensions.Broker.IExtensionCapabilityBroker>(),
            http.RequestServices.GetRequiredService<IAppEntitlementStore>(),
            http.RequestServices.GetRequiredService<IProviderApplicationGrantStore>(),
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ct: ct);

    static partial void MapProcessRoutes(WebApplication app)
    {
        app.MapGet("/v1/projects/{projectId}/intelligence/process-options", async (
            HttpContext http,
            DeviceAuthService auth,
            string projectId,
            CancellationToken cancellationToken) =>
        {
            // Listing options needs only read permission; starting a process needs manage
            // permission.
            var (claims, error) = Authorize(http, auth, projectId, "projects.read");
            if (error is not null) return error;
            return Results.Json(new
            {
                ok = true,
                options = ProjectIntelligenceProcessCatalog.I.Select(x => new { x.Id, x.Label, x.Lane }),
                providers = await ProcessProviders(http, claims!.AccountId, cancellationToken),
            }, JsonOptions);
        });

        app.MapPost("/v1/projects/{projectId}/intelligence/processes", async (
            HttpContext http,
            DeviceAuthService auth,
            ProjectIntelligenceWorkflowService workflows,
            IDbContextFactory<CellDbContext> contextFactory,
            WorkflowRuntimeOptions workflowOptions,
            ProjectIntelligenceProcessStart request,
            string projectId,
            CancellationToken cancellationToken) =>
        {
            var (claims, error) = Authorize(http, auth, projectId, "projects.manage");
            if (error is not null) return error;
            var start = await workflows.StartAsync(claims!.AccountId, projectId, request, cancellationToken);
            // The launch token and the durable identity are returned only when a process actually
            // started and has an instance id.
            if (start.Code == ProjectIntelligenceProcessStatus.Started && start.InstanceId is not null)
            {
                // The token binds the instance, project and account under the workflow launch
                // secret.
                var t = ProjectIntelligenceLaunchToken.Create(workflowOptions.WorkflowJobLaunchTokenSecret!, start.InstanceId, projectId, claims.AccountId);
                await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
                // The instance row is expected to exist right after a successful start.
                // SingleAsync throws if it is missing or duplicated.
                var instance = await db.WorkflowInstances.AsNoTracking().SingleAsync(x => x.Tenant == start.InstanceId, cancellationToken);
                // The identity is built from the instance's template package id, version, content
                // hash and bindings hash as stored at start.
                var id = new ProjectIntelligenceDurableLaunchIdentity(instance.TemplatePackageId, instance.TemplatePackageVersion, instance.TemplateContentHash, instance.TemplateBindingsHash).Encode();
                return Results.Json(new ProjectIntelligenceProcessStartResponse(true, ProjectIntelligenceProcessStatus.Started, start.InstanceId, start.WorkItemId, t, id), JsonOptions);
            }
            // Missing project or work item maps to 404, an unavailable command or process to 503,
            // and every other status to 400.
            var status = start.Code is ProjectIntelligenceProcessStatus.ProjectNotFound or ProjectIntelligenceProcessStatus.WorkItemNotFound
                ? StatusCodes.Status404NotFound
                : start.Code is ProjectIntelligenceProcessStatus.CommandUnavailable or ProjectIntelligenceProcessStatus.ProcessUnavailable
                    ? StatusCodes.Status503ServiceUnavailable
                    : StatusCodes.Status400BadRequest;
            return Results.Json(new ProjectIntelligenceProcessStartResponse(start.Ok, start.Code), JsonOptions, statusCode: status);
        });

        app.MapGet("/v1/projects/{projectId}/intelligence/processes", async (
            HttpContext http,
            DeviceAuthService auth,
            IDbContextFactory<CellDbContext> contextFactory,
            WorkflowVNextStore workflows,
            ProjectIntelligenceStore intelligence,
            string projectId,
            CancellationToken cancellationToken) =>
        {
            var (claims, error) = Authorize(http, auth, projectId, "projects.read");
            if (error is not null) return error;
            await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
            var project = await db.Projects.AsNoTracking()
                .SingleOrDefaultAsync(x => x.AccountId == claims!.AccountId && x.Id == projectId, cancellationToken);
            if (project is null) return Results.Json(new { error = "project_not_found" }, JsonOptions, statusCode: 404);
            // The current instance id is read from the project's metadata, not from the workflow
            // store.
            var ids = ProjectIntelligenceDurableWorkflow.ReadIds(project.Metadata.RootElement.GetProperty("source.projectIntelligence"));
            var instance = ids.InstanceId is null ? null : await workflows.GetInstanceAsync(ids.InstanceId, cancellationToken);
            var work = instance?.WorkItemId is null ? null : await intelligence.GetWorkforceItemAsync(claims!.AccountId, project.Id, instance.WorkItemId, cancellationToken);
            // The receipt is the first entry in the work item's results whose instanceId equals
            // the current instance. It stays null when results are not an array or nothing
            // matches.
            var receipt = work?.Results is not { ValueKind: JsonValueKind.Array } arr ? default(JsonElement?) : arr.EnumerateArray().FirstOrDefault(x => x.TryGetProperty("instanceId", out var id) && id.GetString() == ids.InstanceId);
            // runId repeats instanceId.
            return Results.Json(new { ok = true, projectId = project.Id, currentProcess = ProjectIntelligenceDurableWorkflow.CurrentProcess(ids, instance is null ? null : new(instance.State, instance.Tenant, instance.WorkItemId, null), work is null ? null : new(work.CaptureState), receipt), state = instance?.State, instanceId = ids.InstanceId, runId = ids.InstanceId, workItemId = instance?.WorkItemId }, JsonOptions);
        });

        app.MapPost("/v1/projects/{projectId}/intelligence/processes/findings/{findingId}/undo", async (
            HttpContext http,
            DeviceAuthService auth,
            ProjectIntelligenceStore store,
            ProjectIntelligenceMaintenanceService maintenanceService,
            IDbContextFactory<CellDbContext> contextFactory,
            string projectId,
            string findingId,
            JsonElement body,
            CancellationToken cancellationToken) =>
        {
            var (claims, error) = Authorize(http, auth, projectId, "projects.manage");
            if (error is not null) return error;
            // An undo is recorded as finding feedback with the Undo action. Notes are optional and
            // the idempotency key is read from the body.
            var result = await maintenanceService.RecordFindingFeedbackAsync(
                claims!.AccountId,
                projectId,
                new ProjectIntelligenceMaintenanceFeedbackRequest(
                    findingId,
                    ProjectIntelligenceFindingFeedbackAction.Undo,
                    body.TryGetProperty("notes", out var notes) ? notes.GetString() : null,
                    body.GetProperty("idempotencyKey").GetString() ?? string.Empty),
                cancellationToken);
            if (result.Ok)
            {
                // The work item is looked up afterwards through the action saved under the same
                // idempotency key, with transient database failures retried. It is null when no
                // action matches.
                var workItemId = await contextFactory.WithTransientRetryAsync(async retryCancellationToken =>
                {
                    await using var db = await contextFactory.CreateDbContextAsync(retryCancellationToken);
                    return await db.Actions.AsNoTracking()
                        .Where(x => x.AccountId == claims.AccountId && x.IdempotencyKey == body.GetProperty("idempotencyKey").GetString())
                        .Select(x => x.TargetWorkItemId)
                        .SingleOrDefaultAsync(retryCancellationToken);
                }, cancellationToken);
                // Here a failed publish is not caught, so it surfaces as an error even though the
                // feedback was already saved.
                await http.RequestServices.GetRequiredService<ControlEventPublisher>().InvalidateAccountAsync(
                    claims.AccountId,
                    "project-intelligence",
                    new { projectId, findingId, workItemId, sequence = result.Feedback!.Sequence },
                    cancellationToken);
            }
            // Both revision and idempotency conflicts are 409. A stale resource maps to 400, the
            // same as the default.
            return Results.Json(result, JsonOptions, statusCode: result.Code switch
            {
                ProjectIntelligenceMaintenanceCodes.Saved => StatusCodes.Status200OK,
                ProjectIntelligenceMaintenanceCodes.RevisionConflict => StatusCodes.Status409Conflict,
                ProjectIntelligenceMaintenanceCodes.IdempotencyConflict => StatusCodes.Status409Conflict,
                ProjectIntelligenceMaintenanceCodes.StaleResource => StatusCodes.Status400BadRequest,
                _ => StatusCodes.Status400BadRequest,
            });
        });
    }
}
