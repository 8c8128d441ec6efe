using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Resolves a workspace to its folder on this host and the Project Intelligence scope it stands
/// for. Only a ready workspace of a host environment whose machine is this host resolves; a
/// workspace of another machine reports workspace_not_local.
/// </summary>
internal static class ProjectIntelligenceWorkspaceScopeResolver
{
    /// <summary>
    /// Null when the ids are blank or name no workspace of the account's project.
    /// </summary>
    internal static async Task<ProjectIntelligenceWorkspaceScopeResult?> ResolveLocalWorkspaceAsync(
        IDbContextFactory<CellDbContext> factory,
        string homeDirectory,
        string accountId,
        string projectId,
        string workspaceId,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(projectId) || string.IsNullOrWhiteSpace(workspaceId))
            return null;
        await using var context = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var workspace = await context.Workspaces.AsNoTracking().SingleOrDefaultAsync(
            row => row.AccountId == accountId && row.ProjectId == projectId && row.Id == workspaceId, cancellationToken).ConfigureAwait(false);
        if (workspace is null) return null;
        if (workspace.State != "ready") return new("workspace_not_ready");
        var environment = await context.ExecutionEnvironments.AsNoTracking().SingleOrDefaultAsync(
            row => row.AccountId == accountId && row.Id == workspace.ExecutionEnvironmentId, cancellationToken).ConfigureAwait(false);
        if (environment is null || environment.Kind != "host" || string.IsNullOrWhiteSpace(environment.MachineId))
            return new("workspace_not_local");
        var machine = await context.MachineMemberships.AsNoTracking().SingleOrDefaultAsync(
            row => row.AccountId == accountId && row.Id == environment.MachineId, cancellationToken).ConfigureAwait(false);
        if (machine is null || !await MatchesLocalHostAsync(homeDirectory, machine, cancellationToken).ConfigureAwait(false))
            return new("workspace_not_local");
        return Resolve(workspace, environment, machine, trustedLocalMachine: true);
    }

    /// <summary>A machine is this host when it carries this home's host instance id.</summary>
    internal static async Task<bool> MatchesLocalHostAsync(string homeDirectory, CellMachineMembership machine, CancellationToken cancellationToken) =>
        HostInstanceIdentity.IsValid(machine.HostInstanceId)
        && string.Equals(machine.HostInstanceId, await HostInstanceIdentity.GetOrCreateAsync(homeDirectory, cancellationToken).ConfigureAwait(false), StringComparison.Ordinal);

    /// <summary>
    /// The workspace folder, the repository around it (the nearest folder holding .git, else the
    /// workspace folder) and its checked-out branch, which stays null when HEAD names no branch.
    /// </summary>
    internal static ProjectIntelligenceWorkspaceScopeResult Resolve(
        CellWorkspace workspace, CellExecutionEnvironment environment, CellMachineMembership machine, bool trustedLocalMachine)
    {
        if (!trustedLocalMachine || workspace.ExecutionEnvironmentId != environment.Id || environment.MachineId != machine.Id)
            return new("workspace_not_local");
        if (string.IsNullOrWhiteSpace(workspace.Cwd) || !Path.IsPathFullyQualified(workspace.Cwd))
            return new("workspace_root_unavailable");
        var root = Path.GetFullPath(workspace.Cwd);
        if (!Directory.Exists(root)) return new("workspace_root_unavailable");
        var repository = root;
        for (var folder = new DirectoryInfo(root); folder is not null; folder = folder.Parent)
        {
            if (Directory.Exists(Path.Combine(folder.FullName, ".git")) || File.Exists(Path.Combine(folder.FullName, ".git")))
            {
                repository = folder.FullName;
                break;
            }
        }
        var branch = ReadBranch(repository);
        var scope = new ProjectIntelligenceScope(workspace.AccountId, workspace.ProjectId, Branch: branch) { WorkspaceId = workspace.Id };
        return new("accepted", new ProjectIntelligenceResolvedWorkspace(workspace.Id, root, repository, branch, scope));
    }

    private static string? ReadBranch(string repository)
    {
        var headPath = Path.Combine(repository, ".git", "HEAD");
        if (!File.Exists(headPath)) return null;
        const string prefix = "ref: refs/heads/";
        var head = File.ReadAllText(headPath).Trim();
        return head.StartsWith(prefix, StringComparison.Ordinal) && head.Length > prefix.Length ? head[prefix.Length..] : null;
    }
}
