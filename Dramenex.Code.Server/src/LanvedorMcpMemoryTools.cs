/*
 * Exposes the code session's memory and execution-environment operations as Model Context Protocol
 * tools. Each tool is a static method that resolves LanvedorMcpMemoryService from the request's
 * service provider on every call and forwards its typed parameters, the raw tool-argument
 * dictionary and the cancellation token to it. The service does the work and builds the string
 * reply, and this class keeps no state of its own. The attributes supply the tool names, titles,
 * descriptions and behaviour hints that clients see, so editing them changes the advertised
 * contract even when no logic changes.
 */
using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace Dramenex.Code.Server;

/// <summary>
/// The SDK's tool discovery finds this attribute and registers the class's attributed static
/// methods as tools. RequestContext, IServiceProvider and CancellationToken are supplied by the
/// server for each call, so clients only send the described parameters.
/// </summary>
[McpServerToolType]
internal sealed class LanvedorMcpMemoryTools
{
    /// <summary>
    /// A null limit is passed through unchanged, so the "defaults to 10" in the description is
    /// applied, if at all, by the service and not here. GetRequiredService throws if the service
    /// was never registered, which fails this tool and all the others in the same way.
    /// </summary>
    [McpServerTool(Name = "searchRepo", Title = "Search Repo Memory", ReadOnly = true, OpenWorld = false)]
    [Description("Search the current code session's durable repo/project memory, workspace memory pack, run log, and configured semantic memory.")]
    public static Task<string> SearchRepoAsync(
        [Description("Search terms to look up in the current repo/session memory.")] string query,
        RequestContext<CallToolRequestParams> request,
        IServiceProvider services,
        CancellationToken cancellationToken,
        [Description("Maximum matching snippets to return. Defaults to 10.")] int? limit = null)
        => services.GetRequiredService<LanvedorMcpMemoryService>().SearchRepoAsync(query, limit, request.Params.Arguments, cancellationToken);

    /// <summary>
    /// The ticket id is forwarded as given, with no trimming or format check. Ids in both described
    /// forms therefore reach the service unchanged, and any matching rules live there.
    /// </summary>
    [McpServerTool(Name = "getTicketBrief", Title = "Get Ticket Brief", ReadOnly = true, OpenWorld = false)]
    [Description("Find a cached ticket or issue brief in memory for the current code session.")]
    public static Task<string> GetTicketBriefAsync(
        [Description("Ticket or issue id, for example LANVEDOR-123 or #456.")] string ticketId,
        RequestContext<CallToolRequestParams> request,
        IServiceProvider services,
        CancellationToken cancellationToken)
        => services.GetRequiredService<LanvedorMcpMemoryService>().GetTicketBriefAsync(ticketId, request.Params.Arguments, cancellationToken);

    /// <summary>
    /// Source and scope stay null when omitted, which the service receives as "no filter". A value
    /// outside the listed options is not rejected here.
    /// </summary>
    [McpServerTool(Name = "searchMemory", Title = "Search Saved Memory", ReadOnly = true, OpenWorld = false)]
    [Description("Search all saved agent memory for the current code session with optional source/scope filters.")]
    public static Task<string> SearchMemoryAsync(
        [Description("Search terms.")] string query,
        RequestContext<CallToolRequestParams> request,
        IServiceProvider services,
        CancellationToken cancellationToken,
        [Description("Optional source filter: workspace_pack, runs_log, shared_memory, or code_note.")] string? source = null,
        [Description("Optional scope filter: user, workspace, project, or session.")] string? scope = null,
        [Description("Maximum entries to return. Defaults to 25.")] int? limit = null)
        => services.GetRequiredService<LanvedorMcpMemoryService>().SearchMemoryAsync(query, source, scope, limit, request.Params.Arguments, cancellationToken);

    /// <summary>
    /// This tool works like searchMemory without a query, and it shares the same source, scope and
    /// limit handling. The "defaults to 25" text describes the service's behaviour, because a null
    /// limit is forwarded as null.
    /// </summary>
    [McpServerTool(Name = "listMemory", Title = "List Saved Memory", ReadOnly = true, OpenWorld = false)]
    [Description("List recent saved agent memory for the current code session with optional source/scope filters.")]
    public static Task<string> ListMemoryAsync(
        RequestContext<CallToolRequestParams> request,
        IServiceProvider services,
        CancellationToken cancellationToken,
        [Description("Optional source filter: workspace_pack, runs_log, shared_memory, or code_note.")] string? source = null,
        [Description("Optional scope filter: user, workspace, project, or session.")] string? scope = null,
        [Description("Maximum entries to return. Defaults to 25.")] int? limit = null)
        => services.GetRequiredService<LanvedorMcpMemoryService>().ListMemoryAsync(source, scope, limit, request.Params.Arguments, cancellationToken);

    /// <summary>
    /// The section slug is required and is passed on without validation. Deciding which slugs
    /// exist, and what an unknown one returns, belongs to the service.
    /// </summary>
    [McpServerTool(Name = "getWorkspaceMemory", Title = "Get Workspace Memory", ReadOnly = true, OpenWorld = false)]
    [Description("Read one workspace memory-pack section for the current code session.")]
    public static Task<string> GetWorkspaceMemoryAsync(
        [Description("Memory section slug, for example overview, architecture, commands, workflows, decisions, or environment.")] string section,
        RequestContext<CallToolRequestParams> request,
        IServiceProvider services,
        CancellationToken cancellationToken)
        => services.GetRequiredService<LanvedorMcpMemoryService>().GetWorkspaceMemoryAsync(section, request.Params.Arguments, cancellationToken);

    /// <summary>
    /// This tool declares no typed parameters, so the read grant token mentioned in the description
    /// can only arrive inside request.Params.Arguments. Whatever checks the token, and refuses when
    /// it is absent, stale or mismatched, works from that raw dictionary in the service.
    /// </summary>
    [McpServerTool(Name = "getProjectIntelligenceCurrentClaims", Title = "Get Project Intelligence Current Claims", ReadOnly = true, OpenWorld = false)]
    [Description("Read the server-selected current Project Intelligence claims and rules for this session's workspace. Requires a live, client-issued read grant token; denies closed if none is present, or it has expired, been revoked, or does not match this exact session/workspace/machine.")]
    public static Task<string> GetProjectIntelligenceCurrentClaimsAsync(
        RequestContext<CallToolRequestParams> request,
        IServiceProvider services,
        CancellationToken cancellationToken)
        => services.GetRequiredService<LanvedorMcpMemoryService>().GetProjectIntelligenceCurrentClaimsAsync(request.Params.Arguments, cancellationToken);

    /// <summary>
    /// The tool is marked non-idempotent, which tells clients that repeating a call may store the
    /// same note twice. Nothing here deduplicates notes or limits their length.
    /// </summary>
    [McpServerTool(Name = "rememberFact", Title = "Remember Fact", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("Save a durable fact or note to the configured semantic memory backend.")]
    public static Task<string> RememberFactAsync(
        [Description("Self-contained fact, convention, decision, or gotcha to remember across future sessions.")] string note,
        RequestContext<CallToolRequestParams> request,
        IServiceProvider services,
        CancellationToken cancellationToken)
        => services.GetRequiredService<LanvedorMcpMemoryService>().RememberFactAsync(note, request.Params.Arguments, cancellationToken);

    /// <summary>
    /// Title and summary are both non-nullable with no default, so a client must supply both. The
    /// timestamp named in the description is not produced here, because only the two strings and
    /// the raw arguments are forwarded.
    /// </summary>
    [McpServerTool(Name = "recordDecision", Title = "Record Decision", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("Append a timestamped decision entry to the current workspace memory pack.")]
    public static Task<string> RecordDecisionAsync(
        [Description("Short one-line decision title.")] string title,
        [Description("Markdown body with context and rationale.")] string summary,
        RequestContext<CallToolRequestParams> request,
        IServiceProvider services,
        CancellationToken cancellationToken)
        => services.GetRequiredService<LanvedorMcpMemoryService>().RecordDecisionAsync(title, summary, request.Params.Arguments, cancellationToken);

    /// <summary>
    /// This tool is read-only and idempotent, so clients may treat repeated calls as harmless. The
    /// machine and the workspace it reports on are not parameters, so the service must work them
    /// out from the session context and raw arguments.
    /// </summary>
    [McpServerTool(Name = "listExecutionEnvironments", Title = "List Execution Environments", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("List managed execution environments on the current session's trusted machine and identify the environment attached to this workspace.")]
    public static Task<string> ListExecutionEnvironmentsAsync(
        RequestContext<CallToolRequestParams> request,
        IServiceProvider services,
        CancellationToken cancellationToken)
        => services.GetRequiredService<LanvedorMcpMemoryService>().ListExecutionEnvironmentsAsync(request.Params.Arguments, cancellationToken);

    /// <summary>
    /// When environmentId is omitted it is forwarded as null, which the description says selects
    /// the current workspace's environment. Ids are meant to come from listExecutionEnvironments
    /// output.
    /// </summary>
    [McpServerTool(Name = "getExecutionEnvironmentStatus", Title = "Get Execution Environment Status", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Get lifecycle, health, resource, and capability status for an execution environment on the current session's trusted machine. Defaults to the current workspace environment.")]
    public static Task<string> GetExecutionEnvironmentStatusAsync(
        RequestContext<CallToolRequestParams> request,
        IServiceProvider services,
        CancellationToken cancellationToken,
        [Description("Optional environment id returned by listExecutionEnvironments. Omit for the current workspace environment.")] string? environmentId = null)
        => services.GetRequiredService<LanvedorMcpMemoryService>().GetExecutionEnvironmentStatusAsync(environmentId, request.Params.Arguments, cancellationToken);

    /// <summary>
    /// resourceLimits is taken as an arbitrary JsonElement, so any JSON shape reaches the service
    /// unchecked. The user approval named in the description is not requested by this method, which
    /// only forwards the call.
    /// </summary>
    [McpServerTool(Name = "createExecutionEnvironment", Title = "Create Execution Environment", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false)]
    [Description("Create and begin provisioning a managed sandbox on the current session's trusted machine. This operation requires user approval.")]
    public static Task<string> CreateExecutionEnvironmentAsync(
        RequestContext<CallToolRequestParams> request,
        IServiceProvider services,
        CancellationToken cancellationToken,
        [Description("Optional display name for the new sandbox.")] string? name = null,
        [Description("Whether to make the new sandbox the machine default.")] bool? isDefault = null,
        [Description("Optional provider-specific resource-limits object.")] System.Text.Json.JsonElement? resourceLimits = null)
        => services.GetRequiredService<LanvedorMcpMemoryService>().CreateExecutionEnvironmentAsync(name, isDefault, resourceLimits, request.Params.Arguments, cancellationToken);

    /// <summary>
    /// Start, stop, repair and destroy share one service method, and the literal verb string is the
    /// only thing that tells them apart. Changing "start" here changes which action the service is
    /// asked to run.
    /// </summary>
    [McpServerTool(Name = "startExecutionEnvironment", Title = "Start Execution Environment", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Start a stopped managed sandbox on the current session's trusted machine.")]
    public static Task<string> StartExecutionEnvironmentAsync(
        RequestContext<CallToolRequestParams> request,
        IServiceProvider services,
        CancellationToken cancellationToken,
        [Description("Optional environment id returned by listExecutionEnvironments. Omit for the current workspace environment.")] string? environmentId = null)
        => services.GetRequiredService<LanvedorMcpMemoryService>().RunExecutionEnvironmentActionAsync("start", environmentId, request.Params.Arguments, cancellationToken);

    /// <summary>
    /// The approval requirement and the block while work is attached, both stated in the
    /// description, are not enforced in this method, because it forwards "stop" straight through.
    /// The Destructive = false hint is what clients see for this tool.
    /// </summary>
    [McpServerTool(Name = "stopExecutionEnvironment", Title = "Stop Execution Environment", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Stop a running managed sandbox on the current session's trusted machine. Requires user approval and is blocked while active work is attached.")]
    public static Task<string> StopExecutionEnvironmentAsync(
        RequestContext<CallToolRequestParams> request,
        IServiceProvider services,
        CancellationToken cancellationToken,
        [Description("Optional environment id returned by listExecutionEnvironments. Omit for the current workspace environment.")] string? environmentId = null)
        => services.GetRequiredService<LanvedorMcpMemoryService>().RunExecutionEnvironmentActionAsync("stop", environmentId, request.Params.Arguments, cancellationToken);

    /// <summary>
    /// Repair follows the same forwarding path as start and stop and differs only in the verb. An
    /// omitted environmentId again targets the current workspace's environment.
    /// </summary>
    [McpServerTool(Name = "repairExecutionEnvironment", Title = "Repair Execution Environment", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false)]
    [Description("Repair a managed sandbox on the current session's trusted machine.")]
    public static Task<string> RepairExecutionEnvironmentAsync(
        RequestContext<CallToolRequestParams> request,
        IServiceProvider services,
        CancellationToken cancellationToken,
        [Description("Optional environment id returned by listExecutionEnvironments. Omit for the current workspace environment.")] string? environmentId = null)
        => services.GetRequiredService<LanvedorMcpMemoryService>().RunExecutionEnvironmentActionAsync("repair", environmentId, request.Params.Arguments, cancellationToken);

    /// <summary>
    /// This is the only tool marked Destructive = true, which is the hint clients can use to ask
    /// for stronger confirmation. The no-force and attached-workspace rules in the description are
    /// not applied here. The method passes "destroy" and the optional id to the shared action
    /// method.
    /// </summary>
    [McpServerTool(Name = "destroyExecutionEnvironment", Title = "Destroy Execution Environment", ReadOnly = false, Destructive = true, Idempotent = true, OpenWorld = false)]
    [Description("Permanently destroy an unused managed sandbox on the current session's trusted machine. Requires destructive user confirmation, never uses force, and remains blocked while workspaces or active work are attached.")]
    public static Task<string> DestroyExecutionEnvironmentAsync(
        RequestContext<CallToolRequestParams> request,
        IServiceProvider services,
        CancellationToken cancellationToken,
        [Description("Optional environment id returned by listExecutionEnvironments. Omit for the current workspace environment.")] string? environmentId = null)
        => services.GetRequiredService<LanvedorMcpMemoryService>().RunExecutionEnvironmentActionAsync("destroy", environmentId, request.Params.Arguments, cancellationToken);
}
