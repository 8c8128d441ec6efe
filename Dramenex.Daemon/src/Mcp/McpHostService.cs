using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.CodeAgent;
using Dramenex.Daemon.Api;

namespace Dramenex.Daemon.Mcp;

/// <summary>
/// Integration credentials a session holds for one provider (base URL and bearer token).
/// </summary>
public sealed record McpIntegrationCredential(string Provider, string BaseUrl, string Token)
{
    public bool IsConfigured => !string.IsNullOrWhiteSpace(BaseUrl) && !string.IsNullOrWhiteSpace(Token);
}

/// <summary>
/// The daemon's MCP host: one <see cref="McpSessionRuntime"/> per session, sharing one
/// <see cref="SharedMcpServer"/> per distinct server configuration across sessions. Servers no
/// session references any more are disposed.
/// </summary>
public sealed partial class McpHostService : IAsyncDisposable
{
    private readonly ConcurrentDictionary<string, McpSessionRuntime> _sessions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, SharedMcpServer> _servers = new(StringComparer.Ordinal);
    private readonly ILoggerFactory _loggerFactory;
    private readonly ServerAuthTokenSource? _serverTokens;

    public McpHostService(ILoggerFactory loggerFactory, ServerAuthTokenSource? serverTokens = null)
    {
        _loggerFactory = loggerFactory;
        _serverTokens = serverTokens;
    }

    /// <summary>Held while the server map is read or changed.</summary>
    public Lock ServersLock { get; } = new();

    /// <summary>Creates (or replaces) the runtime of one session and connects its servers.</summary>
    public McpSessionRuntime RegisterSession(
        string sessionId,
        string accountId,
        IReadOnlyList<ToolDefinition> baseTools,
        McpSessionConfig config)
    {
        var runtime = new McpSessionRuntime(
            sessionId, accountId, baseTools, this, _loggerFactory.CreateLogger<McpSessionRuntime>());
        _sessions[sessionId] = runtime;
        runtime.Update(config);
        return runtime;
    }

    public void UnregisterSession(string sessionId)
    {
        if (_sessions.TryRemove(sessionId, out _))
        {
            PruneOrphanedServers();
        }
    }

    public McpSessionRuntime? GetSession(string sessionId) =>
        _sessions.TryGetValue(sessionId, out var runtime) ? runtime : null;

    /// <summary>
    /// Provider bindings are resolved by the server when it issues the session's configuration;
    /// the configuration is used as given.
    /// </summary>
    public McpServerConfig ResolveCredentialConfig(string sessionId, string name, McpServerConfig rawConfig) =>
        rawConfig;

    /// <summary>Returns the server shared by every session with the same name and configuration.</summary>
    internal SharedMcpServer GetOrCreateServer(string name, McpServerConfig config)
    {
        var key = ServerKey(name, config);
        lock (ServersLock)
        {
            if (!_servers.TryGetValue(key, out var server))
            {
                server = new SharedMcpServer(
                    name, config, _loggerFactory.CreateLogger<SharedMcpServer>(), key, _serverTokens, this);
                _servers[key] = server;
            }
            return server;
        }
    }

    /// <summary>Disposes every shared server that no registered session references.</summary>
    public void PruneOrphanedServers()
    {
        var referenced = new HashSet<string>(StringComparer.Ordinal);
        foreach (var runtime in _sessions.Values)
        {
            runtime.CollectReferencedServerKeys(referenced);
        }
        List<SharedMcpServer> orphaned;
        lock (ServersLock)
        {
            orphaned = _servers.Where(pair => !referenced.Contains(pair.Key)).Select(pair => pair.Value).ToList();
            foreach (var server in orphaned)
            {
                _servers.Remove(server.Key);
            }
        }
        foreach (var server in orphaned)
        {
            _ = server.DisposeAsync().AsTask();
        }
    }

    public McpStatusResponse GetStatus(string? sessionId) =>
        new(sessionId is not null && _sessions.TryGetValue(sessionId, out var runtime) ? runtime.Status() : []);

    /// <summary>Probe-connects one server configuration on a private server that is disposed after.</summary>
    public async Task<McpTestResponse> TestAsync(McpTestRequest request, CancellationToken ct)
    {
        var config = request.SessionId is null
            ? request.Config
            : ResolveCredentialConfig(request.SessionId, request.Name, request.Config);
        await using var server = new SharedMcpServer(
            request.Name, config, _loggerFactory.CreateLogger<SharedMcpServer>(), "test:" + ServerKey(request.Name, config), _serverTokens, this);
        try
        {
            await server.EnsureConnectedAsync(ct).ConfigureAwait(false);
            var status = server.Status(request.Name, request.ExpectedToolCount);
            return new McpTestResponse(
                status.Status == "connected", request.Name, status.Transport, status.ToolCount,
                status.LastError, status.Stale, request.ExpectedToolCount);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new McpTestResponse(false, request.Name, server.TransportKind, 0,
                SharedMcpServer.NormalizeError(ex), false, request.ExpectedToolCount);
        }
    }

    /// <summary>
    /// The session's integration for a provider is its MCP server of that name: its URL and the
    /// bearer token of its Authorization header.
    /// </summary>
    public McpIntegrationCredential? ResolveIntegration(string sessionId, string provider)
    {
        var config = GetSession(sessionId)?.FindServerConfig(provider);
        if (config is null || config.Disabled || string.IsNullOrWhiteSpace(config.Url))
        {
            return null;
        }
        config.Headers.TryGetValue("Authorization", out var authorization);
        var token = authorization is not null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? authorization["Bearer ".Length..].Trim()
            : authorization ?? string.Empty;
        return new McpIntegrationCredential(provider, config.Url, token);
    }

    /// <summary>No project-intelligence read grant is held by this host.</summary>
    public ProjectIntelligenceGrantHandle? GetProjectIntelligenceGrant(string sessionId) => null;

    public async ValueTask DisposeAsync()
    {
        await DisposeWorkflowObservationsAsync().ConfigureAwait(false);
        List<SharedMcpServer> servers;
        lock (ServersLock)
        {
            servers = [.. _servers.Values];
            _servers.Clear();
        }
        _sessions.Clear();
        foreach (var server in servers)
        {
            await server.DisposeAsync().ConfigureAwait(false);
        }
    }

    private static string ServerKey(string name, McpServerConfig config) =>
        name + ":" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(config))));
}
