using System.Text.Json;
using Dramenex.CodeAgent.Memory;
using Dramenex.CodeAgent.Runtime.Compaction;
using Microsoft.Agents.AI.Workflows;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// The model step of <see cref="SingleAgentChatWorkflow"/>: it takes the turn, asks the chat
/// client for the next answer, hands each tool call to the tool-dispatch executor one at a time,
/// and yields <see cref="SingleAgentChatFinished"/> when the model answers without tool calls.
/// </summary>
public sealed partial class SingleAgentLlmExecutor : StatefulExecutor<SingleAgentChatState>
{
    private readonly CodeAgentRunOptions _options;
    private readonly IChatClient _chatClient;
    private readonly ICodeAgentToolProvider _toolProvider;
    private readonly ICodeAgentSession _session;
    private readonly ILogger<SingleAgentLlmExecutor> _logger;
    private readonly Func<List<ChatMessage>>? _seedHistoryFactory;
    private readonly Func<CompactionProjectionState?>? _seedCompactionProjectionFactory;
    private readonly ProjectMemoryStore _memory;
    private readonly SemanticMemoryClient? _retriever;

    // Per-turn caches and the sinks of the workflow context that is handling the current message.
    private (string TurnId, ChatMessage? Message)? _turnMemory;
    private (string TurnId, ChatMessage? Message)? _turnProjectIntelligence;
    private IReadOnlyList<InContextMemoryItem>? _durableContextItems;
    private long _turnAuxiliaryTokenTotal;
    private Func<CodeAgentServiceEvent, CancellationToken, ValueTask>? _emitServiceNotice;
    private Func<CodeAgentRuntimeEvent, CancellationToken, ValueTask>? _emitRuntimeEvent;

    public SingleAgentLlmExecutor(
        string id,
        CodeAgentRunOptions options,
        IChatClient chatClient,
        ICodeAgentToolProvider toolProvider,
        ICodeAgentSession session,
        ILogger<SingleAgentLlmExecutor> logger,
        Func<List<ChatMessage>>? seedHistoryFactory = null,
        Func<CompactionProjectionState?>? seedCompactionProjectionFactory = null)
        : base(id, static () => new SingleAgentChatState())
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _chatClient = chatClient ?? throw new ArgumentNullException(nameof(chatClient));
        _toolProvider = toolProvider ?? throw new ArgumentNullException(nameof(toolProvider));
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _seedHistoryFactory = seedHistoryFactory;
        _seedCompactionProjectionFactory = seedCompactionProjectionFactory;
        _memory = new ProjectMemoryStore(
            options.WorkingDirectory,
            options.DramenexServerUrl,
            options.DramenexServerToken,
            options.SharedMemoryHttpClient,
            options.MemoryPack,
            memoryOptions: options.Memory,
            workspaceId: options.WorkspaceId,
            sessionId: options.SessionId,
            dramenexHomeDir: options.DramenexHomeDir);
        // Recall needs the shared memory server; without one the turn runs without recalled notes.
        _retriever = string.IsNullOrWhiteSpace(options.DramenexServerUrl) ? null : BuildRetriever();
    }

    /// <summary>
    /// The turn request starts the step, tool results come back from the dispatch executor, and
    /// the finished answer is the workflow's output.
    /// </summary>
    protected override ProtocolBuilder ConfigureProtocol(ProtocolBuilder protocolBuilder)
    {
        return protocolBuilder
            .ConfigureRoutes(routes =>
            {
                routes.AddHandler<SingleAgentChatRequest>(HandleRequestAsync);
                routes.AddHandler<SingleAgentToolDispatchResult>(HandleToolResultAsync);
                // TurnToken is accepted so the workflow can deliver it; the handler does nothing
                // with it.
                routes.AddHandler<TurnToken>(static (_, _, _) => ValueTask.CompletedTask);
            })
            .SendsMessageType(typeof(SingleAgentToolDispatchRequest))
            .YieldsOutputType(typeof(SingleAgentChatFinished));
    }

    private ValueTask HandleRequestAsync(SingleAgentChatRequest request, IWorkflowContext context, CancellationToken cancellationToken)
    {
        // Sinks are rebound on every message, so events always go to the context handling the
        // current one.
        BindSinks(context);
        return InvokeWithStateAsync(
            async (state, ctx, ct) =>
            {
                // The first request of a run starts from the seeded history, or an empty list.
                // Later requests continue the stored history in place.
                var history = state.Started ? state.History : _seedHistoryFactory?.Invoke() ?? [];
                string? fingerprint = null;
                // An empty text continues the history as it stands (the approved-plan hand-off).
                if (!string.IsNullOrWhiteSpace(request.Turn.Text))
                {
                    var user = ImageAttachmentResolver.BuildUserMessage(request.Turn.Text, _options.AttachmentAccountId);
                    history.Add(user);
                    // Stays null when the text is empty, so a continuation has no fingerprint for
                    // the budget step.
                    fingerprint = user.Text;
                }

                _turnAuxiliaryTokenTotal = 0;
                // A fresh state object, so only the history and the compaction projection carry
                // over from the previous turn. The projection is seeded only on the first request.
                var started = new SingleAgentChatState
                {
                    Turn = request.Turn,
                    TurnStartUserMessageFingerprint = fingerprint,
                    History = history,
                    CompactionProjection = state.Started ? state.CompactionProjection : _seedCompactionProjectionFactory?.Invoke(),
                    Started = true,
                    TurnStartedAtTicks = DateTimeOffset.UtcNow.UtcTicks,
                    EffectiveModelId = request.Turn.Model,
                    EffectiveIntegrationAccountId = request.Turn.IntegrationAccountId,
                };
                return await RunOneIterationAsync(started, ctx, ct).ConfigureAwait(false);
            },
            context,
            cancellationToken: cancellationToken);
    }

    private ValueTask HandleToolResultAsync(SingleAgentToolDispatchResult result, IWorkflowContext context, CancellationToken cancellationToken)
    {
        BindSinks(context);
        return InvokeWithStateAsync(
            async (state, ctx, ct) =>
            {
                var history = state.History;
                // The result is appended before the next call is sent, so that call's history
                // snapshot includes it.
                history.Add(new ChatMessage(ChatRole.Tool, [new FunctionResultContent(result.ToolCallId, result.ResultText)]));
                // The tool calls from one model answer are dispatched one at a time. The model
                // runs again only after the last result is back.
                if (state.RemainingToolCalls.Count > 0)
                {
                    var next = state.RemainingToolCalls[0];
                    await DispatchAsync(next, state.Turn, history, ctx, ct).ConfigureAwait(false);
                    return state with { History = history, RemainingToolCalls = [.. state.RemainingToolCalls.Skip(1)] };
                }

                // The iteration index grows once per model answer, not once per tool call.
                return await RunOneIterationAsync(state with { History = history, IterationIndex = state.IterationIndex + 1 }, ctx, ct).ConfigureAwait(false);
            },
            context,
            cancellationToken: cancellationToken);
    }

    private void BindSinks(IWorkflowContext context)
    {
        _emitRuntimeEvent = (evt, ct) => context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(evt), ct);
        _emitServiceNotice = (evt, ct) => context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(evt), ct);
    }

    /// <summary>
    /// The history is copied, so the dispatched request does not change as later messages are
    /// appended.
    /// </summary>
    private static ValueTask DispatchAsync(
        SingleAgentPendingToolCall call,
        CodeAgentTurn turn,
        List<ChatMessage> history,
        IWorkflowContext context,
        CancellationToken cancellationToken)
        => context.SendMessageAsync(
            new SingleAgentToolDispatchRequest(call.ToolCallId, call.ToolName, call.ArgumentsJson, turn, [.. history]),
            cancellationToken);

    /// <summary>
    /// One model call: the history plus this turn's recalled context goes to the chat client; tool
    /// calls are handed to dispatch, a plain answer ends the turn (or continues a /loop or /goal).
    /// </summary>
    private async ValueTask<SingleAgentChatState> RunOneIterationAsync(
        SingleAgentChatState state,
        IWorkflowContext context,
        CancellationToken cancellationToken)
    {
        var turn = state.Turn;
        var history = state.History;
        // An override can lower the limit but never raise it. Example: override 50 with a
        // configured 20 gives 20, and override 5 gives 5.
        var maxIterations = Math.Min(turn.MaxIterationsOverride ?? _options.MaxIterations, _options.MaxIterations);
        if (state.IterationIndex >= maxIterations)
        {
            var notice = $"Stopped: reached the limit of {maxIterations} model steps for this turn.";
            await EmitTurnStopAsync(turn, notice, "stalled", context, cancellationToken).ConfigureAwait(false);
            await context.YieldOutputAsync(new SingleAgentChatFinished(notice, history, state.CompactionProjection), cancellationToken).ConfigureAwait(false);
            // Started is cleared so the next request begins a new turn instead of continuing this
            // one.
            return state with { Started = false, RemainingToolCalls = [] };
        }

        var activeModel = state.EffectiveModelId ?? _options.Model;
        // A copy of the history. Recalled context and style context go only into this copy and are
        // never saved to the history.
        var modelInput = new List<ChatMessage>(history);
        var optionalContext = new List<ChatMessage>();
        if (await ResolveTurnMemoryAsync(turn, cancellationToken).ConfigureAwait(false) is { } memory)
            optionalContext.Add(memory);
        // Recalled context goes just before the newest user message, so the history stays a prefix.
        var lastUser = modelInput.FindLastIndex(static m => m.Role == ChatRole.User);
        // With no user message, the context is appended at the end. Example: [system, user,
        // assistant, tool] puts it at index 1.
        modelInput.InsertRange(lastUser < 0 ? modelInput.Count : lastUser, optionalContext);
        AddQuickDeliveryStyleContext(modelInput, turn);

        var chatOptions = new ChatOptions
        {
            ModelId = activeModel,
            Tools = BuildAITools(turn),
        };
        if (!string.IsNullOrWhiteSpace(state.EffectiveIntegrationAccountId))
            (chatOptions.AdditionalProperties ??= [])["dramenex.integration_account_id"] = state.EffectiveIntegrationAccountId.Trim();
        // The newest user message is used when there is one; otherwise a message is built from the
        // turn text.
        var turnMessage = lastUser < 0 ? new ChatMessage(ChatRole.User, turn.Text) : history[lastUser];
        // Runs after all context has been added, so the budget covers exactly what is sent.
        await FitRequestToProviderBudgetAsync(
            context, modelInput, optionalContext, turnMessage, state.TurnStartUserMessageFingerprint, chatOptions, cancellationToken).ConfigureAwait(false);

        var updates = new List<ChatResponseUpdate>();
        // Text and reasoning deltas are streamed as events, and all updates are kept to rebuild
        // the full response afterwards.
        await foreach (var update in _chatClient.GetStreamingResponseAsync(modelInput, chatOptions, cancellationToken).ConfigureAwait(false))
        {
            updates.Add(update);
            foreach (var content in update.Contents)
            {
                if (content is TextContent { Text.Length: > 0 } text)
                    await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(new CodeAgentStreamDeltaEvent(text.Text, false, update.ModelId ?? activeModel)), cancellationToken).ConfigureAwait(false);
                else if (content is TextReasoningContent { Text.Length: > 0 } reasoning)
                    await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(new CodeAgentStreamDeltaEvent(reasoning.Text, true, update.ModelId ?? activeModel)), cancellationToken).ConfigureAwait(false);
            }
        }

        var response = updates.ToChatResponse();
        var responseModel = string.IsNullOrWhiteSpace(response.ModelId) ? activeModel : response.ModelId;
        var totalTokens = state.TurnTotalTokens;
        if (response.Usage is { } usage)
        {
            // Missing counts count as zero.
            totalTokens += usage.TotalTokenCount ?? 0;
            await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(new CodeAgentUsageEvent(
                responseModel,
                (int)(usage.InputTokenCount ?? 0),
                (int)(usage.OutputTokenCount ?? 0),
                (int)(usage.TotalTokenCount ?? 0),
                HistoryMessageCount: history.Count,
                HistoryEstimatedTokens: SingleAgentChatHelpers.EstimateHistoryTokens(history))
            { AgentId = "root" }), cancellationToken).ConfigureAwait(false);
        }

        // The tool-call messages go into the history before dispatch, so every tool request
        // carries the call it answers.
        history.AddRange(response.Messages);
        state = state with { History = history, TurnTotalTokens = totalTokens };
        var calls = response.Messages
            .SelectMany(static m => m.Contents.OfType<FunctionCallContent>())
            .Select(static c => new SingleAgentPendingToolCall(c.CallId, c.Name, JsonSerializer.Serialize(c.Arguments ?? new Dictionary<string, object?>())))
            .ToList();
        if (calls.Count > 0)
        {
            // Only the first call is dispatched now. The rest wait in RemainingToolCalls and go
            // out one per returned result.
            await DispatchAsync(calls[0], turn, history, context, cancellationToken).ConfigureAwait(false);
            return state with { RemainingToolCalls = calls.Skip(1).ToList() };
        }

        var answer = response.Text;
        // The sentinel is removed from the text shown to the user, but the match still reaches the
        // loop check.
        var loopDone = StandaloneLoopDoneSentinelPattern.IsMatch(answer);
        if (loopDone)
            answer = StandaloneLoopDoneSentinelPattern.Replace(answer, string.Empty).TrimEnd();
        if (!string.IsNullOrWhiteSpace(answer))
            await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(new CodeAgentTextEvent(answer)), cancellationToken).ConfigureAwait(false);

        // The /loop check runs before the /goal check. Either one returning a next state skips the
        // finish.
        if (await TryContinueLoopAsync(turn, answer, loopDone, history, state, responseModel, state.EffectiveIntegrationAccountId, context, cancellationToken).ConfigureAwait(false) is { } looped)
            return looped;
        var goal = await TryContinueGoalAsync(turn, answer, history, state, responseModel, state.EffectiveIntegrationAccountId, context, cancellationToken).ConfigureAwait(false);
        if (goal.NextState is { } continued)
            return continued;

        // The turn ends with the cleaned answer, and the history is kept for the next request.
        await context.YieldOutputAsync(new SingleAgentChatFinished(answer, history, state.CompactionProjection), cancellationToken).ConfigureAwait(false);
        return state with { Started = false, RemainingToolCalls = [] };
    }
}
