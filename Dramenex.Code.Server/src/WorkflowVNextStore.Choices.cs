using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>A workspace a workflow may be authored in.</summary>
internal sealed record WorkflowVNextWorkspaceChoice(string Id, string ProjectId, string Title, string State);

/// <summary>An active instance of another definition that a sub-workflow node may call, with the version it runs.</summary>
internal sealed record WorkflowVNextSubworkflowChoice(string InstanceId, string Slug, string DefinitionId, string VersionId, string Name);

/// <summary>
/// The choices the authoring routes list: workspaces, execution targets and sub-workflows, each
/// read from the account's own rows.
/// </summary>
internal sealed partial class WorkflowVNextStore
{
    public async Task<IReadOnlyList<WorkflowVNextWorkspaceChoice>> ListWorkspaceChoicesAsync(string accountId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        return await db.Workspaces.AsNoTracking()
            .Where(row => row.AccountId == accountId)
            .OrderBy(row => row.Title).ThenBy(row => row.Id)
            .Select(row => new WorkflowVNextWorkspaceChoice(row.Id, row.ProjectId, row.Title, row.State))
            .ToListAsync(cancellationToken);
    }

    /// <summary>The account's execution environments; a running one counts as online.</summary>
    public async Task<IReadOnlyList<WorkflowVNextExecutionTargetChoice>> ListExecutionTargetChoicesAsync(string accountId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        return await db.ExecutionEnvironments.AsNoTracking()
            .Where(row => row.AccountId == accountId)
            .OrderByDescending(row => row.IsDefault).ThenBy(row => row.Name)
            .Select(row => new WorkflowVNextExecutionTargetChoice(row.Id, row.Name, row.Kind, row.LifecycleState, row.LifecycleState == "running"))
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Active instances of the other active definitions in the definition's workspace; a
    /// definition never lists itself, so a node cannot call its own workflow.
    /// </summary>
    public async Task<IReadOnlyList<WorkflowVNextSubworkflowChoice>> ListSubworkflowsAsync(string accountId, string definitionId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var definition = await db.WorkflowVNextDefinitions.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == definitionId && row.LifecycleStatus != "deleted", cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();
        return await db.WorkflowVNextInstances.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.WorkspaceId == definition.WorkspaceId && row.LifecycleStatus == "active" && row.DefinitionId != definitionId)
            .Join(db.WorkflowVNextDefinitions.Where(row => row.AccountId == accountId && row.LifecycleStatus == "active"),
                instance => instance.DefinitionId, owner => owner.Id,
                (instance, owner) => new { instance.Id, instance.Slug, instance.DefinitionId, instance.VersionId, owner.Name })
            .OrderBy(row => row.Name).ThenBy(row => row.Slug)
            .Select(row => new WorkflowVNextSubworkflowChoice(row.Id, row.Slug, row.DefinitionId, row.VersionId, row.Name))
            .ToListAsync(cancellationToken);
    }
}
