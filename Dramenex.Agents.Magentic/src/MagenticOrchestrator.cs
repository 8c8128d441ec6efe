/*
 * Runs a manager-led multi-agent conversation. The first turn takes the input as the task and asks
 * the manager for a plan (the task ledger), and it may wait for a reviewer to approve that plan.
 * Each round asks the manager for a progress ledger, which ends the run with a final answer,
 * counts a stall, or names the next participant and its instruction. That participant gets the
 * shared conversation plus the instruction and a TurnToken. Its reply re-enters through
 * TakeTurnAsync and starts the next round. Too many stalls lead to review or to a reset and
 * replan, and round or reset limits end the run.
 */
using Dramenex.Agents.Magentic.Manager;
using Dramenex.Agents.Magentic.Models;
using Dramenex.Agents.Magentic.Utils;
using Microsoft.Agents.AI.Workflows;
using Microsoft.Extensions.AI;
using MagenticPlanReviewRequest = Dramenex.Agents.Magentic.Models.MagenticPlanReviewRequest;
using MagenticPlanReviewResponse = Dramenex.Agents.Magentic.Models.MagenticPlanReviewResponse;
using MagenticProgressLedger = Dramenex.Agents.Magentic.Models.MagenticProgressLedger;

namespace Dramenex.Agents.Magentic;

internal sealed class MagenticOrchestrator : ChatProtocolExecutor
{
    /// <summary>
    /// The manager produces every plan, progress ledger and final answer. Each of those calls is
    /// handed a deep clone of the context, never _magenticContext itself.
    /// </summary>
    private readonly MagenticManagerBase _manager;
    /// <summary>
    /// The next speaker is resolved against these names. Name keys the description map given to the
    /// manager, and ExecutorId is where the conversation and TurnToken are sent.
    /// </summary>
    private readonly IReadOnlyList<MagenticParticipantRegistration> _participants;
    /// <summary>
    /// When true, every new or revised plan goes to the reviewer executor before any round runs,
    /// and a stall asks for review instead of resetting.
    /// </summary>
    private readonly bool _requirePlanSignoff;
    private readonly string? _planReviewExecutorId;

    /// <summary>
    /// This is the manager's view of the run: the task, its chat history and the counters. It stays
    /// null until the first turn, which is how TakeTurnAsync tells the first call from later ones.
    /// </summary>
    private MagenticContext? _magenticContext;
    /// <summary>
    /// Holds the latest plan message from PlanAsync or ReplanAsync. Clones of it, not this
    /// instance, are added to the histories.
    /// </summary>
    private ChatMessage? _taskLedger;
    /// <summary>
    /// Holds the last progress ledger, which is passed to the reviewer as CurrentProgress. It is
    /// null before the first round.
    /// </summary>
    private MagenticProgressLedger? _progressLedger;
    /// <summary>
    /// Counts rounds started since construction. The round limit checks this counter, and nothing
    /// resets it.
    /// </summary>
    private int _roundIndex;
    /// <summary>
    /// Set once a final answer or limit message has been yielded, after which any later turn
    /// throws.
    /// </summary>
    private bool _terminated;
    /// <summary>
    /// Stalled flag of the last review request. It is reused when a rejected plan is replanned and
    /// sent back for review.
    /// </summary>
    private bool _pendingPlanReviewIsStalled;
    /// <summary>
    /// The message list shared with participants: task, plan, instructions and their replies. It is
    /// kept apart from the manager's ChatHistory, which also takes review feedback and is cleared
    /// on reset.
    /// </summary>
    private List<ChatMessage>? _workflowConversation;

    /// <summary>
    /// The orchestrator sends each TurnToken itself, to the one participant that speaks next.
    /// </summary>
    public MagenticOrchestrator(
        string id,
        MagenticManagerBase manager,
        IReadOnlyList<MagenticParticipantRegistration> participants,
        bool requirePlanSignoff,
        string? planReviewExecutorId)
        : base(id, new ChatProtocolExecutorOptions { AutoSendTurnToken = false })
    {
        _manager = manager;
        _participants = participants;
        _requirePlanSignoff = requirePlanSignoff;
        _planReviewExecutorId = planReviewExecutorId;
    }

    /// <summary>
    /// Declares the message and output types this executor uses, and routes reviewer responses to
    /// HandlePlanReviewResponseAsync.
    /// </summary>
    protected override ProtocolBuilder ConfigureProtocol(ProtocolBuilder protocolBuilder)
    {
        return base.ConfigureProtocol(protocolBuilder)
            .SendsMessage<ChatMessage>()
            .SendsMessage<List<ChatMessage>>()
            .SendsMessage<ResetChatSignal>()
            .SendsMessage<MagenticPlanReviewRequest>()
            .YieldsOutput<List<ChatMessage>>()
            .ConfigureRoutes(routeBuilder =>
            {
                routeBuilder.AddHandler<MagenticPlanReviewResponse>(HandlePlanReviewResponseAsync);
            });
    }

    protected override async ValueTask TakeTurnAsync(
        List<ChatMessage> messages,
        IWorkflowContext context,
        bool? emitEvents,
        CancellationToken cancellationToken = default)
    {
        if (_terminated)
        {
            throw new InvalidOperationException("This Magentic workflow has already completed.");
        }

        // On the first turn, the incoming messages define the task.
        if (_magenticContext is null)
        {
            // The task is the text of all input messages joined by blank lines. Whitespace-only
            // input is rejected before any manager call.
            var taskText = ChatMessageUtilities.GetText(messages);
            if (string.IsNullOrWhiteSpace(taskText))
            {
                throw new InvalidOperationException("Magentic requires a non-empty task.");
            }

            // Two separate clones are kept, so appending to the shared conversation never changes
            // the manager's history or the reverse.
            _workflowConversation = ChatMessageUtilities.CloneRange(messages);
            _magenticContext = new MagenticContext
            {
                Task = taskText,
                ChatHistory = ChatMessageUtilities.CloneRange(messages),
                ParticipantDescriptions = _participants.ToDictionary(
                    participant => participant.Name,
                    participant => participant.Description,
                    StringComparer.Ordinal)
            };

            _taskLedger = await _manager.PlanAsync(_magenticContext.Clone(deep: true), cancellationToken).ConfigureAwait(false);
            await AddEventAsync(context, MagenticOrchestratorEventType.Created, _taskLedger, cancellationToken).ConfigureAwait(false);

            // With signoff, the plan is not yet added to either history;
            // HandlePlanReviewResponseAsync adds it on approval.
            if (_requirePlanSignoff)
            {
                await RequestPlanReviewAsync(isStalled: false, context, cancellationToken).ConfigureAwait(false);
                return;
            }

            _magenticContext.ChatHistory.Add(ChatMessageUtilities.Clone(_taskLedger));
            _workflowConversation.Add(ChatMessageUtilities.Clone(_taskLedger));
            await RunOuterLoopAsync(context, cancellationToken).ConfigureAwait(false);
            return;
        }

        // On later turns, messages is compared with the conversation last sent out. If it is at
        // least as long, only the tail beyond the known prefix is new: 4 messages sent and 6
        // returned add the last 2 to the manager's history. A shorter list adds nothing but still
        // replaces the conversation.
        if (_workflowConversation!.Count > 0 && messages.Count >= _workflowConversation.Count)
        {
            var appended = messages.Skip(_workflowConversation.Count).ToList();
            if (appended.Count > 0)
            {
                _magenticContext.ChatHistory.AddRange(ChatMessageUtilities.CloneRange(appended));
            }
        }

        _workflowConversation = ChatMessageUtilities.CloneRange(messages);
        await RunInnerLoopAsync(context, cancellationToken).ConfigureAwait(false);
    }

    private async ValueTask HandlePlanReviewResponseAsync(
        MagenticPlanReviewResponse response,
        IWorkflowContext context,
        CancellationToken cancellationToken = default)
    {
        // A review response that arrives before the first plan exists is rejected.
        if (_magenticContext is null || _taskLedger is null)
        {
            throw new InvalidOperationException("Magentic plan review resumed before planning completed.");
        }

        if (response.IsApproved)
        {
            await AddEventAsync(context, MagenticOrchestratorEventType.PlanReviewed, _taskLedger, cancellationToken).ConfigureAwait(false);

            // The plan joins the shared conversation unless that conversation already holds an
            // Assistant-role message authored as MagenticManagerName.
            var lacksManagerMessage = _workflowConversation!.All(message =>
                message.AuthorName != ChatMessageUtilities.MagenticManagerName ||
                message.Role != ChatRole.Assistant);

            if (lacksManagerMessage)
            {
                _workflowConversation.Add(ChatMessageUtilities.Clone(_taskLedger));
            }

            // A clone of the plan is added unless the last history entry is the _taskLedger
            // instance itself. An empty history always gets one.
            if (_magenticContext.ChatHistory.Count == 0 || !ReferenceEquals(_magenticContext.ChatHistory[^1], _taskLedger))
            {
                _magenticContext.ChatHistory.Add(ChatMessageUtilities.Clone(_taskLedger));
            }

            await RunOuterLoopAsync(context, cancellationToken).ConfigureAwait(false);
            return;
        }

        // On rejection, the reviewer's feedback messages go into the manager's history so
        // ReplanAsync sees them.
        _magenticContext.ChatHistory.AddRange(ChatMessageUtilities.CloneRange(response.Review));
        _taskLedger = await _manager.ReplanAsync(_magenticContext.Clone(deep: true), cancellationToken).ConfigureAwait(false);
        await AddEventAsync(context, MagenticOrchestratorEventType.Replanned, _taskLedger, cancellationToken).ConfigureAwait(false);

        // The revised plan goes back for review, keeping the stalled flag of the request that was
        // answered.
        if (_requirePlanSignoff)
        {
            await RequestPlanReviewAsync(_pendingPlanReviewIsStalled, context, cancellationToken).ConfigureAwait(false);
            return;
        }

        _magenticContext.ChatHistory.Add(ChatMessageUtilities.Clone(_taskLedger));
        // Participants restart from just the task and the new plan.
        _workflowConversation =
        [
            new ChatMessage(ChatRole.User, _magenticContext.Task),
            ChatMessageUtilities.Clone(_taskLedger)
        ];

        await RunOuterLoopAsync(context, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs one round only. Each later round starts when a participant's reply arrives in
    /// TakeTurnAsync, so no loop runs here.
    /// </summary>
    private async ValueTask RunOuterLoopAsync(IWorkflowContext context, CancellationToken cancellationToken)
    {
        await RunInnerLoopAsync(context, cancellationToken).ConfigureAwait(false);
    }

    private async ValueTask RunInnerLoopAsync(IWorkflowContext context, CancellationToken cancellationToken)
    {
        if (_magenticContext is null)
        {
            throw new InvalidOperationException("Magentic context not initialized.");
        }

        // When a limit is reached, the limit message has already been yielded and the run is over.
        if (!await CheckWithinLimitsOrCompleteAsync(context, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        // Both counters advance before the manager call, so the progress ledger sees the current
        // round number.
        _magenticContext.RoundCount++;
        _roundIndex++;

        _progressLedger = await _manager.CreateProgressLedgerAsync(_magenticContext.Clone(deep: true), cancellationToken).ConfigureAwait(false);
        await AddEventAsync(context, MagenticOrchestratorEventType.ProgressLedgerUpdated, _progressLedger, cancellationToken).ConfigureAwait(false);

        // A satisfied request ends the run regardless of stall state.
        if (_progressLedger.IsRequestSatisfied.Answer)
        {
            await PrepareFinalAnswerAsync(context, cancellationToken).ConfigureAwait(false);
            return;
        }

        // The stall count goes up by 1 when the ledger reports a loop or no progress, and
        // otherwise down by 1, never below 0. With MaxStallCount 3, four stalled rounds in a row
        // reach 4 > 3 and take the branch below; each good round in between lowers the count by
        // one.
        if (_progressLedger.IsInLoop.Answer || !_progressLedger.IsProgressBeingMade.Answer)
        {
            _magenticContext.StallCount++;
        }
        else
        {
            _magenticContext.StallCount = Math.Max(0, _magenticContext.StallCount - 1);
        }

        if (_magenticContext.StallCount > _manager.MaxStallCount)
        {
            // On this path the plan is sent for review marked as stalled, and the context is not
            // reset.
            if (_requirePlanSignoff)
            {
                await RequestPlanReviewAsync(isStalled: true, context, cancellationToken).ConfigureAwait(false);
                return;
            }

            await ResetAndReplanAsync(context, cancellationToken).ConfigureAwait(false);
            return;
        }

        // The named speaker must match a participant exactly or be "coder" mapping to a coder_
        // participant. Otherwise the round throws instead of skipping.
        var nextParticipantName = _progressLedger.NextSpeaker.Answer;
        var resolvedParticipantName = MagenticParticipantResolver.ResolveName(
            nextParticipantName,
            _participants.Select(participant => participant.Name));
        var nextParticipant = resolvedParticipantName is null
            ? null
            : _participants.FirstOrDefault(participant => string.Equals(participant.Name, resolvedParticipantName, StringComparison.Ordinal));

        if (nextParticipant is null)
        {
            throw new InvalidOperationException("Magentic received an unsatisfied progress ledger without a dispatchable next participant.");
        }

        // The instruction goes out as a User-role message authored as the manager, and it is added
        // to both the manager's history and the shared conversation.
        var instruction = new ChatMessage(ChatRole.User, _progressLedger.InstructionOrQuestion.Answer)
        {
            AuthorName = ChatMessageUtilities.MagenticManagerName
        };
        _magenticContext.ChatHistory.Add(ChatMessageUtilities.Clone(instruction));

        // The participant receives the whole conversation, not only the instruction. The stored
        // copy is cloned separately from the list that is sent.
        var inboundMessages = ChatMessageUtilities.CloneRange(_workflowConversation!);
        inboundMessages.Add(ChatMessageUtilities.Clone(instruction));
        _workflowConversation = ChatMessageUtilities.CloneRange(inboundMessages);

        await context.SendMessageAsync(inboundMessages, nextParticipant.ExecutorId, cancellationToken).ConfigureAwait(false);
        // The TurnToken is sent after the conversation and only to this participant, since
        // AutoSendTurnToken is off.
        await context.SendMessageAsync(new TurnToken(), nextParticipant.ExecutorId, cancellationToken).ConfigureAwait(false);
    }

    private async ValueTask RequestPlanReviewAsync(
        bool isStalled,
        IWorkflowContext context,
        CancellationToken cancellationToken)
    {
        if (_taskLedger is null || _planReviewExecutorId is null)
        {
            throw new InvalidOperationException("Plan review is not configured.");
        }

        // The flag is stored so that a rejection, handled later, re-requests review with the same
        // flag.
        _pendingPlanReviewIsStalled = isStalled;
        // The plan is sent as a clone, and the progress ledger as a copy rebuilt from its
        // dictionary form.
        await context.SendMessageAsync(new MagenticPlanReviewRequest
        {
            Plan = ChatMessageUtilities.Clone(_taskLedger),
            CurrentProgress = _progressLedger is null ? null : MagenticProgressLedger.FromDict(_progressLedger.ToDict()),
            IsStalled = isStalled
        }, _planReviewExecutorId, cancellationToken).ConfigureAwait(false);
    }

    private async ValueTask ResetAndReplanAsync(IWorkflowContext context, CancellationToken cancellationToken)
    {
        if (_magenticContext is null)
        {
            throw new InvalidOperationException("Magentic context not initialized.");
        }

        // Reset clears the manager's history, zeroes the stall count and increments ResetCount,
        // which the reset limit checks on the next round. ResetChatSignal is then sent with no
        // target id.
        _magenticContext.Reset();
        await context.SendMessageAsync(new ResetChatSignal(), cancellationToken).ConfigureAwait(false);

        // Replanning starts from an empty history, so the manager sees only the task, the
        // participant descriptions and the counters.
        _taskLedger = await _manager.ReplanAsync(_magenticContext.Clone(deep: true), cancellationToken).ConfigureAwait(false);
        await AddEventAsync(context, MagenticOrchestratorEventType.Replanned, _taskLedger, cancellationToken).ConfigureAwait(false);

        // With signoff, the new plan is reviewed as stalled before any round runs.
        if (_requirePlanSignoff)
        {
            await RequestPlanReviewAsync(isStalled: true, context, cancellationToken).ConfigureAwait(false);
            return;
        }

        _magenticContext.ChatHistory.Add(ChatMessageUtilities.Clone(_taskLedger));
        // Participants restart from just the task and the new plan.
        _workflowConversation =
        [
            new ChatMessage(ChatRole.User, _magenticContext.Task),
            ChatMessageUtilities.Clone(_taskLedger)
        ];

        await RunOuterLoopAsync(context, cancellationToken).ConfigureAwait(false);
    }

    private async ValueTask PrepareFinalAnswerAsync(IWorkflowContext context, CancellationToken cancellationToken)
    {
        if (_magenticContext is null)
        {
            throw new InvalidOperationException("Magentic context not initialized.");
        }

        // The final answer becomes both an event and the run's only output, and the run is marked
        // terminated so any later turn throws.
        var finalAnswer = await _manager.PrepareFinalAnswerAsync(_magenticContext.Clone(deep: true), cancellationToken).ConfigureAwait(false);
        await AddEventAsync(context, MagenticOrchestratorEventType.Completed, finalAnswer, cancellationToken).ConfigureAwait(false);
        await context.YieldOutputAsync(new List<ChatMessage> { finalAnswer }, cancellationToken).ConfigureAwait(false);
        _terminated = true;
    }

    private async Task<bool> CheckWithinLimitsOrCompleteAsync(IWorkflowContext context, CancellationToken cancellationToken)
    {
        if (_magenticContext is null)
        {
            throw new InvalidOperationException("Magentic context not initialized.");
        }

        // A null limit disables its check, and each flag is true once its limit is reached. With
        // MaxRoundCount 2, rounds 1 and 2 run, and the third call sees 2 >= 2 and stops.
        var withinRoundLimit = _manager.MaxRoundCount is not null && _roundIndex >= _manager.MaxRoundCount;
        var withinResetLimit = _manager.MaxResetCount is not null && _magenticContext.ResetCount >= _manager.MaxResetCount;

        if (!withinRoundLimit && !withinResetLimit)
        {
            return true;
        }

        // The round limit is reported when both limits are reached.
        var limitType = withinRoundLimit ? "round" : "reset";
        var message = new ChatMessage(ChatRole.Assistant, $"Workflow terminated due to reaching maximum {limitType} count.")
        {
            AuthorName = ChatMessageUtilities.MagenticManagerName
        };

        // The run ends with this message as its output instead of a final answer.
        await context.YieldOutputAsync(new List<ChatMessage> { message }, cancellationToken).ConfigureAwait(false);
        _terminated = true;
        return false;
    }

    /// <summary>
    /// Wraps the payload in a MagenticOrchestratorEvent inside a WorkflowEvent. Content is a
    /// ChatMessage for plan and final-answer events and a progress ledger for
    /// ProgressLedgerUpdated.
    /// </summary>
    private static ValueTask AddEventAsync(IWorkflowContext context, MagenticOrchestratorEventType eventType, object content, CancellationToken cancellationToken)
    {
        return context.AddEventAsync(new WorkflowEvent(new MagenticOrchestratorEvent
        {
            EventType = eventType,
            Content = content
        }), cancellationToken);
    }
}
