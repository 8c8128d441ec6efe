using System.Net.Http;
using Dramenex.CodeAgent.Integrations;
using Dramenex.CodeAgent.Memory;
using Dramenex.CodeAgent.Watch;

namespace Dramenex.CodeAgent;

/// <summary>
/// Per-invocation context handed to <see cref="IAgentTool"/>. Carries the workspace path,
/// session handle, sandbox executor, and cancellation signal. Use
/// <see cref="RunShellAsync"/> for command execution rather than spawning <c>Process</c>
/// directly.
/// </summary>
public sealed record ToolCallContext
{
    /// <summary>The configured workspace root. Tools that read or write files MUST resolve
    /// paths against this directory and reject anything outside it.</summary>
    public required string WorkingDirectory { get; init; }

    /// <summary>The session that owns the conversation turn that triggered this tool call.
    /// Use it for nested reasoning calls, custom metadata, or session-scoped state.</summary>
    public required ICodeAgentSession Session { get; init; }

    /// <summary>Linked cancellation token covering both turn-level cancellation and
    /// tool-specific timeouts. Pass to every awaited call.</summary>
    public required System.Threading.CancellationToken CancellationToken { get; init; }

    /// <summary>Agent lineage identifier. Runtime-owned root, parent, observer, and child roots use the same shape.</summary>
    public string AgentId { get; init; } = "agent_root";

    /// <summary>Tool-use identifier for client tool results.</summary>
    public string? ToolCallId { get; init; }

    /// <summary>Turn identifier for the provider call that requested this tool.</summary>
    public string? TurnId { get; init; }

    /// <summary>Message id used as a claim grant target when the user identifies this exact
    /// source request.</summary>
    public string? SourceMessageId { get; init; }

    /// <summary>Raw user text bound into a claim grant so later natural-language grants can be
    /// checked against the exact prompt that requested this action.</summary>
    public string? SourceUserText { get; init; }

    /// <summary>Runtime-owned task purpose: <c>Delegated</c>, <c>Observer</c>,
    /// <c>ProjectQueryWorker</c>, <c>Extractor</c>, <c>Reranker</c>,
    /// <c>ValidationWorker</c>, or <c>Watch</c>.</summary>
    public string? SessionPurpose { get; init; }

    /// <summary>Runtime-owned Project Intelligence execution being supervised by this tool.
    /// Tools should use this identifier when registering project-scoped background work.</summary>
    public string? ProjectId { get; init; }

    /// <summary>Exact Project Intelligence vector authorized for this execution.</summary>
    public IReadOnlyList<CodeAgentProjectIntelligenceReference> ProjectIntelligenceReferences { get; init; } = [];

    /// <summary>Runtime-owned session identifier. Combined with the tool-call identifier
    /// by callers that need a durable audit correlation key.</summary>
    public string? SessionId { get; init; }

    /// <summary>Landing account id for shared self-model memory. Coding agents use this as the
    /// stable namespace for durable personal context rather than inferring ownership from text.</summary>
    public string? AccountId { get; init; }

    /// <summary>True inside a CodeAgentOrchestrator pipeline, where shell commands run
    /// without the interactive terminal and need -NonInteractive / -y style flags.</summary>
    public bool IsOrchestrated { get; init; }

    /// <summary>Configured permission mode for governance policy. Overlay can use this to
    /// choose its preflight separately from result registration.</summary>
    public string? PermissionMode { get; init; }

    /// <summary>Shared memory server URL for collective subconscious lane.</summary>
    public string? SharedMemoryServerUrl { get; init; }

    /// <summary>Shared memory server bearer token.</summary>
    public string? SharedMemoryBearerToken { get; init; }

    /// <summary>Shared memory HTTP client.</summary>
    public HttpClient? SharedMemoryHttpClient { get; init; }

    /// <summary>Project Intelligence read grant for agent session.</summary>
    public CodeAgentProjectIntelligenceReadGrant? ProjectIntelligenceReadGrant { get; init; }

    /// <summary>Project Intelligence execution grant for agent session.</summary>
    public CodeAgentProjectIntelligenceExecutionGrant? ProjectIntelligenceExecutionGrant { get; init; }

    /// <summary>Launch preferences for project intelligence maintenance.</summary>
    public Dramenex.Contracts.ProjectIntelligence.ProjectIntelligenceMaintenanceLaunchPreferences?
        ProjectIntelligenceLaunchPreferences
    { get; init; }

    /// <summary>Recorder for project intelligence markdown artifacts.</summary>
    public ProjectIntelligenceMarkdownArtifactRecorder? RecordProjectIntelligenceMarkdownArtifactAsync
    { get; init; }

    /// <summary>Recorder for project intelligence decisions.</summary>
    public ProjectIntelligenceDecisionRecorder? RecordProjectIntelligenceDecisionAsync { get; init; }

    /// <summary>Recorder for project intelligence releases.</summary>
    public ProjectIntelligenceReleaseRecorder? RecordProjectIntelligenceReleaseAsync { get; init; }

    /// <summary>Execution environment selected for this session invocation.</summary>
    public string? ExecutionEnvironmentId { get; init; }

    /// <summary>Snapshot of the session memory policy for tools that need to publish or query
    /// memory. Sessions mutate memory settings transactionally; tools must not read a moving target.</summary>
    public CodeAgentMemoryOptions Memory { get; init; } = new();

    /// <summary>Tool execution adapter. Provider-free CLI sessions leave this null; local
    /// workspace-root isolation is not a process sandbox.</summary>
    public ISandboxCommandExecutor? Sandbox { get; init; }

    /// <summary>Effective shell adapter for this tool invocation.</summary>
    public IShellCommandExecutor ShellCommandExecutor =>
        (IShellCommandExecutor?)Sandbox ?? HostShellCommandExecutor.Instance;

    /// <summary>Session-scoped resolver for declared integration credentials.</summary>
    public Func<string, IntegrationCredential>? ResolveIntegration { get; init; }

    /// <summary>Session-owned durable watch registration surface.</summary>
    public IBackgroundWatchRegistrar? Watches { get; init; }

    /// <summary>Session-owned background command manager.</summary>
    public IBackgroundCommandManager? BackgroundCommands { get; init; }

    /// <summary>Session-owned child-session lifecycle manager.</summary>
    public IChildSessionController? ChildSessions { get; init; }

    /// <summary>Session-owned synchronous child-session delegation runtime.</summary>
    public IDelegatedTaskRunner? Delegation { get; init; }

    /// <summary>Compact durable memory pack prepared before the provider turn. Model-visible
    /// input enters through ordinary user messages; the pack is auditable runtime context.</summary>
    public WorkspaceMemoryPack? MemoryPack { get; init; }

    /// <summary>Dramenex home directory.</summary>
    public string? DramenexHomeDir { get; init; }

    /// <summary>Workspace ID for this session.</summary>
    public string? WorkspaceId { get; init; }

    /// <summary>Session tool environment.</summary>
    public SessionToolEnvironment ToolEnvironment { get; init; } = new();

    /// <summary>Buffer for tool execution errors reported to operators.</summary>
    public ToolErrorSink ErrorSink { get; init; } = new();

    /// <summary>Model-visible artifacts produced by the executing tool. Custom tools MUST write
    /// generated model-usable files only beneath a subdirectory of <c>.dramenex/tool-output</c>.</summary>
    public IList<CodeAgentToolArtifact> Artifacts { get; init; } = [];
}
