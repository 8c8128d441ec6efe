using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Auth;
using static Dramenex.Code.Server.BundledLocalDataStore;

namespace Dramenex.Code.Server;

/// <summary>The project part of a create request: its title and first workspace.</summary>
internal sealed record ProjectCreateDraft(string? Title, CreateWorkspaceInput? Workspace);

internal sealed record ProjectCreateRequest(string? Description, ProjectCreateDraft? Project);

/// <summary>A created project; Device is the device that created it.</summary>
internal sealed record ProjectCreated(string Id, string Title, string? Description, string? InitialWorkspaceId, string? Device);

internal sealed record ProjectCreateResponse(ProjectCreated Project);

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
}
