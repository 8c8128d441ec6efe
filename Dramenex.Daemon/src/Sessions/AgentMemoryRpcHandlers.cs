/*
 * Registers two memory RPC capabilities, read and search, which share one request pipeline. Each
 * call builds a fresh query service from the request's workspace id, cwd and memory root. It turns
 * the request's filters into a query and wraps the service result in a response. Search also
 * requires non-blank query text.
 */
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Dramenex.CodeAgent;
using Dramenex.CodeAgent.Memory;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Rpc;

namespace Dramenex.Daemon.Sessions;

public static class AgentMemoryRpcHandlers {
    public const string ReadCapability = "dramenex.memory.read";
    public const string SearchCapability = "dramenex.memory.search";

    public static void Install(RpcHandlerManager rpc, DramenexPaths paths, string serverUrl, string? bearerToken, CodeAgentMemoryOptions memoryOptions, ILogger logger) {
        ArgumentNullException.ThrowIfNull(rpc);
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(logger);

        rpc.RegisterHandler<AgentMemoryReadRequest, AgentMemoryResponse>(ReadCapability, async (req, ct) => {
            var service = BuildService(req, paths, serverUrl, bearerToken, memoryOptions);
            var result = await service.ListAsync(BuildQuery(req), ct).ConfigureAwait(false);
            return AgentMemoryResponse.From(result);
        });

        rpc.RegisterHandler<AgentMemorySearchRequest, AgentMemoryResponse>(SearchCapability, async (req, ct) => {
            // Blank queries are rejected before any service is built, so the caller gets an
            // argument error rather than an empty result.
            if (string.IsNullOrWhiteSpace(req.Query))
                throw new ArgumentException("`query` is required for dramenex.memory.search.", nameof(AgentMemorySearchRequest.Query));
            var service = BuildService(req, paths, serverUrl, bearerToken, memoryOptions);
            var result = await service.SearchAsync(req.Query, BuildQuery(req), ct).ConfigureAwait(false);
            return AgentMemoryResponse.From(result);
        });
    }

    internal static AgentMemoryQueryService BuildService(IAgentMemoryRequest req, DramenexPaths paths, string serverUrl, string? bearerToken, CodeAgentMemoryOptions memoryOptions) {
        // Both handlers rely on this check: a blank workspace id throws before any memory root is
        // resolved.
        ArgumentException.ThrowIfNullOrWhiteSpace(req.WorkspaceId);
        var root = WorkspaceMemoryRoot.Resolve(req.WorkspaceId, req.Cwd, req.MemoryRoot, paths.HomeDir);
        var pack = new WorkspaceMemoryPack(root);
        // When the request gives no cwd, the resolved memory root's directory is used instead.
        var cwd = string.IsNullOrWhiteSpace(req.Cwd) ? root.Root : req.Cwd;
        return new AgentMemoryQueryService(cwd, pack, req.WorkspaceId, serverUrl, bearerToken, memoryOptions: memoryOptions);
    }

    internal static AgentMemoryQuery BuildQuery(IAgentMemoryRequest req) {
        // Matching ignores case. An unknown or missing scope becomes null instead of an error:
        // "Project" maps to Project, and "repo" maps to null.
        var scope = req.Scope?.ToLowerInvariant() switch {
            "user" => AgentMemoryScope.User,
            "workspace" => AgentMemoryScope.Workspace,
            "project" => AgentMemoryScope.Project,
            "session" => AgentMemoryScope.Session,
            _ => (AgentMemoryScope?)null,
        };
        // Only a positive millisecond value becomes a since filter. Null, zero or negative values
        // leave it unset.
        var since = req.SinceUtcMs > 0
            ? (DateTimeOffset?)DateTimeOffset.FromUnixTimeMilliseconds(req.SinceUtcMs.Value)
            : null;
        var source = string.IsNullOrWhiteSpace(req.Source) ? null : req.Source;
        // A missing limit defaults to 50, and the last query argument is always null.
        return new AgentMemoryQuery(source, scope, since, req.Limit ?? 50, null);
    }
}
