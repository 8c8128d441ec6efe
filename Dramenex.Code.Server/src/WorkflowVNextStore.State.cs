using System.Text.Json.Nodes;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// The instance's state namespace, as the state nodes of a run use it. Every call is made by the
/// run's live execution owner on behalf of the run's own instance; a lost lease or another instance
/// is refused. Values are stored as JSON text.
/// </summary>
internal sealed partial class WorkflowVNextStore
{
    // The same quotas as the legacy workflow state: 256 keys of at most 4,000 characters of JSON.
    private const int MaxStateKeys = 256;
    private const int MaxStateValueBytes = 4_000;

    /// <summary>
    /// Creates the instance's one namespace, or returns it unchanged when it already holds this
    /// schema version; another schema version replaces the schema.
    /// </summary>
    public async Task<CellWorkflowVNextStateNamespace> InitializeOwnedStateNamespaceAsync(string accountId, string runId, string executionOwner, string instanceId, int schemaVersion, JsonObject schema, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var run = await RequireOwnedInstanceRunAsync(db, accountId, runId, executionOwner, instanceId, cancellationToken);
        var existing = await db.WorkflowVNextStateNamespaces
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.InstanceId == instanceId, cancellationToken);
        if (existing is not null && existing.SchemaVersion == schemaVersion) return existing;
        var now = Now();
        if (existing is null)
        {
            existing = new CellWorkflowVNextStateNamespace
            {
                Id = NewId("wvns_"),
                AccountId = accountId,
                InstanceId = instanceId,
                WorkspaceId = run.WorkspaceId,
                WorkflowKey = instanceId,
                Status = "active",
                CreatedAt = now.ToString(System.Globalization.CultureInfo.InvariantCulture),
            };
            db.WorkflowVNextStateNamespaces.Add(existing);
        }
        else
        {
            existing.MigratedAt = now;
        }
        existing.SchemaVersion = schemaVersion;
        existing.WorkflowVersion = schemaVersion;
        existing.SchemaJson = schema.ToJsonString();
        existing.UpdatedAt = now.ToString(System.Globalization.CultureInfo.InvariantCulture);
        await db.SaveChangesAsync(cancellationToken);
        return existing;
    }

    /// <summary>The stored JSON of the key, or null when the namespace or key is absent.</summary>
    public async Task<string?> GetOwnedStateItemAsync(string accountId, string runId, string executionOwner, string instanceId, string key, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        await RequireOwnedInstanceRunAsync(db, accountId, runId, executionOwner, instanceId, cancellationToken);
        return await db.WorkflowVNextStateItems.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.Key == key && row.Namespace!.InstanceId == instanceId)
            .Select(row => row.ValueJson)
            .SingleOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Writes the key and returns the stored JSON. The namespace must be initialized first; an
    /// update requires the key to exist already, a write creates or replaces it.
    /// </summary>
    public async Task<string> PutOwnedStateItemAsync(string accountId, string runId, string executionOwner, string instanceId, string key, JsonNode? value, CancellationToken cancellationToken, bool update = false)
    {
        var json = value?.ToJsonString() ?? "null";
        if (json.Length > MaxStateValueBytes) throw new InvalidOperationException("state_value_too_large");
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        await RequireOwnedInstanceRunAsync(db, accountId, runId, executionOwner, instanceId, cancellationToken);
        var ns = await db.WorkflowVNextStateNamespaces
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.InstanceId == instanceId, cancellationToken)
            ?? throw new InvalidOperationException("state_not_initialized");
        var item = await db.WorkflowVNextStateItems
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.NamespaceId == ns.Id && row.Key == key, cancellationToken);
        var now = Now();
        if (item is null)
        {
            if (update) throw new InvalidOperationException("state_key_not_found");
            if (await db.WorkflowVNextStateItems.CountAsync(row => row.AccountId == accountId && row.NamespaceId == ns.Id, cancellationToken) >= MaxStateKeys)
                throw new InvalidOperationException("state_quota_exceeded");
            item = new CellWorkflowVNextStateItem { Id = NewId("wvsi_"), AccountId = accountId, NamespaceId = ns.Id, Key = key, Version = 0 };
            db.WorkflowVNextStateItems.Add(item);
        }
        item.ValueJson = json;
        item.Version++;
        item.UpdatedAt = now;
        ns.CurrentLogicalRevision++;
        ns.UpdatedAt = now.ToString(System.Globalization.CultureInfo.InvariantCulture);
        await db.SaveChangesAsync(cancellationToken);
        return item.ValueJson;
    }

    private async Task<CellWorkflowVNextRun> RequireOwnedInstanceRunAsync(CellDbContext db, string accountId, string runId, string executionOwner, string instanceId, CancellationToken cancellationToken)
    {
        var run = await LiveOwnedRunAsync(db, accountId, runId, executionOwner, cancellationToken)
            ?? throw new WorkflowVNextConflictException("workflow_execution_owner_lost", null);
        if (!string.Equals(run.InstanceId, instanceId, StringComparison.Ordinal))
            throw new InvalidOperationException("state_instance_mismatch");
        return run;
    }
}
