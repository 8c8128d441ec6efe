using System.Text.Json;
using Dramenex.CodeAgent;
using Dramenex.CodeAgent.Memory;
using Dramenex.Daemon.Configuration;

namespace Dramenex.Daemon.Sessions;

public sealed record SessionEnvAgentMemoryParams(
    string SessionId,
    string Operation,
    string? Content,
    string? TopicSlug,
    string? SearchQuery,
    int Limit,
    bool Fresh,
    string? WorkspaceId,
    string ExecutionEnvironmentId,
    string? Cwd,
    string? MemoryRoot,
    IReadOnlyList<string>? Patch);

public sealed record SessionEnvAgentMemoryContextParams(
    string? SessionId,
    string ExecutionEnvironmentId,
    string? Cwd,
    string UserPrompt,
    JsonElement? Include,
    string? IntentHints,
    bool AllowMemoryArtifacts,
    string? AlwaysInjectPrompt,
    bool DryRun,
    string? MemoryRoot);

/// <summary>
/// The loopback API's session-environment memory routes (/memory/read, /memory/search,
/// /memory/context), served from the workspace memory pack and the project memory store.
/// </summary>
public static class SessionEnvHttpHelpers
{
    /// <summary>
    /// A non-null SearchQuery, even an empty one, is served as a search whatever Operation says.
    /// </summary>
    public static async Task<object> AgentMemoryAsync(
        SessionEnvAgentMemoryParams request,
        DramenexPaths paths,
        CancellationToken ct)
    {
        // The workspace id is required because it selects the memory pack root.
        if (string.IsNullOrWhiteSpace(request.WorkspaceId))
            return new { ok = false, error = "workspace_required" };
        var root = WorkspaceMemoryRoot.Resolve(request.WorkspaceId, request.Cwd, request.MemoryRoot, paths.HomeDir);
        var pack = new WorkspaceMemoryPack(root);
        // Without a Cwd the store is rooted at the resolved memory root.
        var cwd = string.IsNullOrWhiteSpace(request.Cwd) ? root.Root : request.Cwd;
        using var store = new ProjectMemoryStore(
            cwd, null, null, null, pack,
            workspaceId: request.WorkspaceId,
            sessionId: request.SessionId,
            dramenexHomeDir: paths.HomeDir);
        if (request.SearchQuery is not null)
        {
            var results = await store.SearchAsync(request.SearchQuery, request.Limit, ct).ConfigureAwait(false);
            return new { ok = true, operation = "search", results };
        }
        // Operation is matched trimmed and case-insensitively. "append" and "write" both append,
        // and the response names "append" in both cases.
        switch (request.Operation.Trim().ToLowerInvariant())
        {
            case "read":
                var content = await store.LoadContextAsync(ct).ConfigureAwait(false);
                return new { ok = true, operation = "read", content };
            case "append" or "write":
                // Patch takes precedence over Content. Blank entries are skipped and not counted,
                // so written can be 0 on success.
                var entries = request.Patch ?? (request.Content is null ? [] : [request.Content]);
                var written = 0;
                foreach (var entry in entries.Where(entry => !string.IsNullOrWhiteSpace(entry)))
                {
                    await pack.AppendDecisionAsync(entry, ct).ConfigureAwait(false);
                    written++;
                }
                return new { ok = true, operation = "append", written };
            default:
                return new { ok = false, error = "unsupported_operation" };
        }
    }

    /// <summary>
    /// Cwd wins over MemoryRoot. A dry run still returns the item descriptions but leaves context
    /// null.
    /// </summary>
    public static async Task<object> AgentMemoryContextAsync(
        SessionEnvAgentMemoryContextParams request,
        DramenexPaths paths,
        CancellationToken ct)
    {
        var cwd = request.Cwd ?? request.MemoryRoot;
        if (string.IsNullOrWhiteSpace(cwd))
            return new { ok = false, error = "cwd_required" };
        // Unlike the memory route, no workspace pack or workspace id is given to this store.
        using var store = new ProjectMemoryStore(
            cwd, null, null, null, null,
            sessionId: request.SessionId,
            dramenexHomeDir: paths.HomeDir);
        var items = await store.DescribeContextAsync(ct).ConfigureAwait(false);
        var context = request.DryRun ? null : await store.LoadContextAsync(ct).ConfigureAwait(false);
        return new { ok = true, dryRun = request.DryRun, context, items };
    }
}
