namespace Dramenex.CodeAgent;

using global::Dramenex.CodeAgent.Integrations;
using global::Dramenex.CodeAgent.Memory;
using global::Dramenex.CodeAgent.Runtime;
using global::Dramenex.CodeAgent.Runtime.Compaction;
using global::Dramenex.CodeAgent.Watch;
using System.Net.Http;
using System.Threading.Channels;

/// <summary>
/// Inputs to <see cref="CodeAgentRunner.ExecuteAsync"/>.
/// This is intentionally the smallest surface — what every CLI mode (repl / run /
/// serve / doctor) needs. Mode-specific options may be added later as new records.
/// </summary>
public sealed record CodeAgentRunOptions
{
    /// <summary>The model id to request — e.g. <c>"gpt-4o-mini"</c>.</summary>
    public required string Model { get; init; }

    /// <summary>
    /// Optional explicit Extensions.AI provider id selected by the user or frontend.
    /// When supplied, the runner creates a direct <see cref="CodeAgentModelRetryingChatClient"/>
    /// for that provider and any requested fallbacks, avoiding ambiguous model-id routing.
    /// </summary>
    public string? ProviderId { get; init; }

    /// <summary>
    /// Optional reasoning/thinking effort for implementation metadata. Providers decide whether
    /// and how to apply it; the runner must not depend on concrete Copilot.Sdk enum types.
    /// </summary>
    public string? ReasoningEffort { get; init; }

    /// <summary>Fail-safe role/model bindings used as a user-selected fallback ladder without changing declarative-tool semantics.</summary>
    public IReadOnlyList<CodeAgentRoleBinding> RoleBindings { get; init; } = [];

    /// <summary>When false, explicit-provider mode fails instead of trying declared role fallbacks.</summary>
    public bool ProviderFallbackEnabled { get; init; } = true;

    /// <summary>Configuration for optional role-based model auto-routing.</summary>
    public AutoRouterConfig? AutoRouter { get; init; }

    /// <summary>Optional system prompt prepended to the conversation.</summary>
    public string? SystemPrompt { get; init; }

    /// <summary>
    /// Human-readable purpose for this runner session. Recorded with any server-created
    /// session so the continuity service can distinguish an authenticated client instance
    /// from the session it created for a requested project/workspace scope.
    /// </summary>
    public string? SessionPurpose { get; init; }

    /// <summary>
    /// Optional project identifier. When supplied together with a configured Dramenex server,
    /// <see cref="CodeAgentRunner"/> attaches the project browser only for the startup
    /// reconcile probe and deterministic discovery-cache materialization.
    /// </summary>
    public string? ProjectId { get; init; }

    /// <summary>
    /// Exact, explicitly selected source paths for a bounded review session. When set,
    /// <see cref="CodeAgentRunner"/> attaches a reader limited to these files instead of
    /// inferring authority from PinnedMemory labels or session creation order.
    /// </summary>
    public IReadOnlyList<string>? PinnedPaths { get; init; }

    /// <summary>Working directory for the magentic tools. Must be set.</summary>
    public required string WorkingDirectory { get; init; }

    /// <summary>
    /// True when a concrete workspace was supplied; false for a workspaceless chat session
    /// such as the default MagenticCode TUI launch.
    /// </summary>
    public bool HasWorkspace { get; init; } = true;

    /// <summary>Optional sandbox executor; if provided, run_command executes there.</summary>
    public ISandboxCommandExecutor? Sandbox { get; init; }

    /// <summary>
    /// Host-subprocess shell when no <see cref="Sandbox"/> isolation is configured. Always
    /// non-null at runtime (<see cref="HostShellCommandExecutor"/> is the fail-closed default
    /// instance). Reads as <c>ShellCommandExecutor ?? Sandbox</c> for callers that still
    /// set <see cref="Sandbox"/> alone.
    /// </summary>
    public IShellCommandExecutor ShellCommandExecutor
        => Sandbox ?? (IShellCommandExecutor)HostShellCommandExecutor.Instance;

    /// <summary>Maximum agent iterations before forced stop. Default 100.</summary>
    public int MaxIterations { get; init; } = 100;

    /// <summary>Maximum goal-final-response continuations without set_goal_status("complete").</summary>
    public int MaxGoalContinuationsWithoutCompletion { get; init; }

    /// <summary>
    /// Per-turn token budget (default 5M = 5,000,000). Each new user message accumulates
    /// into this scope. Set to <c>0</c> to disable per-turn capping. Long multi-iteration
    /// agent dispatches with per-iteration re-referencing of large history easily approach
    /// 500k catastrophic-loop thresholds within a single turn; the inline
    /// <c>ctx=Nk turn=Mk</c> prefix on tool results gives the model a live signal it can
    /// read in its own context to self-throttle. Lower the default downward via this
    /// property if you're on a tighter cost budget; raise it (or set to 0) for known-large
    /// runs where the brake would interfere.
    /// </summary>
    public long MaxTurnTotalTokens { get; init; } = 5_000_000;

    /// <summary>
    /// Per-session token budget (default 10M = 10,000,000). Accumulates across all turns
    /// of the session — the cumulative ceiling above <see cref="MaxTurnTotalTokens"/>.
    /// Survives <c>new_session</c> intentionally (see <see cref="CodeAgentSession.ResetForNewSessionPreservingTotals"/>).
    /// Set to <c>0</c> to disable.
    /// </summary>
    public long MaxSessionTotalTokens { get; init; } = 10_000_000;

    /// <summary>
    /// Per-turn watchdog wall-clock ceiling. Each request/continuation receives a fresh allowance;
    /// the clock pauses while the model, server, or tools are actively working so only long
    /// silent/idle periods trigger restoration. Set <see cref="TimeSpan.Zero"/> to disable.
    /// </summary>
    public TimeSpan MaxTurnWallClock { get; init; } = TimeSpan.FromHours(2);

    /// <summary>
    /// Optional diagnostic callback that returns cumulative watchdog-paused time for the
    /// active request/continuation. It must be cheap and synchronous because the watchdog
    /// calls it from a tight periodic loop. The TUI uses this to replace token-baseline UI
    /// estimation with stream-observed active vs idle timing.
    /// </summary>
    public Func<TimeSpan>? GetTurnPausedDuration { get; init; }

    /// <summary>Optional first user goal; passed straight to AgentSession.RunAsync.</summary>
    public string? InitialGoal { get; init; }

    /// <summary>Stable identity of the current runner/protocol instance. Defaults to the root agent.</summary>
    public string AgentId { get; init; } = "agent_root";

    /// <summary>Optional parent for a child runner/session created by a coordinator. Null means root.</summary>
    public string? ParentAgentId { get; init; }

    /// <summary>Deliver a turn causally after a specific protocol turn on the same agent.</summary>
    public string? TurnId { get; init; }

    /// <summary>Deliver a new protocol turn immediately after the current end of this agent's stream.</summary>
    public string RuntimeMode { get; init; } = "none";

    /// <summary>Opaque checkpoint associated with the snapshot whose causal_seq starts this runner's stream.</summary>
    public string? InitialCheckpointId { get; init; }

    /// <summary>Optional Dramenex server URL for the <see cref="ConversationArchiveTool"/> to point at.</summary>
    public string? DramenexServerUrl { get; init; }

    /// <summary>Bearer token for the Dramenex server. Required when <see cref="DramenexServerUrl"/> is set.</summary>
    public string? DramenexServerToken { get; init; }

    /// <summary>
    /// Optional shared HTTP client tied to the host's lifetime — e.g. cli.py's
    /// module-level <c>_ARCHIVE_CLIENT</c>. When set, every tool category below
    /// shares this client through their own <c>BindSharedClient</c> entrypoint.
    /// When null, <see cref="CodeAgentRunner"/> builds its own per-invocation
    /// client (re-handshakes per CLI invocation) — fine for tests.
    /// </summary>
    public HttpClient? SharedMemoryHttpClient { get; init; }

    /// <summary>
    /// Ambient memory-subsystem configuration: whether per-turn memory injection is
    /// active, and the relevance threshold for the archive-search injection.
    /// Defaults to enabled. Immutable per invocation; ask the user to change config
    /// or pass <c>--no-memory-injection</c> and relaunch MagenticCode to toggle it.
    /// </summary>
    public CodeAgentMemoryOptions Memory { get; init; } = new();

    /// <summary>
    /// Immutable workspace memory authority captured before this invocation connected.
    /// CLI-owned callers populate it through <see cref="CodeAgentMemoryAuthorityCapture"/>;
    /// embedded/default callers leave null so <see cref="CodeAgentMemoryAuthorityState"/>
    /// records explicit "already attempted, nothing pre-captured" and refuses later reads
    /// instead of reloading workspace memory from a live file.
    /// </summary>
    public Dramenex.CodeAgent.Memory.WorkspaceMemoryPack? MemoryPack { get; init; }

    /// <summary>
    /// Dramenex server-canonical workspace id resolved by the CLI for this invocation.
    /// Guard before memory delta submission so late-bound graph readers cannot
    /// fall back to process-global CWD or <c>.qwen-cli.json</c>.
    /// </summary>
    public string? WorkspaceId { get; init; }

    /// <summary>
    /// Stable identifier for this process' authenticated interactive client instance.
    /// It is metadata only and is never sent as a domain owner/secret when calling
    /// substrate services.
    /// </summary>
    public string? ExecutionEnvironmentId { get; init; }

    /// <summary>
    /// Explicit operator-selected local project for this process. Context handles fetched
    /// from this project carry provenance for edit attribution.
    /// </summary>
    public string? SelectedProjectIntelligenceWorkItemId { get; init; }

    /// <summary>
    /// Live current project-intelligence enablement for a substrate-aware TUI session.
    /// Evaluated at capability invocation; in-flight requests keep their captured grant,
    /// and a disable takes effect before the next capability action.
    /// </summary>
    public Func<bool?>? GetProjectIntelligenceEnabled { get; init; }

    /// <summary>
    /// Current-participant and current-policy read authority refreshed by a substrate-aware host.
    /// </summary>
    public Func<CodeAgentProjectIntelligenceReadGrant>? GetProjectIntelligenceReadGrant { get; init; }

    /// <summary>
    /// Current-participant, unrevoked execution authority for summarize/compact and the
    /// project work item it must evidence against.
    /// </summary>
    public Func<CodeAgentProjectIntelligenceExecutionGrant>? GetProjectIntelligenceExecutionGrant { get; init; }

    /// <summary>
    /// Test/service boundary for complete bounded UTF-8 Markdown artifacts. Composition must
    /// inject a real recorder before it constructs read or execution grants.
    /// </summary>
    public ProjectIntelligenceMarkdownArtifactRecorder? RecordProjectIntelligenceMarkdownArtifactAsync { get; init; }

    /// <summary>
    /// Test/service boundary accepting ONLY the complete ADR 0003 decision envelope for the active
    /// immutable project work item. Null when participation/provenance is unavailable closed.
    /// </summary>
    public ProjectIntelligenceDecisionRecorder? RecordProjectIntelligenceDecisionAsync { get; init; }

    /// <summary>
    /// Test/service boundary accepting ONLY the schema-identified ADR 0003 release envelope for
    /// the active immutable project work item. Null when participation/provenance is unavailable closed.
    /// </summary>
    public ProjectIntelligenceReleaseRecorder? RecordProjectIntelligenceReleaseAsync { get; init; }

    /// <summary>
    /// Dramenex process home used for server discovery. Tests use an isolated path so workstation
    /// discovery state cannot make shared-memory tools advertise outside the sandbox.
    /// </summary>
    public string? DramenexHomeDir { get; init; }

    /// <summary>
    /// Dramenex account currently configured for workstation file-reference addressing.
    /// Sandbox CLI turns must not inherit HOME/DRAMENEX_HOME because the runner now uses
    /// an isolated Dramenex home; pass the configured account explicitly instead.
    /// </summary>
    public string? AttachmentAccountId { get; init; }

    /// <summary>
    /// Environment binding used for sandbox command execution. Built-in coding tools
    /// use this instead of inheriting the Dramenex process HOME/DRAMENEX_HOME.
    /// </summary>
    public SessionToolEnvironment ToolEnvironment { get; init; } = new();

    /// <summary>Optional session id to resume / use as the durable history key.</summary>
    public string? SessionId { get; init; }

    /// <summary>Compaction seam — preemptive + 413-driven. Null when none is supplied.</summary>
    public ICompactionStrategy? CompactionStrategy { get; init; }

    /// <summary>
    /// Per-model context window sizes — the deterministic denominator the ctx prefix and
    /// the TUI's context gauge divide usage by. Empty by default, which routinely leaves
    /// the window unknown; compose from <see cref="ModelCapabilityRegistry.DefaultContextWindows"/>.
    /// </summary>
    public IReadOnlyDictionary<string, int> ModelContextWindows { get; init; }
        = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Per-model output-token caps the <see cref="Observability.CodeAgentTracingChatClient"/>
    /// live-streams (keyed by <see cref="Observability.CodeAgentTracingChatClient.ModelCapKey"/>)
    /// so the TUI doesn't fall back to the assumed <c>BudgetGauge.DefaultOutputTokenCap</c>.
    /// Empty by default — compose from <see cref="ModelCapabilityRegistry.DefaultOutputTokenCaps"/>.
    /// </summary>
    public IReadOnlyDictionary<string, int> ModelMaxOutputTokens { get; init; }
        = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Per-model token counter — estimates the exact input-token share charged to each
    /// context-packet source and the per-block demand for over-window elision before any
    /// budget is spent. <c>null</c> estimates with the historical 4-chars/token
    /// approximation; compose a real tokenizer (e.g. from
    /// <see cref="ModelCapabilityRegistry.DefaultTokenizers"/>) for exact counts on
    /// well-covered model families.
    /// </summary>
    public ITokenizer? Tokenizer { get; init; }

    /// <summary>
    /// Optional channel of user turns consumed while a goal-continuation loop is in
    /// flight. Non-slash-command lines typed at the MagentiCode prompt mid-turn are written
    /// here by the TUI and spliced in at the next loop boundary, so the model sees
    /// them as the user's freshest word rather than queueing past its own
    /// continuation. Unread/abandoned lines remain recoverably queued for the next
    /// turn. Null disables splice-in (default).
    /// </summary>
    public ChannelReader<string>? UserMessageChannel { get; init; }

    /// <summary>
    /// Optional brokered-integration resolver. Invoked per tool call for the CLI
    /// <c>credential_ref</c> slot, returning a value only means the id is configured
    /// broker metadata; it never contains authorization material. Tool HTTP clients
    /// connect to the local Unix-domain-socket broker, which injects the account-scoped
    /// header and forwards only a correlation id to Dramenex's one-hop HTTP executor.
    /// Returning <see cref="IntegrationCredential.Unavailable"/> (or throwing)
    /// fails the call closed with a redacted diagnostic. Null disables brokered authorization.
    /// </summary>
    public Func<string, IntegrationCredential>? ResolveIntegration { get; init; }

    /// <summary>
    /// Optional registrar for background-watch subscriptions. Each successful
    /// <c>run_command_in_background</c> / <c>bash_execute_in_background</c>
    /// subscribes here with the spawned process id and the background record id;
    /// an exit that produced output becomes a pending user message delivered at the
    /// next turn boundary. Null (tests/embedded callers) keeps the legacy poll-only
    /// behavior.
    /// </summary>
    public IBackgroundWatchRegistrar? Watches { get; init; }

    /// <summary>
    /// Context-owned Shell execution authority: one bounded path for foreground and background,
    /// native and compatibility commands, with background commands tied to this runner's owner.
    /// </summary>
    public IBackgroundCommandManager? BackgroundCommands { get; init; }

    /// <summary>Optional session-scoped child-agent registry.</summary>
    public IChildSessionController? ChildSessions { get; init; }

    /// <summary>Optional delegation runner; present only for children whose parent authorized one more level.</summary>
    public IDelegatedTaskRunner? Delegation { get; init; }

    /// <summary>Refuse checkpoint access/persistence for session histories explicitly selected as one-shot.</summary>
    public bool EphemeralDelegation { get; init; }

    /// <summary>
    /// Sources from loaded engine extensions. The builtin source is always provided
    /// by the runner when workspace skill discovery is active.
    /// </summary>
    public IReadOnlyList<ExtensionSkillSource> ExtensionSkillSources { get; init; } = [];
}
