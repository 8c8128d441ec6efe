using Dramenex.CodeAgent;
using Dramenex.CodeAgent.Runtime;
using Dramenex.Contracts.Workflow;
using Dramenex.Daemon.Mcp;
using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Options for spawning a new CodeAgent session.
/// </summary>
public sealed record SpawnSessionOptions
{
    /// <summary>
    /// An absent field leaves this as an empty string rather than null, so an emptiness check is
    /// needed to detect it.
    /// </summary>
    [JsonPropertyName("directory")]
    public string Directory { get; init; } = "";

    [JsonPropertyName("sessionId")]
    public string? SessionId { get; init; }

    /// <summary>
    /// Null means no cursor was supplied; no lower bound is enforced, so negative values are
    /// accepted.
    /// </summary>
    [JsonPropertyName("messageCursor")]
    public int? MessageCursor { get; init; }

    [JsonPropertyName("machineId")]
    public string? MachineId { get; init; }

    [JsonPropertyName("executionEnvironmentId")]
    public string? ExecutionEnvironmentId { get; init; }

    [JsonPropertyName("agent")]
    public string? Agent { get; init; }

    /// <summary>
    /// Record equality compares this dictionary by reference, so two option sets holding equal
    /// entries in separate dictionaries, lists or grant objects are not equal.
    /// </summary>
    [JsonPropertyName("environmentVariables")]
    public IDictionary<string, string>? EnvironmentVariables { get; init; }

    [JsonPropertyName("integrationAccountId")]
    public string? IntegrationAccountId { get; init; }

    [JsonPropertyName("pendingSessionTag")]
    public string? PendingSessionTag { get; init; }

    /// <summary>
    /// Held apart from SessionId; nothing here requires the two to match or forbids setting both.
    /// </summary>
    [JsonPropertyName("reservedSessionId")]
    public string? ReservedSessionId { get; init; }

    [JsonPropertyName("executionGrantToken")]
    public string? ExecutionGrantToken { get; init; }

    [JsonPropertyName("workspaceId")]
    public string? WorkspaceId { get; init; }

    [JsonPropertyName("projectIntelligenceWorkItemId")]
    public string? ProjectIntelligenceWorkItemId { get; init; }

    /// <summary>
    /// Carried as a 64-bit value separately from the work item id; nothing here requires the two to
    /// be set together.
    /// </summary>
    [JsonPropertyName("projectIntelligenceWorkItemRevision")]
    public long? ProjectIntelligenceWorkItemRevision { get; init; }

    [JsonPropertyName("workbenchTaskTitle")]
    public string? WorkbenchTaskTitle { get; init; }

    [JsonPropertyName("projectId")]
    public string? ProjectId { get; init; }

    [JsonPropertyName("memoryRoot")]
    public string? MemoryRoot { get; init; }

    /// <summary>
    /// Accepted as free text with no check against a fixed set of values.
    /// </summary>
    [JsonPropertyName("permissionMode")]
    public string? PermissionMode { get; init; }
    /// <summary>
    /// Accepted as free text; nothing here checks it against the model hint dictionaries.
    /// </summary>
    [JsonPropertyName("model")]
    public string? Model { get; init; }
    /// <summary>
    /// Accepted as free text with no check against a fixed set of values.
    /// </summary>
    [JsonPropertyName("reasoningEffort")]
    public string? ReasoningEffort { get; init; }
    [JsonPropertyName("autoRouter")]
    public AutoRouterConfig? AutoRouter { get; init; }

    /// <summary>
    /// The "none" default applies only when the field is absent; an explicit JSON null still sets
    /// this to null, so readers must handle both.
    /// </summary>
    [JsonPropertyName("runtimeMode")]
    public string? RuntimeMode { get; init; } = "none";

    /// <summary>
    /// Durable session purpose: normal, artifact_generation, mcp_host, task_execution, or
    /// one_off_preview. Only mcp_host sessions get MCP tool filtering applied. Daemon uses
    /// this to skip MCP tool injection for non-host sessions.
    /// </summary>
    [JsonPropertyName("sessionPurpose")]
    public string? SessionPurpose { get; init; }

    /// <summary>
    /// Durable checkpoint store for resuming sessions after
    /// daemon restart. When set, the daemon saves the transcript to this store
    /// after each user message and restores it when the session is rehydrated.
    /// </summary>
    [JsonPropertyName("checkpointId")]
    public string? CheckpointId { get; init; }

    /// <summary>
    /// No range is enforced here; zero or negative values pass through deserialization unchanged.
    /// </summary>
    [JsonPropertyName("compactionTokenBudget")]
    public int? CompactionTokenBudget { get; init; }

    /// <summary>
    /// No range is enforced here; zero or negative values are accepted as given.
    /// </summary>
    [JsonPropertyName("maxIterations")]
    public int? MaxIterations { get; init; }

    /// <summary>
    /// JSON string representation of the execution environment context.
    /// Will be merged with pi context on session creation.
    /// </summary>
    [JsonPropertyName("environmentContextJson")]
    public string? EnvironmentContextJson { get; init; }

    /// <summary>
    /// JSON string representation of the work item context.
    /// </summary>
    [JsonPropertyName("workItemContextJson")]
    public string? WorkItemContextJson { get; init; }

    /// <summary>
    /// Environment ID for pi context injection.
    /// </summary>
    [JsonPropertyName("environmentId")]
    public string? EnvironmentId { get; init; }

    /// <summary>
    /// Environment name for display purposes.
    /// </summary>
    [JsonPropertyName("environmentName")]
    public string? EnvironmentName { get; init; }

    /// <summary>
    /// Environment stage (for awareness of current phase).
    /// </summary>
    [JsonPropertyName("environmentStage")]
    public string? EnvironmentStage { get; init; }

    /// <summary>
    /// Work item context ID for awareness.
    /// </summary>
    [JsonPropertyName("workItemContextId")]
    public string? WorkItemContextId { get; init; }

    /// <summary>
    /// Environment manifest context pack: DRAMENEX_CODE.md repository rules content.
    /// When non-null, prepended to the system prompt as repository-specific guidance.
    /// </summary>
    [JsonPropertyName("dramenexCodeRulesMd")]
    public string? DramenexCodeRulesMd { get; init; }

    /// <summary>
    /// System prompt mode from workspace-local runtime input: none, default, or custom.
    /// </summary>
    [JsonPropertyName("dramenexCodeSystemPromptMode")]
    public string? DramenexCodeSystemPromptMode { get; init; }

    /// <summary>
    /// System prompt text from DRAMENEX_CODE.md when mode is "custom".
    /// When non-null, prepended to the system prompt.
    /// </summary>
    [JsonPropertyName("dramenexCodeSystemPrompt")]
    public string? DramenexCodeSystemPrompt { get; init; }

    /// <summary>
    /// Null means the caller did not say, which is kept apart from an explicit false; the
    /// initializer only restates the default.
    /// </summary>
    [JsonPropertyName("approvedNewDirectoryCreation")]
    public bool? ApprovedNewDirectoryCreation { get; init; } = null;

    /// <summary>
    /// Opaque experiment credential leases keyed by provider id.
    /// These must never be logged or exposed by session status/export projections.
    /// </summary>
    [JsonPropertyName("providerCredentialLeases")]
    public IDictionary<string, string>? ProviderCredentialLeases { get; init; }

    /// <summary>
    /// Shared project-intelligence read grant minted by `pie` for retrieval-backed
    /// session-context graph lookup. VNext surfaces never store this directly; they
    /// pass it through with the normal structured execution envelope.
    /// </summary>
    [JsonPropertyName("projectIntelligenceReadGrant")]
    public CodeAgentProjectIntelligenceReadGrant? ProjectIntelligenceReadGrant { get; init; }

    /// <summary>
    /// Carried alongside the read grant; either may be set without the other.
    /// </summary>
    [JsonPropertyName("projectIntelligenceExecutionGrant")]
    public CodeAgentProjectIntelligenceExecutionGrant? ProjectIntelligenceExecutionGrant { get; init; }

    /// <summary>
    /// Null, true and false are three distinct states here, so a missing field is not the same as a
    /// disabled one.
    /// </summary>
    [JsonPropertyName("projectIntelligenceEnabled")]
    public bool? ProjectIntelligenceEnabled { get; init; }

    /// <summary>
    /// Null is distinct from false, so an omitted field carries no decision either way.
    /// </summary>
    [JsonPropertyName("workbenchInitialPromptOwned")]
    public bool? WorkbenchInitialPromptOwned { get; init; }
    /// <summary>
    /// Null is distinct from false, so an omitted field leaves the choice unset.
    /// </summary>
    [JsonPropertyName("fastMode")]
    public bool? FastMode { get; init; }

    /// <summary>
    /// MCP transport configuration for MCP host sessions. When present with a non-null
    /// Endpoint, the daemon discovers tools from the remote MCP server at bootstrap and
    /// wraps them with MCP-prefixed names, then applies tool filtering.
    /// </summary>
    [JsonPropertyName("mcp")]
    public McpSessionConfig? Mcp { get; init; }

    [JsonPropertyName("writerFencingToken")]
    public long? WriterFencingToken { get; init; }

    [JsonPropertyName("token")]
    public string? Token { get; init; }

    /// <summary>
    /// Initial user message to send immediately after session creation.
    /// When provided, the session worker dispatches this before the first
    /// session/message is routed, preventing race where early messages hit
    /// the same session before pi spawns. The cursor after this turn
    /// is used as the initial MessageCursor so caller polling starts
    /// from the correct position without waiting for pi stdout.
    /// </summary>
    [JsonPropertyName("initialPrompt")]
    public string? InitialPrompt { get; init; }

    [JsonPropertyName("workflowSessionTurnBinding")]
    public WorkflowVNextSessionTurnBinding? WorkflowSessionTurnBinding { get; init; }

    /// <summary>
    /// Product-project execution routes, ordered by primary first and fallbacks after.
    /// This is target resolution, not a normal turn queue.
    /// </summary>
    [JsonPropertyName("providerRoutes")]
    public IReadOnlyList<ProviderRouteSpec>? ProviderRoutes { get; init; }

    /// <summary>
    /// Optional context-window hints keyed by model id. Provider network discovery is a
    /// backend concern, but request-aware compaction must know the selected model limit
    /// before each provider call.
    /// </summary>
    [JsonPropertyName("modelContextWindows")]
    public IDictionary<string, int>? ModelContextWindows { get; init; }

    /// <summary>
    /// Optional max-output-token hints keyed by model id. Some OpenAI-compatible
    /// providers reject oversized max_tokens requests, so this must be resolved
    /// before the first provider launch rather than patched after an error.
    /// </summary>
    [JsonPropertyName("modelMaxOutputTokens")]
    public IDictionary<string, int>? ModelMaxOutputTokens { get; init; }
    /// <summary>
    /// Being a non-nullable bool with an initializer, this stays true when the field is absent from
    /// the JSON, so only an explicit false turns fallback off.
    /// </summary>
    [JsonPropertyName("providerFallbackEnabled")]
    public bool ProviderFallbackEnabled { get; init; } = true;

    /// <summary>
    /// TeamRun spawn spec. When set, this session is the TeamRunSessionV1 coordinator.
    /// Team execution happens inside the session — no daemon ownership.
    /// The session drives each TeamSection as a sub-worker (provider or TeamRun) until
    /// the team completes or fails.
    /// </summary>
    [JsonPropertyName("teamRun")]
    public TeamRunSpawnSpec? TeamRun { get; init; }
}
