using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;
using Microsoft.EntityFrameworkCore;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Dramenex.Code.Server;

/// <summary>
/// Code returns the same string that was passed in as the exception message, which is also used for
/// errors other than quota limits.
/// </summary>
internal sealed class WorkflowStateQuotaException(string code) : InvalidOperationException(code) { public string Code => code; }

internal sealed class WorkflowStateStore(IDbContextFactory<CellDbContext> contextFactory)
{
    /// <summary>
    /// Only adding a new key is counted against this, so overwriting a key in a namespace that
    /// already holds 256 keys still works.
    /// </summary>
    public const int MaxKeys = 256;
    /// <summary>
    /// Compared with the character length of the raw JSON text.
    /// </summary>
    public const int MaxValueBytes = 4_000;
    /// <summary>
    /// Calling this again with the same version returns the stored row unchanged, and the new
    /// schema is not written.
    /// </summary>
    public async Task<CellWorkflowStateNamespace> InitializeAsync(string accountId, string workspaceId, string workflowId, int schemaVersion, JsonElement schema, CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        // Version 0 is stored as 1, so the lookup uses the stored version too.
        var existing = await context.WorkflowStateNamespaces.SingleOrDefaultAsync(row => row.AccountId == accountId && row.WorkspaceId == workspaceId && row.WorkflowId == workflowId && row.SchemaVersion == Math.Max(1, schemaVersion), cancellationToken);
        if (existing is not null) return existing;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Ids are the wfstn_ prefix plus a 32-character hex GUID, and MigratedAt is in Unix
        // milliseconds.
        var created = new CellWorkflowStateNamespace { Id = $"wfstn_{Guid.NewGuid():N}", AccountId = accountId, WorkspaceId = workspaceId, WorkflowId = workflowId, SchemaVersion = Math.Max(1, schemaVersion), SchemaJson = schema.GetRawText(), MigratedAt = now };
        context.WorkflowStateNamespaces.Add(created);
        await context.SaveChangesAsync(cancellationToken);
        return created;
    }
    public async Task<JsonElement> PutAsync(string accountId, string workspaceId, string workflowId, string key, JsonElement value, CancellationToken cancellationToken = default)
    {
        // The secret check runs before the size check, so a large value with a flagged word fails
        // as secret_in_state.
        RejectSecret(value); var json = value.GetRawText(); if (json.Length > MaxValueBytes) throw new WorkflowStateQuotaException("state_value_too_large");
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var ns = await RequireNamespaceAsync(context, accountId, workspaceId, workflowId, cancellationToken);
        // Items are scoped to the current namespace, so keys written under an older schema version
        // are not found here.
        var item = await context.WorkflowStateItems.SingleOrDefaultAsync(row => row.AccountId == accountId && row.NamespaceId == ns.Id && row.Key == key, cancellationToken);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (item is null)
        {
            var count = await context.WorkflowStateItems.CountAsync(row => row.AccountId == accountId && row.NamespaceId == ns.Id, cancellationToken);
            if (count >= MaxKeys) throw new WorkflowStateQuotaException("state_quota_exceeded");
            item = new CellWorkflowStateItem { AccountId = accountId, NamespaceId = ns.Id, Key = key, ValueJson = json, Version = 1, UpdatedAt = now };
            context.WorkflowStateItems.Add(item);
        }
        else { item.ValueJson = json; item.Version += 1; item.UpdatedAt = now; }
        await context.SaveChangesAsync(cancellationToken);
        // The stored text is parsed again and cloned, so the returned element stays valid after
        // the JsonDocument is released.
        return JsonDocument.Parse(item.ValueJson).RootElement.Clone();
    }
    public async Task<JsonElement?> GetAsync(string accountId, string workspaceId, string workflowId, string key, CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        // A missing namespace gives null here instead of the state_not_initialized error that
        // PutAsync raises.
        var ns = await context.WorkflowStateNamespaces.AsNoTracking().Where(row => row.AccountId == accountId && row.WorkspaceId == workspaceId && row.WorkflowId == workflowId).OrderByDescending(row => row.SchemaVersion).FirstOrDefaultAsync(cancellationToken);
        if (ns is null) return null;
        var item = await context.WorkflowStateItems.AsNoTracking().SingleOrDefaultAsync(row => row.AccountId == accountId && row.NamespaceId == ns.Id && row.Key == key, cancellationToken);
        return item is null ? null : JsonDocument.Parse(item.ValueJson).RootElement.Clone();
    }
    public async Task<JsonObject> QueryAsync(string accountId, string workspaceId, string workflowId, CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var ns = await context.WorkflowStateNamespaces.AsNoTracking().Where(row => row.AccountId == accountId && row.WorkspaceId == workspaceId && row.WorkflowId == workflowId).OrderByDescending(row => row.SchemaVersion).FirstOrDefaultAsync(cancellationToken);
        var result = new JsonObject();
        if (ns is null) return result;
        // Each stored key becomes a property of the result, so the object is empty when there is
        // no namespace or no items.
        foreach (var item in await context.WorkflowStateItems.AsNoTracking().Where(row => row.AccountId == accountId && row.NamespaceId == ns.Id).ToListAsync(cancellationToken)) result[item.Key] = JsonNode.Parse(item.ValueJson);
        return result;
    }
    /// <summary>
    /// Put, Get and Query use the workflow's namespace of the highest schema version.
    /// </summary>
    private static async Task<CellWorkflowStateNamespace> RequireNamespaceAsync(CellDbContext context, string accountId, string workspaceId, string workflowId, CancellationToken cancellationToken)
        => await context.WorkflowStateNamespaces.Where(row => row.AccountId == accountId && row.WorkspaceId == workspaceId && row.WorkflowId == workflowId).OrderByDescending(row => row.SchemaVersion).FirstOrDefaultAsync(cancellationToken) ?? throw new WorkflowStateQuotaException("state_not_initialized");
    /// <summary>
    /// Rejects the value when any of the four quoted words appears anywhere in its raw JSON text,
    /// whether as a property name or as a string value.
    /// </summary>
    private static void RejectSecret(JsonElement value) { var text = value.GetRawText(); if (text.Contains("\"apiKey\"", StringComparison.Ordinal) || text.Contains("\"password\"", StringComparison.Ordinal) || text.Contains("\"secret\"", StringComparison.Ordinal) || text.Contains("\"token\"", StringComparison.Ordinal)) throw new WorkflowStateQuotaException("secret_in_state"); }
}

/// <summary>
/// Reports that no MCP servers are installed for any account or workspace.
/// </summary>
internal sealed class EmptyWorkflowMcpInventory : IWorkflowMcpInventory
{
    public Task<IReadOnlyList<InstalledMcpServer>> ListAsync(string accountId, string workspaceId, CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<InstalledMcpServer>>([]);
}
