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

// The process routes, on this build's WorkflowVNext runs (ProjectIntelligenceWorkflowService) and
// the review undo of ProjectIntelligenceEndpoints.Review.cs.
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

    /// <summary>
    /// Requires the projects.manage scope, the dramenex-code client principal, at least one
    /// provider with capabilities, and an active, non-archived session whose workspace resolves
    /// locally. The run starts only after all of these checks pass.
    /// </summary>
    internal static async Task<IResult> StartProcessAsync(HttpContext http, DeviceAuthService auth, ProjectIntelligenceWorkflowService service, IDbContextFactory<CellDbContext> factory, WorkflowRuntimeOptions options, ProjectIntelligenceProcessStart body, string projectId, CancellationToken ct)
    {
        var (actor, failure) = Authorize(http, auth, projectId, "projects.manage");
        if (failure is not null) return failure;
        if (!actor.IsClient || actor.ApplicationId != "app.dramenex-code")
            return Results.Json(new { error = "code_principal_required" }, statusCode: 403);

        IReadOnlyList<WorkflowVNextProviderAccountChoice> providers;
        providers = await ProcessProviders(http, actor.AccountId, ct).ConfigureAwait(false);
        // A provider whose Capabilities is null or empty does not count, so an empty provider list
        // is rejected with 400.
        if (!providers.Any(p => p.Capabilities?.Any() == true))
            return Results.Json(new { error = "authorized_workflow_model_required" }, statusCode: 400);

        try
        {
            await using var db = await factory.CreateDbContextAsync(ct).ConfigureAwait(false);
            // If more than one session row matches, SingleOrDefaultAsync throws
            // InvalidOperationException, and the catch below turns that into a 400.
            var sessionId = await db.Sessions.AsNoTracking()
                .Where(row => row.AccountId == actor.AccountId && row.ProjectId == projectId && row.Id == body.SessionId && row.Active && !row.Archived)
                .Select(row => row.WorkspaceId)
                .SingleOrDefaultAsync(ct).ConfigureAwait(false);
            // When no session matches, the resolver receives an empty string and decides whether
            // the scope is acceptable.
            var scoped = await ProjectIntelligenceWorkspaceScopeResolver.ResolveLocalWorkspaceAsync(
                factory, options.HomeDir, actor.AccountId, projectId, sessionId ?? "", ct).ConfigureAwait(false);
            if (scoped?.Ok != true)
                return Results.Json(new { error = scoped?.Code ?? "active_project_session_required" }, statusCode: 400);
            var result = await service.StartAsync(actor, projectId, body, ct).ConfigureAwait(false);
            return Results.Json(result, JsonOptions);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            // Only "idempotency_key_reused" maps to 409. Every other ArgumentException or
            // InvalidOperationException becomes a 400 that carries its message.
            return Results.Json(new { error = exception.Message }, statusCode: exception.Message == "idempotency_key_reused" ? 409 : 400);
        }
    }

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

        app.MapPost("/v1/projects/{projectId}/intelligence/processes", StartProcessAsync);

        app.MapGet("/v1/projects/{projectId}/intelligence/processes", async (
            HttpContext http,
            DeviceAuthService auth,
            IDbContextFactory<CellDbContext> contextFactory,
            string projectId,
            CancellationToken cancellationToken) =>
        {
            var (claims, error) = Authorize(http, auth, projectId, "projects.read");
            if (error is not null) return error;
            await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
            if (!await db.Projects.AsNoTracking().AnyAsync(x => x.AccountId == claims!.AccountId && x.Id == projectId, cancellationToken))
                return Results.Json(new { error = "project_not_found" }, JsonOptions, statusCode: 404);
            // ProjectIntelligenceWorkflowService starts each process as a run caused by
            // "project-intelligence:<mode>"; the newest run is the current process.
            var runs = await db.WorkflowVNextRuns.AsNoTracking()
                .Where(x => x.AccountId == claims!.AccountId && x.ProjectId == projectId && x.Cause != null && x.Cause.StartsWith("project-intelligence:"))
                .OrderByDescending(x => x.CreatedAt).Take(50)
                .Select(x => new { runId = x.Id, instanceId = x.InstanceId, mode = x.Cause!.Substring("project-intelligence:".Length), state = x.State, createdAt = x.CreatedAt, finishedAt = x.FinishedAt })
                .ToListAsync(cancellationToken);
            return Results.Json(new { ok = true, projectId, currentProcess = runs.FirstOrDefault(), processes = runs }, JsonOptions);
        });

        app.MapPost("/v1/projects/{projectId}/intelligence/processes/findings/{findingId}/undo", (
            HttpContext http,
            DeviceAuthService auth,
            ProjectIntelligenceStore store,
            ProjectIntelligenceMaintenanceService maintenanceService,
            IDbContextFactory<CellDbContext> contextFactory,
            string projectId,
            string findingId,
            JsonElement body,
            CancellationToken cancellationToken) =>
            ArchiveFindingAsync(http, auth, projectId, findingId, body, store, contextFactory, maintenanceService, cancellationToken));
    }
}
