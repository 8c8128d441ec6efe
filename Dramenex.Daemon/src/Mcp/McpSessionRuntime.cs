/*
 * Binds one session's configured MCP servers to shared server instances kept by the host, and
 * exposes their combined tools and status. Update rebuilds every binding from a new config and
 * replaces the whole map at once, so readers see either the old set or the new one. GetTools,
 * Status, FindServerConfig and CollectReferencedServerKeys read that map under a private lock.
 * Disabled servers keep a binding with a null server, so they still appear in status and config
 * lookups but contribute no tools.
 */
using Dramenex.Contracts;
using Dramenex.CodeAgent;
using Dramenex.Extensions.Abstractions;
using Dramenex.ControlPlane;
using Microsoft.Extensions.Logging;

namespace Dramenex.Daemon.Mcp;

public sealed class McpSessionRuntime(
	string sessionId, string accountId,
	IReadOnlyList<ToolDefinition> baseTools,
	McpHostService host,
	ILogger<McpSessionRuntime> logger) : ICodeAgentToolProvider
{
	public string AccountId { get; } = accountId;
	readonly Lock _lock = new();
	Dictionary<string,SessionServerBinding> _bindings = new(StringComparer.Ordinal);
	/// <summary>
	/// Bindings are built while holding host.ServersLock, and the swap and PruneOrphanedServers run
	/// before that lock is released. Each enabled server gets its credential-resolved config and a
	/// connection attempt started in the background; Update does not wait for it, and a failure is
	/// only logged at debug level.
	/// </summary>
	public void Update(McpSessionConfig config){Dictionary<string,SessionServerBinding> next=new(StringComparer.Ordinal);lock(host.ServersLock){foreach((string name,McpServerConfig rawConfig) in config.Servers){if(rawConfig.Disabled){next[name]=SessionServerBinding.Disabled(name,rawConfig);continue;}McpServerConfig effective=host.ResolveCredentialConfig(sessionId,name,rawConfig);SharedMcpServer server=host.GetOrCreateServer(name,effective);next[name]=new(name,effective,server);_=Task.Run(async()=>{try{await server.EnsureConnectedAsync(CancellationToken.None).ConfigureAwait(false);}catch(Exception ex){logger.LogDebug("MCP server {Server} failed to connect for session {SessionId}: {Error}.",name,sessionId,SharedMcpServer.NormalizeError(ex));}});}using(_lock.EnterScope())_bindings=next;host.PruneOrphanedServers();}}
	/// <summary>
	/// Only enabled bindings add a key, because disabled ones have no server.
	/// </summary>
	internal void CollectReferencedServerKeys(HashSet<string> keys){using(_lock.EnterScope())foreach(SessionServerBinding binding in _bindings.Values)if(binding.Server!=null)keys.Add(binding.Server.Key);}
	public McpServerConfig?FindServerConfig(string name){using(_lock.EnterScope())return _bindings.TryGetValue(name,out SessionServerBinding? binding)?binding.Config:null;}
	/// <summary>
	/// The bindings are copied under the lock and tools are gathered after it is released. Base
	/// tools come first, then each enabled server's tools, which are given the binding's name.
	/// </summary>
	public IReadOnlyList<ToolDefinition>GetTools(){List<SessionServerBinding>bindings;List<ToolDefinition>tools;using(_lock.EnterScope())bindings=_bindings.Values.ToList();tools=new(baseTools);foreach(SessionServerBinding binding in bindings)if(binding.Server!=null)tools.AddRange(binding.Server.GetToolDefinitions(binding.Name));return tools;}
	/// <summary>
	/// Disabled bindings report their transport, state "disabled" and zero tools.
	/// </summary>
	public IReadOnlyList<McpServerStatus>Status(){using(_lock.EnterScope())return[.._bindings.Values.Select(binding=>binding.Server!=null?binding.Server.Status(binding.Name,ExpectedToolCount(binding.Name)):new McpServerStatus(binding.Name,binding.Config.Transport,"disabled",0,null,false,null,null))];}
	static int?ExpectedToolCount(string name){return LanvedorMcpDefaults.ExpectedToolCountFor(name);}
}
internal sealed record SessionServerBinding(string Name,McpServerConfig Config,SharedMcpServer?Server)
{public static SessionServerBinding Disabled(string name,McpServerConfig config)=>new(name,config,null);}
