/*
 * Starts a guided project process run for a caller, or returns the run an earlier start with the
 * same operation id created, with one start at a time per service instance. StartCoreAsync checks
 * permissions and the client application, validates the request, then loads the caller's active
 * session and its ready workspace. It then goes from definition to draft, published version,
 * instance and run, reusing each record it finds for the derived slug and creating it otherwise.
 * After each step it compares the stored template identity, graph, permissions and bindings with
 * what this request would produce, and throws a coded InvalidOperationException on any difference.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Exposes the string given to the constructor both as the exception message and as Code.
/// </summary>
internal sealed class WorkbenchSessionGrantGuardException : InvalidOperationException
{
    public WorkbenchSessionGrantGuardException(string code) : base(code) => Code = code;
    public string Code { get; }
}

/// <summary>
/// OperationId is the idempotency key hashed into the definition slug, and Mode picks the template,
/// which must be onboarding or review.
/// </summary>
internal sealed record ProjectIntelligenceProcessStart(string Mode, string SessionId, string ProviderAccountId, string Model, string OperationId);

/// <summary>
/// Project Intelligence Processes run on the WorkflowVNext store from fixed templates; only an explicit process start
/// request creates a run.
/// </summary>
internal sealed class ProjectIntelligenceWorkflowService
{
    private readonly IDbContextFactory<CellDbContext> _contextFactory;
    private readonly WorkflowVNextStore _workflows;
    /// <summary>
    /// A single permit makes the lookup-then-create sequence below run one call at a time within
    /// this instance, so two overlapping starts cannot both find no record and both create one.
    /// </summary>
    private readonly SemaphoreSlim _admission = new(1, 1);

    public ProjectIntelligenceWorkflowService(IDbContextFactory<CellDbContext> contextFactory, WorkflowVNextStore flows)
    { _contextFactory = contextFactory; _workflows = flows; }

    internal async Task<WorkflowVNextRunRecord> StartAsync(AuthorizedAccountContext actor, string projectId, ProjectIntelligenceProcessStart request, CancellationToken ct)
    {
        // If the wait is cancelled, it throws before the try is entered, so Release is not called
        // for a permit that was never taken.
        await _admission.WaitAsync(ct);
        try { return await StartCoreAsync(actor, projectId, request, ct); }
        finally { _admission.Release(); }
    }

    private async Task<WorkflowVNextRunRecord> StartCoreAsync(AuthorizedAccountContext actor, string projectId, ProjectIntelligenceProcessStart request, CancellationToken ct)
    {
        actor.Demand("projects.manage"); actor.Demand("workflows.run");
        actor.DemandResource(AuthorizationResource.ForProject(actor.AccountId, projectId));
        // Only the Dramenex Code client application may start these processes, even with the
        // permissions above.
        if (!actor.IsClient || actor.ApplicationId != "app.dramenex-code") throw new AccountAuthorizationException("code_principal_required", "Start project processes in Dramenex Code.");
        // SessionId is not checked here; a value that matches no row fails at the session lookup
        // below.
        if (string.IsNullOrWhiteSpace(request.Mode) || request.Mode is not ("onboarding" or "review") ||
            string.IsNullOrWhiteSpace(request.OperationId) || request.OperationId.Length > 120 ||
            string.IsNullOrWhiteSpace(request.Model) || request.Model.Length > 200 || string.IsNullOrWhiteSpace(request.ProviderAccountId))
            throw new ArgumentException("invalid_process_request");
        await using var context = await _contextFactory.CreateDbContextAsync(ct);
        // The session must belong to this account and project, be active and not archived;
        // SingleOrDefault also throws if more than one row matches.
        var session = await context.Sessions.AsNoTracking().SingleOrDefaultAsync(row => row.Id == request.SessionId && row.AccountId == actor.AccountId && row.ProjectId == projectId && row.Active && !row.Archived, ct)
            ?? throw new InvalidOperationException("active_project_session_required");
        var workspace = await _workflows.RequireWorkspaceAsync(actor.AccountId, session.WorkspaceId ?? "", ct);
        if (workspace.ProjectId != projectId || workspace.State != "ready" || workspace.ExecutionEnvironmentId != session.ExecutionEnvironmentId) throw new InvalidOperationException("process_workspace_scope_mismatch");
        // SHA-256 yields 32 bytes, or 64 hex characters, and the first 32 are kept, so every
        // operation id maps to a 43-character slug made of the 11-character prefix plus 32 hex
        // digits.
        var slug = "pi-process-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(request.OperationId))).Substring(0, 32);
        var graph = ProjectIntelligenceWorkflowTemplates.Build(request.Mode, actor.AccountId, actor.PrincipalId, request.ProviderAccountId, request.Model, request.SessionId);
        var existing = await context.WorkflowVNextDefinitions.AsNoTracking().SingleOrDefaultAsync(row => row.AccountId == actor.AccountId && row.WorkspaceId == workspace.Id && row.Slug == slug, ct);
        var definition = existing is null ? await _workflows.CreateDefinitionAsync(actor.AccountId, workspace.Id, slug, graph["name"]!.GetValue<string>(), "Guided project understanding with explicit evidence, review and resumable user input.", graph, "pi-guided-v1:" + request.Mode, ct) : await _workflows.GetDefinitionAsync(actor.AccountId, existing.Id, ct);
        // Reusing an operation id with the other mode finds the definition created for the first
        // mode, and its template id fails this check.
        if (definition.TemplateId != "pi-guided-v1:" + request.Mode) throw new InvalidOperationException("process_template_identity_mismatch");
        var draft = await _workflows.GetDraftAsync(actor.AccountId, definition.Id, ct);
        // The stored draft must equal the graph rebuilt from this request; a difference means the
        // same operation id came with different inputs.
        if (!JsonNode.DeepEquals(JsonNode.Parse(draft.Graph.GetRawText()), graph)) throw new InvalidOperationException("idempotency_key_reused");
        // Only the highest VersionNumber is considered, and a new version is published from the
        // draft's etag only when none exists yet.
        var publishedVersion = await context.WorkflowVNextPublishedVersions.AsNoTracking().Where(row => row.AccountId == actor.AccountId && row.DefinitionId == definition.Id).OrderByDescending(row => row.VersionNumber).FirstOrDefaultAsync(ct);
        // One name/scope object, as WorkflowVNextAgents.ReadPermissions reads a grant, the shape
        // compared against a stored version.
        var permissions = JsonNode.Parse(JsonSerializer.Serialize(new[] { new { name = "project.intelligence", scope = projectId } }))!;
        var version = publishedVersion is null ? await _workflows.PublishSupportedVersionAsync(actor.AccountId, definition.Id, draft.Etag, null, permissions, ct) : await _workflows.GetVersionAsync(actor.AccountId, publishedVersion.Id, ct);
        // A stored version with no permissions parses to null, which never equals the permissions
        // array, so it is rejected along with any version that has a runtime set.
        if (!JsonNode.DeepEquals(JsonNode.Parse(version.Graph.GetRawText()), graph) || version.Runtime is not null || !JsonNode.DeepEquals(version.Permissions is { } representation ? JsonNode.Parse(representation.GetRawText()) : null, permissions)) throw new InvalidOperationException("process_template_version_mismatch");
        var instanceRow = await context.WorkflowVNextInstances.AsNoTracking().SingleOrDefaultAsync(row => row.AccountId == actor.AccountId && row.DefinitionId == definition.Id, ct);
        // One instance is kept per definition, bound to the version above with a manual trigger.
        var instance = instanceRow is null ? await _workflows.CreateInstanceAsync(actor.AccountId, definition.Id, version.Id, slug, new JsonObject { ["kind"] = "manual" }, projectId: null, workspaceId: null, ownershipMode: "configured", sourceInstallation: null, token: ct, existingOperationId: "bind", authorizingApplicationId: actor.ApplicationId, authorizingPrincipalId: actor.PrincipalId) : await _workflows.GetInstanceAsync(actor.AccountId, instanceRow.Id, ct);
        if (instance.VersionId != version.Id || instance.DefinitionId != definition.Id || instance.Owner.ProjectId != projectId || instance.Owner.WorkspaceId != workspace.Id || instance.Trigger.GetProperty("kind").GetString() != "manual") throw new InvalidOperationException("process_template_instance_mismatch");
        // The earliest run by CreatedAt is returned, so repeated starts with the same operation id
        // return that first run instead of a new one.
        var runRow = await context.WorkflowVNextRuns.AsNoTracking().Where(row => row.AccountId == actor.AccountId && row.InstanceId == instance.Id).OrderBy(row => row.CreatedAt).FirstOrDefaultAsync(ct);
        return runRow is null ? await _workflows.CreateRunAsync(actor.AccountId, instance.Id, null, "project-intelligence:" + request.Mode, ct) : await _workflows.GetRunAsync(actor.AccountId, runRow.Id, ct);
    }
}
