using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Auth;
using Microsoft.EntityFrameworkCore;
using static Dramenex.Code.Server.BundledLocalDataStore;

namespace Dramenex.Code.Server;

/// <summary>The project part of a create request: its title and first workspace.</summary>
internal sealed record ProjectCreateDraft(string? Title, CreateWorkspaceInput? Workspace);

internal sealed record ProjectCreateRequest(string? Description, ProjectCreateDraft? Project);

/// <summary>A created project; Device is the device that created it.</summary>
internal sealed record ProjectCreated(string Id, string Title, string? Description, string? InitialWorkspaceId, string? Device);

internal sealed record ProjectCreateResponse(ProjectCreated Project);

/// <summary>What a bootstrapped folder is known by.</summary>
internal sealed record ProjectBootstrapIdentity(string? FolderName);

/// <summary>The project part of a bootstrap request: the name to give it.</summary>
internal sealed record ProjectBootstrapDraft(string? Name);

internal sealed partial class ProjectIntelligenceProjectStateService
{
    /// <summary>
    /// Creates the project with its first workspace in the account's store. A blank title or a
    /// workspace without an execution environment is refused (400).
    /// </summary>
    public Task<ProjectCreateResponse> CreateAsync(AccountActor actor, ProjectCreateRequest request, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var title = request.Project?.Title?.Trim();
        if (string.IsNullOrEmpty(title))
            throw DeviceAuthException.Validation("title is required.", "title_required");
        object created;
        try
        {
            created = localData.CreateProject(actor.AccountId, title, request.Description, request.Project?.Workspace);
        }
        catch (InvalidOperationException exception)
        {
            throw DeviceAuthException.Validation(exception.Message, exception.Message);
        }

        var node = JsonSerializer.SerializeToNode(created, JsonOptions) as JsonObject ?? new JsonObject();
        return Task.FromResult(new ProjectCreateResponse(new ProjectCreated(
            node["id"]!.GetValue<string>(),
            node["title"]?.GetValue<string>() ?? title,
            node["description"]?.GetValue<string>(),
            node["initialWorkspaceId"]?.GetValue<string>(),
            actor.DeviceId)));
    }

    /// <summary>
    /// Binds a folder on a device to a project: the workspace at the canonical path on the device's execution
    /// environment (the one the workspace names, else the device's machine default) is reused with its project, or a
    /// new project named <paramref name="name"/> and its workspace are created. A blank path or a device without an
    /// environment of the account is refused (400).
    /// </summary>
    public async Task<JsonObject> BootstrapAsync(
        AccountActor actor,
        string deviceId,
        string? canonicalProjectPath,
        string name,
        ProjectBootstrapIdentity? identity,
        ProjectBootstrapDraft? project,
        CreateWorkspaceInput? workspace,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(canonicalProjectPath))
            throw DeviceAuthException.Validation("canonicalProjectPath is required.", "canonical_project_path_required");
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var environmentId = workspace?.ExecutionEnvironmentId?.Trim();
        var environment = string.IsNullOrEmpty(environmentId)
            ? await context.ExecutionEnvironments.AsNoTracking()
                .Where(row => row.AccountId == actor.AccountId
                    && context.MachineMemberships.Any(machine => machine.AccountId == actor.AccountId
                        && machine.Id == row.MachineId
                        && (machine.Id == deviceId || machine.PrincipalId == deviceId)))
                .OrderByDescending(row => row.IsDefault)
                .ThenBy(row => row.CreatedAt)
                .FirstOrDefaultAsync(cancellationToken)
            : await context.ExecutionEnvironments.AsNoTracking()
                .SingleOrDefaultAsync(row => row.AccountId == actor.AccountId && row.Id == environmentId, cancellationToken);
        if (environment is null)
            throw DeviceAuthException.Validation("The device has no execution environment of this account.", "execution_environment_required");

        var created = localData.BootstrapProject(actor.AccountId, new BootstrapProjectInput
        {
            ExecutionEnvironmentId = environment.Id,
            Cwd = canonicalProjectPath.Trim(),
            EnvironmentName = environment.Name,
            Model = workspace?.DefaultModel,
        });
        var node = JsonSerializer.SerializeToNode(created, JsonOptions) as JsonObject ?? new JsonObject();
        var title = name.Trim();
        if (node["reusedWorkspace"]?.GetValue<bool>() != true
            && title.Length > 0
            && !string.Equals(title, node["projectTitle"]?.GetValue<string>(), StringComparison.Ordinal)
            && localData.PatchProject(actor.AccountId, node["projectId"]!.GetValue<string>(), new PatchProjectInput { Title = title }) is not null)
        {
            node["projectTitle"] = title;
        }

        node["deviceId"] = deviceId;
        node["executionEnvironmentId"] = environment.Id;
        return node;
    }
}
