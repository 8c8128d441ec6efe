using Dramenex.Cell.Db.Snapshot;

namespace Dramenex.Code.Server;

/// <summary>Store members the first commit's project, workspace and kv routes (BundledLocalRuntime.ProjectAndSessionRoutes) call.</summary>
internal sealed partial class BundledLocalDataStore
{
    public bool WorkspaceExists(string accountId, string workspaceId) =>
        !string.IsNullOrWhiteSpace(workspaceId) && GetWorkspace(accountId, workspaceId) is not null;

    /// <summary>The account's projects that hold the workspace.</summary>
    public IReadOnlyList<object> ListProjects(string accountId, string workspaceId)
    {
        lock (_gate)
        {
            var data = Load();
            var projectIds = data.Workspaces
                .Where(w => string.Equals(w.AccountId, accountId, StringComparison.Ordinal) && string.Equals(w.Id, workspaceId, StringComparison.Ordinal))
                .Select(w => w.ProjectId)
                .ToHashSet(StringComparer.Ordinal);
            var counts = CountSessionsByProject(data, accountId);
            return data.Projects
                .Where(p => string.Equals(p.AccountId, accountId, StringComparison.Ordinal) && projectIds.Contains(p.Id) && !IsMachineSystemProject(p))
                .Select(p => ToProjectDto(p, counts.GetValueOrDefault(p.Id)))
                .ToArray();
        }
    }

    public object CreateProject(string accountId, BundledLocalRuntime.CreateProjectBody body) =>
        CreateProject(accountId, body.Title ?? body.Project?.Title ?? "", body.Description, body.Workspace ?? body.Project?.Workspace);

    /// <summary>
    /// Writes one key without a version check (a new key starts at version 0, each write adds one).
    /// Internal keys are refused; size is the value's size the client counted, used when it sent none.
    /// </summary>
    public object SetKeyValue(string accountId, string key, string value, long size, bool syncToLan)
    {
        if (string.IsNullOrWhiteSpace(key))
            return new { ok = false, error = "key_required" };
        if (key.StartsWith(InternalKvPrefix, StringComparison.Ordinal))
            return new { ok = false, error = "reserved_key" };
        lock (_gate)
        {
            var db = Load();
            var row = db.KvEntries.FirstOrDefault(entry => string.Equals(entry.AccountId, accountId, StringComparison.Ordinal) && string.Equals(entry.Key, key, StringComparison.Ordinal));
            if (row is null)
            {
                row = new CellKvRow { AccountId = accountId, Key = key, Version = -1 };
                db.KvEntries.Add(row);
            }
            row.Value = value;
            row.Version++;
            Save(db);
            NotifyEntityChanged(accountId, "kv", key);
            return new { ok = true, key, version = row.Version, size = size > 0 ? size : System.Text.Encoding.UTF8.GetByteCount(value), syncToLan };
        }
    }
}
