/*
 * Serves two loopback API requests about agent memory: one returns a memory-context snapshot for a
 * session, and the other lists or searches stored memory entries for a workspace. Both read fields
 * from a JSON body and resolve a workspace memory root from the workspace id, workspace root, an
 * optional explicit memory root and the daemon home directory. They then fetch server credentials
 * and build a memory store or query service over that root. The snapshot handler reads and writes
 * a shared per-session cache, so a cached snapshot is returned before any store is built. Failures
 * become an ok=false object carrying the exception message, except bad-request exceptions in
 * search, which propagate.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Dramenex.Auth;
using Dramenex.CodeAgent;
using Dramenex.CodeAgent.Memory;
using Dramenex.CodeAgent.Runtime;
using Dramenex.CodeAgent.Tools;
using Dramenex.Crypto;
using Dramenex.Daemon.Persistence;
using Dramenex.LiteRt;
using Dramenex.Extensions.Abstractions;
using Dramenex.Hosting;
using Dramenex.PlatformServices;
using Dramenex.ServiceCatalog;

namespace Dramenex.Daemon.Http;

public sealed partial class DaemonLoopbackApiServer : IAsyncDisposable
{
    /// <summary>
    /// On a cache miss this builds a snapshot holding only durable context, with an empty turn id
    /// and no recalled items.
    /// </summary>
    private async Task<object> HandleAgentMemorySnapshot(JsonElement body, CancellationToken ct)
    {
        try
        {
            var sessionId = GetString(body, "sessionId");
            // The cache is keyed only by session id, so a hit is returned without checking the
            // workspace fields and without a credential lookup.
            if (!string.IsNullOrWhiteSpace(sessionId) &&
                TurnMemoryContextCache.Shared.TryGet(sessionId, out var cached) &&
                cached is not null)
            {
                return new
                {
                    ok = true,
                    sessionId = cached.SessionId,
                    turnId = cached.TurnId,
                    createdAtMs = cached.CreatedAtMs,
                    skipReason = cached.SkipReason,
                    durable = cached.Durable,
                    recalled = cached.Recalled,
                };
            }
            var workspaceId = GetString(body, "workspaceId");
            // When a workspaceId is present, the root comes from managed workspace resolution;
            // otherwise the caller's cwd is used as given.
            var workspaceRoot = string.IsNullOrWhiteSpace(workspaceId)
                ? GetString(body, "cwd")
                : ResolveManagedWorkspaceRoot(body);
            var explicitMemoryRoot = GetString(body, "memoryRoot");
            // When neither a workspace id nor a root is available, an empty snapshot with
            // createdAtMs 0 is returned and nothing is cached.
            if (string.IsNullOrWhiteSpace(workspaceId) && string.IsNullOrWhiteSpace(workspaceRoot))
            {
                return new
                {
                    ok = true,
                    sessionId = sessionId ?? string.Empty,
                    turnId = string.Empty,
                    createdAtMs = 0L,
                    skipReason = (string?)null,
                    durable = Array.Empty<object>(),
                    recalled = Array.Empty<object>(),
                };
            }
            // Requests that supply only cwd are filed under the workspace id "local"; for example,
            // a body of {cwd:"/repo"} resolves memory for "local" with root "/repo".
            var resolvedWorkspaceId = string.IsNullOrWhiteSpace(workspaceId) ? "local" : workspaceId;
            var memoryRoot = WorkspaceMemoryRoot.Resolve(resolvedWorkspaceId, workspaceRoot, explicitMemoryRoot, _paths.HomeDir);
            var pack = new WorkspaceMemoryPack(memoryRoot);
            var credentials = await _serverCredentials.GetCredentialsAsync(ct).ConfigureAwait(false);
            // The store is disposed when the method returns. Its root prefers the workspace root
            // and falls back to the resolved memory root when the workspace root is blank.
            using var memoryStore = new ProjectMemoryStore(
                root: string.IsNullOrWhiteSpace(workspaceRoot) ? memoryRoot.Root : workspaceRoot,
                serverUrl: _options.Value.EffectiveServerUrl,
                apiKey: credentials?.Token,
                httpClient: _httpFactory.CreateClient("ProjectMemoryStore"),
                workspacePack: pack,
                extensionSkills: null,
                memoryOptions: new CodeAgentMemoryOptions(),
                workspaceId: resolvedWorkspaceId,
                sessionId: sessionId);
            var context = await memoryStore.DescribeContextAsync(ct).ConfigureAwait(false);
            var createdAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var snapshot = new TurnMemoryContextSnapshot(
                SessionId: sessionId ?? string.Empty,
                TurnId: string.Empty,
                CreatedAtMs: createdAtMs,
                SkipReason: null,
                Durable: context,
                Recalled: Array.Empty<InContextMemoryItem>());
            // A blank session id still gets a snapshot (with SessionId set to an empty string) but
            // is never cached, so every such request rebuilds the store.
            if (!string.IsNullOrWhiteSpace(sessionId))
                TurnMemoryContextCache.Shared.Set(sessionId, snapshot);
            return new
            {
                ok = true,
                sessionId = snapshot.SessionId,
                turnId = snapshot.TurnId,
                createdAtMs = snapshot.CreatedAtMs,
                skipReason = snapshot.SkipReason,
                durable = snapshot.Durable,
                recalled = snapshot.Recalled,
            };
        }
        catch (Exception ex)
        {
            // Errors are reported in the response body rather than thrown to the caller.
            return new { ok = false, error = ex.Message };
        }
    }

    /// <summary>
    /// A blank searchQuery lists entries that match the filter; any other value runs a text search
    /// under the same filter.
    /// </summary>
    private async Task<object> HandleAgentMemorySearch(JsonElement body, string? searchQuery, CancellationToken ct)
    {
        try
        {
            // Unlike the snapshot handler, this handler requires a workspaceId and always uses
            // managed workspace resolution.
            var workspaceId = RequireString(body, "workspaceId");
            var workspaceRoot = ResolveManagedWorkspaceRoot(body);
            var explicitMemoryRoot = GetString(body, "memoryRoot");
            var source = GetString(body, "source");
            var scopeText = GetString(body, "scope");
            // Limit defaults to 50 when it is missing or not a JSON number. A fractional value or
            // one outside Int32 range makes GetInt32 throw, which ends in the generic catch and an
            // ok=false response.
            var limit = body.TryGetProperty("limit", out var limitProp) && limitProp.ValueKind == JsonValueKind.Number
                ? limitProp.GetInt32()
                : 50;
            var sinceUtcMs = body.TryGetProperty("sinceUtcMs", out var sinceProp) && sinceProp.ValueKind == JsonValueKind.Number
                ? (long?)sinceProp.GetInt64()
                : null;

            var memoryRoot = WorkspaceMemoryRoot.Resolve(workspaceId, workspaceRoot, explicitMemoryRoot, _paths.HomeDir);
            var pack = new WorkspaceMemoryPack(memoryRoot);

            var credentials = await _serverCredentials.GetCredentialsAsync(ct).ConfigureAwait(false);
            var queryService = new AgentMemoryQueryService(
                root: string.IsNullOrWhiteSpace(workspaceRoot) ? memoryRoot.Root : workspaceRoot,
                workspacePack: pack,
                workspaceId: workspaceId,
                serverUrl: _options.Value.EffectiveServerUrl,
                apiKey: credentials?.Token,
                httpClient: _httpFactory.CreateClient("ProjectMemoryStore"),
                memoryOptions: new CodeAgentMemoryOptions());

            // The scope is matched case-insensitively, so "Project" maps to Project; a missing or
            // unrecognized scope passes a null Scope.
            AgentMemoryScope? scope = scopeText?.ToLowerInvariant() switch
            {
                "user" => AgentMemoryScope.User,
                "workspace" => AgentMemoryScope.Workspace,
                "project" => AgentMemoryScope.Project,
                "session" => AgentMemoryScope.Session,
                _ => null,
            };

            // Only a positive timestamp becomes Since; 0 or a negative value is treated the same
            // as an absent sinceUtcMs.
            var queryFilter = new AgentMemoryQuery(
                Source: string.IsNullOrWhiteSpace(source) ? null : source,
                Scope: scope,
                Since: sinceUtcMs is > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(sinceUtcMs.Value) : null,
                Limit: limit);

            var entries = string.IsNullOrWhiteSpace(searchQuery)
                ? await queryService.ListAsync(queryFilter, ct).ConfigureAwait(false)
                : await queryService.SearchAsync(searchQuery, queryFilter, ct).ConfigureAwait(false);

            // createdAtMs is null for entries whose CreatedAt is not set.
            return new
            {
                ok = true,
                entries = entries.Select(e => new
                {
                    text = e.Text,
                    source = e.Source,
                    workspaceId = e.WorkspaceId,
                    repoRoot = e.RepoRoot,
                    sessionRunId = e.SessionRunId,
                    turnId = e.TurnId,
                    createdAtMs = e.CreatedAt?.ToUnixTimeMilliseconds(),
                    writer = e.Writer,
                }).ToArray(),
            };
        }
        catch (LocalHttpBadRequestException)
        {
            // Bad-request exceptions are rethrown so the caller receives them instead of an
            // ok=false body.
            throw;
        }
        catch (Exception ex)
        {
            return new { ok = false, error = ex.Message };
        }
    }
}
