/*
 * Builds the mode object that runs code-agent turns, choosing it by the exact string in the
 * options' RuntimeMode. The tool-list overload turns its tools into a static provider and calls
 * the provider overload, which instruments the chat client once and passes it to the chosen mode.
 * For "none", a single-agent mode and a magentic mode sit behind a private router that picks one
 * of them on each turn from the turn's agent flag state. The router takes its checkpoint
 * operations only from the single-agent mode.
 */
using Dramenex.CodeAgent.Tools;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Dramenex.CodeAgent.Runtime;

public static class CodeAgentModeFactory
{
    /// <summary>
    /// When tools is null, the default set from DefaultTools.Build() is used, so callers can omit
    /// tools entirely.
    /// </summary>
    public static ICodeAgentMode Create(
        ICodeAgentSession session,
        CodeAgentRunOptions options,
        IChatClient chatClient,
        IEnumerable<ToolDefinition>? tools = null,
        ILoggerFactory? loggerFactory = null) =>
        Create(
            session,
            options,
            chatClient,
            new StaticCodeAgentToolProvider(tools ?? DefaultTools.Build()),
            loggerFactory);

    public static ICodeAgentMode Create(
        ICodeAgentSession session,
        CodeAgentRunOptions options,
        IChatClient chatClient,
        ICodeAgentToolProvider toolProvider,
        ILoggerFactory? loggerFactory = null)
    {
        // The client is wrapped once here, so every mode below, including both modes inside the
        // router, receives the same instrumented client.
        var observedChatClient = MafObservability.InstrumentChatClient(chatClient, loggerFactory);

        // Matching is exact and case-sensitive; any other value, null included, falls to the
        // discard arm and throws ArgumentOutOfRangeException.
        return options.RuntimeMode switch
        {
            "plain-chat" => new PlainChatMode(options, observedChatClient),
            "magentic" => new MagenticCodeAgentMode(session, options, observedChatClient, toolProvider, loggerFactory),
            "group" => new GroupChatCodeAgentMode(session, options, observedChatClient, toolProvider, loggerFactory),
            "chat-client-agent-pilot" => new ChatClientAgentPilotMode(session, options, observedChatClient, toolProvider, loggerFactory),
            "none" => CreateSingleAgentWithFlagRouting(session, options, observedChatClient, toolProvider, loggerFactory),
            _ => throw new ArgumentOutOfRangeException(nameof(options), options.RuntimeMode, "Unsupported code-agent runtime mode.")
        };
    }

    private static ICodeAgentMode CreateSingleAgentWithFlagRouting(
        ICodeAgentSession session,
        CodeAgentRunOptions options,
        IChatClient chatClient,
        ICodeAgentToolProvider toolProvider,
        ILoggerFactory? loggerFactory)
    {
        // Both inner modes are built eagerly from the same session, options, client and tool
        // provider, though a given turn runs only one of them.
        var defaultMode = new SingleAgentChatMode(session, options, chatClient, toolProvider, loggerFactory);
        var subagentMode = new MagenticCodeAgentMode(session, options, chatClient, toolProvider, loggerFactory);
        return new AgentFlagRoutingCodeAgentMode(defaultMode, subagentMode);
    }

    private sealed class AgentFlagRoutingCodeAgentMode : ICodeAgentMode, ICodeAgentCheckpointControl
    {
        private readonly ICodeAgentMode _defaultMode;
        private readonly ICodeAgentMode _subagentMode;
        /// <summary>
        /// Null when the default mode does not implement checkpoint control; the subagent mode is
        /// never checked for it.
        /// </summary>
        private readonly ICodeAgentCheckpointControl? _checkpointControl;

        public AgentFlagRoutingCodeAgentMode(ICodeAgentMode defaultMode, ICodeAgentMode subagentMode)
        {
            _defaultMode = defaultMode;
            _subagentMode = subagentMode;
            _checkpointControl = _defaultMode as ICodeAgentCheckpointControl;
        }

        public string Name => _defaultMode.Name;

        /// <summary>
        /// Reading Capabilities throws InvalidOperationException when the default mode has no
        /// checkpoint control, rather than returning an empty value.
        /// </summary>
        public CodeAgentCheckpointCapabilities Capabilities => CheckpointControl().Capabilities;

        public async IAsyncEnumerable<CodeAgentRuntimeEvent> RunTurnAsync(
            CodeAgentTurn turn,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
        {
            // Only an explicit true routes to the subagent mode; a null flag state or a false flag
            // takes the default path.
            if (turn.AgentFlagState?.SubagentRequested == true)
            {
                // This detail event is yielded before any subagent event, so consumers see the
                // routing notice first.
                yield return CodeAgentServiceEvent.Detail(
                    "Dramenex /subagent routing: using magentic multi-agent mode for this turn.",
                    "subagent.routed",
                    "Using Magentic orchestration");

                // The caller's cancellation token is forwarded, and awaits on the inner enumerator
                // skip context capture.
                await using var subagentEvents = _subagentMode.RunTurnAsync(turn, ct)
                    .ConfigureAwait(false)
                    .GetAsyncEnumerator();
                while (await subagentEvents.MoveNextAsync())
                    yield return subagentEvents.Current;

                // Ends the stream here so a subagent turn never also runs through the default
                // mode.
                yield break;
            }

            await using var defaultEvents = _defaultMode.RunTurnAsync(turn, ct)
                .ConfigureAwait(false)
                .GetAsyncEnumerator();
            while (await defaultEvents.MoveNextAsync())
                yield return defaultEvents.Current;
        }

        /// <summary>
        /// Every checkpoint call goes to the default mode, even after turns that were handled by
        /// the subagent mode.
        /// </summary>
        public Task<string> ListAsync(CancellationToken ct)
            => CheckpointControl().ListAsync(ct);

        public Task<CheckpointListResponse> ListCheckpointsAsync(CancellationToken ct)
            => CheckpointControl().ListCheckpointsAsync(ct);

        public Task<string> SaveAsync(string? label, CancellationToken ct)
            => CheckpointControl().SaveAsync(label, ct);

        public Task<string> SaveAsync(string? label, CheckpointConversationAnchor conversationAnchor, CancellationToken ct)
            => CheckpointControl().SaveAsync(label, conversationAnchor, ct);

        public Task<string> RevertAgentStateAsync(string? checkpointId, CancellationToken ct)
            => CheckpointControl().RevertAgentStateAsync(checkpointId, ct);

        public Task<string> RevertCodeAsync(string? checkpointId, CancellationToken ct)
            => CheckpointControl().RevertCodeAsync(checkpointId, ct);

        public Task<string> RevertAgentStateAndCodeAsync(string? checkpointId, CancellationToken ct)
            => CheckpointControl().RevertAgentStateAndCodeAsync(checkpointId, ct);

        /// <summary>
        /// Resolved on each call rather than in the constructor, so a router without checkpoint
        /// support can still be built and run turns.
        /// </summary>
        private ICodeAgentCheckpointControl CheckpointControl()
        {
            return _checkpointControl
                ?? throw new InvalidOperationException("Checkpoint controls are not available for this agent mode.");
        }
    }
}
