/*
 * Runs one code-agent session. It reads user turns from the session, plans each one through the
 * agent-flag planner, hands the planned turn to the mode's model/tool loop, and forwards every
 * event that loop yields to the session as timestamped envelopes, along with lifecycle frames and
 * token totals. RunAsync wraps RunCoreAsync. Each loop cycle there drains pending goal clears,
 * takes the optional checkpoint operation, plans and begins the turn, may confirm a selected work
 * item, streams the events through EmitAsync, and then ends the turn as completed, cancelled, over
 * budget or failed. Standing-goal clears are taken under _goalLifecycleLock and queued to a
 * single-reader channel pump. The pump persists each cancellation after the turn that was active
 * at capture time has ended. Barrier items in the same channel let the turn loop wait until
 * earlier clears are done before it plans.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading.Channels;
using Dramenex.Wire;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Maps Dramenex cross-language CodeAgent modes onto the host MAF runtime.
///
/// The MAF runtime does NOT own tool implementations — the host
/// configures the mode with the desired set of tools before constructing
/// the runtime. The runtime's role is to drive the model/tool loop and
/// surface events back to Dart in the canonical shapes.
/// </summary>
public sealed class CodeAgentMafRuntime : ICodeAgentRuntime
{
    /// <summary>
    /// Holds the standing goal and plans each turn's text. After the constructor seeds it, every
    /// read or change of its goal in this class happens inside _goalLifecycleLock, so a clear
    /// cannot interleave with PlanTurn.
    /// </summary>
    private readonly AgentFlagRuntimePlanner _agentFlags = new();
    /// <summary>
    /// Maps an agent id to the last non-blank model named by a model or usage event for that agent.
    /// Envelope model resolution and the agent lifecycle frames read it, and it is cleared when
    /// each turn starts.
    /// </summary>
    private readonly Dictionary<string, string> _agentTurnModels = new(StringComparer.Ordinal);
    /// <summary>
    /// Start times of open sub-agent turns, keyed by agent id. StartAgentTurn uses TryAdd, so a
    /// second start for an id that is still open is ignored until EndAgentTurn or
    /// CloseOpenAgentTurns removes it.
    /// </summary>
    private readonly Dictionary<string, long> _agentTurnStartMs = new(StringComparer.Ordinal);
    /// <summary>
    /// Start times of provider calls keyed by call id; EndProviderCall removes the entry and
    /// derives the duration from it.
    /// </summary>
    private readonly Dictionary<string, long> _providerCallStartMs = new(StringComparer.Ordinal);
    private readonly ICodeAgentSession _session;
    private readonly ICodeAgentMode _mode;
    private readonly CodeAgentRunOptions _options;
    private readonly ILogger<CodeAgentMafRuntime> _logger;
    /// <summary>
    /// Guards the planner's goal, _currentTurnGoalCleared, _goalClearSequence,
    /// _goalClearPumpFailure, _activeTurnCompletion and the queue writes, so that capturing a clear
    /// and planning a turn see one consistent state.
    /// </summary>
    private readonly object _goalLifecycleLock = new();
    /// <summary>
    /// Unbounded, so TryWrite only fails once the writer has been completed in RunAsync's finally.
    /// Only the pump reads it. Both ClearStandingGoal callers and DrainGoalClearQueueAsync write to
    /// it, which is why SingleWriter is false.
    /// </summary>
    private readonly Channel<GoalClearQueueItem> _goalClearQueue = Channel.CreateUnbounded<GoalClearQueueItem>(new UnboundedChannelOptions
    {
        SingleReader = true,
        SingleWriter = false,
    });
    private readonly CodeAgentCheckpointRegistry? _checkpointRegistry;
    private readonly string? _checkpointSessionId;
    /// <summary>
    /// Timestamp of the last envelope built; Envelope keeps successive values strictly increasing.
    /// </summary>
    private long _lastTime;
    /// <summary>
    /// Fallback model for envelopes, set by model and usage events. It is not reset at turn start,
    /// so it carries into later turns until a new model is reported.
    /// </summary>
    private string? _currentTurnModel;
    /// <summary>
    /// Started in the constructor and awaited in RunAsync's finally, after the writer is completed
    /// so that ReadAllAsync can end.
    /// </summary>
    private readonly Task _goalClearPump;
    /// <summary>
    /// The running turn's completion task. Each clear queued while a turn runs captures it, and the
    /// pump waits on it before persisting, so the cancellation is written only after that turn
    /// ends.
    /// </summary>
    private Task? _activeTurnCompletion;
    /// <summary>
    /// Once set, CaptureAndQueueGoalClear and DrainGoalClearQueueAsync stop writing to the queue
    /// and report or return immediately.
    /// </summary>
    private string? _goalClearPumpFailure;
    /// <summary>
    /// Counts captured clears. DrainGoalClearQueueAsync returns the value it saw, and planning
    /// retries when the counter has moved on since then.
    /// </summary>
    private long _goalClearSequence;
    /// <summary>
    /// Set when the goal is cleared, either by the user or by a runtime event, and reset when a
    /// turn begins. The start and end command-runtime frames use it to report the goal as cancelled
    /// rather than reasserting it.
    /// </summary>
    private bool _currentTurnGoalCleared;
    /// <summary>
    /// Running total across all turns, built by saturating addition and checked against
    /// MaxSessionTotalTokens; it is never reset during the session.
    /// </summary>
    private long _sessionTotalTokens;
    /// <summary>
    /// Zero until the first turn starts. ReportTurnEnded reports a null duration while it is still
    /// zero or below.
    /// </summary>
    private long _turnStartedAtMs;
    /// <summary>
    /// Per-turn token sums, reset at each turn start, added to by usage events and reported in the
    /// AgentTurnEnded frame.
    /// </summary>
    private long _turnPromptTokens;
    private long _turnCompletionTokens;
    private long _turnTotalTokens;
    private long _turnReasoningTokens;
    private long _turnCacheReadTokens;
    private long _turnCacheWriteTokens;
    /// <summary>
    /// These flags turn false as soon as one usage event in the turn lacks that count (null or
    /// negative), so the turn-end frame reports null rather than a partial sum.
    /// </summary>
    private bool _turnReasoningTokensComplete = true;
    private bool _turnCacheReadTokensComplete = true;
    private bool _turnCacheWriteTokensComplete = true;
    /// <summary>
    /// Model named by the turn's last usage event with a non-blank model; it is preferred over the
    /// requested model in the turn-end frame.
    /// </summary>
    private string? _turnActualModel;
    /// <summary>
    /// Work item of the running turn. It is attached to lifecycle frames and compared in
    /// PersistSelectedWorkItemStatusAsync to decide whether a "running" write must fail closed.
    /// </summary>
    private string? _currentTurnWorkItemId;
    /// <summary>
    /// True while the running turn has a work item and grant access is enabled; it makes a failed
    /// "running" confirmation for that item abort the turn.
    /// </summary>
    private bool _currentTurnRequiresProjectIntelligenceAdmission;
    /// <summary>
    /// Last non-blank work item any turn ran against. RunAsync writes "paused" for it at shutdown,
    /// even after later turns ran without one.
    /// </summary>
    private string? _sessionWorkItemId;
    private int _turnCount;
    /// <summary>
    /// Start times of tool calls that have begun but not yet produced a result; CloseOpenToolCalls
    /// ends whatever is left at the end of a turn.
    /// </summary>
    private readonly Dictionary<string, long> _toolStartMs = new(StringComparer.Ordinal);

    /// <summary>
    /// Stores its dependencies, seeds the standing goal from the options and starts the clear pump
    /// at once, so clears can be queued and handled before RunAsync is ever called.
    /// </summary>
    public CodeAgentMafRuntime(
        ICodeAgentSession session,
        ICodeAgentMode mode,
        CodeAgentRunOptions options,
        ILogger<CodeAgentMafRuntime>? logger = null,
        CodeAgentCheckpointRegistry? checkpointRegistry = null,
        string? checkpointSessionId = null)
    {
        _session = session;
        _mode = mode;
        _options = options;
        _logger = logger ?? NullLogger<CodeAgentMafRuntime>.Instance;
        _checkpointRegistry = checkpointRegistry;
        _checkpointSessionId = checkpointSessionId;
        // Seeded before the pump starts; RunCoreAsync later announces this goal as resumed if it
        // is non-blank.
        _agentFlags.SetGoal(_options.InitialGoal);
        _goalClearPump = ProcessGoalClearQueueAsync();
    }

    private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Swallows any exception from the session so a lifecycle frame can never end a turn or
    /// shutdown.
    /// </summary>
    private void ReportLifecycle(CodeAgentLifecycleEvent ev)
    {
        try
        {
            _session.ReportLifecycle(ev);
        }
        catch
        {
            // Lifecycle reporting is best-effort and must not break the turn.
        }
    }

    /// <summary>
    /// Builds the root AgentTurnEnded frame from the per-turn counters. The model falls back from
    /// the last usage model to the turn's requested model to the session model; for example, usage
    /// events naming "m1" win over a requested "m0". Token categories that were incomplete are
    /// reported as null.
    /// </summary>
    private void ReportTurnEnded(CodeAgentTurn turn, string status)
    {
        var endedAt = NowMs();
        ReportLifecycle(new CodeAgentLifecycleEvent
        {
            Kind = CodeAgentLifecycleKind.AgentTurnEnded,
            TurnId = turn.Id,
            WorkItemId = turn.WorkItemId,
            AtUnixMs = endedAt,
            StartedAtUnixMs = _turnStartedAtMs,
            DurationMs = _turnStartedAtMs <= 0 ? null : endedAt - _turnStartedAtMs,
            Model = _turnActualModel ?? turn.Model ?? _options.Model,
            Status = status,
            MessageType = "turn",
            PromptTokens = (int)_turnPromptTokens,
            CompletionTokens = (int)_turnCompletionTokens,
            TotalTokens = (int)_turnTotalTokens,
            ReasoningTokens = _turnReasoningTokensComplete ? (int)_turnReasoningTokens : null,
            CacheReadTokens = _turnCacheReadTokensComplete ? (int)_turnCacheReadTokens : null,
            CacheWriteTokens = _turnCacheWriteTokensComplete ? (int)_turnCacheWriteTokens : null,
        });
        // Closes any sub-agent turns still open with the same status and end time, after the root
        // frame has been reported.
        CloseOpenAgentTurns(turn.Id, status, endedAt);
    }

    /// <summary>
    /// Captures and queues the clear without waiting for persistence; it returns false only when no
    /// standing goal was active.
    /// </summary>
    public bool ClearStandingGoal(string? turnId = null)
        => CaptureAndQueueGoalClear(turnId, completion: null, out _);

    /// <summary>
    /// Returns (false, null) when there was no goal, and (true, error) at once when queuing failed.
    /// Otherwise it waits for the pump to persist the cancellation, which happens after any turn
    /// running at capture time has ended. Asynchronous continuations keep the pump's TrySetResult
    /// from running this caller inline.
    /// </summary>
    public async Task<StandingGoalClearResult> ClearStandingGoalAsync(string? turnId = null)
    {
        var completion = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!CaptureAndQueueGoalClear(turnId, completion, out var immediateError))
        {
            return new StandingGoalClearResult(false, null);
        }
        if (immediateError != null)
        {
            return new StandingGoalClearResult(true, immediateError);
        }
        var confirmationError = await completion.Task.ConfigureAwait(false);
        return new StandingGoalClearResult(true, confirmationError);
    }

    /// <summary>
    /// Inside the lock it reads and clears the goal, marks the current turn as cleared, advances
    /// the sequence, queues an item carrying the running turn's completion task and sends the
    /// cleared events. All of this happens under one lock, so planning never sees a half-applied
    /// clear. Failures are reported after the lock is released. It returns true whenever a goal
    /// existed, even if queuing failed.
    /// </summary>
    private bool CaptureAndQueueGoalClear(
        string? turnId,
        TaskCompletionSource<string?>? completion,
        out string? error)
    {
        string cancelledGoal;
        long sequence;
        lock (_goalLifecycleLock)
        {
            cancelledGoal = _agentFlags.ActiveGoal;
            if (string.IsNullOrWhiteSpace(cancelledGoal))
            {
                error = null;
                return false;
            }
            _agentFlags.ClearGoal();
            _currentTurnGoalCleared = true;
            // Incremented before the write so that a barrier taken afterwards carries a sequence
            // at least this high; planning compares against it.
            sequence = ++_goalClearSequence;
            if (_goalClearPumpFailure != null)
            {
                error = _goalClearPumpFailure;
            }
            else if (!_goalClearQueue.Writer.TryWrite(new GoalClearQueueItem(
                cancelledGoal, turnId, completion, Barrier: null, _activeTurnCompletion, sequence)))
            {
                // Reached only after RunAsync has completed the writer, since the channel is
                // unbounded.
                error = "The runtime stopped before Project Intelligence cancellation could be queued.";
            }
            else
            {
                error = null;
            }
            // Sent under the lock so these frames cannot interleave with EmitCommandRuntimeStart,
            // which also sends under it.
            SendGoalClearedEvents(turnId);
        }
        // Completing the caller's completion and sending the warning happen outside the lock, so
        // waiting code cannot run while the lock is held.
        if (error != null)
        {
            completion?.TrySetResult(error);
        }
        if (error != null)
        {
            SendGoalPersistenceWarning(error, turnId);
        }
        return true;
    }

    /// <summary>
    /// Sends an inactive goal state with status "cancelled", then a milestone. A send failure is
    /// only logged, and a logging failure is swallowed, so the caller's lock section always
    /// finishes.
    /// </summary>
    private void SendGoalClearedEvents(string? turnId)
    {
        try
        {
            _session.SendEnvelope(Envelope(
                SessionRole.Agent,
                new SessionCommandRuntimeEvent(
                    LoopActive: null,
                    LoopCount: null,
                    GoalActive: false,
                    GoalText: null,
                    GoalStatus: "cancelled"),
                turnId));
            _session.SendEnvelope(Envelope(SessionRole.Agent, SessionServiceEvent.Milestone(
                "Dramenex /goal cleared: the standing goal was cancelled by the user.",
                code: "goal.cleared",
                summary: "Goal cleared"), turnId));
        }
        catch (Exception ex)
        {
            try
            {
                _logger.LogWarning(ex, "Could not surface the local standing-goal clear event.");
            }
            catch
            {
                // Runtime logging must never make Project Intelligence clear asynchronous.
            }
        }
    }

    /// <summary>
    /// Processes items one at a time in FIFO order. A clear item waits for the turn that was active
    /// when it was captured and, if Project Intelligence is enabled, persists the goal as
    /// "cancelled". A barrier item only completes with its sequence, so a finished barrier means
    /// every earlier clear is done. Failures of a single item become an error result. A failure of
    /// the loop itself marks the pump failed and settles every outstanding item.
    /// </summary>
    private async Task ProcessGoalClearQueueAsync()
    {
        GoalClearQueueItem? current = null;
        try
        {
            await foreach (var item in _goalClearQueue.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                current = item;
                string? error = null;
                try
                {
                    // A clear item with Project Intelligence disabled skips persistence and
                    // completes with a null error.
                    if (item.Barrier == null && ProjectIntelligenceAvailability.Enabled)
                    {
                        if (item.WaitForTurnEnd != null)
                        {
                            // The turn-completion task is completed with TrySetResult in the turn
                            // loop's finally or in BeginTurn's failure path, so this wait ends
                            // once that turn is over.
                            await item.WaitForTurnEnd.ConfigureAwait(false);
                        }
                        var result = await ProjectIntelligenceStandingGoalWriter.PersistAsync(
                            _options,
                            item.Goal,
                            deliveryStyle: string.Empty,
                            executionStatus: "cancelled",
                            null,
                            CancellationToken.None).ConfigureAwait(false);
                        error = result.Error;
                    }
                }
                catch (Exception ex)
                {
                    error = "The runtime could not confirm the queued Project Intelligence goal cancellation.";
                    _logger.LogWarning(ex, "Standing-goal cancellation queue item failed.");
                }
                // The caller's completion is settled before the barrier, and both are settled
                // before the warning is sent.
                item.Completion?.TrySetResult(error);
                item.Barrier?.TrySetResult(item.Sequence);
                if (error != null)
                {
                    SendGoalPersistenceWarning(error, item.TurnId);
                }
                // Cleared so the failure handler does not settle or warn again for an item that
                // was already finished.
                current = null;
            }
        }
        catch (Exception ex)
        {
            try
            {
                _logger.LogError(ex, "Standing-goal cancellation queue pump failed.");
            }
            catch
            {
                // Logging must never hide queued clear results.
            }
            // Set under the lock, so any capture that takes the lock afterwards reports this
            // failure instead of queuing. Items written before that are still in the channel and
            // are drained below.
            lock (_goalLifecycleLock)
            {
                _goalClearPumpFailure = "The runtime could not confirm queued Project Intelligence goal cancellations.";
            }
            if (current != null)
            {
                // The item being processed when the loop failed gets the pump failure as its
                // result, and its barrier still returns the sequence so a waiting drain can
                // continue.
                current.Completion?.TrySetResult(_goalClearPumpFailure);
                current.Barrier?.TrySetResult(current.Sequence);
                SendGoalPersistenceWarning(_goalClearPumpFailure, current.TurnId);
            }
            // Drains items that will never be processed, so no ClearStandingGoalAsync caller or
            // turn-loop barrier keeps waiting.
            while (_goalClearQueue.Reader.TryRead(out var pending))
            {
                pending.Completion?.TrySetResult(_goalClearPumpFailure);
                pending.Barrier?.TrySetResult(pending.Sequence);
                SendGoalPersistenceWarning(_goalClearPumpFailure, pending.TurnId);
            }
        }
    }

    /// <summary>
    /// Sends the unconfirmed-cancellation warning; send and logging failures are swallowed because
    /// this also runs while the pump is failing or the session is stopping.
    /// </summary>
    private void SendGoalPersistenceWarning(string error, string? turnId)
    {
        try
        {
            _session.SendEnvelope(Envelope(
                SessionRole.Agent,
                SessionServiceEvent.Warning(
                    "Project Intelligence did not confirm the standing goal cancellation: " + error,
                    code: "goal.project-intelligence-unconfirmed",
                    summary: "Goal cancellation was not saved"),
                turnId));
        }
        catch (Exception ex)
        {
            try
            {
                _logger.LogWarning(ex, "Could not surface Project Intelligence goal-cancellation failure.");
            }
            catch
            {
                // Logging and service events are best-effort after the agent stops.
            }
        }
    }

    /// <summary>
    /// Writes the selected work item's execution status. failClosedBeforeModel is true only for a
    /// "running" write of the running turn's own item when admission is required. In that case a
    /// denial, a non-Saved outcome, an error or an exception becomes a
    /// SelectedWorkItemAdmissionException, which the turn loop reports as a failed turn. Otherwise
    /// a denial is rethrown as is, an error becomes a warning envelope, and other exceptions are
    /// only logged.
    /// </summary>
    private async Task PersistSelectedWorkItemStatusAsync(
        string? workItemId,
        string? turnId,
        string executionStatus,
        CancellationToken cancellationToken)
    {
        var failClosedBeforeModel = executionStatus == "running"
            && _currentTurnRequiresProjectIntelligenceAdmission
            && string.Equals(
                workItemId,
                _currentTurnWorkItemId,
                StringComparison.Ordinal);
        // A paused write first detaches the work item from the session, whatever the outcome of
        // the write below.
        if (string.Equals(executionStatus, "paused", StringComparison.Ordinal))
        {
            _session.SetCurrentTurnWorkItemId(null);
        }
        try
        {
            var result = await ProjectIntelligenceQuickWorkItemWriter
                .PersistSelectedWorkItemStatusAsync(
                    _options, workItemId, executionStatus, blocker: null, cancellationToken)
                .ConfigureAwait(false);
            if (result.AdmissionDenied)
            {
                // Thrown inside the try so the matching catch below can turn it into an admission
                // failure when the write must fail closed.
                throw new ProjectIntelligenceAdmissionDeniedException(
                    result.Error ?? "The parallel work limit is full.");
            }
            // Checked before the error, so a non-Saved outcome fails closed even when Error is
            // null; the fallback text then fills the message.
            if (failClosedBeforeModel
                && result.Disposition != ProjectIntelligenceWriteDisposition.Saved)
            {
                throw new SelectedWorkItemAdmissionException(
                    "The selected Project Intelligence work item was not admitted because its running state was not confirmed. "
                    + (result.Error ?? "Project Intelligence access is no longer available."));
            }
            var error = result.Error;
            if (error == null)
            {
                return;
            }
            // Reached only when the write was Saved but still returned an error; a fail-closed
            // write treats that as unconfirmed.
            if (failClosedBeforeModel)
            {
                throw new SelectedWorkItemAdmissionException(
                    "The selected Project Intelligence work item could not be confirmed as running. " + error);
            }
            _session.SendEnvelope(Envelope(
                SessionRole.Agent,
                SessionServiceEvent.Warning(
                    error,
                    code: "work-item.progress-unconfirmed",
                    summary: "Selected work-item progress was not confirmed"),
                turnId));
        }
        catch (ProjectIntelligenceAdmissionDeniedException ex)
        {
            if (failClosedBeforeModel)
            {
                throw new SelectedWorkItemAdmissionException(
                    "The selected Project Intelligence work item was not admitted. " + ex.Message, ex);
            }
            throw;
        }
        catch (SelectedWorkItemAdmissionException)
        {
            // Rethrown as is so the general catch below does not swallow or rewrap it.
            throw;
        }
        catch (Exception ex)
        {
            if (failClosedBeforeModel)
            {
                throw new SelectedWorkItemAdmissionException(
                    "The selected Project Intelligence work item could not be confirmed as running.",
                    ex);
            }
            // A write that does not fail closed only logs, and this includes failures to send the
            // warning envelope above.
            try
            {
                _logger.LogWarning(
                    ex,
                    "Could not persist or surface selected work-item status for turn {TurnId}.",
                    turnId);
            }
            catch
            {
                // Status persistence is best-effort and must not mask turn execution.
            }
        }
    }

    /// <summary>
    /// Returns the grant's work item id when an execution grant bound to the turn's item is found,
    /// otherwise null; BeginTurn receives it.
    /// </summary>
    private string? BoundTurnWorkItemId(CodeAgentTurn turn)
    {
        return ProjectIntelligenceSessionGrantAccess.TryGetExecutionGrant(
                _options,
                turn.WorkItemId,
                out var grant,
                out _,
                executionBindingRequired: true)
            ? grant?.WorkItemId
            : null;
    }

    /// <summary>
    /// Queues a barrier carrying the current sequence and waits until the pump reaches it, which
    /// means every clear queued earlier has been handled. If the pump has failed or the writer is
    /// complete, it returns the sequence at once. The caller compares the result with
    /// _goalClearSequence under the lock to detect clears that came in meanwhile.
    /// </summary>
    private async Task<long> DrainGoalClearQueueAsync()
    {
        var barrier = new TaskCompletionSource<long>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_goalLifecycleLock)
        {
            var barrierSequence = _goalClearSequence;
            if (_goalClearPumpFailure != null)
            {
                return barrierSequence;
            }
            if (!_goalClearQueue.Writer.TryWrite(new GoalClearQueueItem(
                Goal: null, TurnId: null, Completion: null, barrier, WaitForTurnEnd: null, barrierSequence)))
            {
                return barrierSequence;
            }
        }
        return await barrier.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the session loop, then always shuts down in order: pause the session's work item,
    /// complete the queue writer, wait for the pump to finish queued clears, report SessionEnded
    /// with the totals, and send the stop envelope last.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            await RunCoreAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            if (!string.IsNullOrWhiteSpace(_sessionWorkItemId))
            {
                try
                {
                    // CancellationToken.None lets the pause write run even though the session
                    // token has usually been cancelled by now.
                    await PersistSelectedWorkItemStatusAsync(
                        _sessionWorkItemId, turnId: null, executionStatus: "paused", CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    try
                    {
                        _logger.LogWarning(
                            ex,
                            "Could not persist selected work-item pause while the session stopped.");
                    }
                    catch
                    {
                        // Pause persistence is best-effort during shutdown.
                    }
                }
            }
            // Completing the writer ends ReadAllAsync once the remaining items are processed;
            // without it the await below would not return.
            _goalClearQueue.Writer.TryComplete();
            await _goalClearPump.ConfigureAwait(false);
            _logger.LogInformation("MAF runtime stopping.");
            // Symmetric to SessionStarted so a consumer's per-session lifecycle
            // pairs cleanly. This frame is emitted on the cancellation path too.
            ReportLifecycle(new CodeAgentLifecycleEvent
            {
                Kind = CodeAgentLifecycleKind.SessionEnded,
                AtUnixMs = NowMs(),
                SessionTotalTokens = (int)_sessionTotalTokens,
                TurnCount = _turnCount,
            });
            _session.SendEnvelope(Envelope(SessionRole.Agent, new SessionStopEvent()));
        }
    }

    /// <summary>
    /// Announces the session start and any restored goal, then serves user turns until the session
    /// token is cancelled.
    /// </summary>
    private async Task RunCoreAsync(CancellationToken ct)
    {
        _logger.LogInformation(
            "MAF runtime starting (mode={Mode}, model={Model}, cwd={Cwd}).",
            _mode.Name,
            _options.Model,
            _options.WorkingDirectory);
        _session.SendEnvelope(Envelope(
            SessionRole.Agent,
            new SessionStartEvent(Title: $"dramenex-code ({_mode.Name})")));
        _turnCount = 0;
        ReportLifecycle(new CodeAgentLifecycleEvent
        {
            Kind = CodeAgentLifecycleKind.SessionStarted,
            AtUnixMs = NowMs(),
            Project = _options.WorkingDirectory,
            Orchestrator = _mode.Name,
            Model = _options.Model,
        });

        string restoredGoal;
        lock (_goalLifecycleLock)
        {
            restoredGoal = _agentFlags.ActiveGoal;
        }
        // With no restored goal, an all-inactive state is sent, so the command-runtime display
        // starts cleared.
        _session.SendEnvelope(Envelope(
            SessionRole.Agent,
            string.IsNullOrWhiteSpace(restoredGoal)
                ? CodeAgentMafRuntime.ToWireCommandRuntimeEvent(null)
                : new SessionCommandRuntimeEvent(
                    LoopActive: false,
                    LoopCount: null,
                    GoalActive: true,
                    GoalText: restoredGoal,
                    GoalStatus: "set",
                    ScheduleActive: false,
                    ScheduleText: null,
                    ScheduleStatus: null,
                    CompactActive: false,
                    SubagentActive: false,
                    SubagentText: null,
                    HandoffActive: false,
                    HandoffText: null,
                    BtwActive: false,
                    BtwText: null,
                    BtwStatus: null)));
        if (!string.IsNullOrWhiteSpace(restoredGoal))
        {
            _session.SendEnvelope(Envelope(SessionRole.Agent, SessionServiceEvent.Milestone(
                $"Dramenex /goal resumed after restart: {restoredGoal}",
                code: "goal.resumed",
                summary: $"Goal resumed: {restoredGoal}")));
        }

        // Cancellation while waiting for the next turn leaves the loop quietly through the break
        // below.
        while (!ct.IsCancellationRequested)
        {
            CodeAgentUserTurn userTurn;
            try
            {
                userTurn = await _session.NextUserTurnAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // Tab/deep-link routed turns (tab.add) may arrive with an explicit
            // workItemId but can omit sourceMessageId/acceptedMessageId. The
            // canonical grant already authenticates the tab principal, so this
            // is a trusted-session targeting path. Backfill only while the
            // selection-gated PI toggle remains enabled; scope chips keep their
            // explicit work-item identity, and auxiliary work remains unbound.
            if (string.IsNullOrWhiteSpace(userTurn.WorkItemId)
                && !string.IsNullOrWhiteSpace(userTurn.SourceMessageId)
                && !string.IsNullOrWhiteSpace(userTurn.AcceptedMessageId))
            {
                // Takes the configured selected item first and falls back to the item of an
                // unbound execution grant. Example: a turn with a blank WorkItemId, both message
                // ids, and a configured "  wi-7 " runs as WorkItemId "wi-7".
                var selectedWorkItemId = _options.SelectedProjectIntelligenceWorkItemId;
                if (string.IsNullOrWhiteSpace(selectedWorkItemId)
                    && ProjectIntelligenceSessionGrantAccess.TryGetExecutionGrant(
                        _options,
                        null,
                        out var selectedGrant,
                        out _,
                        executionBindingRequired: true))
                {
                    selectedWorkItemId = selectedGrant?.WorkItemId;
                }
                if (!string.IsNullOrWhiteSpace(selectedWorkItemId))
                {
                    userTurn = userTurn with { WorkItemId = selectedWorkItemId.Trim() };
                }
            }

            // Declared outside the try so the finally below can dispose a durable operation
            // whichever path leaves it.
            AgentFlagRuntimePlan? plan = null;
            CodeAgentTurn? turn = null;
            TaskCompletionSource? activeTurnCompletion = null;
            CodeAgentTurnCancellationScope? turnCancellation = null;
            IDisposable? durableOperation = null;
            try
            {
                // Retry loop for planning. Each pass drains pending clears, takes the checkpoint
                // operation and, under the lock, plans only if no clear arrived in between. An
                // empty plan leaves without a turn. A planned turn takes ownership of the
                // operation and leaves the loop.
                while (true)
                {
                    var barrierSequence = await DrainGoalClearQueueAsync().ConfigureAwait(false);
                    // Acquired outside the lock because the call is awaited. It is null when there
                    // is no registry or no checkpoint session id.
                    IDisposable? preparedDurableOperation = _checkpointRegistry == null
                        || string.IsNullOrWhiteSpace(_checkpointSessionId)
                        ? null
                        : await _checkpointRegistry.AcquireSessionOperationAsync(
                            _checkpointSessionId, ct).ConfigureAwait(false);
                    var reservedDurableOperation = false;
                    var stoppedBeforePlanning = false;
                    try
                    {
                        lock (_goalLifecycleLock)
                        {
                            // Example: the barrier returned 3 but a clear arrived during
                            // acquisition and moved the sequence to 4. The continue retries, and
                            // the finally releases the operation taken on this pass first.
                            if (barrierSequence != _goalClearSequence)
                            {
                                continue;
                            }
                            plan = _agentFlags.PlanTurn(
                                userTurn.Text,
                                userTurn.AgentFlags,
                                _options.MaxIterations,
                                _mode.Name);
                            var plannedText = plan.TextForModel;
                            stoppedBeforePlanning = string.IsNullOrWhiteSpace(plannedText);
                            if (stoppedBeforePlanning)
                            {
                                turn = null;
                                activeTurnCompletion = null;
                                turnCancellation = null;
                            }
                            else
                            {
                                // Reuses the durable correlation id when present, so the turn id
                                // matches the durable record; otherwise it uses a GUID in "N"
                                // form, which is 32 hex digits.
                                var runtimeTurnId = string.IsNullOrWhiteSpace(userTurn.DurableCorrelationId)
                                    ? Guid.NewGuid().ToString("N")
                                    : userTurn.DurableCorrelationId;
                                turn = new CodeAgentTurn(
                                    runtimeTurnId,
                                    plannedText,
                                    userTurn.PermissionMode,
                                    userTurn.Model,
                                    userTurn.Thinking,
                                    plan.MaxIterationsOverride,
                                    plan.RuntimeState,
                                    userTurn.FastMode,
                                    userTurn.DeliveryStyle,
                                    userTurn.WorkItemId,
                                    userTurn.SourceMessageId,
                                    userTurn.ProjectIntelligenceReferences,
                                    userTurn.WorkflowEventContext,
                                    userTurn.IntegrationAccountId,
                                    userTurn.AcceptedMessageId,
                                    userTurn.Text);
                                // Published before BeginTurn, so any clear captured from now on
                                // waits for this turn to end before it is persisted.
                                activeTurnCompletion = new TaskCompletionSource(
                                    TaskCreationOptions.RunContinuationsAsynchronously);
                                _activeTurnCompletion = activeTurnCompletion.Task;
                                try
                                {
                                    // Reset under the lock for the new turn, so a clear captured
                                    // after this point marks this turn.
                                    _currentTurnGoalCleared = false;
                                    turnCancellation = _session.BeginTurn(
                                        ct, userTurn.TurnAdmissionCancellationToken,
                                        BoundTurnWorkItemId(turn));
                                }
                                catch
                                {
                                    activeTurnCompletion.TrySetResult();
                                    _activeTurnCompletion = null;
                                    throw;
                                }
                                // Moves ownership to the turn; nulling the prepared reference
                                // stops the finally below from disposing it.
                                durableOperation = preparedDurableOperation;
                                preparedDurableOperation = null;
                                reservedDurableOperation = true;
                            }
                        }
                    }
                    finally
                    {
                        preparedDurableOperation?.Dispose();
                    }
                    // An empty plan releases the operation and leaves the retry loop; the
                    // blank-text check after the loop then skips to the next user turn.
                    if (stoppedBeforePlanning)
                    {
                        durableOperation?.Dispose();
                        durableOperation = null;
                        break;
                    }
                    if (reservedDurableOperation)
                    {
                        break;
                    }
                }
                var turnText = plan!.TextForModel;
                // A plan that leaves no text for the model ends this cycle
                // without starting a turn.
                if (turnText == null || string.IsNullOrWhiteSpace(turnText))
                {
                    durableOperation?.Dispose();
                    durableOperation = null;
                    continue;
                }

                // `GetProjectIntelligenceExecutionGrant` originates with the
                // client and can be replaced at each turn boundary. It must
                // never carry an old selected item across a update that omitted
                // a fresh grant. Selection state is therefore consulted only
                // for the current idle cycle; the durable composer path remains
                // the accepted-message route.
                var hasSelectedWorkItem = !string.IsNullOrWhiteSpace(_options.SelectedProjectIntelligenceWorkItemId)
                    || !string.IsNullOrWhiteSpace(_options.GetProjectIntelligenceExecutionGrant?.Invoke()?.WorkItemId);
                // Only composer accepted-message work should own durable
                // running/paused state. Plain chat can select a context board
                // for prompt context only.
                var durableWorkItemExecution = hasSelectedWorkItem
                    && !string.IsNullOrWhiteSpace(turn!.WorkItemId)
                    && !string.IsNullOrWhiteSpace(turn.SourceMessageId)
                    && !string.IsNullOrWhiteSpace(turn.AcceptedMessageId);
                // Each exit writes "paused" only when the turn is not durable or this flag is
                // true, so a durable turn whose confirmation failed leaves the item's status
                // unwritten.
                var selectedWorkItemAdmitted = false;
                // Raised only after the selected item was confirmed before
                // execution.
                _logger.LogInformation(
                    "MAF runtime turn start: turn={TurnId} chars={Chars} model={Model} permissionMode={PermissionMode} thinking={Thinking} agentFlags={AgentFlags} maxIterations={MaxIterations}.",
                    turn!.Id,
                    turnText.Length,
                    string.IsNullOrWhiteSpace(turn.Model) ? "<default>" : turn.Model,
                    string.IsNullOrWhiteSpace(turn.PermissionMode) ? "<default>" : turn.PermissionMode,
                    string.IsNullOrWhiteSpace(turn.Thinking) ? "<default>" : turn.Thinking,
                    userTurn.AgentFlags?.Count ?? 0,
                    turn.MaxIterationsOverride ?? _options.MaxIterations);
                // Disposes the turn's cancellation scope on every path that leaves this block.
                using var turnCancellationScope = turnCancellation!;
                try
                {
                    // Marked with CancellationToken.None so the workflow start is recorded even if
                    // the turn is cancelled at once.
                    if (turn.WorkflowEventContext is { } workflowContext)
                    {
                        await _session.MarkWorkflowEventTurnStartedAsync(
                            workflowContext,
                            turn.Id,
                            CancellationToken.None).ConfigureAwait(false);
                    }
                    _session.SendEnvelope(Envelope(
                        SessionRole.Agent,
                        new SessionTurnStartEvent(
                            turn.SourceMessageId,
                            turn.AcceptedMessageId,
                            turn.WorkItemId),
                        turn.Id));
                    // Flushes the turn-start envelope before confirmation. An unavailable item or
                    // empty prompt context throws an admission denial, which the general catch
                    // reports as a failed turn before the model has run.
                    if (durableWorkItemExecution)
                    {
                        await _session.FlushTurnStartAsync(turnCancellationScope.Token).ConfigureAwait(false);
                        // Confirm the selected work item before the model runs.
                        var projectIntelligenceContext = await ProjectIntelligenceSessionContextProvider.LoadAsync(
                                _options,
                                _logger,
                                turnCancellationScope.Token,
                                hydrateCurrentSnapshot: true,
                                selectedWorkItemId: turn.WorkItemId)
                            .ConfigureAwait(false);
                        if (!projectIntelligenceContext.SelectedWorkItemAvailable
                            || string.IsNullOrWhiteSpace(projectIntelligenceContext.PromptContext))
                        {
                            throw new ProjectIntelligenceAdmissionDeniedException(
                                projectIntelligenceContext.AvailabilityNotice
                                ?? "The selected Project Intelligence work item could not be confirmed before execution.");
                        }
                        selectedWorkItemAdmitted = true;
                    }
                    // The checkpoint operation therefore spans planning and confirmation. If
                    // confirmation throws, it stays held until the release after the catch blocks.
                    durableOperation?.Dispose();
                    durableOperation = null;
                    // Per-turn identity and admission state are set before the "running" write,
                    // which compares against them.
                    _turnStartedAtMs = NowMs();
                    _currentTurnWorkItemId = turn.WorkItemId;
                    _currentTurnRequiresProjectIntelligenceAdmission =
                        !string.IsNullOrWhiteSpace(turn.WorkItemId)
                        && ProjectIntelligenceSessionGrantAccess.IsEnabled(_options);
                    // A selected card remains the session identity even after a
                    // child agent temporarily takes over `turn.WorkItemId` to
                    // report its own item. Root completion must eventually
                    // restore the card's canonical paused state.
                    if (!string.IsNullOrWhiteSpace(turn.WorkItemId))
                    {
                        _sessionWorkItemId = turn.WorkItemId;
                    }
                    // Per-turn counters and open-call maps start empty, so nothing from a previous
                    // turn leaks into this turn's totals or close-out.
                    _turnPromptTokens = 0;
                    _turnCompletionTokens = 0;
                    _turnTotalTokens = 0;
                    _turnReasoningTokens = 0;
                    _turnCacheReadTokens = 0;
                    _turnCacheWriteTokens = 0;
                    _turnReasoningTokensComplete = true;
                    _turnCacheReadTokensComplete = true;
                    _turnCacheWriteTokensComplete = true;
                    _turnActualModel = null;
                    _agentTurnModels.Clear();
                    _agentTurnStartMs.Clear();
                    _providerCallStartMs.Clear();
                    _toolStartMs.Clear();
                    _turnCount += 1;
                    // The user-turn and root agent-turn frames share the same timestamp as the
                    // turn start.
                    ReportLifecycle(new CodeAgentLifecycleEvent
                    {
                        Kind = CodeAgentLifecycleKind.UserTurn,
                        TurnId = turn.Id,
                        WorkItemId = turn.WorkItemId,
                        AtUnixMs = _turnStartedAtMs,
                        CharCount = turnText.Length,
                    });
                    ReportLifecycle(new CodeAgentLifecycleEvent
                    {
                        Kind = CodeAgentLifecycleKind.AgentTurnStarted,
                        TurnId = turn.Id,
                        WorkItemId = turn.WorkItemId,
                        AtUnixMs = _turnStartedAtMs,
                        StartedAtUnixMs = _turnStartedAtMs,
                        Model = turn.Model ?? _options.Model,
                        MessageType = "turn",
                    });
                    // For an admitted item this write fails closed: an unconfirmed "running" state
                    // throws before any model event is produced.
                    await PersistSelectedWorkItemStatusAsync(
                        turn.WorkItemId,
                        turn.Id,
                        "running",
                        turnCancellationScope.Token).ConfigureAwait(false);
                    // Sends the planned flag state, with the goal shown as cancelled if a clear
                    // has already landed for this turn.
                    EmitCommandRuntimeStart(turn.AgentFlagState, turn.Id);
                    foreach (var notice in plan.ServiceNotices)
                    {
                        _session.SendEnvelope(Envelope(
                            SessionRole.Agent,
                            notice,
                            turn.Id));
                    }
                    // Catches a stop or an exhausted budget before the model starts; the session
                    // total carries over from earlier turns.
                    turnCancellationScope.Token.ThrowIfCancellationRequested();
                    ThrowIfSessionBudgetExceeded();

                    // Drive the mode's tool/model loop one cycle at a time so each
                    // tool invocation flushes immediately — Dart's tool-event card
                    // lifecycle depends on seeing toolCallStart before the mode
                    // produces any further events (notably the model's completion
                    // text). Buffering every event until RunTurnAsync returned
                    // collapsed the lifecycle into a single render at end-of-turn
                    // and hid tool inputs until after the model had finished.
                    var eventCount = 0;
                    // Buffer the turn's assistant text so a positive /schedule,
                    // /handoff, or /btw command can be recorded afterwards
                    // alongside the completed prose.
                    var assistantReply = new System.Text.StringBuilder();
                    // Each yielded event is forwarded before the next one is requested. A budget
                    // exception raised inside EmitAsync from usage accounting ends the stream and
                    // lands in the budget catch.
                    await foreach (var ev in _mode.RunTurnAsync(turn, turnCancellationScope.Token)
                        .WithCancellation(turnCancellationScope.Token)
                        .ConfigureAwait(false))
                    {
                        eventCount++;
                        if (ev is CodeAgentTextEvent modelText)
                        {
                            // Only settled text events feed the reply buffer; reasoning and stream
                            // deltas are left out of the schedule and handoff records.
                            assistantReply.Append(modelText.Text);
                        }
                        await EmitAsync(ev, turn.Id).ConfigureAwait(false);
                        // One envelope/event per iteration — never coalesce in
                        // a way that would let a synthetic CodeAgentProviderUsageLimitStatusEvent fire
                        // ahead of an outstanding toolCallStart. The host's
                        // lifecycle projection depends on strict cause-then-
                        // result ordering: emitting again whenever the
                        // enclosing loop comes around.
                    }
                    _logger.LogInformation(
                        "MAF runtime turn produced {Count} event(s): turn={TurnId}.",
                        eventCount,
                        turn.Id);

                    // Mid-stream cancellation (user busy-path abort or Dart-side
                    // abort) tears the loop down between yields, so the iterator
                    // simply ends. Surface the abort as an explicit warning so
                    // the partial reply has a terminal marker and the user sees
                    // Dramenex acknowledge their new prompt.
                    if (turnCancellationScope.Token.IsCancellationRequested)
                    {
                        _logger.LogInformation(
                            "MAF runtime turn cancelled mid-stream: turn={TurnId}.",
                            turn.Id);
                        // The stop warning is suppressed when the whole session is stopping; it is
                        // shown only for a stop of this turn.
                        if (!ct.IsCancellationRequested)
                        {
                            _session.SendEnvelope(Envelope(
                                SessionRole.Agent,
                                SessionServiceEvent.Warning(
                                    "Turn stopped before finishing.",
                                    code: "turn.stopped",
                                    summary: "Turn stopped"),
                                turn.Id));
                        }
                        CloseOpenToolCalls(turn.Id, "Tool stopped before finishing.");
                        EmitCommandRuntimeEnd(turn, turn.Id, reassertGoal: false);
                        // Explicit local stop is not durable acceptance.
                        // Release the selected work item on all stop paths;
                        // Stop mode aborts the provider pass itself and must
                        // not leave the card accepted/running.
                        if (!durableWorkItemExecution
                            || selectedWorkItemAdmitted)
                        {
                            await PersistSelectedWorkItemStatusAsync(
                                turn.WorkItemId,
                                turn.Id,
                                "paused",
                                CancellationToken.None).ConfigureAwait(false);
                        }
                        ReportTurnEnded(turn, "cancelled");
                        _session.SendEnvelope(Envelope(
                            SessionRole.Agent,
                            new SessionTurnEndEvent(SessionTurnEndStatus.Cancelled),
                            turn.Id));
                        await MarkWorkflowEventFinishedAsync(turn, "cancelled").ConfigureAwait(false);
                        // Turn-level cancellation must not end the whole runtime:
                        // the host keeps the session alive to accept the next
                        // prompt. Only exit when the outer CTS itself was
                        // cancelled (host shutting the session down).
                        if (ct.IsCancellationRequested)
                        {
                            break;
                        }
                        continue;
                    }

                    // Both run with the turn token, so a cancellation here is handled by the
                    // OperationCanceledException catch below. Other failures are reported by the
                    // helpers themselves, and the turn still completes.
                    if (turn.AgentFlagState?.ScheduleRequested == true)
                    {
                        await RegisterScheduleAsync(
                            turn,
                            assistantReply.ToString(),
                            turnCancellationScope.Token).ConfigureAwait(false);
                    }

                    if (turn.AgentFlagState?.HandoffRequested == true)
                    {
                        await WriteHandoffAsync(
                            turn,
                            assistantReply.ToString(),
                            turnCancellationScope.Token).ConfigureAwait(false);
                    }

                    // On the normal path, tool calls that never produced a result are closed as
                    // errors before the turn-end frames.
                    CloseOpenToolCalls(turn.Id, "Tool ended without producing a result.");
                    // The goal is reasserted only when it was not cleared during the turn and the
                    // turn's flag state still names one.
                    EmitCommandRuntimeEnd(
                        turn,
                        turn.Id,
                        reassertGoal: true);
                    if (!durableWorkItemExecution
                        || selectedWorkItemAdmitted)
                    {
                        await PersistSelectedWorkItemStatusAsync(
                            turn.WorkItemId,
                            turn.Id,
                            "paused",
                            CancellationToken.None).ConfigureAwait(false);
                    }
                    ReportTurnEnded(turn, "completed");
                    _session.SendEnvelope(Envelope(
                        SessionRole.Agent,
                        new SessionTurnEndEvent(SessionTurnEndStatus.Completed),
                        turn.Id));
                    // Called directly rather than through MarkWorkflowEventFinishedAsync, with the
                    // same effect for a present context.
                    if (turn.WorkflowEventContext is { } completedWorkflowContext)
                    {
                        await _session.MarkWorkflowEventTurnFinishedAsync(
                            completedWorkflowContext,
                            turn.Id,
                            "completed",
                            CancellationToken.None).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                    _logger.LogInformation(
                        "MAF runtime turn cancelled: turn={TurnId}.",
                        turn.Id);
                    if (!ct.IsCancellationRequested)
                    {
                        _session.SendEnvelope(Envelope(
                            SessionRole.Agent,
                            SessionServiceEvent.Warning(
                                "Turn stopped before finishing.",
                                code: "turn.stopped",
                                summary: "Turn stopped"),
                            turn.Id));
                    }
                    CloseOpenToolCalls(turn.Id, "Tool stopped before finishing.");
                    EmitCommandRuntimeEnd(turn, turn.Id, reassertGoal: false);
                    if (!durableWorkItemExecution
                        || selectedWorkItemAdmitted)
                    {
                        await PersistSelectedWorkItemStatusAsync(
                            turn.WorkItemId,
                            turn.Id,
                            "paused",
                            CancellationToken.None).ConfigureAwait(false);
                    }
                    ReportTurnEnded(turn, "cancelled");
                    _session.SendEnvelope(Envelope(
                        SessionRole.Agent,
                        new SessionTurnEndEvent(SessionTurnEndStatus.Cancelled),
                        turn.Id));
                    await MarkWorkflowEventFinishedAsync(turn, "cancelled").ConfigureAwait(false);
                    // Like the mid-stream branch above, turn-level cancellation
                    // must not end the whole runtime. Only break when the outer
                    // session CTS was itself cancelled.
                    if (ct.IsCancellationRequested)
                    {
                        break;
                    }
                }
                catch (CodeAgentBudgetExceededException ex)
                {
                    _logger.LogWarning(
                        "MAF runtime session budget exhausted: turn={TurnId} tokens={Tokens} limit={Limit}.",
                        turn.Id,
                        _sessionTotalTokens,
                        _options.MaxSessionTotalTokens);
                    _session.SendEnvelope(Envelope(
                        SessionRole.Agent,
                        SessionServiceEvent.Warning(
                            ex.Message,
                            code: "turn.budget-exhausted",
                            summary: "Session budget exhausted"),
                        turn.Id));
                    CloseOpenToolCalls(turn.Id, "Tool stopped because the turn budget was exceeded.");
                    EmitCommandRuntimeEnd(turn, turn.Id, reassertGoal: false);
                    if (!durableWorkItemExecution
                        || selectedWorkItemAdmitted)
                    {
                        await PersistSelectedWorkItemStatusAsync(
                            turn.WorkItemId,
                            turn.Id,
                            "paused",
                            CancellationToken.None).ConfigureAwait(false);
                    }
                    ReportTurnEnded(turn, "cancelled");
                    _session.SendEnvelope(Envelope(
                        SessionRole.Agent,
                        new SessionTurnEndEvent(SessionTurnEndStatus.Cancelled),
                        turn.Id));
                    await MarkWorkflowEventFinishedAsync(turn, "cancelled").ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "MAF runtime turn {TurnId} failed.", turn.Id);
                    var message = ExecutorFailureSummary.UserMessage(ex);
                    var providerUsageLimit = ProviderUsageLimitException.Find(ex);
                    if (providerUsageLimit != null)
                    {
                        _session.SendEnvelope(Envelope(
                            SessionRole.Agent,
                            new SessionProviderUsageLimitStatusEvent(providerUsageLimit),
                            turn.Id));
                    }
                    else
                    {
                        _session.SendEnvelope(Envelope(
                            SessionRole.Agent,
                            SessionServiceEvent.Error(
                                "Turn failed: " + message,
                                code: "turn.failed",
                                summary: "Turn failed"),
                            turn.Id));
                    }
                    var failureNotification = new SessionNotificationEvent(
                        Category: "session.failed",
                        Title: "Dramenex Code turn failed",
                        Body: message,
                        Kind: "error",
                        Urgency: "timeSensitive",
                        DeepLink: SessionNotificationSupport.BuildCodeSessionDeepLink(_options.SessionId),
                        CollapseId: SessionNotificationSupport.CollapseId("session.failed", _options.SessionId, turn.Id),
                        ThreadId: SessionNotificationSupport.ThreadId(_options.SessionId));
                    _session.SendEnvelope(Envelope(SessionRole.Agent, failureNotification, turn.Id));
                    // The same notification also goes to the emitter, keyed by turn id, when the
                    // session provides one.
                    _session.NotificationEmitter?.EmitNotification($"turn-failed-{turn.Id}", failureNotification);
                    CloseOpenToolCalls(turn.Id, "Tool stopped because the turn failed.");
                    EmitCommandRuntimeEnd(turn, turn.Id, reassertGoal: false);
                    if (!durableWorkItemExecution
                        || selectedWorkItemAdmitted)
                    {
                        await PersistSelectedWorkItemStatusAsync(
                            turn.WorkItemId,
                            turn.Id,
                            "paused",
                            CancellationToken.None).ConfigureAwait(false);
                    }
                    ReportTurnEnded(turn, "failed");
                    _session.SendEnvelope(Envelope(
                        SessionRole.Agent,
                        new SessionTurnEndEvent(SessionTurnEndStatus.Failed),
                        turn.Id));
                    await MarkWorkflowEventFinishedAsync(turn, "failed").ConfigureAwait(false);
                }
                finally
                {
                    _currentTurnWorkItemId = null;
                    _currentTurnRequiresProjectIntelligenceAdmission = false;
                    _session.SetCurrentTurnWorkItemId(null);
                    activeTurnCompletion.TrySetResult();
                    lock (_goalLifecycleLock)
                    {
                        if (ReferenceEquals(_activeTurnCompletion, activeTurnCompletion.Task))
                        {
                            _activeTurnCompletion = null;
                        }
                    }
                }
                // Releases the operation on paths that skipped the earlier release, such as a
                // confirmation that threw.
                durableOperation?.Dispose();
                durableOperation = null;

                if (ct.IsCancellationRequested)
                {
                    break;
                }
            }
            finally
            {
                // Disposes on paths that leave the try before the release above, such as an
                // exception during planning.
                durableOperation?.Dispose();
            }
        }
    }

    /// <summary>
    /// A clear item carries Goal, an optional Completion and the turn to wait for. A barrier item
    /// carries only Barrier and the sequence to return.
    /// </summary>
    private sealed record GoalClearQueueItem(
        string? Goal,
        string? TurnId,
        TaskCompletionSource<string?>? Completion,
        TaskCompletionSource<long>? Barrier,
        Task? WaitForTurnEnd,
        long Sequence);

    /// <summary>
    /// Marks a work-item admission failure. PersistSelectedWorkItemStatusAsync rethrows it
    /// untouched, and the turn loop reports it as a failed turn.
    /// </summary>
    private sealed class SelectedWorkItemAdmissionException : InvalidOperationException
    {
        public SelectedWorkItemAdmissionException(
            string message,
            Exception? innerException = null)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Does nothing without a workflow context; CancellationToken.None lets the outcome be recorded
    /// after a cancellation.
    /// </summary>
    private Task MarkWorkflowEventFinishedAsync(
        CodeAgentTurn turn,
        string outcome)
    {
        if (turn.WorkflowEventContext is not { } context)
        {
            return Task.CompletedTask;
        }
        return _session.MarkWorkflowEventTurnFinishedAsync(
            context,
            turn.Id,
            outcome,
            CancellationToken.None);
    }

    /// <summary>
    /// Registers the scheduled job, then reports the captured schedule state, a saved milestone,
    /// either the registered job or a warning that no background registrar exists, and a success
    /// notification. Cancellation propagates so the turn ends as cancelled. Other failures become
    /// an error envelope and notification, and the turn continues.
    /// </summary>
    private async Task RegisterScheduleAsync(
        CodeAgentTurn turn,
        string latestAssistantText,
        CancellationToken ct)
    {
        try
        {
            var registration = await AgentFlagScheduleSupport.RegisterAsync(
                    _options,
                    _session,
                    turn,
                    latestAssistantText,
                    ct)
                .ConfigureAwait(false);
            _session.SendEnvelope(Envelope(
                SessionRole.Agent,
                new SessionCommandRuntimeEvent(
                    LoopActive: null,
                    LoopCount: null,
                    ScheduleActive: true,
                    ScheduleText: turn.AgentFlagState?.ScheduleIntent,
                    ScheduleStatus: "scheduled"),
                turn.Id));
            _session.SendEnvelope(Envelope(SessionRole.Agent, SessionServiceEvent.Milestone(
                "Dramenex /schedule saved: " + registration.Path,
                code: "schedule.saved",
                summary: "Schedule saved"), turn.Id));
            if (registration.Handle != null)
            {
                // The due time uses the round-trip "O" format.
                _session.SendEnvelope(Envelope(SessionRole.Agent, SessionServiceEvent.Detail(
                    $"Dramenex /schedule job registered: {registration.Handle.Id} due {registration.DueAt:O}",
                    code: "schedule.registered",
                    summary: "Background schedule registered"), turn.Id));
            }
            else
            {
                _session.SendEnvelope(Envelope(SessionRole.Agent, SessionServiceEvent.Warning(
                    "Dramenex /schedule saved, but no background watch registrar is configured for this host.",
                    code: "schedule.registrar-unavailable",
                    summary: "Schedule cannot run in the background"), turn.Id));
            }
            var successNotification = new SessionNotificationEvent(
                Category: "schedule.saved",
                Title: "Dramenex /schedule scheduled",
                Body: registration.Path,
                Kind: "success",
                Urgency: "normal",
                DeepLink: SessionNotificationSupport.BuildCodeSessionDeepLink(_options.SessionId),
                CollapseId: SessionNotificationSupport.CollapseId("schedule.saved", _options.SessionId, turn.Id),
                ThreadId: SessionNotificationSupport.ThreadId(_options.SessionId));
            _session.SendEnvelope(Envelope(SessionRole.Agent, successNotification, turn.Id));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Dramenex /schedule registration failed.");
            _session.SendEnvelope(Envelope(SessionRole.Agent, SessionServiceEvent.Error(
                "Dramenex /schedule failed: " + ex.Message,
                code: "schedule.failed",
                summary: "Schedule failed"), turn.Id));
            var failureNotification = new SessionNotificationEvent(
                Category: "schedule.failed",
                Title: "Dramenex /schedule failed",
                Body: ex.Message,
                Kind: "error",
                Urgency: "timeSensitive",
                DeepLink: SessionNotificationSupport.BuildCodeSessionDeepLink(_options.SessionId),
                CollapseId: SessionNotificationSupport.CollapseId("schedule.failed", _options.SessionId, turn.Id),
                ThreadId: SessionNotificationSupport.ThreadId(_options.SessionId));
            _session.SendEnvelope(Envelope(SessionRole.Agent, failureNotification, turn.Id));
        }
    }

    /// <summary>
    /// Writes the handoff artifact and reports its path. As with schedules, cancellation propagates
    /// and other failures become an error envelope without failing the turn.
    /// </summary>
    private async Task WriteHandoffAsync(
        CodeAgentTurn turn,
        string latestAssistantText,
        CancellationToken ct)
    {
        try
        {
            var path = await AgentFlagHandoffSupport.WriteAsync(
                    _options,
                    turn,
                    latestAssistantText,
                    ct)
                .ConfigureAwait(false);
            _session.SendEnvelope(Envelope(SessionRole.Agent, SessionServiceEvent.Milestone(
                "Dramenex /handoff saved: " + path,
                code: "handoff.saved",
                summary: "Handoff saved"), turn.Id));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Dramenex /handoff artifact write failed.");
            _session.SendEnvelope(Envelope(SessionRole.Agent, SessionServiceEvent.Error(
                "Dramenex /handoff failed: " + ex.Message,
                code: "handoff.failed",
                summary: "Handoff failed"), turn.Id));
        }
    }

    /// <summary>
    /// Translates one mode event into envelopes, lifecycle frames and accounting. Event types with
    /// no case, and model events with a blank model, produce nothing.
    /// </summary>
    private async Task EmitAsync(CodeAgentRuntimeEvent ev, string turnId)
    {
        switch (ev)
        {
            // Model events send no envelope; they only update the models that later envelopes and
            // agent frames carry.
            case CodeAgentModelEvent model
                when !string.IsNullOrWhiteSpace(model.Model):
                _currentTurnModel = model.Model;
                if (!string.IsNullOrWhiteSpace(model.AgentId))
                {
                    _agentTurnModels[model.AgentId] = model.Model;
                }
                break;
            case CodeAgentTextEvent text:
                _logger.LogInformation(
                    "MAF runtime emit text: chars={Chars} turn={TurnId}.",
                    text.Text.Length,
                    turnId);
                _session.SendEnvelope(Envelope(
                    SessionRole.Agent,
                    new SessionTextEvent(text.Text),
                    turnId,
                    text.AgentId));
                break;
            case CodeAgentServiceEvent service:
                _logger.LogInformation(
                    "MAF runtime emit service: chars={Chars} turn={TurnId}.",
                    service.Text.Length,
                    turnId);
                _session.SendEnvelope(Envelope(
                    SessionRole.Agent,
                    new SessionServiceEvent(
                        service.Text,
                        service.Presentation,
                        service.Code,
                        service.Summary),
                    turnId,
                    service.AgentId));
                break;
            case CodeAgentPlanWorkspaceRequiredEvent needsWorkspace:
                _logger.LogInformation(
                    "MAF runtime plan needs workspace: turn={TurnId}.",
                    turnId);
                _session.SendEnvelope(Envelope(
                    SessionRole.Agent,
                    SessionServiceEvent.Warning(
                        needsWorkspace.Text,
                        code: "plan.workspace-required",
                        summary: "Project workspace required"),
                    turnId,
                    needsWorkspace.AgentId));
                break;
            // A runtime state that reports the goal inactive with a status clears the local goal
            // and marks the turn as cleared. No cancellation is queued for persistence on this
            // path.
            case CodeAgentCommandRuntimeEvent runtimeEvent:
                if (runtimeEvent.State.GoalActive == false
                    && !string.IsNullOrWhiteSpace(runtimeEvent.State.GoalStatus))
                {
                    lock (_goalLifecycleLock)
                    {
                        _agentFlags.ClearGoal();
                        _currentTurnGoalCleared = true;
                    }
                }
                _session.SendEnvelope(Envelope(
                    SessionRole.Agent,
                    runtimeEvent.State,
                    turnId,
                    runtimeEvent.AgentId));
                break;
            case CodeAgentSessionNotificationEvent notice:
                _session.SendEnvelope(Envelope(
                    SessionRole.Agent,
                    new SessionNotificationEvent(
                        notice.Category,
                        notice.Title,
                        notice.Body,
                        notice.Kind,
                        notice.Urgency,
                        notice.DeepLink,
                        notice.CollapseId,
                        notice.ThreadId,
                        notice.NativeMode,
                        notice.TargetOs,
                        notice.RequestId,
                        notice.WorkflowRunId),
                    turnId,
                    notice.AgentId));
                break;
            case CodeAgentReasoningEvent reasoning:
                _logger.LogInformation(
                    "MAF runtime emit reasoning: chars={Chars} turn={TurnId}.",
                    reasoning.Text.Length,
                    turnId);
                _session.SendEnvelope(Envelope(
                    SessionRole.Agent,
                    new SessionTextEvent(reasoning.Text, Thinking: true),
                    turnId,
                    reasoning.AgentId));
                break;
            case CodeAgentStreamDeltaEvent delta:
                // Model tokens ride their own channel so a consumer that
                // treats `text`/`reasoning` as settled deltas (the host's CT
                // lifecycle projection) can keep ignoring them: a live UI
                // pairs these by modelCallId to show text as it arrives.
                _session.EmitStreamDelta(turnId, delta.Text, delta.Thinking, delta.Model);
                break;
            case CodeAgentToolStartEvent toolStart:
                _logger.LogInformation(
                    "MAF runtime emit tool start: tool={Tool} call={Call} turn={TurnId}.",
                    toolStart.Name,
                    toolStart.Call,
                    turnId);
                _session.SendEnvelope(Envelope(
                    SessionRole.Agent,
                    new SessionToolCallStartEvent(toolStart.Call, toolStart.Name, toolStart.Title, toolStart.Description, toolStart.Args),
                    turnId,
                    toolStart.AgentId));
                // A repeated start with the same call id overwrites the earlier start time.
                _toolStartMs[toolStart.Call] = NowMs();
                ReportLifecycle(new CodeAgentLifecycleEvent
                {
                    Kind = CodeAgentLifecycleKind.ToolCallStarted,
                    TurnId = turnId,
                    AgentId = toolStart.AgentId,
                    WorkItemId = _currentTurnWorkItemId,
                    AtUnixMs = _toolStartMs[toolStart.Call],
                    ToolName = toolStart.Name,
                    ToolCallId = toolStart.Call,
                });
                break;
            case CodeAgentToolEndEvent toolEnd:
                _logger.LogInformation(
                    "MAF runtime emit tool end: call={Call} turn={TurnId}.",
                    toolEnd.Call,
                    turnId);
                _session.SendEnvelope(Envelope(
                    SessionRole.Agent,
                    new SessionToolCallEndEvent(toolEnd.Call),
                    turnId,
                    toolEnd.AgentId));
                // The start time is removed without a lifecycle frame, so a later result for the
                // same call reports a null duration.
                _toolStartMs.Remove(toolEnd.Call);
                break;
            case CodeAgentToolResultEvent result:
                _logger.LogInformation(
                    "MAF runtime emit tool result: tool={Tool} chars={Chars} turn={TurnId}.",
                    result.Name,
                    result.Content.Length,
                    turnId);
                _session.SendEnvelope(Envelope(
                    SessionRole.Agent,
                    new SessionToolCallEndEvent(result.ToolCallId)
                    {
                        Result = result.Content,
                        IsError = result.IsError,
                    },
                    turnId,
                    result.AgentId));
                // Artifacts are published before the ToolCallEnded frame, which therefore waits
                // for the uploads.
                if (result.Artifacts is { Count: > 0 })
                {
                    await PublishArtifactsAsync(result.Artifacts, turnId, result.AgentId).ConfigureAwait(false);
                }
                var resultAt = NowMs();
                // Example: a start stored at 1000 and a result at 1250 give a duration of 250; a
                // result without a stored start gives null.
                var hasStart = _toolStartMs.Remove(result.ToolCallId, out var resultStart);
                var duration = hasStart ? (long?)(resultAt - resultStart) : null;
                ReportLifecycle(new CodeAgentLifecycleEvent
                {
                    Kind = CodeAgentLifecycleKind.ToolCallEnded,
                    TurnId = turnId,
                    AgentId = result.AgentId,
                    WorkItemId = _currentTurnWorkItemId,
                    AtUnixMs = resultAt,
                    ToolName = result.Name,
                    ToolCallId = result.ToolCallId,
                    IsError = result.IsError,
                    DurationMs = duration,
                    MessageType = "tool",
                });
                break;
            case CodeAgentAgentStartEvent agentStart:
                _session.SendEnvelope(Envelope(
                    SessionRole.Agent,
                    new SessionStartEvent(Title: agentStart.Title),
                    turnId,
                    agentStart.AgentId));
                // The model is the last one recorded for that agent, or null when none has been
                // seen yet.
                StartAgentTurn(turnId, agentStart.AgentId, _agentTurnModels.GetValueOrDefault(agentStart.AgentId ?? string.Empty));
                break;
            case CodeAgentAgentStopEvent agentStop:
                _session.SendEnvelope(Envelope(
                    SessionRole.Agent,
                    new SessionStopEvent(),
                    turnId,
                    agentStop.AgentId));
                EndAgentTurn(turnId, agentStop.AgentId, "completed");
                break;
            case CodeAgentProviderCallStartEvent providerStart:
                StartProviderCall(turnId, providerStart);
                break;
            case CodeAgentProviderCallEndEvent providerEnd:
                EndProviderCall(turnId, providerEnd);
                break;
            case CodeAgentUsageEvent usage:
                if (!string.IsNullOrWhiteSpace(usage.Model))
                {
                    _currentTurnModel = usage.Model;
                    if (!string.IsNullOrWhiteSpace(usage.AgentId))
                    {
                        _agentTurnModels[usage.AgentId] = usage.Model;
                    }
                }
                _logger.LogInformation(
                    "MAF runtime emit usage: model={Model} prompt={Prompt} completion={Completion} total={Total} estimated={Estimated} turn={TurnId}.",
                    usage.Model,
                    usage.PromptTokens,
                    usage.CompletionTokens,
                    usage.TotalTokens,
                    usage.IsEstimated,
                    turnId);
                _session.SendEnvelope(Envelope(
                    SessionRole.Agent,
                    new SessionUsageEvent(
                        usage.Model,
                        usage.PromptTokens,
                        usage.CompletionTokens,
                        usage.TotalTokens,
                        usage.ReasoningTokens,
                        usage.CachedPromptTokens,
                        usage.HistoryMessageCount,
                        usage.HistoryEstimatedTokens,
                        usage.ProviderStatus,
                        usage.ReasoningEffort,
                        usage.IsEstimated)
                    {
                        ProviderId = usage.ProviderId,
                    },
                    turnId,
                    usage.AgentId));
                // Estimated usage is shown to the client but not reported as billed usage. It
                // still counts toward the session and turn totals below.
                if (!usage.IsEstimated)
                {
                    _session.ReportUsage(
                        usage.Model,
                        usage.PromptTokens,
                        usage.CompletionTokens,
                        usage.TotalTokens,
                        usage.ReasoningTokens,
                        usage.CachedPromptTokens);
                }
                // May throw the budget exception; the turn sums and the Usage frame for this event
                // are then skipped.
                RecordSessionUsage(usage);
                _turnActualModel = string.IsNullOrWhiteSpace(usage.Model)
                    ? _turnActualModel
                    : usage.Model;
                _turnPromptTokens += usage.PromptTokens;
                _turnCompletionTokens += usage.CompletionTokens;
                _turnTotalTokens += usage.TotalTokens;
                // The pattern is false for null and for negative values. Example: reasoning counts
                // of 10 and then null leave the sum at 10 but make the turn-end frame report null.
                if (usage.ReasoningTokens is >= 0)
                {
                    _turnReasoningTokens += usage.ReasoningTokens.Value;
                }
                else
                {
                    _turnReasoningTokensComplete = false;
                }
                if (usage.CachedPromptTokens is >= 0)
                {
                    _turnCacheReadTokens += usage.CachedPromptTokens.Value;
                }
                else
                {
                    _turnCacheReadTokensComplete = false;
                }
                if (usage.CacheWriteTokens is >= 0)
                {
                    _turnCacheWriteTokens += usage.CacheWriteTokens.Value;
                }
                else
                {
                    _turnCacheWriteTokensComplete = false;
                }

                ReportLifecycle(new CodeAgentLifecycleEvent
                {
                    Kind = CodeAgentLifecycleKind.Usage,
                    TurnId = turnId,
                    AgentId = usage.AgentId,
                    WorkItemId = _currentTurnWorkItemId,
                    AtUnixMs = NowMs(),
                    Model = usage.Model,
                    ProviderId = usage.ProviderId,
                    MessageType = "turn",
                    PromptTokens = usage.PromptTokens,
                    CompletionTokens = usage.CompletionTokens,
                    TotalTokens = usage.TotalTokens,
                    ReasoningTokens = usage.ReasoningTokens,
                    CacheReadTokens = usage.CachedPromptTokens,
                    CacheWriteTokens = usage.CacheWriteTokens,
                    SystemTokens = usage.SystemTokens,
                    ToolsTokens = usage.ToolsTokens,
                    HistoryTokens = usage.HistoryTokens,
                    UserTokens = usage.UserTokens,
                    ToolResultTokens = usage.ToolResultTokens,
                });
                break;
            case CodeAgentProviderUsageLimitStatusEvent rateLimit:
                _session.SendEnvelope(Envelope(
                    SessionRole.Agent,
                    new SessionProviderUsageLimitStatusEvent(rateLimit.Status),
                    turnId,
                    rateLimit.AgentId));
                break;
            case CodeAgentMemoryContextEvent memoryContext:
                // Keep the per-turn snapshot for consumers that project memory
                // status outside the host runtime.
                if (!string.IsNullOrWhiteSpace(_options.SessionId)
                    && memoryContext.Snapshot != null)
                {
                    // Stored under the session id; events without a session id or snapshot are
                    // dropped.
                    Memory.TurnMemoryContextCache.Shared.Set(
                        _options.SessionId!,
                        memoryContext.Snapshot);
                }
                break;
        }
    }

    /// <summary>
    /// Ignores a blank agent id and a start for an agent that is already open, so each open agent
    /// has exactly one AgentTurnStarted frame.
    /// </summary>
    private void StartAgentTurn(string turnId, string? agentId, string model)
    {
        if (string.IsNullOrWhiteSpace(agentId))
        {
            return;
        }

        var startedAt = NowMs();
        if (!_agentTurnStartMs.TryAdd(agentId, startedAt))
        {
            return;
        }

        ReportLifecycle(new CodeAgentLifecycleEvent
        {
            Kind = CodeAgentLifecycleKind.AgentTurnStarted,
            TurnId = turnId,
            WorkItemId = _currentTurnWorkItemId,
            AgentId = agentId,
            AtUnixMs = startedAt,
                StartedAtUnixMs = startedAt,
                Model = model,
                MessageType = "agent",
            });
    }

    /// <summary>
    /// Emits only for an agent whose start was recorded; the duration is clamped at zero if the
    /// clock went backwards.
    /// </summary>
    private void EndAgentTurn(string turnId, string? agentId, string status)
    {
        if (string.IsNullOrWhiteSpace(agentId) || !_agentTurnStartMs.Remove(agentId, out var startedAt))
        {
            return;
        }

        var endedAt = NowMs();
        ReportLifecycle(new CodeAgentLifecycleEvent
        {
            Kind = CodeAgentLifecycleKind.AgentTurnEnded,
            TurnId = turnId,
            WorkItemId = _currentTurnWorkItemId,
            AgentId = agentId,
            AtUnixMs = endedAt,
                StartedAtUnixMs = startedAt,
                DurationMs = Math.Max(0L, endedAt - startedAt),
                Model = _agentTurnModels.GetValueOrDefault(agentId),
                Status = status,
                MessageType = "agent",
            });
    }

    /// <summary>
    /// Iterates over a copy of the keys because entries are removed inside the loop.
    /// </summary>
    private void CloseOpenAgentTurns(string turnId, string status, long endedAt)
    {
        foreach (var agentId in _agentTurnStartMs.Keys.ToArray())
        {
            if (!_agentTurnStartMs.Remove(agentId, out var startedAt))
            {
                continue;
            }
            ReportLifecycle(new CodeAgentLifecycleEvent
            {
                Kind = CodeAgentLifecycleKind.AgentTurnEnded,
                TurnId = turnId,
                WorkItemId = _currentTurnWorkItemId,
                AgentId = agentId,
                AtUnixMs = endedAt,
                StartedAtUnixMs = startedAt,
                DurationMs = Math.Max(0L, endedAt - startedAt),
                Model = _agentTurnModels.GetValueOrDefault(agentId),
                Status = status,
                MessageType = "agent",
            });
        }
    }

    /// <summary>
    /// Reported as agent-turn frames, with "root" standing in for a blank agent id. A duplicate
    /// call id is ignored.
    /// </summary>
    private void StartProviderCall(string turnId, CodeAgentProviderCallStartEvent providerCall)
    {
        var agentId = string.IsNullOrWhiteSpace(providerCall.AgentId) ? "root" : providerCall.AgentId!;
        var startedAt = NowMs();
        if (!_providerCallStartMs.TryAdd(providerCall.CallId, startedAt))
        {
            return;
        }

        ReportLifecycle(new CodeAgentLifecycleEvent
        {
            Kind = CodeAgentLifecycleKind.AgentTurnStarted,
            TurnId = turnId,
            WorkItemId = _currentTurnWorkItemId,
            AgentId = agentId,
            AtUnixMs = startedAt,
            StartedAtUnixMs = startedAt,
            Model = providerCall.Model,
            ProviderId = providerCall.ProviderId,
            MessageType = "agent",
        });
    }

    /// <summary>
    /// Emits even without a recorded start. Remove then leaves startedAt at 0, so the start time
    /// and duration are null, while the provider's own duration is still reported, clamped at zero.
    /// </summary>
    private void EndProviderCall(string turnId, CodeAgentProviderCallEndEvent providerCall)
    {
        var agentId = string.IsNullOrWhiteSpace(providerCall.AgentId) ? "root" : providerCall.AgentId!;
        var endedAt = NowMs();
        _providerCallStartMs.Remove(providerCall.CallId, out var startedAt);
        ReportLifecycle(new CodeAgentLifecycleEvent
        {
            Kind = CodeAgentLifecycleKind.AgentTurnEnded,
            TurnId = turnId,
            WorkItemId = _currentTurnWorkItemId,
            AgentId = agentId,
            AtUnixMs = endedAt,
            StartedAtUnixMs = startedAt <= 0 ? null : startedAt,
            DurationMs = startedAt <= 0 ? null : Math.Max(0L, endedAt - startedAt),
            ProviderDurationMs = Math.Max(0L, providerCall.ProviderDurationMs),
            Model = providerCall.Model,
            ProviderId = providerCall.ProviderId,
            Status = providerCall.Status,
            MessageType = "agent",
        });
    }

    /// <summary>
    /// Each leftover call gets an error end envelope with the given reason and a "cancelled"
    /// ToolCallEnded frame, and is then removed; iterating over a copy allows the removal.
    /// </summary>
    private void CloseOpenToolCalls(string turnId, string reason)
    {
        if (_toolStartMs.Count == 0)
        {
            return;
        }

        var endedAt = NowMs();
        foreach (var (call, startedAt) in _toolStartMs.ToArray())
        {
            _session.SendEnvelope(Envelope(
                SessionRole.Agent,
                new SessionToolCallEndEvent(call)
                {
                    Result = reason,
                    IsError = true,
                },
                turnId));
            ReportLifecycle(new CodeAgentLifecycleEvent
            {
                Kind = CodeAgentLifecycleKind.ToolCallEnded,
                TurnId = turnId,
                WorkItemId = _currentTurnWorkItemId,
                AtUnixMs = endedAt,
                StartedAtUnixMs = startedAt,
                DurationMs = endedAt - startedAt,
                ToolCallId = call,
                IsError = true,
                Status = "cancelled",
                MessageType = "tool",
            });
            _toolStartMs.Remove(call);
        }
    }

    /// <summary>
    /// Sent under the lock so a clear captured at the same time either lands before this frame,
    /// which then shows the goal as cancelled, or after it, with its own cancelled frames
    /// following.
    /// </summary>
    private void EmitCommandRuntimeStart(AgentFlagRuntimeState? state, string turnId)
    {
        lock (_goalLifecycleLock)
        {
            var wireState = ToWireCommandRuntimeEvent(state);
            if (_currentTurnGoalCleared)
            {
                wireState = wireState with
                {
                    GoalActive = false,
                    GoalText = null,
                    GoalStatus = "cancelled",
                };
            }
            _session.SendEnvelope(Envelope(SessionRole.Agent, wireState, turnId));
        }
    }

    /// <summary>
    /// Usage with a non-positive total is ignored. Example: with a limit of 1000 and a total of
    /// 950, an event of 60 brings the total to 1010 and throws.
    /// </summary>
    private void RecordSessionUsage(CodeAgentUsageEvent usage)
    {
        if (usage.TotalTokens <= 0)
        {
            return;
        }
        _sessionTotalTokens = AuxiliaryUsageAccounting.SaturatingAdd(
            _sessionTotalTokens, usage.TotalTokens);
        ThrowIfSessionBudgetExceeded();
    }

    /// <summary>
    /// A limit of zero or less disables the check. The check throws once the total reaches the
    /// limit, so a total of exactly 1000 against a limit of 1000 stops the turn.
    /// </summary>
    private void ThrowIfSessionBudgetExceeded()
    {
        if (_options.MaxSessionTotalTokens <= 0
            || _sessionTotalTokens < _options.MaxSessionTotalTokens)
        {
            return;
        }
        throw new CodeAgentBudgetExceededException(
            $"Stopped: session token budget exhausted ({_sessionTotalTokens:N0}/{_options.MaxSessionTotalTokens:N0} tokens).");
    }

    private sealed class CodeAgentBudgetExceededException : Exception
    {
        public CodeAgentBudgetExceededException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Reports every flag as inactive. Example: with reassertGoal true, no clear during the turn
    /// and a turn goal "ship it", the frame carries GoalActive true, that text and status "set";
    /// otherwise the goal fields are false and null.
    /// </summary>
    private void EmitCommandRuntimeEnd(CodeAgentTurn turn, string turnId, bool reassertGoal)
    {
        lock (_goalLifecycleLock)
        {
            var hadActiveGoal = reassertGoal && !_currentTurnGoalCleared;
            var activeGoal = hadActiveGoal ? turn.AgentFlagState?.ActiveGoal : null;
            _session.SendEnvelope(Envelope(
                SessionRole.Agent,
                new SessionCommandRuntimeEvent(
                    LoopActive: false,
                    LoopCount: null,
                    GoalActive: hadActiveGoal && !string.IsNullOrWhiteSpace(activeGoal),
                    GoalText: string.IsNullOrWhiteSpace(activeGoal) ? null : activeGoal,
                    GoalStatus: string.IsNullOrWhiteSpace(activeGoal) ? null : "set",
                    ScheduleActive: false,
                    ScheduleText: null,
                    ScheduleStatus: null,
                    CompactActive: false,
                    SubagentActive: false,
                    SubagentText: null,
                    HandoffActive: false,
                    HandoffText: null,
                    BtwActive: false,
                    BtwText: null,
                    BtwStatus: null),
                turnId));
        }
    }

    /// <summary>
    /// Stamps each envelope with a strictly increasing time. Two calls within the same millisecond
    /// 5000 get 5000 and 5001, and a clock that moves backwards still yields the last value plus
    /// one. The agent id falls back to the session's, and the model is resolved only for agent-role
    /// envelopes.
    /// </summary>
    private SessionEnvelope Envelope(
        SessionRole role,
        SessionEvent ev,
        string? turnId = null,
        string? agentId = null)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        _lastTime = now > _lastTime ? now : _lastTime + 1;
        return SessionEnvelopeFactory.Create(
            role,
            ev,
            time: _lastTime,
            turnId: turnId,
            agentId: agentId ?? _options.AgentId,
            model: role == SessionRole.Agent ? ResolveEnvelopeModel(agentId) : null);
    }

    /// <summary>
    /// Prefers the model recorded for the given agent and otherwise falls back to the current turn
    /// model.
    /// </summary>
    private string? ResolveEnvelopeModel(string? agentId)
    {
        return !string.IsNullOrWhiteSpace(agentId) && _agentTurnModels.TryGetValue(agentId, out var model)
            ? model
            : _currentTurnModel;
    }

    /// <summary>
    /// A null state maps to every flag inactive. A present goal is reported as "running" when this
    /// turn requested the goal and as "set" otherwise; intent texts are included only for flags
    /// that were requested.
    /// </summary>
    private static SessionCommandRuntimeEvent ToWireCommandRuntimeEvent(AgentFlagRuntimeState? state)
    {
        if (state == null)
        {
            return new SessionCommandRuntimeEvent(
                LoopActive: false,
                LoopCount: null,
                GoalActive: false,
                GoalText: null,
                GoalStatus: null,
                ScheduleActive: false,
                ScheduleText: null,
                ScheduleStatus: null,
                CompactActive: false,
                SubagentActive: false,
                SubagentText: null,
                HandoffActive: false,
                HandoffText: null,
                BtwActive: false,
                BtwText: null,
                BtwStatus: null);
        }

        var activeGoal = state.ActiveGoal;
        var goalActive = !string.IsNullOrWhiteSpace(activeGoal);
        return new SessionCommandRuntimeEvent(
            LoopActive: state.LoopRequested,
            LoopCount: state.LoopRequested ? state.LoopCount : null,
            GoalActive: goalActive,
            GoalText: goalActive ? activeGoal : null,
            GoalStatus: goalActive ? state.GoalRequested ? "running" : "set" : null,
            ScheduleActive: state.ScheduleRequested,
            ScheduleText: state.ScheduleRequested ? state.ScheduleIntent : null,
            ScheduleStatus: state.ScheduleRequested ? "captured" : null,
            CompactActive: state.CompactRequested,
            SubagentActive: state.SubagentRequested,
            SubagentText: state.SubagentRequested ? state.SubagentIntent : null,
            HandoffActive: state.HandoffRequested,
            HandoffText: state.HandoffRequested ? state.HandoffIntent : null,
            BtwActive: state.BtwRequested,
            BtwText: state.BtwRequested ? state.BtwIntent : null,
            BtwStatus: state.BtwRequested ? "captured" : null);
    }

    /// <summary>
    /// Publishes artifacts one at a time with CancellationToken.None. A null publication result is
    /// skipped. Image size is attached only when both width and height are positive. A failure is
    /// logged and the loop moves on to the next artifact.
    /// </summary>
    private async Task PublishArtifactsAsync(
        IReadOnlyList<CodeAgentToolArtifact> artifacts,
        string turnId,
        string? agentId)
    {
        foreach (var artifact in artifacts)
        {
            try
            {
                var published = await _session.PublishArtifactAsync(artifact, CancellationToken.None)
                    .ConfigureAwait(false);
                if (published == null)
                {
                    continue;
                }
                var file = new SessionFileEvent(
                        published.Ref,
                        published.Name,
                        published.Size,
                        published.MediaType,
                        published.Width is > 0 && published.Height is > 0
                            ? new SessionFileImage(published.Width.Value, published.Height.Value, string.Empty)
                            : null,
                        published.Url);
                _session.SendEnvelope(Envelope(SessionRole.Agent, file, turnId, agentId));
            }
            catch (Exception ex)
            {
                // Background media shipping must not end a turn that already
                // produced useful work. The host envelope edge remains the
                // sole authority for authorization and plaintext validation.
                _logger.LogWarning(ex, "MAF runtime artifact publication failed: turn={TurnId}.", turnId);
            }
        }
    }
}
