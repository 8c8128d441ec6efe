namespace Dramenex.Code.Server;

internal sealed partial class BundledLocalDataStore
{
    /// <summary>
    /// The execution environments a project runs in (GET /v1/projects/{projectId}/environments): one item per
    /// environment its workspaces name, with those workspaces, in the order the workspaces were created.
    /// </summary>
    public object ListProjectRuntimeEnvironments(string accountId, string projectId)
    {
        lock (_gate)
        {
            var db = Load();
            var items = db.Workspaces
                .Where(workspace =>
                    string.Equals(workspace.AccountId, accountId, StringComparison.Ordinal) &&
                    string.Equals(workspace.ProjectId, projectId, StringComparison.Ordinal))
                .OrderBy(workspace => workspace.CreatedAt)
                .GroupBy(workspace => workspace.ExecutionEnvironmentId, StringComparer.Ordinal)
                .Select(group => new
                {
                    executionEnvironmentId = group.Key,
                    workspaces = group.Select(workspace => ToWorkspaceDto(db, workspace)).ToArray(),
                })
                .ToArray();
            return new { items };
        }
    }
}
