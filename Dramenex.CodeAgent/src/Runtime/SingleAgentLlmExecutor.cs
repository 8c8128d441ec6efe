/*
 * Decides what happens after a model reply ends an iteration: it builds provider-failover notices,
 * emits stop events, continues /loop rounds and /goal pursuit, saves the standing-goal status, and
 * checks /loop early-exit claims with a separate model call. TryContinueLoopAsync and
 * TryContinueGoalAsync either finish with events or append a continuation user message to the
 * shared history list and re-enter RunOneIterationAsync with a copied state record. Verifier and
 * evaluator token usage is reported as a usage event and added to TurnTotalTokens on that copy. A
 * turn with both flags set is treated as a goal run: the loop path returns at once and
 * EmitTurnStopAsync reports a goal stop.
 */
using Dramenex.Agents.Magentic;
using Dramenex.Wire;
using Microsoft.Agents.AI.Workflows;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Dramenex.CodeAgent.Runtime;

public sealed partial class SingleAgentLlmExecutor : StatefulExecutor<SingleAgentChatState>
{
    /// <summary>
    /// Builds the one-line notice shown when a failed model is swapped for a fallback; for example
    /// model "claude-x" failing with no usage-limit status gives "Model changed to {fallback} ·
    /// Anthropic provider error".
    /// </summary>
    private static string BuildProviderFailoverNotice(string failedModel, ProviderFallbackRoute fallback, Exception exception)
    {
        // A null status means no usage-limit exception was found, so the provider comes from the
        // model name and the reason is a generic provider error.
        var status = ProviderUsageLimitException.Find(exception);
        var provider = ProviderDisplayName(status?.Provider ?? ProviderIdFromModel(failedModel));
        // The credit-balance case is a case-insensitive substring match on the error message; a
        // null message fails the "== true" test and falls through to "usage limit".
        var reason = status is null
            ? $"{provider} provider error"
            : status.ErrorMessage?.Contains("credit balance is too low", StringComparison.OrdinalIgnoreCase) == true
                ? $"{provider} credit balance too low"
                : $"{provider} usage limit";
        return $"Model changed to {fallback.ModelId} · {reason}";
    }

    /// <summary>
    /// Maps a model name to a provider id by ordinal prefix match on the lowercased name, so
    /// "GPT-4o" becomes "openai" and "o3-mini" also becomes "openai"; anything unmatched becomes
    /// "model", which ProviderDisplayName shows as "Model".
    /// </summary>
    private static string ProviderIdFromModel(string model)
        => model.ToLowerInvariant() switch
        {
            var value when value.StartsWith("claude", StringComparison.Ordinal) => "anthropic",
            var value when value.StartsWith("gemini", StringComparison.Ordinal) => "gemini",
            var value when value.StartsWith("gpt", StringComparison.Ordinal) || value.StartsWith("o1", StringComparison.Ordinal)
                || value.StartsWith("o3", StringComparison.Ordinal) || value.StartsWith("o4", StringComparison.Ordinal) => "openai",
            _ => "model"
        };

    /// <summary>
    /// Lowercases first, so provider ids from a usage-limit status match regardless of casing;
    /// unknown ids, including "model", display as "Model".
    /// </summary>
    private static string ProviderDisplayName(string provider)
        => provider.ToLowerInvariant() switch
        {
            "anthropic" => "Anthropic",
            "openai" => "OpenAI",
            "gemini" => "Google Gemini",
            _ => "Model"
        };

    /// <summary>
    /// Reports a stalled or stopped turn with three events in this order: a warning, a
    /// command-state update marking the loop inactive, and a session notification with a deep link
    /// to the latest session view.
    /// </summary>
    private async ValueTask EmitTurnStopAsync(
        CodeAgentTurn turn,
        string notice,
        string loopStatus,
        IWorkflowContext context,
        CancellationToken cancellationToken)
    {
        var goalRequested = turn.AgentFlagState?.GoalRequested == true;
        // Goal takes precedence, so a turn with both flags counts only as a goal; the second
        // AgentFlagState access runs only after the first test proved it non-null.
        var loopRequested = turn.AgentFlagState?.LoopRequested == true && !turn.AgentFlagState.GoalRequested;
        var goalText = turn.AgentFlagState?.ActiveGoal;
        // Codes and summaries follow the same precedence, for example goal requested gives
        // "goal.stalled" and "Goal stopped", loop only gives "loop.stopped", neither gives
        // "turn.stalled".
        var stoppedCode = goalRequested ? "goal.stalled" : loopRequested ? "loop.stopped" : "turn.stalled";
        var stoppedSummary = goalRequested ? "Goal stopped" : loopRequested ? "Loop stopped" : "Turn stopped";

        // The blocked status is saved only when goal text exists, since PersistStandingGoalAsync
        // would otherwise just emit a warning.
        if (goalRequested && !string.IsNullOrWhiteSpace(goalText))
            await PersistStandingGoalAsync(turn, "blocked", notice, context, cancellationToken).ConfigureAwait(false);

        await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(
            CodeAgentServiceEvent.Warning(notice, stoppedCode, stoppedSummary)), cancellationToken).ConfigureAwait(false);
        // Goal fields are filled only for a goal run with text; for other turns they stay null and
        // only the loop fields are set.
        await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(
            new CodeAgentCommandRuntimeEvent(new SessionCommandRuntimeEvent(
                LoopActive: false,
                LoopStatus: loopStatus,
                GoalActive: goalRequested && !string.IsNullOrWhiteSpace(goalText) ? true : null,
                GoalText: goalRequested && !string.IsNullOrWhiteSpace(goalText) ? goalText : null,
                GoalStatus: goalRequested && !string.IsNullOrWhiteSpace(goalText) ? "stalled" : null))), cancellationToken).ConfigureAwait(false);
        // A goal stop is still sent under the "goal.completed" kind, but with "warning" severity
        // and the stop notice as its body; the collapse id is keyed on that kind, the session and
        // the turn id.
        var summary = goalRequested ? "Dramenex /goal stopped" : loopRequested ? "Dramenex /loop stopped" : "Dramenex turn stopped";
        await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(new CodeAgentSessionNotificationEvent(
            goalRequested ? "goal.completed" : "session.completed",
            summary,
            notice,
            "warning",
            "normal",
            SessionNotificationSupport.BuildCodeSessionDeepLink(_options.SessionId, "latest"),
            SessionNotificationSupport.CollapseId(goalRequested ? "goal.completed" : "session.completed", _options.SessionId, turn.Id),
            SessionNotificationSupport.ThreadId(_options.SessionId))), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when no further iteration runs: the loop was not requested, a goal took
    /// priority, the finish was confirmed, or the round budget is spent; otherwise returns the
    /// state produced by the next iteration.
    /// </summary>
    private async ValueTask<SingleAgentChatState?> TryContinueLoopAsync(
        CodeAgentTurn turn,
        string assistantText,
        bool loopDoneSignalled,
        List<ChatMessage> history,
        SingleAgentChatState state,
        string activeModel,
        string? activeIntegrationAccountId,
        IWorkflowContext context,
        CancellationToken cancellationToken)
    {
        if (turn.AgentFlagState?.LoopRequested != true || turn.AgentFlagState.GoalRequested)
            return null;

        // Round budget is LoopCount, else the turn's override, else 10, clamped to
        // 1..MaxIterations; for example with both unset and MaxIterations 5 this gives 5.
        // Math.Clamp throws if MaxIterations is below 1.
        var requestedRounds = Math.Clamp(turn.AgentFlagState.LoopCount ?? turn.MaxIterationsOverride ?? 10, 1, _options.MaxIterations);
        // LoopRoundIndex is zero-based, so index 2 means three rounds are complete.
        var completedRounds = state.LoopRoundIndex + 1;
        if (loopDoneSignalled)
        {
            // Never let the model end a requested-N-round loop early on its own. Only an
            // independent check that confirms the task (or a genuine blocker) really is done finishes it cleanly.
            var confirmed = true;
            // Verification runs only when rounds remain; a done signal on or after the last round
            // keeps confirmed true and ends the loop without an extra model call.
            string? rejectReason = null;
            if (completedRounds < requestedRounds)
            {
                // A null verdict from a verifier failure leaves confirmed false, so an
                // unverifiable early exit keeps the loop running.
                var verification = await EvaluateLoopDoneAsync(
                    assistantText, history, activeModel, activeIntegrationAccountId, completedRounds, requestedRounds, cancellationToken).ConfigureAwait(false);
                if (verification is not null && verification.TotalTokens > 0)
                {
                    // The state record is copied with the added tokens, and that copy is what the
                    // next iteration receives.
                    state = state with { TurnTotalTokens = state.TurnTotalTokens + verification.TotalTokens };
                    await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(new CodeAgentUsageEvent(
                        verification.Model,
                        verification.PromptTokens,
                        verification.CompletionTokens,
                        verification.TotalTokens,
                        HistoryMessageCount: history.Count,
                        HistoryEstimatedTokens: SingleAgentChatHelpers.EstimateHistoryTokens(history))
                    { AgentId = "root" }), cancellationToken).ConfigureAwait(false);
                }
                // Both a missing verdict and an explicit false count as rejection; the reason is
                // kept only for the detail message.
                confirmed = verification?.Confirmed == true;
                rejectReason = verification?.Reason;
            }
            // A confirmed early exit reports the actual completed round, not the requested count,
            // as LoopRound.
            if (confirmed)
            {
                await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(
                    new CodeAgentCommandRuntimeEvent(new SessionCommandRuntimeEvent(LoopActive: false, LoopCount: requestedRounds, LoopRound: completedRounds, LoopStatus: "done"))), cancellationToken).ConfigureAwait(false);
                return null;
            }
            // After rejection control falls through; completedRounds is below the budget here, so
            // the exhaustion check below cannot end the loop.
            await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(
                CodeAgentServiceEvent.Detail(
                    string.IsNullOrWhiteSpace(rejectReason)
                        ? "Dramenex /loop: early-exit signal was not verifiable against the task; continuing toward the requested rounds."
                        : $"Dramenex /loop: early-exit signal rejected ({rejectReason}); continuing toward the requested rounds.",
                    "loop.early-exit-rejected",
                    "Loop completion check rejected")), cancellationToken).ConfigureAwait(false);
        }
        // Budget spent, whether or not the model signalled done, so the loop ends and reports the
        // requested count as the final round.
        if (completedRounds >= requestedRounds)
        {
            await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(
                new CodeAgentCommandRuntimeEvent(new SessionCommandRuntimeEvent(LoopActive: false, LoopCount: requestedRounds, LoopRound: requestedRounds, LoopStatus: "done"))), cancellationToken).ConfigureAwait(false);
            return null;
        }

        // For example LoopRoundIndex 2 of a 10-round budget gives next round 4, stored back as
        // LoopRoundIndex 3.
        var nextRound = completedRounds + 1;
        await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(
            CodeAgentServiceEvent.Detail($"Dramenex /loop continuing: round {nextRound}/{requestedRounds}.", "loop.continuing", $"Loop round {nextRound}/{requestedRounds}")), cancellationToken).ConfigureAwait(false);
        await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(
            new CodeAgentCommandRuntimeEvent(new SessionCommandRuntimeEvent(LoopActive: true, LoopCount: requestedRounds, LoopRound: nextRound, LoopStatus: "running"))), cancellationToken).ConfigureAwait(false);
        // The continuation prompt is appended to the caller's history list in place and tells the
        // model to end with DRAMENEX_LOOP_DONE only when genuinely finished or blocked.
        history.Add(new ChatMessage(ChatRole.User,
            $"""
            [Dramenex loop continuation]
            Round: {nextRound}/{requestedRounds}
            Continue the same task. If the task states a specific number of rounds or an explicit stop condition, that requirement governs — do not stop before it is met just because one round of progress happened. If — and only if — it is genuinely complete (or you are blocked and have said exactly what input you need), state that it is complete and end your reply with DRAMENEX_LOOP_DONE on its own line to stop early; this will be independently double-checked against the original task before the loop actually stops. Otherwise keep making concrete progress; do not just restate the previous response.
            [/Dramenex loop continuation]
            """));
        // Pending tool calls are cleared and the iteration index is advanced, so the next round
        // starts from a fresh model call over the extended history.
        return await RunOneIterationAsync(
            state with { History = history, IterationIndex = state.IterationIndex + 1, LoopRoundIndex = nextRound - 1, RemainingToolCalls = [] },
            context,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns None when no goal is active or evaluation failed, GoalCompleted when the evaluator
    /// reports completion, or Continue carrying the updated state.
    /// </summary>
    private async ValueTask<GoalContinuationDecision> TryContinueGoalAsync(
        CodeAgentTurn turn,
        string assistantText,
        List<ChatMessage> history,
        SingleAgentChatState state,
        string activeModel,
        string? activeIntegrationAccountId,
        IWorkflowContext context,
        CancellationToken cancellationToken)
    {
        var goal = turn.AgentFlagState?.ActiveGoal;
        // Both the goal text and the GoalRequested flag are needed; either missing leaves the goal
        // path untouched.
        if (string.IsNullOrWhiteSpace(goal) || turn.AgentFlagState?.GoalRequested != true)
            return GoalContinuationDecision.None;

        var evaluation = await EvaluateGoalAsync(goal, assistantText, history, activeModel, activeIntegrationAccountId, cancellationToken).ConfigureAwait(false);
        // An unusable evaluation ends the turn: the goal is saved as blocked with a transport or
        // invalid-result reason, marked inactive with status "error", and two warnings are emitted
        // before returning None.
        if (!evaluation.Succeeded)
        {
            await PersistStandingGoalAsync(
                turn,
                "blocked",
                evaluation.Failure == GoalEvaluatorFailure.Transport
                    ? "The goal evaluator request failed."
                    : "The goal evaluator returned an invalid result.",
                context,
                cancellationToken).ConfigureAwait(false);
            await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(
                new CodeAgentCommandRuntimeEvent(new SessionCommandRuntimeEvent(
                    GoalActive: false,
                    GoalStatus: "error"))), cancellationToken).ConfigureAwait(false);
            await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(
                CodeAgentServiceEvent.Warning(
                    "Dramenex /goal evaluator returned an unreadable result; ending the turn instead of looping blindly.",
                    "goal.evaluation-unreadable",
                    "Goal evaluation could not be read")), cancellationToken).ConfigureAwait(false);
            await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(
                CodeAgentServiceEvent.Warning(
                    evaluation.Failure == GoalEvaluatorFailure.Transport
                        ? "Dramenex /goal evaluator request failed; ending the turn."
                        : "Dramenex /goal evaluator did not return a valid structured decision; ending the turn.",
                    evaluation.Failure == GoalEvaluatorFailure.Transport ? "goal.evaluator-transport-failed" : "goal.evaluator-result-invalid",
                    "Goal evaluation failed")), cancellationToken).ConfigureAwait(false);
            return GoalContinuationDecision.None;
        }

        // From here the evaluation succeeded and its Evaluation result is used.
        var goalEvaluation = evaluation.Evaluation;
        // Usage is reported and counted only when the evaluator consumed tokens.
        if (goalEvaluation.TotalTokens > 0)
        {
            await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(new CodeAgentUsageEvent(
                goalEvaluation.Model,
                goalEvaluation.PromptTokens,
                goalEvaluation.CompletionTokens,
                goalEvaluation.TotalTokens,
                HistoryMessageCount: history.Count,
                HistoryEstimatedTokens: SingleAgentChatHelpers.EstimateHistoryTokens(history))
            { AgentId = "root" }), cancellationToken).ConfigureAwait(false);
            state = state with { TurnTotalTokens = state.TurnTotalTokens + goalEvaluation.TotalTokens };
        }

        // Completion saves the goal as achieved, marks it inactive, and emits a milestone plus a
        // success notification using the evaluator's reason.
        if (goalEvaluation.Complete)
        {
            await PersistStandingGoalAsync(turn, "achieved", blocker: null, context, cancellationToken).ConfigureAwait(false);
            await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(
                new CodeAgentCommandRuntimeEvent(new SessionCommandRuntimeEvent(
                    GoalActive: false,
                    GoalStatus: "complete"))), cancellationToken).ConfigureAwait(false);
            await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(
                CodeAgentServiceEvent.Milestone($"Dramenex /goal complete: {goalEvaluation.Reason}", "goal.completed", "Goal completed")), cancellationToken).ConfigureAwait(false);
            await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(new CodeAgentSessionNotificationEvent(
                "goal.completed",
                "Dramenex /goal complete",
                goalEvaluation.Reason,
                "success",
                "normal",
                SessionNotificationSupport.BuildCodeSessionDeepLink(_options.SessionId, "latest"),
                SessionNotificationSupport.CollapseId("goal.completed", _options.SessionId, turn.Id),
                SessionNotificationSupport.ThreadId(_options.SessionId))), cancellationToken).ConfigureAwait(false);
            return GoalContinuationDecision.GoalCompleted;
        }

        // Counts continuations of this goal that did not reach completion.
        var continuationCount = state.GoalContinuationCount + 1;
        // Limit is the smaller of the turn override and the configured maximum when that is
        // positive; for example override null with option 5 gives 5, override 3 with option 5
        // gives 3, and both unset or zero means no limit.
        var maxContinuations = turn.MaxIterationsOverride;
        if (_options.MaxGoalContinuationsWithoutCompletion > 0)
            maxContinuations = Math.Min(maxContinuations ?? int.MaxValue, _options.MaxGoalContinuationsWithoutCompletion);
        // With limit 3, the stop happens when the count reaches 3, before a third continuation
        // would run.
        if (maxContinuations is { } limit && continuationCount >= limit)
        {
            var notice = $"Stopped: goal evaluator did not report completion after {continuationCount} continuations.";
            await EmitTurnStopAsync(turn, notice, "stalled", context, cancellationToken).ConfigureAwait(false);
            // The finished output is yielded here, and the returned Continue state records the
            // count without running another iteration.
            await context.YieldOutputAsync(new SingleAgentChatFinished(notice, history, state.CompactionProjection), cancellationToken).ConfigureAwait(false);
            return GoalContinuationDecision.Continue(state with { History = history, IterationIndex = state.IterationIndex + 1, RemainingToolCalls = [], GoalContinuationCount = continuationCount });
        }

        // The evaluator's trimmed instruction is used when present; otherwise a generic
        // continue-or-explain-blocker prompt.
        var instruction = string.IsNullOrWhiteSpace(goalEvaluation.ContinueInstruction)
            ? "Continue working toward the active goal. If you are genuinely blocked, explain the blocker and the exact next user input needed."
            : goalEvaluation.ContinueInstruction.Trim();
        // Saves the goal as running before the next iteration, clearing any earlier blocker.
        await PersistStandingGoalAsync(turn, "running", blocker: null, context, cancellationToken).ConfigureAwait(false);
        await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(
            CodeAgentServiceEvent.Detail($"Dramenex /goal continuing: {goalEvaluation.Reason}", "goal.continuing", "Goal continuing")), cancellationToken).ConfigureAwait(false);
        await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(
            new CodeAgentCommandRuntimeEvent(new SessionCommandRuntimeEvent(
                GoalActive: true,
                GoalText: goal,
                GoalStatus: "running"))), cancellationToken).ConfigureAwait(false);
        // The continuation message carries the goal, the evaluator reason and the instruction, and
        // is appended to the shared history list.
        history.Add(new ChatMessage(ChatRole.User,
            $"""
            [Dramenex goal continuation]
            Active goal: {goal}
            Evaluator reason: {goalEvaluation.Reason}
            Continue instruction: {instruction}
            [/Dramenex goal continuation]
            """));
        // The next iteration gets the incremented continuation count and cleared tool calls, and
        // its resulting state is wrapped in Continue.
        return GoalContinuationDecision.Continue(
            await RunOneIterationAsync(
                state with { History = history, IterationIndex = state.IterationIndex + 1, RemainingToolCalls = [], GoalContinuationCount = continuationCount },
                context,
                cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Writes the goal's execution status and blocker through ProjectIntelligenceStandingGoalWriter
    /// and turns a reported error into a warning.
    /// </summary>
    private async ValueTask PersistStandingGoalAsync(
        CodeAgentTurn turn,
        string executionStatus,
        string? blocker,
        IWorkflowContext context,
        CancellationToken cancellationToken)
    {
        var goal = turn.AgentFlagState?.ActiveGoal;
        // Without goal text nothing is written; a warning is emitted only when a goal was actually
        // requested, otherwise it returns silently.
        if (string.IsNullOrWhiteSpace(goal))
        {
            if (turn.AgentFlagState?.GoalRequested == true)
            {
                await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(
                    CodeAgentServiceEvent.Warning(
                        "Project Intelligence did not save the standing goal because no stable objective text was available.",
                        "goal.project-intelligence-unconfirmed",
                        "Goal progress was not saved")), cancellationToken).ConfigureAwait(false);
            }
            return;
        }

        // The writer receives the options, the goal text, the turn's delivery style, the status
        // and the optional blocker.
        var result = await ProjectIntelligenceStandingGoalWriter.PersistAsync(
            _options,
            goal,
            turn.DeliveryStyle,
            executionStatus,
            blocker,
            cancellationToken).ConfigureAwait(false);
        if (result.Error is not null)
        {
            // A cancelled turn may still flush its already-completed tool observations, but it must not
            // block user input or clobber another turn's /goal command state while that flush runs.
            if (cancellationToken.IsCancellationRequested)
            {
                // The warning goes through the session directly with the turn id attached, and no
                // workflow-context event is added.
                _session.SendEnvelope(SessionEnvelopeFactory.Create(
                    SessionRole.Agent,
                    SessionServiceEvent.Warning(result.Error, "goal.project-intelligence-unconfirmed", "Goal progress was not saved"),
                    turnId: turn.Id));
                return;
            }

            // Outside cancellation the writer's error becomes a workflow warning event.
            await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(
                CodeAgentServiceEvent.Warning(
                    result.Error,
                    "goal.project-intelligence-unconfirmed",
                    "Goal progress was not saved")), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Deterministic early-exit gate for /loop: the model emitting the done sentinel is only a
    /// *candidate*. A small, low-effort, single-shot call re-reads the original task plus the
    /// assistant's final response and decides whether the early exit is actually justified
    /// (e.g. print ROUND n every round and don't finish until ROUND 10 stays "not done" so the
    /// loop keeps running). Any failure to get a usable verdict fails closed: the loop keeps
    /// running the requested rounds rather than trusting an unverifiable early exit.
    /// </summary>
    private async ValueTask<LoopDoneEvaluation?> EvaluateLoopDoneAsync(
        string assistantText,
        IReadOnlyList<ChatMessage> history,
        string activeModel,
        string? activeIntegrationAccountId,
        int completedRounds,
        int requestedRounds,
        CancellationToken cancellationToken)
    {
        // No tools: this is a pure yes/no judgement over text we already have.
        var messages = new List<ChatMessage>
        {
            new(ChatRole.System, """
                You are Dramenex's deterministic /loop early-exit verifier.
                The user armed an autonomous /loop run with a fixed round budget. The assistant just emitted the loop-done sentinel, claiming the task is finished (or it is genuinely blocked) after only some of the allowed rounds.
                Decide whether that early exit is actually justified by what the user originally asked for in the conversation below.
                Mark confirmed false whenever the user's task explicitly requires a specific number of rounds/iterations of work, explicitly forbids finishing early, or the stated per-round/completion condition (e.g. "print ROUND n each round; do not finish until ROUND 10") has not yet been satisfied by the rounds completed so far.
                Mark confirmed true only when the task is genuinely, verifiably complete, or the assistant is genuinely blocked and has clearly asked the user for the exact missing input.
                Return only strict JSON in this shape:
                {"confirmed":true|false,"reason":"short reason"}
                """),
            new(ChatRole.User,
                $"""
                Rounds completed so far: {completedRounds} of {requestedRounds} allowed this turn.

                Latest assistant response (the protocol sentinel was removed before storage):
                {RedactAndTruncate(assistantText, GoalEvaluationContextLimit)}

                Original task + recent conversation:
                {RecentConversationText(history, GoalEvaluationContextLimit)}
                """)
        };

        try
        {
            // Requests low reasoning effort and passes the trimmed integration account id, when
            // non-blank, as extra request properties.
            var additionalProperties = new AdditionalPropertiesDictionary
            {
                ["reasoning_effort"] = "low",
            };
            if (!string.IsNullOrWhiteSpace(activeIntegrationAccountId))
                additionalProperties["dramenex.integration_account_id"] = activeIntegrationAccountId.Trim();
            // Uses the active model with a 256-token output cap, which is enough for the small
            // JSON verdict the system prompt asks for.
            var response = await _chatClient.GetResponseAsync(messages, new ChatOptions
            {
                ModelId = activeModel,
                MaxOutputTokens = 256,
                AdditionalProperties = additionalProperties
            }, cancellationToken).ConfigureAwait(false);
            // All text parts across all response messages are joined with no separator before
            // parsing.
            var text = string.Join(string.Empty, response.Messages.SelectMany(message => message.Contents.OfType<TextContent>()).Select(content => content.Text));
            // Falls back to the active model name when the response carries no model id, so the
            // usage event still names a model.
            var responseModel = string.IsNullOrWhiteSpace(response.ModelId) ? activeModel : response.ModelId;
            return ParseLoopDoneEvaluation(text, responseModel, response.Usage);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so it propagates to the caller instead of being read as a
            // failed verdict.
            throw;
        }
        catch (Exception exception)
        {
            // Other failures are logged and return null, which the loop path treats as an
            // unconfirmed early exit.
            _logger.LogWarning(exception, "Dramenex /loop early-exit verifier failed.");
            return null;
        }
    }
}
