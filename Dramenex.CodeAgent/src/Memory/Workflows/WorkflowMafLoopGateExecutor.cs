/*
 * Asks, after a workflow step, whether that step should run again, and routes the run according to
 * the answer. An incoming envelope is either passed on at once when the run was declined, or its
 * details are stored in executor state under a fresh correlation id before a gate request goes
 * out. The answer arrives at a separate response handler. It reads that stored state back, ignores
 * answers whose id does not match, and clears only the pending fields so the iteration count
 * carries over. It then sends a loop-back, continues to the next step, or yields the finished
 * output on the last step.
 */
using Microsoft.Agents.AI.Workflows;

namespace Dramenex.CodeAgent.Memory.Workflows;

internal sealed class WorkflowMafLoopGateExecutor : Executor<WorkflowMafEnvelope>
{
    /// <summary>
    /// A single state slot shared by both handlers, holding the iteration count and at most one
    /// pending request.
    /// </summary>
    private const string LoopGateStateKey = "loop-gate-state";

    private readonly WorkflowStepSpec _step;
    private readonly int _stepIndex;
    private readonly int _stepCount;
    private readonly string _nextStepId;
    private readonly WorkspaceMemoryPack _pack;
    private readonly Func<WorkflowRuntimeEvent, ValueTask> _emit;
    private readonly Action<string> _markCheckpointedRequest;

    /// <summary>
    /// Step index 2 and step id "build" give "step-002-build-loopgate"; the three-digit padding
    /// keeps ids of different indexes distinct in form.
    /// </summary>
    public static string ExecutorIdFor(WorkflowStepSpec step, int index)
        => $"step-{index:D3}-{step.Id}-loopgate";

    public WorkflowMafLoopGateExecutor(
        WorkflowStepSpec step,
        int stepIndex,
        int stepCount,
        string nextStepId,
        WorkspaceMemoryPack pack,
        Func<WorkflowRuntimeEvent, ValueTask> emit,
        Action<string> markCheckpointedRequest)
        : base(ExecutorIdFor(step, stepIndex))
    {
        _step = step;
        _stepIndex = stepIndex;
        _stepCount = stepCount;
        _nextStepId = nextStepId;
        _pack = pack;
        _emit = emit;
        _markCheckpointedRequest = markCheckpointedRequest;
    }

    /// <summary>
    /// The response handler is registered as an extra route here because HandleAsync only receives
    /// envelopes; the declared send and yield types cover every message either handler emits.
    /// </summary>
    protected override ProtocolBuilder ConfigureProtocol(ProtocolBuilder protocolBuilder)
        => base.ConfigureProtocol(protocolBuilder)
            .SendsMessageType(typeof(WorkflowMafGateRequest))
            .SendsMessageType(typeof(WorkflowMafEnvelope))
            .SendsMessageType(typeof(WorkflowMafLoopBack))
            .SendsMessageType(typeof(WorkflowMafContinue))
            .YieldsOutputType(typeof(WorkflowMafFinished))
            .ConfigureRoutes(routeBuilder =>
            {
                routeBuilder.AddHandler<WorkflowMafGateResponse>(HandleResponseAsync);
            });

    public override async ValueTask HandleAsync(
        WorkflowMafEnvelope envelope,
        IWorkflowContext context,
        CancellationToken cancellationToken)
    {
        // Envelope path "main" and step id "build" give "main.build.loop".
        var stepPath = envelope.Path + "." + _step.Id + ".loop";

        // A declined run skips the gate without asking and writes no state, so the iteration count
        // stays unchanged.
        if (envelope.Declined)
        {
            await _emit(new WorkflowStepSkippedEvent(_step.Id + ".loop", stepPath, "declined")).ConfigureAwait(false);

            // With a step count of 4, only index 3 ends the workflow here; every other index hands
            // off to the next step.
            if (_stepIndex == _stepCount - 1)
            {
                await _emit(new WorkflowFinishedEvent(envelope.Slug, envelope.Path, "declined")).ConfigureAwait(false);
                await context.YieldOutputAsync(
                        new WorkflowMafFinished(envelope.Slug, envelope.Path, "declined", envelope.StepOutputs),
                        cancellationToken)
                    .ConfigureAwait(false);
                return;
            }

            await ContinueAsync(context, envelope, cancellationToken).ConfigureAwait(false);
            return;
        }

        // On first arrival there is no stored state, so Empty is used and the first request counts
        // as iteration 1.
        var loopState = await context.ReadStateAsync<LoopGateState>(LoopGateStateKey, cancellationToken).ConfigureAwait(false)
            ?? LoopGateState.Empty;
        var iteration = loopState.Iteration + 1;

        // When the step defines no loop-gate text, the label falls back to "Loop?" before its
        // references are resolved.
        var label = WorkflowMafTemplate.ResolveReferences(_step.LoopUntilGate ?? "Loop?", envelope.Inputs, envelope.StepOutputs, _pack);
        var correlationId = Guid.NewGuid().ToString("N");
        // The envelope is stored before the request is sent, so the response handler can recover
        // it later. The callback records the correlation id as tied to checkpointed state.
        await context.QueueStateUpdateAsync(LoopGateStateKey,
                loopState with { Iteration = iteration, Envelope = envelope, CorrelationId = correlationId, StepPath = stepPath },
                cancellationToken)
            .ConfigureAwait(false);
        _markCheckpointedRequest(correlationId);

        var request = new WorkflowMafGateRequest(
            _step.Id + ".loop",
            stepPath,
            label,
            correlationId,
            _step.Risk,
            _step.Effect);

        await context.SendMessageAsync(request, cancellationToken).ConfigureAwait(false);
    }

    private async ValueTask HandleResponseAsync(
        WorkflowMafGateResponse response,
        IWorkflowContext context,
        CancellationToken cancellationToken)
    {
        var loopState = await context.ReadStateAsync<LoopGateState>(LoopGateStateKey, cancellationToken).ConfigureAwait(false);
        // A response without a pending request in state cannot be matched to an envelope, so it is
        // rejected outright.
        if (loopState?.CorrelationId is null)
        {
            throw new InvalidOperationException("Loop-gate response received without checkpointed pending gate state.");
        }

        // A response with a different id is dropped, and the pending state stays in place for the
        // expected answer.
        if (!string.Equals(loopState.CorrelationId, response.CorrelationId, StringComparison.Ordinal))
        {
            return;
        }

        var envelope = loopState.Envelope
            ?? throw new InvalidOperationException("Loop-gate response received with no stored envelope.");
        // Rebuilds the path with the same formula HandleAsync uses when none was stored.
        var stepPath = loopState.StepPath ?? envelope.Path + "." + _step.Id + ".loop";
        var loopGateId = _step.Id + ".loop";

        await _emit(new WorkflowGateAnsweredEvent(loopGateId, stepPath, response.CorrelationId, response.Approved, response.Note))
            .ConfigureAwait(false);
        // Approval means "repeat the step"; rejection means the loop is done.
        var decision = response.Approved ? "loop" : "done";
        await _emit(new WorkflowStepCompletedEvent(loopGateId, stepPath, decision, true, null)).ConfigureAwait(false);
        // Iteration is kept, so after two approvals the next request counts as iteration 3.
        await context.QueueStateUpdateAsync(LoopGateStateKey,
                loopState with { Envelope = null, CorrelationId = null, StepPath = null },
                cancellationToken)
            .ConfigureAwait(false);

        if (response.Approved)
        {
            // The current iteration count travels with the loop-back message.
            await context.SendMessageAsync(
                    new WorkflowMafLoopBack(envelope, _step.Id, loopState.Iteration),
                    cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        if (_stepIndex == _stepCount - 1)
        {
            await _emit(new WorkflowFinishedEvent(envelope.Slug, envelope.Path, "ok")).ConfigureAwait(false);
            await context.YieldOutputAsync(new WorkflowMafFinished(envelope.Slug, envelope.Path, "ok", envelope.StepOutputs), cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        await ContinueAsync(context, envelope, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Called only for steps that are not last, and it requires a next step id to send to.
    /// </summary>
    private ValueTask ContinueAsync(IWorkflowContext context, WorkflowMafEnvelope envelope, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_nextStepId))
        {
            throw new InvalidOperationException($"Loop gate for step '{_step.Id}' has no next step.");
        }

        return context.SendMessageAsync(new WorkflowMafContinue(envelope, _nextStepId), cancellationToken);
    }

    public sealed record LoopGateState(
        int Iteration,
        WorkflowMafEnvelope? Envelope,
        string? CorrelationId,
        string? StepPath)
    {
        /// <summary>
        /// Iteration starts at 0 because HandleAsync adds 1 before storing it.
        /// </summary>
        public static LoopGateState Empty { get; } = new(0, null, null, null);
    }
}
