/*
 * Runs one agent's chat turns over a history of messages kept across turns, and saves or reverts
 * that history and the workspace code through a checkpoint store. A turn first loads history once
 * from an initial checkpoint and from project memory. It then records any /btw side context and
 * may run a plan-review loop. Last, it runs a workflow over a copy of the history, streams its
 * events, and on a finished output replaces the history with the one the workflow returns. Two
 * semaphores guard the state: `_turnLock` runs one turn at a time, and `_historyLock` guards the
 * history and compaction projection, which the checkpoint methods also touch. After an interrupted
 * run, history may be salvaged from the latest checkpoint; after a clean run, memory write-back
 * runs in the background.
 */
using System.Runtime.CompilerServices;
using Dramenex.CodeAgent;
using Dramenex.CodeAgent.Runtime.Compaction;
using Dramenex.Contracts;
using Dramenex.Extensions.Abstractions;
using Dramenex.Wire;
using Microsoft.Agents.AI;
using Microsoft.Agents.AI.Workflows;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dramenex.CodeAgent.Runtime;

public sealed class SingleAgentChatMode : ICodeAgentMode, ICodeAgentCheckpointControl
{
    private readonly ICodeAgentSession _session;
    private readonly CodeAgentRunOptions _options;
    private readonly IChatClient _chatClient;
    private readonly ICodeAgentToolProvider _toolProvider;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<SingleAgentChatMode> _logger;
    private readonly ProjectCheckpointStore _checkpoints;
    private readonly ProjectMemoryStore _memory;
    private readonly PlanReviewResearcher _planResearcher;
    /// <summary>
    /// Held for the whole of one turn's enumeration, so a second RunTurnAsync waits until the first
    /// enumerator finishes or is disposed.
    /// </summary>
    private readonly SemaphoreSlim _turnLock = new(1, 1);
    /// <summary>
    /// Held only around short reads and writes of the history, never across a model or workflow
    /// run. Turns take it inside `_turnLock`, and the checkpoint methods take it alone, so a save
    /// can land between the steps of a turn. It is not reentrant: a method holding it must release
    /// it before calling a helper that waits on it.
    /// </summary>
    private readonly SemaphoreSlim _historyLock = new(1, 1);
    /// <summary>
    /// Seeded in the constructor and by the first turn, then extended by /btw and plan messages,
    /// and replaced as a whole after each finished workflow run, salvage or revert.
    /// </summary>
    private readonly List<ChatMessage> _persistentHistory = [];
    /// <summary>
    /// Every place that replaces `_persistentHistory` also replaces this, so the two always come
    /// from the same source.
    /// </summary>
    private CompactionProjectionState? _persistentCompactionProjection;
    /// <summary>
    /// Set before the load is awaited, so if loading throws it is not tried again on later turns.
    /// </summary>
    private bool _projectMemoryLoaded;
    /// <summary>
    /// Set before the checkpoint is loaded, so the seeding is tried only on the first turn, even if
    /// that load fails.
    /// </summary>
    private bool _initialCheckpointLoaded;

    public CodeAgentCheckpointCapabilities Capabilities { get; } = new(
        CanSave: true,
        CanRevertCode: true,
        CanRevertAgentState: true,
        CanRevertBoth: true);

    public SingleAgentChatMode(
        ICodeAgentSession session,
        CodeAgentRunOptions options,
        IChatClient chatClient,
        ICodeAgentToolProvider toolProvider,
        ILoggerFactory? loggerFactory = null)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _chatClient = chatClient ?? throw new ArgumentNullException(nameof(chatClient));
        _toolProvider = toolProvider ?? throw new ArgumentNullException(nameof(toolProvider));
        _loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
        _logger = _loggerFactory.CreateLogger<SingleAgentChatMode>();
        // Scoped to the working directory and session id; RevertAgentStateAsync relies on its
        // listing to reject checkpoints from other sessions.
        _checkpoints = new ProjectCheckpointStore(options.WorkingDirectory, options.SessionId);
        _planResearcher = new PlanReviewResearcher(_chatClient, _toolProvider, _session, _options, _logger);
        _memory = new ProjectMemoryStore(
            options.WorkingDirectory,
            options.DramenexServerUrl,
            options.DramenexServerToken,
            options.SharedMemoryHttpClient,
            options.MemoryPack,
            ExtensionSkillContext.FromOptions(options, _loggerFactory),
            options.Memory,
            options.WorkspaceId,
            options.SessionId,
            options.DramenexHomeDir);
        // The system prompt is added first, so it leads the history unless a resumed checkpoint
        // replaces the whole list.
        if (!string.IsNullOrWhiteSpace(options.SystemPrompt))
        {
            _persistentHistory.Add(new ChatMessage(ChatRole.System, options.SystemPrompt));
        }

        // Pinned paths: inject a single system message telling the model these files are always
        // relevant context. This runs once at construction time (history is seeded from options),
        // so the instruction persists across turns without any runtime cost.
        if (options.PinnedPaths is { Count: > 0 } pinnedPaths)
        {
            // For pinned paths "src/a.cs" and "docs" this gives "- src/a.cs\n- docs".
            var pinnedList = string.Join('\n', pinnedPaths.Select(p => $"- {p}"));
            _persistentHistory.Add(new ChatMessage(ChatRole.System,
                $"Pinned context paths (always relevant):\n{pinnedList}"));
        }
    }

    public string Name => "single-agent";

    /// <summary>
    /// As an async iterator, nothing here runs, not even the lock wait, until the caller starts
    /// enumerating. Cancellation while waiting on either lock throws before any state changes.
    /// </summary>
    public async IAsyncEnumerable<CodeAgentRuntimeEvent> RunTurnAsync(
        CodeAgentTurn turn,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        await _turnLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _historyLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // initialCheckpointId: seed _persistentHistory from a saved checkpoint.
                // Only applies on the first turn.
                if (!_initialCheckpointLoaded)
                {
                    _initialCheckpointLoaded = true;
                    if (!string.IsNullOrWhiteSpace(_options.InitialCheckpointId))
                    {
                        var seeded = await _checkpoints
                            .LoadAgentCheckpointStateAsync(_options.InitialCheckpointId, ct)
                            .ConfigureAwait(false);
                        // The checkpoint's history replaces everything, including the system
                        // prompt and pinned-path messages added by the constructor; the resume
                        // note is then appended after it.
                        _persistentHistory.Clear();
                        _persistentHistory.AddRange(seeded.History);
                        _persistentCompactionProjection = seeded.CompactionProjection;
                        _persistentHistory.Add(new ChatMessage(
                            ChatRole.System,
                            $"Resumed from dramenex-code checkpoint `{_options.InitialCheckpointId}`. Continue from that saved agent state unless the user asks otherwise."));
                    }
                }

                // Runs after checkpoint seeding, so the memory message goes after any restored
                // history rather than being cleared by it.
                if (!_projectMemoryLoaded)
                {
                    _projectMemoryLoaded = true;
                    // triage agents never use ProjectMemoryStore — skip loading it for them.
                    if (!ProjectIntelligenceTriageRuntime.IsProjectTriagePurpose(_options.SessionPurpose))
                    {
                        var memory = await _memory.LoadContextAsync(ct).ConfigureAwait(false);
                        if (!string.IsNullOrWhiteSpace(memory))
                        {
                            _persistentHistory.Add(new ChatMessage(ChatRole.System, memory));
                        }
                    }
                }
            }
            finally
            {
                // Released before the /btw and plan steps because those helpers wait on
                // `_historyLock` themselves and would block on a semaphore this method still held.
                _historyLock.Release();
            }

            var flags = turn.AgentFlagState;
            // A /btw request is saved as a system message for later turns before anything else in
            // the turn runs.
            if (flags?.BtwRequested == true)
            {
                await AddBtwSideContextAsync(turn, ct).ConfigureAwait(false);
                yield return new CodeAgentCommandRuntimeEvent(new SessionCommandRuntimeEvent(
                    BtwActive: true,
                    BtwText: flags.BtwIntent,
                    BtwStatus: "saved"));
                yield return CodeAgentServiceEvent.Milestone(
                    "Dramenex /btw saved as side context for future turns.",
                    code: "btw.saved",
                    summary: "Side context saved");
                // When /btw is the only flag, the turn ends with an acknowledgement and no model
                // call. With any other flag set, the same turn goes on to planning or execution.
                if (IsOnlyBtwTurn(flags))
                {
                    yield return new CodeAgentTextEvent("Noted. I'll keep that as side context.");
                    yield break;
                }
            }

            if (SingleAgentChatHelpers.IsPlanMode(turn.PermissionMode))
            {
                var collectedPlanEvents = new List<CodeAgentRuntimeEvent>();
                // Only terminal plan events are added to `collectedPlanEvents`; all plan events
                // still stream to the caller.
                await foreach (var evt in RunPlanModeAsync(turn, collectedPlanEvents, ct))
                {
                    yield return evt;
                }

                // The plan outcome is read from the last collected event. AcceptPlanAsync adds
                // nothing to the list, so an approved plan leaves it empty and falls through to
                // execution. The text match covers the cancel milestone, the "Stopped after N
                // plan revisions." warning and the revise-without-guidance warning.
                if (collectedPlanEvents.LastOrDefault() is CodeAgentPlanWorkspaceRequiredEvent)
                {
                    yield break;
                }

                if (collectedPlanEvents.LastOrDefault() is CodeAgentServiceEvent service &&
                    (service.Text.Contains("cancelled", StringComparison.OrdinalIgnoreCase) ||
                     service.Text.Contains("revisions", StringComparison.OrdinalIgnoreCase) ||
                     service.Text.Contains("without guidance", StringComparison.OrdinalIgnoreCase)))
                {
                    yield break;
                }

                // Plan approved: switch to execution mode for the remainder of this turn.
                turn = turn with { Text = "", PermissionMode = "acceptEdits" };
            }

            await foreach (var evt in RunWorkflowAsync(turn, ct))
            {
                yield return evt;
            }
        }
        finally
        {
            // Runs on normal completion, on exceptions, and when the consumer stops enumerating
            // early, so the next turn is not blocked.
            _turnLock.Release();
        }
    }

    /// <summary>
    /// Runs the chat workflow on a copy of the history so checkpoint calls can change the live list
    /// during the run. The live list changes only after a finished output, or through salvage on
    /// failure.
    /// </summary>
    private async IAsyncEnumerable<CodeAgentRuntimeEvent> RunWorkflowAsync(
        CodeAgentTurn turn,
        [EnumeratorCancellation] CancellationToken ct)
    {
        await _historyLock.WaitAsync(ct).ConfigureAwait(false);
        List<ChatMessage> snapshot;
        CompactionProjectionState? compactionProjectionSnapshot;
        try
        {
            // Copied under the lock; the workflow never sees `_persistentHistory` itself.
            snapshot = [.. _persistentHistory];
            compactionProjectionSnapshot = _persistentCompactionProjection;
        }
        finally
        {
            _historyLock.Release();
        }
        var workflow = SingleAgentChatWorkflow.Build(
            _options,
            _chatClient,
            _toolProvider,
            _session,
            _loggerFactory,
            () => [.. snapshot],
            () => compactionProjectionSnapshot);
        // Each run gets its own session id, a new Guid in "N" format (32 hex digits, no hyphens).
        await using var run = await InProcessExecution.RunStreamingAsync(
            workflow,
            new SingleAgentChatRequest(turn),
            sessionId: $"chat-{Guid.NewGuid():N}").ConfigureAwait(false);
        // Sends a turn token with event emission on, which starts the executors and makes them
        // report events to the stream watched below.
        await run.TrySendMessageAsync(new TurnToken(emitEvents: true)).ConfigureAwait(false);

        List<ChatMessage>? finishedHistory = null;
        CompactionProjectionState? finishedProjection = null;
        // Collect inner runtime events for memory write-back after the run completes.
        var collectedEvents = new List<CodeAgentRuntimeEvent>();

        await foreach (WorkflowEvent evt in run.WatchStreamAsync())
        {
            // The guarded `when` cases must come before the unguarded cases of the same type, or
            // the general case would catch cancellations too.
            switch (evt)
            {
                case CodeAgentRuntimeEventEnvelope envelope:
                    // Inner events are collected for the memory write-back after the run, and also
                    // streamed unchanged to the caller.
                    collectedEvents.Add(envelope.Inner);
                    yield return envelope.Inner;
                    break;
                case WorkflowOutputEvent output:
                    var finished = output.As<SingleAgentChatFinished>();
                    // An output without a SingleAgentChatFinished payload is ignored; if none
                    // arrives, the history stays as it was before the run.
                    if (finished is not null)
                    {
                        finishedHistory = finished.History;
                        finishedProjection = finished.CompactionProjection;
                    }
                    break;
                case WorkflowErrorEvent error when error.Exception is OperationCanceledException oce:
                    // Salvage runs before the cancellation is rethrown, so the caller sees the
                    // original exception after history is recovered.
                    await SalvageInterruptedHistoryAsync().ConfigureAwait(false);
                    throw oce;
                case WorkflowErrorEvent error:
                    await SalvageInterruptedHistoryAsync().ConfigureAwait(false);
                    throw new InvalidOperationException("Agent MAF workflow failed.", error.Exception);
                // An executor failure while the turn's token is cancelled is reported as a
                // cancellation, not as an executor failure.
                case ExecutorFailedEvent executorFailed when ct.IsCancellationRequested:
                    await SalvageInterruptedHistoryAsync().ConfigureAwait(false);
                    throw new OperationCanceledException(ct);
                case ExecutorFailedEvent executorFailed:
                    await SalvageInterruptedHistoryAsync().ConfigureAwait(false);
                    throw ExecutorFailureSummary.CreateExecutorFailure("Agent executor failed", executorFailed.Data);
                default:
                    break;
            }
        }

        // If the run finished normally (no exception), persist history updates.
        if (finishedHistory is not null)
        {
            // The whole list is replaced, not merged, because the finished history already starts
            // from the snapshot taken before the run.
            await _historyLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                _persistentHistory.Clear();
                _persistentHistory.AddRange(finishedHistory);
                _persistentCompactionProjection = finishedProjection;
            }
            finally { _historyLock.Release(); }
        }

        // Write-back successful run to dramenex-server memory (fire-and-forget).
        if (ProjectIntelligenceTriageRuntime.IsProjectTriagePurpose(_options.SessionPurpose))
        {
            // triage agents don't write memory — skip entirely
        }
        else
        {
            var capturedTurn = turn;
            var capturedEvents = collectedEvents;
            // Not awaited, and given CancellationToken.None, so it can outlive the turn and its
            // cancellation. It runs whenever the stream ends without an error event, whether or
            // not a finished output arrived. Its exceptions are only logged.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _memory.AppendSuccessfulRunAsync(capturedTurn, capturedEvents, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "AppendSuccessfulRunAsync failed.");
                }
            });
        }
    }

    /// <summary>
    /// Uses CancellationToken.None throughout because it is called while the turn's token may
    /// already be cancelled.
    /// </summary>
    private async Task SalvageInterruptedHistoryAsync()
    {
        // Triage runs do no intra-run salvage.
        if (ProjectIntelligenceTriageRuntime.IsProjectTriagePurpose(_options.SessionPurpose))
        {
            return;
        }

        try
        {
            // Only salvage if the latest checkpoint holds more history than the
            // in-memory list. This prevents clobbering the pre-turn snapshot when
            // the interruption happened before any checkpoint write.
            var latestId = await _checkpoints.FindLatestForSessionAsync(CancellationToken.None)
                .ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(latestId))
            {
                return;
            }

            var salvaged = await _checkpoints.LoadAgentCheckpointStateAsync(latestId, CancellationToken.None)
                .ConfigureAwait(false);
            // An empty checkpoint history is never used to replace the current history.
            if (salvaged.History.Count == 0)
            {
                return;
            }

            await _historyLock.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                // For example, with 12 messages in memory, a checkpoint holding 15 replaces them;
                // one holding 10 or 12 leaves them alone.
                if (salvaged.History.Count > _persistentHistory.Count)
                {
                    _persistentHistory.Clear();
                    _persistentHistory.AddRange(salvaged.History);
                    _persistentCompactionProjection = salvaged.CompactionProjection;
                    _logger.LogInformation(
                        "codeAgent salvaged {Count} history message(s) from checkpoint {Checkpoint} after an interrupted turn.",
                        salvaged.History.Count,
                        latestId);
                }
            }
            finally
            {
                _historyLock.Release();
            }
        }
        catch (Exception ex)
        {
            // Salvage is best-effort; never mask the original cancellation/error.
            _logger.LogWarning(ex, "codeAgent interrupted-turn history salvage failed; continuing with pre-turn history.");
        }
    }

    /// <summary>
    /// Uses the /btw intent when it has text and falls back to the turn text otherwise. The text is
    /// trimmed and wrapped in opening and closing markers.
    /// </summary>
    private async Task AddBtwSideContextAsync(CodeAgentTurn turn, CancellationToken ct)
    {
        var sideContext = turn.AgentFlagState?.BtwIntent;
        if (string.IsNullOrWhiteSpace(sideContext))
        {
            sideContext = turn.Text;
        }

        await _historyLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _persistentHistory.Add(new ChatMessage(
                ChatRole.System,
                "[Dramenex /btw side context]\r\n" +
                "The user added this as side context. Carry it forward as background. Do not treat it as the primary task unless the user asks.\r\n\r\n" +
                sideContext.Trim() +
                "\r\n[/Dramenex /btw side context]"));
        }
        finally
        {
            _historyLock.Release();
        }
    }

    /// <summary>
    /// True only when /btw is requested and none of the other six flags is.
    /// </summary>
    private static bool IsOnlyBtwTurn(AgentFlagRuntimeState state) =>
        state.BtwRequested &&
        !state.LoopRequested &&
        !state.GoalRequested &&
        !state.ScheduleRequested &&
        !state.CompactRequested &&
        !state.SubagentRequested &&
        !state.HandoffRequested;
    /// <summary>
    /// Repeats plan, review and decision up to MaxIterations times. Each revision passes the
    /// reviewer's guidance and the previous plan into the next build. The caller reads the outcome
    /// from the events added to `collected`: approval adds none, and every other way out adds
    /// exactly one. If MaxIterations is zero or less, the loop never runs and only the
    /// revision-limit warning is emitted.
    /// </summary>
    private async IAsyncEnumerable<CodeAgentRuntimeEvent> RunPlanModeAsync(
        CodeAgentTurn turn,
        List<CodeAgentRuntimeEvent> collected,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var guidance = string.Empty;
        string? previousPlan = null;
        for (var iteration = 0; iteration < _options.MaxIterations; iteration++)
        {
            ct.ThrowIfCancellationRequested();
            string? plan = null;
            // The exception is stored and handled after the try block because C# does not allow
            // `yield return` inside a catch clause.
            PlanWorkspaceRequiredException? workspaceRequired = null;
            try
            {
                plan = await BuildPlanAsync(turn, guidance, previousPlan, ct).ConfigureAwait(false);
            }
            catch (PlanWorkspaceRequiredException ex)
            {
                workspaceRequired = ex;
            }

            if (workspaceRequired is not null)
            {
                var required = new CodeAgentPlanWorkspaceRequiredEvent(workspaceRequired.Message);
                collected.Add(required);
                yield return required;
                yield break;
            }

            // For turn "t1" on the third pass (iteration 2), the id is "code:plan:t1:2", so each
            // revision gets its own review id.
            var request = new PlanReviewRequest
            {
                Id = $"code:plan:{turn.Id}:{iteration}",
                Title = SingleAgentChatHelpers.ExtractPlanTitle(plan!),
                Plan = plan!,
                Steps = SingleAgentChatHelpers.ExtractPlanSteps(plan!),
                AgentId = _options.AgentId,
                TurnId = turn.Id,
            };

            var answer = await _session.WaitPlanReviewAsync(request, ct).ConfigureAwait(false);
            // A cancellation that arrives while the review is pending stops here before any
            // decision is applied.
            ct.ThrowIfCancellationRequested();

            switch (answer.Decision)
            {
                case PlanReviewDecision.Approve:
                case PlanReviewDecision.ApproveWithEdits:
                    // The session's permission mode changes to acceptEdits before the plan is
                    // written into history.
                    _session.SetTurnPermissionMode("acceptEdits");
                    // Reviewer guidance counts as edits only for ApproveWithEdits; a plain Approve
                    // passes null.
                    await AcceptPlanAsync(turn, request, answer.Decision == PlanReviewDecision.ApproveWithEdits ? answer.Guidance : null, ct).ConfigureAwait(false);
                    yield break;

                case PlanReviewDecision.Revise:
                    previousPlan = plan!;
                    // Guidance is trimmed, and the rejected plan is kept so the next build can
                    // revise it rather than start over.
                    guidance = answer.Guidance?.Trim() ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(guidance))
                    {
                        var warning = CodeAgentServiceEvent.Warning(
                            "Plan review requested revision without guidance; waiting for a new instruction.",
                            code: "plan.guidance-required",
                            summary: "Plan revision needs guidance");
                        collected.Add(warning);
                        yield return warning;
                        yield break;
                    }
                    // Any decision not handled above leaves the switch as well, and the loop goes
                    // on with the same guidance and previous plan.
                    break;

                case PlanReviewDecision.Cancel:
                    var cancelled = CodeAgentServiceEvent.Milestone(
                        "Plan cancelled. No code changes were made.",
                        code: "plan.cancelled",
                        summary: "Plan cancelled");
                    collected.Add(cancelled);
                    yield return cancelled;
                    yield break;
            }
        }

        // The caller in RunTurnAsync finds this event through the word "revisions" in its text.
        var stopped = CodeAgentServiceEvent.Warning(
            $"Stopped after {_options.MaxIterations} plan revisions.",
            code: "plan.revision-limit",
            summary: "Plan revision limit reached");
        collected.Add(stopped);
        yield return stopped;
    }

    /// <summary>
    /// Takes a copy of the history under the lock, then releases it before the researcher's model
    /// calls, so a checkpoint save is not blocked while a plan is built.
    /// </summary>
    private async Task<string> BuildPlanAsync(
        CodeAgentTurn turn,
        string guidance,
        string? previousPlan,
        CancellationToken ct)
    {
        await _historyLock.WaitAsync(ct).ConfigureAwait(false);
        List<ChatMessage> snapshot;
        try
        {
            snapshot = [.. _persistentHistory];
        }
        finally
        {
            _historyLock.Release();
        }

        return await _planResearcher.BuildAsync(snapshot, turn, guidance, previousPlan, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Appends the user's turn message, with any image attachments resolved, and then the approved
    /// plan as execution context. The execution run then sees both in its snapshot. It adds nothing
    /// to the plan event list, which is how RunTurnAsync knows the plan was approved.
    /// </summary>
    private async Task AcceptPlanAsync(CodeAgentTurn turn, PlanReviewRequest request, string? edits, CancellationToken ct)
    {
        await _historyLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _persistentHistory.Add(ImageAttachmentResolver.BuildUserMessage(turn.Text, _options.AttachmentAccountId));
            _persistentHistory.Add(new ChatMessage(
                ChatRole.System,
                SingleAgentChatHelpers.BuildApprovedPlanExecutionContext(request.Id, request.Plan, request.Steps, edits)));
        }
        finally
        {
            _historyLock.Release();
        }
    }

    public Task<string> ListAsync(CancellationToken ct)
        => _checkpoints.ListAsync(ct);

    public Task<CheckpointListResponse> ListCheckpointsAsync(CancellationToken ct)
        => _checkpoints.ListCheckpointsAsync(ct);

    public async Task<string> SaveAsync(string? label, CancellationToken ct)
        => await SaveAsync(label, conversationAnchor: null, ct).ConfigureAwait(false);

    /// <summary>
    /// Holds the history lock during the capture, so the saved history and projection are
    /// consistent with each other. If the store returns null, the message shows an empty id between
    /// the backticks.
    /// </summary>
    public async Task<string> SaveAsync(string? label, CheckpointConversationAnchor? conversationAnchor, CancellationToken ct)
    {
        await _historyLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var checkpoint = await _checkpoints.CaptureAsync(
                label,
                new CodeAgentTurn(Id: "ui", Text: "ui checkpoint"),
                ct,
                agentHistory: [.. _persistentHistory],
                compactionProjection: _persistentCompactionProjection,
                conversationAnchor: conversationAnchor).ConfigureAwait(false);
            return $"saved agent state checkpoint `{checkpoint?.Id}`";
        }
        finally
        {
            _historyLock.Release();
        }
    }

    /// <summary>
    /// Loads the checkpoint state and checks, before taking the lock, that the id appears in this
    /// session's checkpoint list. An unknown id throws without touching history. The restored
    /// history is then saved at once as a new checkpoint with the source's conversation anchor, so
    /// a later resume starts from it.
    /// </summary>
    public async Task<string> RevertAgentStateAsync(string checkpointId, CancellationToken ct)
    {
        var checkpointState = await _checkpoints
            .LoadAgentCheckpointStateAsync(checkpointId, ct)
            .ConfigureAwait(false);
        var checkpointList = await _checkpoints.ListCheckpointsAsync(ct).ConfigureAwait(false);
        var sourceCheckpoint = checkpointList.Checkpoints.FirstOrDefault(checkpoint =>
            string.Equals(checkpoint.Id, checkpointId, StringComparison.Ordinal))
            ?? throw new InvalidOperationException("checkpoint does not belong to this session");
        await _historyLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _persistentHistory.Clear();
            _persistentHistory.AddRange(checkpointState.History);
            _persistentCompactionProjection = checkpointState.CompactionProjection;
            var restoredCheckpoint = await _checkpoints.CaptureAsync(
                    "restored-agent-" + checkpointId,
                    new CodeAgentTurn(
                        Id: $"checkpoint-restore:{checkpointId}",
                        Text: "checkpoint restore"),
                    ct,
                    agentHistory: [.. _persistentHistory],
                    compactionProjection: _persistentCompactionProjection,
                    conversationAnchor: sourceCheckpoint.ConversationAnchor)
                .ConfigureAwait(false);
            // By this point the live history has already been replaced; the exception reports only
            // that the new checkpoint was not written.
            if (restoredCheckpoint is null)
            {
                throw new InvalidOperationException("failed to persist restored agent checkpoint");
            }

            return $"reverted agent state from checkpoint `{checkpointId}` and saved it as `{restoredCheckpoint.Id}` for the next resume";
        }
        finally
        {
            _historyLock.Release();
        }
    }

    /// <summary>
    /// Restores only workspace code through the store; agent history is left as it is.
    /// </summary>
    public Task<string> RevertCodeAsync(string checkpointId, CancellationToken ct)
        => _checkpoints.RestoreAsync(checkpointId, ct);

    /// <summary>
    /// Agent state is reverted first. If that throws, the code is left alone; if the code restore
    /// then fails, the agent state stays reverted.
    /// </summary>
    public async Task<string> RevertAgentStateAndCodeAsync(string checkpointId, CancellationToken ct)
    {
        var agent = await RevertAgentStateAsync(checkpointId, ct).ConfigureAwait(false);
        var code = await RevertCodeAsync(checkpointId, ct).ConfigureAwait(false);
        return $"{agent}; {code}";
    }
}
