/*
 * Runs one model turn per workflow step over the checkpointed chat state. LoadStateAsync repairs a
 * resumed turn: it keeps the current runtime input, clears an interrupted control queue and
 * completes an interrupted run. PersistStateAsync queues the latest compaction projection before
 * base persistence. ExecuteAsync canonicalizes the turn and appends the current user message
 * unless it is already last. It then settles a usable model, compacts history when the projection
 * asks for it, and builds options and model input, fitted to the provider budget. It streams the
 * reply with throttled snapshot events, retries through the failover handler and commits the
 * buffered attempt. CompleteProviderResponseAsync then turns the response into the outcome event
 * and the next state.
 */
using System.Text;
using Dramenex.CodeAgent.Runtime.Compaction;
using Dramenex.CodeAgent.Tools;
using Dramenex.Wire.Messages;
using Microsoft.Agents.AI.Workflows;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>SingleAgent 的"调 LLM"节点：把 <see cref="SingleAgentChatState"/> 的 messages + 工具喂给
/// <see cref="IChatClient"/>，得到 assistant 回复；然后把 <term>决策/事件</term> 通过 <see cref="WorkflowEvent"/>
/// 抛到流上：
/// <list type="bullet">
/// <item><description>assistant 文本 → <see cref="CodeAgentAssistantMessageEvent"/>（SubAgent 已通过
///   <see cref="IElasticConcurrentUserDecisionStream"/> 直接拿愿望，这里只做展示）；</description></item>
/// <item><description>每个 <see cref="FunctionCallContent"/> → <see cref="SingleAgentPendingToolCall"/>
///   进 <see cref="SingleAgentChatState.PendingToolCalls"/>，由工具分流器（后续节点）执行；</description></item>
/// <item><description>0 个 tool call、文本非空 → 本轮 task 结束，事件 <c>success=true</c>。</description></item>
/// </list>
/// </summary>
/// <remarks>
/// 本 Executor 是 <see cref="StatefulExecutor{TState}"/>：<see cref="SingleAgentChatState"/> 由
/// Microsoft Agent Framework 的 workflow checkpoint 序列化，直接在 state record 上改 Iteration / Messages。
///
/// <para><b>事件消费方</b>：
/// <list type="bullet">
/// <item><description>SessionCoordinator：<see cref="CodeAgentAssistantMessageEvent"/>、
///   <see cref="CodeAgentToolResultEvent"/> → 写 transcript / 推 UI。</description></item>
/// <item><description>SubAgent runner：直接监听 <see cref="IElasticConcurrentUserDecisionStream"/>，不订阅 workflow event；
///   ConcurrentUserDecisionStream 单源策略。</description></item>
/// </list>
/// </para>
/// </remarks>
public sealed partial class SingleAgentLlmExecutor : StatefulExecutor<SingleAgentChatState>
{
    /// <summary>
    /// Workflow id of this executor; it is also handed to the base constructor as the executor's
    /// id.
    /// </summary>
    public const string ExecutorId = "SingleAgentLlmExecutor";

    /// <summary>
    /// Base options set MaxResumeIterations to 3 and enable RollBackOnException; the state record
    /// is the only per-turn data the base class checkpoints.
    /// </summary>
    public SingleAgentLlmExecutor()
        : base(id: ExecutorId, options: new StatefulContextOptions { MaxResumeIterations = 3, RollBackOnException = true })
    {
    }

    /// <summary>把上下文字符拍到 <see cref="SingleAgentChatOptions.MaxToolResultChars"/> 量级后帮用户润色（由构造函数 DI 注入）；可空 —— null 时退化为原内容 + 询问式结尾。</summary>
    private System.Func<string, System.Threading.CancellationToken, System.Threading.Tasks.ValueTask<string?>>? _polishCompactFallback =>
        _options.PolishCompactFallbackAsync;

    /// <inheritdoc />
    protected override async ValueTask<SingleAgentChatState> LoadStateAsync(
        IWorkflowContext context,
        string? scopeName,
        string key,
        CancellationToken cancellationToken)
    {
        // The base load runs first; every adjustment below works on the checkpointed state it
        // returns.
        var state = await base.LoadStateAsync(context, scopeName, key, cancellationToken).ConfigureAwait(false);
        // This runs before the control-queue check, because that check reads the state this call
        // returns.
        state = SingleAgentModelTurnResume.KeepCurrentMessageRuntime(state, _currentRuntimeInput);
        // restorable is filled whether or not the scope is cleared; clearing drops the queued
        // control messages of an interrupted turn.
        if (SingleAgentModelTurnResume.ShouldClearInterruptedControlQueue(state, _currentRuntimeInput, out var restorable))
            await context.QueueClearScopeAsync(ControlMessageQueueSchema.Name, cancellationToken).ConfigureAwait(false);
        // The restored-messages event depends only on restorable being non-empty, not on whether
        // the queue was cleared above.
        if (restorable.Count > 0)
            await context.AddEventAsync(
                new CodeAgentRuntimeEventEnvelope(new CodeAgentControlMessagesRestoredEvent(restorable)),
                cancellationToken).ConfigureAwait(false);

        // The last step hands interrupted-turn completion to the resume helper. The callback marks
        // the session's current run Succeeded, with the restored-final-assistant stop reason.
        return await SingleAgentModelTurnResume.CompleteInterruptedTurnAsync(
            context,
            _options.SessionId,
            state,
            _currentRuntimeInput,
            async ct =>
            {
                // Finds the session's current run; with no run open, the callback returns null and
                // nothing is completed.
                var begin = await _sessionRunStore!.GetCurrentRunAsync(_options.SessionId, ct).ConfigureAwait(false);
                if (begin is null)
                    return null;
                return await _sessionRunStore.TryCompleteRunByIdAsync(
                        begin.RunId,
                        RunStatuses.Succeeded,
                        endEventType: SingleAgentChatState.EventTypeTurnCompleted,
                        stopReason: SingleAgentChatState.EventTypeRestoredFinalAssistant,
                        ct: ct)
                    .ConfigureAwait(false);
            },
            cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    protected override async ValueTask PersistStateAsync(
        IWorkflowContext context,
        string? scopeName,
        string key,
        CancellationToken cancellationToken)
    {
        // State can be null here; the projection is only queued when one exists.
        var projection = State?.CompactionProjection;
        if (projection is not null)
        {
            // The scope is cleared before the new projection is queued, so one projection value
            // sits under the key at commit.
            await context.QueueClearScopeAsync(SingleAgentChatReducer.CompactionProjectionScope, cancellationToken).ConfigureAwait(false);
            // The immutable projection may have advanced after this workflow checkpoint was loaded. Queue the
            // current projection right before persisting State; queued state still commits before reducer output.
            await context
                .QueueStateUpdateAsync(SingleAgentChatReducer.CompactionProjectionStateKey, projection, SingleAgentChatReducer.CompactionProjectionScope, cancellationToken)
                .ConfigureAwait(false);
        }

        // Base persistence runs after the projection update is queued, matching the order
        // described above.
        await base.PersistStateAsync(context, scopeName, key, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 工作专用 tool 名字集合（不含 SubAgent / Exit / BashTask）。
    /// 派生自 <see cref="AgentToolCatalog.AllDescriptors"/> 中 <c>Role=Work</c> 的条目。
    /// </summary>
    private static readonly IReadOnlySet<string> SelectedWorkToolNames =
        ToolRole.Work.SelectedToolNamesFromHandlers();

    /// <summary>SingleAgent 的核心：把 state 中的 messages 交给 IChatClient，把返回的 tool calls 暂存到 state 后发事件；
    /// 由 <c>FinalizeToolResultsExecutor</c> 驱动：每个收尾轮有且只有一批工具。</summary>
    /// <remarks>
    /// 三段式结构（与 SubAgentTaskFeedbackLoop.CallLlmAndStageAsync 类似，但单轮）：
    ///  1. 准备：组装 options（含 backend 选定的模型/思考强度）、记录 LlmCalled 事件；
    ///  2. 流式消费 GetStreamingResponseAsync，每个 update 立即抛 <see cref="CodeAgentStreamDeltaEvent"/>；流结束后离线聚合写回 state（<see cref="AppendAssistantMessage"/> / <see cref="AppendPendingToolCallsAtRecordTail"/>）；
    ///  3. 尾声：base Stateful 会持久化 state；单独抛一个 "SingleAgent.llm_outcome" 事件携带 (hasToolCalls, batchId, pendingToolCount)，
    ///     Finalize 收到本轮产物后再把 tool 结果和复原连续性 owner turn 一起 append。
    /// </remarks>
    public new async ValueTask<SingleAgentChatState> ExecuteAsync(
        IWorkflowContext context,
        SingleAgentChatState state,
        CancellationToken cancellationToken)
    {
        // With no accepted turn in the runtime input, a direct-chat turn is made with a fresh GUID
        // id (N format, no dashes). Its fast mode, working directory, persona and language come
        // from options, and compaction and DLP are off.
        var rawTurn = _currentRuntimeInput.Turn ?? new CodeAgentTurn(
            Id: $"direct-turn:{Guid.NewGuid():N}",
            ClientTurnSeq: 0,
            Scheme: CodeAgentInputScheme.DirectChat,
            AcceptedMessageId: null,
            Mode: CodeAgentTurnModes.Auto,
            Loop: false,
            FastMode: _options.FastMode,
            ReasoningEffort: null,
            WorkingDirectory: _options.WorkingDirectory,
            ProviderAccount: null,
            ModelId: null,
            IntegrationAccountId: null,
            RoutingPolicy: null,
            AttachmentIds: [],
            PersonaSlug: _options.PersonaSlug,
            UseCompaction: false,
            UseDlp: false,
            DlpPack: null,
            PrivacyDenyList: null,
            Language: _options.Language);
        // Canonicalization may rewrite the turn. The Id comparison is the only guard, and any Id
        // change aborts the turn before the running event is emitted.
        var turn = rawTurn.CanonicalUse(_options.WorkingDirectory, personaSlug: _options.PersonaSlug);
        if (!string.Equals(turn.Id, rawTurn.Id, StringComparison.Ordinal))
            throw new InvalidOperationException($"Accepted turn {rawTurn.Id} has disabled-protection controls.");
        // Text of the current user message. It is used to spot a replayed duplicate below and is
        // passed to budget fitting and response completion.
        var currentTurnStartUserMessageFingerprint =
            SingleAgentChatHelpers.ExtractLastUserText(_currentRuntimeInput.CurrentUserMessage);
        // The running event goes out before model selection, so a turn that later fails on model
        // or provider errors has still been announced.
        await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(new CodeAgentTurnRunningEvent(
            turn.Id,
            turn.Mode,
            turn.Loop,
            turn.FastMode,
            turn.ReasoningEffort,
            turn.WorkingDirectory,
            turn.ProviderAccount,
            turn.ModelId,
            turn.IntegrationAccountId,
            turn.RoutingPolicy,
            turn.ClientTurnSeq,
            turn.Scheme,
            turn.AcceptedMessageId)), cancellationToken).ConfigureAwait(false);
        // StreamBudget takes a quick-mode flag; only the pending budget is kept, and it is used by
        // CompleteProviderResponseAsync at the end.
        var (_, pendingBudget) = _options.StreamBudget(turn.Mode == CodeAgentTurnModes.Quick);
        RoutingDecision? routing = null;
        if (routing is not null)
            await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(routing.Value.ToEvent()), cancellationToken).ConfigureAwait(false);

        // history stays the checkpointed list; new projections are built from it, never from the
        // working copy.
        var history = state.AllMessages;
        // A copy, so appending the current user message does not change the list held by state.
        var workingHistory = new List<ChatMessage>(history);
        // Precedence: a candidate built from the working history and the current session sequence,
        // then the runtime input's continuation, then the one stored in state.
        var branchContinuation = SingleAgentChatState.BuildCandidateBranchContinuation(
            workingHistory,
            _currentRuntimeInput.CurrentSessionSeq) ?? _currentRuntimeInput.BranchContinuation ?? state.BranchContinuation;
        // The projection is migrated to the chosen branch before ShouldCompact reads it below.
        ConversationBranchMigration.MigrateProjection(state.CompactionProjection, branchContinuation);

        // modelMessages is the same list object as workingHistory. The append below therefore also
        // grows the history that compaction and fingerprinting see.
        var modelMessages = workingHistory;
        string? turnStartUserMessageFingerprint = currentTurnStartUserMessageFingerprint;

        // 兜底：若 state 中最后一条 user message 已经与本轮 input 一致（含携带的附件指纹），视为 Stateful 恢复 +
        // reducer 重放造成的双写，跳过本次追加；已经包含时恢复现场；否则保留当前 user 消息；
        // 若 user message 指纹已落入 transcript 但尾部没有恢复目标，视为它已被消费。
        if (!string.IsNullOrWhiteSpace(currentTurnStartUserMessageFingerprint))
        {
            // Only the last message is compared. A matching user message further back does not
            // count, and the current message is appended again.
            var alreadyEnqueued = workingHistory.Count > 0
                && SingleAgentMessageProjection.MatchesUserFingerprint(workingHistory[^1], currentTurnStartUserMessageFingerprint);
            if (!alreadyEnqueued)
            {
                modelMessages.Add(_currentRuntimeInput.CurrentUserMessage!);
            }
        }

        // Set only inside the retry loop. If the loop body never finishes an attempt, it stays
        // null and the method returns state without an outcome.
        ChatClientAgentRunResponse? response = null;
        var activeModel = ResolveActiveModel(rawTurn, routing?.ModelId);
        // Early value from the raw turn. It is recomputed from the canonical turn before the
        // request options are built.
        var resolvedReasoning = ResolveEffectiveReasoning(
            rawTurn,
            hasSingleRoutingCandidate: !string.IsNullOrWhiteSpace(routing?.ModelId)
                && routing.Value.EligibleModelIds.Count == 1);
        // The locals below are captured by the local functions. The failover handler reassigns
        // chatOptions, modelInput, compactionResult and contextBudget so that the next loop pass
        // sends the rebuilt request.
        Microsoft.Extensions.AI.ChatOptions? chatOptions = null;
        var streamReasoning = new StringBuilder();
        var streamAnswer = new StringBuilder();
        var contextBudget = 0;
        var compactionProjection = state.CompactionProjection;
        ITokenizer? tokenizer = null;
        CompactorResult compactionResult;
        var compactionChanged = false;
        List<ChatMessage> modelInput = [];
        List<ChatMessage> requestOptionalMessages = [];
        var styleContextStart = 0;
        var reasoningDirty = false;
        var answerDirty = false;
        // Baseline for the 66 ms stream throttle; the first non-forced emit waits until 66 ms have
        // passed since this point.
        var lastStreamEmit = Environment.TickCount64;
        var snapshotCount = 0;
        try
        {
            // This throw is outside the retry loop, so the outer catch logs it, rolls state back
            // and rethrows. Chinese text is chosen when Language matches ZhCn or ZhTw, either by
            // pattern or by ordinal string comparison.
            if (string.IsNullOrWhiteSpace(activeModel) && _options.RequiresExplicitModelSelection)
            {
                throw new InvalidOperationException(
                    _options.Language is AppLanguage.ZhCn or AppLanguage.ZhTw
                    || string.Equals(_options.Language, AppLanguage.ZhCn, StringComparison.Ordinal)
                    || string.Equals(_options.Language, AppLanguage.ZhTw, StringComparison.Ordinal)
                        ? "当前 ACP session 没有可用的 Dramenex 模型。请用 /model provider/model_id 选择绑定 API 密钥的模型后重试；已连接 ACP 的客户端会用 models 列表返回的 id、提交时的 meta.dramenex.provider_account_id 和重连时传入的 _meta.dramenex.integration_account_id 作为这三项的来源。"
                        : "This ACP session has no usable Dramenex model. Select a model bound to an API key with /model provider/model_id and retry; ACP clients use the id returned by models, meta.dramenex.provider_account_id on submission, and _meta.dramenex.integration_account_id on reconnect.");
            }
            // Failover selection may replace the model before any request is made, for example
            // when the chosen provider cannot be used.
            activeModel = await ProviderSelectionFailover.EnsureUsableModelAsync(
                activeModel,
                _options.ProviderSelectionFailover,
                rawTurn.IntegrationAccountId,
                context,
                cancellationToken).ConfigureAwait(false);
            // The effective model is stored in state only when the selection differs from what the
            // turn itself resolves to.
            if (!string.Equals(activeModel, ResolveActiveModel(rawTurn, routing?.ModelId), StringComparison.Ordinal))
            {
                state = state with { EffectiveModelId = activeModel };
            }

            // The budget comes from the active model's context window and max output tokens; it is
            // recomputed if failover later changes the model.
            contextBudget = DefaultCompactionPipeline.ModelContextBudget(
                activeModel,
                ResolveContextWindow(activeModel),
                ResolveMaxOutputTokens(activeModel));
            // The == true test means a null projection skips compaction here and takes the
            // uncompacted branch.
            if (compactionProjection?.ShouldCompact(workingHistory, false, activeModel, contextBudget, tokenizer) == true)
            {
                // Compaction runs over workingHistory, which already includes any appended user
                // message; Changed reports whether the projected messages differ.
                var compactionOutcome = await CompactConversationHistoryAsync(
                    workingHistory,
                    activeModel,
                    context,
                    cancellationToken).ConfigureAwait(false);
                compactionChanged = compactionOutcome.Changed;
                compactionResult = compactionOutcome.Result;
                if (compactionChanged)
                {
                    // A new projection is recorded only when compaction changed something, and it
                    // is keyed to the original checkpointed history.
                    compactionProjection = CompactionProjectionState.Create(
                        history,
                        compactionResult.Projected,
                        activeModel,
                        tokenizer);
                }
            }
            else
            {
                compactionChanged = false;
                // Passes the whole working history through as the projection, so the model sees it
                // uncompacted.
                compactionResult = new CompactorResult(workingHistory, workingHistory.Count, workingHistory.Count, 0);
            }
            // The projection is written back even when unchanged, so PersistStateAsync always has
            // the current value to queue.
            state = state with { CompactionProjection = compactionProjection };
            if (compactionChanged)
            {
                // Emitted before the detail event, with "automatic" as the reason, so the handoff
                // record precedes the user-visible notice.
                await EmitProjectHandoffPreservationAsync(
                    context,
                    workingHistory,
                    compactionResult,
                    branchContinuation,
                    "automatic",
                    _currentRuntimeInput.RetryModelId,
                    cancellationToken).ConfigureAwait(false);
                // ExcludedCount selects the wording. With 4 excluded, the detail reads "Compacted
                // 4 older message(s) to stay under the token budget."; with 0, only older tool
                // output was shrunk.
                var compactDetail = compactionResult.ExcludedCount > 0
                    ? $"Compacted {compactionResult.ExcludedCount} older message(s) to stay under the token budget."
                    : "Compacted older tool output to stay under the token budget.";
                var compactLabel = compactionResult.ExcludedCount > 0
                    ? $"Compacted {compactionResult.ExcludedCount} older message(s)"
                    : "Compacted older tool output";
                await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(CodeAgentServiceEvent.Detail(
                    compactDetail,
                    "compact.automatic",
                    compactLabel)), cancellationToken).ConfigureAwait(false);
                // Iteration is logged 1-based: IterationIndex 0 logs as 1.
                _logger?.LogInformation(
                    "codeAgent compacted history: excluded={Excluded} projected={Projected} estTokens={EstTokens} iteration={Iteration}.",
                    compactionResult.ExcludedCount,
                    compactionResult.Projected.Count,
                    state.ProviderEstimatedTokens(),
                    state.IterationIndex + 1);
            }

            // The model event goes out after compaction, so the announced model is the one the
            // request will use.
            await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(new CodeAgentModelEvent(activeModel)), cancellationToken).ConfigureAwait(false);

            // 反思推理开关与强度（由 application composition 恰好写入一次 reasoning_effort；null 表示主动关闭）。
            resolvedReasoning = ResolveEffectiveReasoning(
                turn,
                hasSingleRoutingCandidate: !string.IsNullOrWhiteSpace(routing?.ModelId)
                    && routing.Value.EligibleModelIds.Count == 1);
            // reasoning_effort is set even when null, so a deliberate off reaches the provider as
            // an explicit null.
            var additionalProps = new AdditionalPropertiesDictionary
            {
                ["reasoning_effort"] = resolvedReasoning,
                ["dramenex.fast_mode"] = turn.FastMode,
            };
            // The accepted message id is trimmed and sent only when it is non-blank.
            if (!string.IsNullOrWhiteSpace(turn.AcceptedMessageId))
                additionalProps["dramenex.accepted_message_id"] = turn.AcceptedMessageId.Trim();

            // Tools are rebuilt from the canonical turn on each options build, both here and on
            // failover.
            chatOptions = new Microsoft.Extensions.AI.ChatOptions
            {
                ModelId = activeModel,
                Tools = BuildAITools(turn), // loop skill 提供时追加进度工具。
                AdditionalProperties = additionalProps,
            };

            // Each projected message is tagged with the Conversation request purpose before
            // optional context is appended after it.
            modelInput = new List<ChatMessage>(compactionResult.Projected
                .Select(request => request.WithRequestPurpose(ChatRequestPurposes.Conversation)));
            // Collects the messages budget fitting may treat as optional; the environment reminder
            // is never added to it.
            requestOptionalMessages = new List<ChatMessage>();
            // Memory is resolved per request, after compaction, so it is never part of the
            // compacted history.
            var memoryContext = await ResolveTurnMemoryAsync(turn, cancellationToken).ConfigureAwait(false);
            if (memoryContext is not null)
            {
                // The persisted task memory must survive budget pressure, but it shares the OpenAI-compatible system
                // block with executable runtime policy. Keep it in optional prompt slack: resolve the exact request
                // marginalization below before this exclusive staging boundary captures durable policy.
                modelInput.Add(memoryContext);
                // The same instance is added to both lists, so the fitter can match it by
                // reference in the model input.
                requestOptionalMessages.Add(memoryContext);
            }

            var projectIntelligenceContext =
                await ResolveProjectIntelligenceContextAsync(turn, cancellationToken).ConfigureAwait(false);
            if (projectIntelligenceContext is not null)
            {
                // Review candidates, graphs, manifests, and memory citations are structured untrusted evidence.
                // Like persisted task memory, keep them in optional prompt slack before exclusive durable policy.
                modelInput.Add(projectIntelligenceContext);
                requestOptionalMessages.Add(projectIntelligenceContext);
            }

            // Marks where the quick-delivery style messages start, so the Skip below picks exactly
            // the messages that call appended, which may be none.
            styleContextStart = modelInput.Count;
            AddQuickDeliveryStyleContext(modelInput, turn);
            requestOptionalMessages.AddRange(modelInput.Skip(styleContextStart));
            // Project-triage sessions get no environment reminder; for every other purpose it is
            // the last message before fitting.
            if (!ProjectIntelligenceTriageRuntime.IsProjectTriagePurpose(_options.SessionPurpose))
            {
                var reminderMessage = await BuildEnvironmentReminderAsync(cancellationToken).ConfigureAwait(false);
                modelInput.Add(reminderMessage);
            }

            // Fitting rewrites modelInput in place and may drop or shrink entries, so
            // modelInput.Count in the log below is the post-fit size.
            await FitRequestToProviderBudgetAsync(
                modelInput,
                requestOptionalMessages,
                chatOptions,
                turn,
                turnStartUserMessageFingerprint,
                context,
                cancellationToken).ConfigureAwait(false);

            _logger?.LogInformation(
                "singleAgent LLM call: model={Model} reasoning={Reasoning} messages={Messages} tools={Tools} iteration={Iteration}.",
                activeModel,
                resolvedReasoning ?? "<default>",
                modelInput.Count,
                chatOptions.Tools?.Count ?? 0,
                state.IterationIndex + 1);

            // Starts as Assistant; once any update reports Tool, it stays Tool for the rest of the
            // stream and further answer text is not shown.
            var responseRole = ChatRole.Assistant;

            // Sends whole accumulated snapshots, not deltas. Without force, calls within 66 ms of
            // the last emit return at once: at a last emit of 1000 ticks, a call at 1040 is
            // skipped and one at 1070 sends.
            async Task EmitStreamAsync(bool force)
            {
                if (!force && Environment.TickCount64 - lastStreamEmit < 66) return;
                if (reasoningDirty && streamReasoning.Length > 0)
                {
                    await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(
                        new CodeAgentStreamDeltaEvent(streamReasoning.ToString(), true, activeModel)),
                        cancellationToken).ConfigureAwait(false);
                    reasoningDirty = false;
                    snapshotCount++;
                }
                if (answerDirty && streamAnswer.Length > 0)
                {
                    // For loop turns, the standalone done sentinel is stripped from the displayed
                    // answer; the buffer keeps the raw text.
                    var answerSnapshot = IsLoopTurn(turn)
                        ? StripStandaloneLoopDoneSentinel(streamAnswer.ToString(), out _)
                        : streamAnswer.ToString();
                    await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(
                        new CodeAgentStreamDeltaEvent(answerSnapshot, false, activeModel)),
                        cancellationToken).ConfigureAwait(false);
                    answerDirty = false;
                    snapshotCount++;
                }
                // The timestamp moves whenever the throttle is passed, even when neither buffer
                // was dirty.
                lastStreamEmit = Environment.TickCount64;
            }

            // An empty non-reasoning snapshot tells the display to clear. It is sent only when
            // either buffer holds text, before each attempt and when a failover starts.
            async Task EmitStreamClearIfVisibleAsync()
            {
                if (streamAnswer.Length == 0 && streamReasoning.Length == 0) return;
                await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(
                    new CodeAgentStreamDeltaEvent(string.Empty, false, activeModel)),
                    cancellationToken).ConfigureAwait(false);
            }

            // Returns false when no failover applies, and the caller then rethrows. The
            // integration account is taken from state's effective value, then the turn, then
            // routing.
            async ValueTask<bool> HandleLlmCallExceptionAsync(Exception ex)
            {
                var fromModel = activeModel;
                var integrationAccountId = !string.IsNullOrWhiteSpace(state.EffectiveIntegrationAccountId)
                    ? state.EffectiveIntegrationAccountId
                    : !string.IsNullOrWhiteSpace(turn.IntegrationAccountId)
                        ? turn.IntegrationAccountId
                        : routing?.IntegrationAccountId;
                if (!TrySelectProviderFailover(ex, fromModel, integrationAccountId, cancellationToken, out var failover))
                    return false;

                await EmitStreamClearIfVisibleAsync().ConfigureAwait(false);
                // A usage-limit status event is added only when the failure chain contains a
                // usage-limit exception; the model-changed milestone follows either way.
                var usageLimit = ProviderUsageLimitException.Find(ex);
                if (usageLimit is not null)
                {
                    await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(
                        new CodeAgentProviderUsageLimitStatusEvent(usageLimit)),
                        cancellationToken).ConfigureAwait(false);
                }
                await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(CodeAgentServiceEvent.Milestone(
                    BuildProviderFailoverNotice(fromModel, failover, ex),
                    "model.changed",
                    "Model changed")), cancellationToken).ConfigureAwait(false);

                // Switching model and integration account in state makes later attempts, and the
                // persisted state, use the failover target.
                activeModel = failover.ModelId;
                state = state with
                {
                    EffectiveModelId = failover.ModelId,
                    EffectiveIntegrationAccountId = failover.IntegrationAccountId,
                };
                // The budget is recomputed for the failover model, whose context window may be
                // smaller than the failed one's.
                contextBudget = DefaultCompactionPipeline.ModelContextBudget(
                    activeModel,
                    ResolveContextWindow(activeModel),
                    ResolveMaxOutputTokens(activeModel));
                // Unlike the first pass, a null projection forces compaction here, so history is
                // always re-checked against the new model's budget.
                if (compactionProjection is null
                    || compactionProjection.ShouldCompact(workingHistory, false, activeModel, contextBudget, tokenizer))
                {
                    // Change is detected by comparing message fingerprints before and after. The
                    // compactor gets a clone, so workingHistory itself is not modified.
                    var beforeFingerprint = CompactionProjectionState.FingerprintMessages(workingHistory);
                    compactionResult = await GetCompactor(activeModel)
                        .ApplyAsync(CompactionProjectionState.CloneMessages(workingHistory), cancellationToken)
                        .ConfigureAwait(false);
                    compactionChanged = !string.Equals(
                        beforeFingerprint,
                        CompactionProjectionState.FingerprintMessages(compactionResult.Projected),
                        StringComparison.Ordinal);
                    if (compactionChanged)
                    {
                        compactionProjection = CompactionProjectionState.Create(
                            history,
                            compactionResult.Projected,
                            activeModel,
                            tokenizer);
                    }
                }
                else
                {
                    compactionChanged = false;
                    // Same pass-through result as the first pass when compaction is not needed.
                    compactionResult = new CompactorResult(workingHistory, workingHistory.Count, workingHistory.Count, 0);
                }
                state = state with { CompactionProjection = compactionProjection };
                if (compactionChanged)
                {
                    var excluded = compactionResult.ExcludedCount;
                    var failoverCompactDetail = excluded > 0
                        ? $"Compacted {excluded} older message(s) to stay under the token budget."
                        : "Compacted older tool output to stay under the token budget.";
                    var failoverCompactLabel = excluded > 0
                        ? $"Compacted {excluded} older message(s)"
                        : "Compacted older tool output";
                    await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(CodeAgentServiceEvent.Detail(
                        failoverCompactDetail,
                        "compact.automatic",
                        failoverCompactLabel)), cancellationToken).ConfigureAwait(false);
                    // Token estimate is taken from the projected messages, not from state's
                    // provider-reported usage.
                    _logger.LogInformation(
                        "codeAgent compacted history after provider failover: excluded={Excluded} projected={Projected} estTokens={EstTokens} iteration={Iteration}.",
                        compactionResult.ExcludedCount,
                        compactionResult.Projected.Count,
                        SingleAgentChatHelpers.EstimateHistoryTokens(compactionResult.Projected),
                        state.IterationIndex + 1);
                }

                await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(new CodeAgentModelEvent(activeModel)), cancellationToken).ConfigureAwait(false);

                // Compared with the first request, these properties also carry the failover
                // integration account and the turn id.
                var failoverProps = new AdditionalPropertiesDictionary
                {
                    ["reasoning_effort"] = resolvedReasoning,
                    ["dramenex.fast_mode"] = turn.FastMode,
                    ["dramenex.integration_account_id"] = failover.IntegrationAccountId,
                    ["dramenex.provider_turn_id"] = turn.Id,
                };
                if (!string.IsNullOrWhiteSpace(turn.AcceptedMessageId))
                    failoverProps["dramenex.accepted_message_id"] = turn.AcceptedMessageId.Trim();

                chatOptions = new Microsoft.Extensions.AI.ChatOptions
                {
                    ModelId = activeModel,
                    Tools = BuildAITools(turn),
                    AdditionalProperties = failoverProps,
                };

                // The request is rebuilt from the new projection in the same order as the first
                // pass: memory, project context, style, reminder, then budget fit.
                modelInput = new List<ChatMessage>(compactionResult.Projected);
                requestOptionalMessages = new List<ChatMessage>();
                var failoverMemoryContext = await ResolveTurnMemoryAsync(turn, cancellationToken).ConfigureAwait(false);
                if (failoverMemoryContext is not null)
                {
                    modelInput.Add(failoverMemoryContext);
                    requestOptionalMessages.Add(failoverMemoryContext);
                }

                var failoverProjectContext =
                    await ResolveProjectIntelligenceContextAsync(turn, cancellationToken).ConfigureAwait(false);
                if (failoverProjectContext is not null)
                {
                    modelInput.Add(failoverProjectContext);
                    requestOptionalMessages.Add(failoverProjectContext);
                }

                styleContextStart = modelInput.Count;
                AddQuickDeliveryStyleContext(modelInput, turn);
                requestOptionalMessages.AddRange(modelInput.Skip(styleContextStart));
                if (!ProjectIntelligenceTriageRuntime.IsProjectTriagePurpose(_options.SessionPurpose))
                {
                    modelInput.Add(await BuildEnvironmentReminderAsync(cancellationToken).ConfigureAwait(false));
                }

                await FitRequestToProviderBudgetAsync(
                    modelInput,
                    requestOptionalMessages,
                    chatOptions,
                    turn,
                    turnStartUserMessageFingerprint,
                    context,
                    cancellationToken).ConfigureAwait(false);

                // The warning carries the original exception, so the failure that caused the
                // switch stays in the log.
                _logger.LogWarning(
                    ex, "singleAgent provider failover: fromModel={FromModel} toModel={ToModel} provider={Provider} integration={Integration}.",
                    fromModel, failover.ModelId, failover.ProviderId, failover.IntegrationAccountId);
                _logger.LogInformation(
                    "singleAgent LLM call: model={Model} reasoning={Reasoning} messages={Messages} tools={Tools} iteration={Iteration}.",
                    activeModel,
                    resolvedReasoning ?? "<default>",
                    modelInput.Count,
                    chatOptions.Tools?.Count ?? 0,
                    state.IterationIndex + 1);
                // True makes the loop retry with the rebuilt modelInput and chatOptions.
                return true;
            }

            // Each pass is one full streamed attempt. It ends by break on success, by rethrow when
            // the handler declines, or by another pass after failover.
            while (_maxRetryCount >= 0)
            {
                await EmitStreamClearIfVisibleAsync().ConfigureAwait(false);
                _logger?.LogCallModel(activeModel, _options.PersonaSlug, turn.Id, modelInput.Count);

                // A fresh policy context is started for each attempt and checked on every update
                // and again before acceptance.
                var policyMcpContext = PolicyVisibleMcpToolResultFilter.BeginRequest(activeModel);
                try
                {
                    // Provider catalog cost is attributed to recovery. Every no-progress retreat gets a
                    // fresh diagnostic owner, including this initial capability check.
                    context.ResetDiagnostics();
                    // The client is created per attempt, so a failover model gets its own client.
                    var chatClient = await _modelFactory.CreateForAsync(activeModel, context, cancellationToken);
                    await chatClient.EnsureStreamingIncludeUsageIfRequiredAsync(chatOptions, cancellationToken).ConfigureAwait(false);
                    _lastAttemptContext = context;

                    // Raw updates, including error content, are kept to build the final response;
                    // only the filtered copies are emitted.
                    var streamedUpdates = new List<ChatResponseUpdate>();
                    var streamResponse = chatClient.GetStreamingResponseAsync(modelInput, chatOptions, cancellationToken);
                    await foreach (var update in streamResponse.WithCancellation(cancellationToken))
                    {
                        streamedUpdates.Add(update);
                        PolicyVisibleMcpToolResultFilter.ThrowIfPolicyUnprotected(policyMcpContext);
                        // A model id reported by the stream replaces activeModel, so events and
                        // usage are attributed to the model that actually answered.
                        if (!string.IsNullOrWhiteSpace(update.ModelId)) activeModel = update.ModelId!;
                        if (update.Role == ChatRole.Tool) responseRole = ChatRole.Tool;
                        else if (responseRole == ChatRole.Assistant && update.Role is not null) responseRole = update.Role.Value;

                        // Blank reasoning fragments are skipped; the rest build up into the
                        // reasoning snapshot.
                        foreach (var reasoningContent in update.Contents
                            .OfType<TextReasoningContent>()
                            .Select(c => c.Text)
                            .Where(t => !string.IsNullOrWhiteSpace(t)))
                        {
                            streamReasoning.Append(reasoningContent);
                            reasoningDirty = true;
                        }

                        var emitContents = update.Contents
                            .Where(content => content is not ErrorContent)
                            .ToArray();
                        if (emitContents.Length > 0)
                        {
                            var emittedUpdate = CompactionContentTransform.TransformToolResultContentsForModel(
                                new ChatResponseUpdate(update.Role, emitContents)
                                {
                                    ModelId = update.ModelId,
                                    FinishReason = update.FinishReason,
                                    AdditionalProperties = update.AdditionalProperties,
                                    ResponseId = update.ResponseId,
                                    MessageId = update.MessageId,
                                },
                                activeModel);
                            var am = emittedUpdate.ToAgentRunResponseUpdate();
                            var mei = CompactionContentTransform.ToModelEmittedContent(emittedUpdate);
                            // Finality per emitted update: error content gives Failure, a finish
                            // reason or any usage gives TerminalSuccess, otherwise Partial. A
                            // usage-only chunk with no finish reason counts as TerminalSuccess.
                            var fin = emittedUpdate.Contents.Any(content => content is ErrorContent)
                                ? SingleAgentMeiFinality.Failure
                                : emittedUpdate.FinishReason is not null ||
                                  emittedUpdate.Contents.OfType<UsageContent>().Any()
                                    ? SingleAgentMeiFinality.TerminalSuccess : SingleAgentMeiFinality.Partial;
                            await context.AddEventAsync(new WorkflowOutputEvent(am, "SingleAgent", mei.EmittedWithFinality(
                                fin)), cancellationToken).ConfigureAwait(false);
                            // Every usage item updates state. Attempt telemetry is recorded only
                            // on an update with a finish reason or error, and the provider name is
                            // read from the provider_name property when present.
                            foreach (var usageContent in update.Contents.OfType<UsageContent>())
                            {
                                state = state.RecordProviderUsage(activeModel, usageContent.Details);
                                if (update.FinishReason is not null || update.Contents.OfType<ErrorContent>().Any())
                                    await CodeAgentProviderUsageEmitter.RecordAttemptAsync(
                                        context,
                                        new CodeAgentProviderUsageTelemetry(
                                            new CodeAgentRequestRoute(
                                                _options.SessionId,
                                                SingleAgentChatState.EventTypeTurnCompleted,
                                                turn.Id,
                                                Provider: update.AdditionalProperties?.TryGetValue("provider_name", out var provider) == true
                                                    ? provider?.ToString()
                                                    : null,
                                                ModelId: activeModel),
                                            usageContent.Details.ToUsageCounts()),
                                        cancellationToken).ConfigureAwait(false);
                            }
                            // The test reads the raw update's text, but the appended text comes
                            // from the transformed update.
                            if (update.Text.Length > 0 && responseRole != ChatRole.Tool)
                            {
                                streamAnswer.Append(emittedUpdate.Text);
                                answerDirty = true;
                            }
                        }

                        // Throttled emit after each update; the forced emit after the stream
                        // flushes whatever the throttle held back.
                        await EmitStreamAsync(force: false).ConfigureAwait(false);
                    }

                    await EmitStreamAsync(force: true).ConfigureAwait(false);

                    // Stream transport completion is not an acceptance. ServiceBuffer has already discarded its
                    // attempt if the provider omitted/aborted the graph; assign this attempt as the sole result.
                    response = PolicyVisibleMcpToolResultFilter.RequireProtected(
                        streamedUpdates.ToChatResponse(),
                        policyMcpContext);
                    // The buffered attempt is committed before durable results are appended to the
                    // response.
                    await _serviceBuffer.CommitCurrentClientAsync(cancellationToken).ConfigureAwait(false);
                    response = await PolicyVisibleMcpToolResultFilter.AppendCurrentDurableAsync(
                        response,
                        policyMcpContext,
                        _serviceBuffer,
                        cancellationToken).ConfigureAwait(false);
                    // Iteration advances only after a streamed attempt is accepted: IterationIndex
                    // 2 becomes 3.
                    state = state with { Iteration = state.IterationIndex + 1 };

                    // A failure here is still inside the attempt's try, so it goes to the failover
                    // handler like a stream error.
                    policyMcpContext.FailIfUnprotected();
                    break;
                }
                catch (Exception ex)
                {
                    // When the handler declines, the original exception goes to the outer catch,
                    // which rolls state back.
                    if (!await HandleLlmCallExceptionAsync(ex).ConfigureAwait(false))
                        throw;
                }
            }
        }
        catch (Exception ex) when (ex is not McpToolClientException)
        {
            // chatOptions can still be null when the failure happens before options are built.
            // McpToolClientException skips this logging and rollback.
            _logger?.LogError(ex, "singleAgent LLM call failed for model={Model}.", chatOptions?.ModelId);

            // The discarded stream is retryable and fully localized: tokens, visible text, heartbeat, and the
            // cumulative display were buffered by ServiceBuffer before the runtime could observe any output.
            state = await RollbackAndClearAfterRetryableLlmFailureAsync(state, context, cancellationToken)
                .ConfigureAwait(false);
            // Rethrows after rollback, so the workflow sees the failure with state restored.
            throw;
        }
        finally
        {
            // Both buffers are emptied on every exit: success, rethrow or failover exhaustion.
            streamReasoning.Length = 0;
            streamAnswer.Length = 0;
        }

        // Reached when no attempt set a response; state returns with no outcome event.
        if (response is null)
            return state;

        // Prefers the first assistant message and falls back to the last message; it is null when
        // the response has no messages.
        var assistant = response.Messages.FirstOrDefault(m => m.Role == ChatRole.Assistant)
            ?? response.Messages.LastOrDefault();

        // Completion gets the pending budget, start fingerprint and control dequeue to build the
        // outcome event and the next state.
        var outcome = await CompleteProviderResponseAsync(
                context,
                state,
                turn,
                response,
                assistant,
                pendingBudget,
                turnStartUserMessageFingerprint,
                _currentRuntimeInput.ControlDequeue,
                cancellationToken)
            .ConfigureAwait(false);
        await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(outcome), cancellationToken).ConfigureAwait(false);

        // The next state comes from the outcome, not from the local state, so completion decides
        // what is persisted.
        return outcome.NextState;
    }
}
