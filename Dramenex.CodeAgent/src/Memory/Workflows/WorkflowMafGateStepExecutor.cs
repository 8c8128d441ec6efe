/*
 * Runs a single gate step inside a workflow built on Microsoft.Agents.AI.Workflows. An envelope
 * arrives either directly or wrapped in a WorkflowMafContinue aimed at this step. The executor
 * skips the step if the run was already declined or the step's condition is false. Otherwise it
 * stores the envelope and a new correlation id under one state key, reports the id through
 * markCheckpointedRequest, and sends a WorkflowMafGateRequest. A WorkflowMafGateResponse with the
 * matching id writes "approved" or "declined" as the step's output and clears the state. It can
 * also flag the envelope as declined before forwarding. ForwardAsync either passes the envelope on
 * or, at the last step, yields the final result.
 */
using Microsoft.Agents.AI.Workflows;

namespace Dramenex.CodeAgent.Memory.Workflows;

internal sealed class WorkflowMafGateStepExecutor(
    WorkflowStepSpec step,
    int stepIndex,
    int stepCount,
    string nextStepExecutorId,
    WorkspaceMemoryPack pack,
    Func<WorkflowRuntimeEvent, ValueTask> emit,
    Action<string> markCheckpointedRequest)
    : Executor<WorkflowMafEnvelope>(ExecutorIdFor(step, stepIndex))
{
    /// <summary>
    /// The state key that links the request sent by HandleAsync to the later HandleResponseAsync,
    /// which reads the envelope and correlation id back from it.
    /// </summary>
    private const string PendingGateStateKey = "pending-gate";

    /// <summary>
    /// For index 4 and step id "review" this gives "step-004-review-gate"; D3 pads the index to
    /// three digits.
    /// </summary>
    public static string ExecutorIdFor(WorkflowStepSpec step, int index) => $"step-{index:D3}-{step.Id}-gate";

    protected override ProtocolBuilder ConfigureProtocol(ProtocolBuilder protocolBuilder) => base.ConfigureProtocol(protocolBuilder)
        .SendsMessageType(typeof(WorkflowMafGateRequest))
        .SendsMessageType(typeof(WorkflowMafEnvelope))
        .YieldsOutputType(typeof(WorkflowMafFinished))
        .ConfigureRoutes(routeBuilder =>
        {
            routeBuilder.AddHandler<WorkflowMafContinue>(HandleContinueAsync);
            routeBuilder.AddHandler<WorkflowMafGateResponse>(HandleResponseAsync);
        });

    private ValueTask HandleContinueAsync(WorkflowMafContinue message, IWorkflowContext context, CancellationToken cancellationToken)
    {
        // Continue messages addressed to other steps are ignored; ids are compared ordinally, so
        // letter case matters.
        if (!string.Equals(message.TargetStepId, step.Id, StringComparison.Ordinal))
        {
            return ValueTask.CompletedTask;
        }

        return HandleAsync(message.Envelope, context, cancellationToken);
    }

    public override async ValueTask HandleAsync(WorkflowMafEnvelope envelope, IWorkflowContext context, CancellationToken cancellationToken)
    {
        // An envelope path "main" and step id "review" give "main.review".
        var stepPath = envelope.Path + "." + step.Id;
        // Once a run is declined, later steps report a skip and pass the envelope along. This lets
        // the last step still emit a finished event, with the outcome "declined".
        if (envelope.Declined)
        {
            await emit(new WorkflowStepSkippedEvent(step.Id, stepPath, "declined")).ConfigureAwait(false);
            await ForwardAsync(context, envelope, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (!string.IsNullOrWhiteSpace(step.When))
        {
            var resolvedCondition = WorkflowMafTemplate.ResolveReferences(step.When, envelope.Inputs, envelope.StepOutputs, pack);
            // A false condition skips the step without creating any pending state or request.
            if (!WorkflowMafTemplate.EvaluateConditionLoose(resolvedCondition))
            {
                await emit(new WorkflowStepSkippedEvent(step.Id, stepPath, "when=" + step.When)).ConfigureAwait(false);
                await ForwardAsync(context, envelope, cancellationToken).ConfigureAwait(false);
                return;
            }
        }

        await emit(new WorkflowStepStartedEvent(step.Id, stepPath, step.Kind, step.AgentSlug, step.SubWorkflowSlug, step.GateLabel, step.Phase, step.ViewMode, step.Risk, step.Effect, step.Requires)).ConfigureAwait(false);
        // Without a configured label the prompt reads "Approve?", after its references are
        // resolved.
        var label = WorkflowMafTemplate.ResolveReferences(step.GateLabel ?? "Approve?", envelope.Inputs, envelope.StepOutputs, pack);
        // Each visit uses a fresh id of 32 hex digits with no hyphens.
        var correlationId = Guid.NewGuid().ToString("N");
        // The pending state is queued and the id marked before the request is sent. This way the
        // response handler can find both when the answer arrives.
        await context.QueueStateUpdateAsync(
            PendingGateStateKey,
            new PendingGateState(envelope, correlationId, stepPath),
            cancellationToken).ConfigureAwait(false);
        markCheckpointedRequest(correlationId);
        var request = new WorkflowMafGateRequest(step.Id, stepPath, label, correlationId, step.Risk, step.Effect);
        await context.SendMessageAsync(request, cancellationToken).ConfigureAwait(false);
    }

    private async ValueTask HandleResponseAsync(WorkflowMafGateResponse response, IWorkflowContext context, CancellationToken cancellationToken)
    {
        var pending = await context.ReadStateAsync<PendingGateState>(PendingGateStateKey, cancellationToken).ConfigureAwait(false);
        // Missing state or a missing id is an error rather than a silent drop.
        if (pending?.CorrelationId is null)
        {
            throw new InvalidOperationException("Gate response received without checkpointed pending gate state.");
        }

        // A response carrying a different id is ignored, and the pending state stays in place for
        // the awaited one.
        if (!string.Equals(pending.CorrelationId, response.CorrelationId, StringComparison.Ordinal))
        {
            return;
        }

        var envelope = pending.Envelope ?? throw new InvalidOperationException(
            "Gate response received but no envelope was stored. The executor was probably resumed from a partial checkpoint.");

        var stepPath = pending.StepPath ?? envelope.Path + "." + step.Id;
        await emit(new WorkflowGateAnsweredEvent(step.Id, stepPath, response.CorrelationId, response.Approved, response.Note)).ConfigureAwait(false);
        var output = response.Approved ? "approved" : "declined";
        await emit(new WorkflowStepCompletedEvent(step.Id, stepPath, output, true, null)).ConfigureAwait(false);

        // The outputs are copied with case-insensitive keys, so the incoming envelope's dictionary
        // is never modified.
        var nextStepOutputs = new Dictionary<string, string>(envelope.StepOutputs, StringComparer.OrdinalIgnoreCase)
        {
            [step.Id] = output,
        };
        var nextEnvelope = envelope with { StepOutputs = nextStepOutputs };
        // Once the state is cleared, a repeated response for the same id meets a null id and
        // throws at the check above.
        await context.QueueStateUpdateAsync(
            PendingGateStateKey,
            PendingGateState.Empty,
            cancellationToken).ConfigureAwait(false);

        // A denial under any other OnDeny setting only records "declined" as this step's output,
        // and the run continues.
        if (!response.Approved && step.OnDeny == WorkflowGateOnDeny.Halt)
        {
            nextEnvelope = nextEnvelope with { Declined = true };
        }

        await ForwardAsync(context, nextEnvelope, cancellationToken).ConfigureAwait(false);
    }

    private async ValueTask ForwardAsync(IWorkflowContext context, WorkflowMafEnvelope envelope, CancellationToken ct)
    {
        // The position decides the ending. Only the executor at index stepCount - 1 yields
        // WorkflowMafFinished, with "ok" or "declined".
        if (stepIndex == stepCount - 1)
        {
            var outcome = envelope.Declined ? "declined" : "ok";
            await emit(new WorkflowFinishedEvent(envelope.Slug, envelope.Path, outcome)).ConfigureAwait(false);
            await context.YieldOutputAsync(new WorkflowMafFinished(envelope.Slug, envelope.Path, outcome, envelope.StepOutputs), ct).ConfigureAwait(false);
            return;
        }

        await context.SendMessageAsync(envelope, ct).ConfigureAwait(false);
    }

    public sealed record PendingGateState(WorkflowMafEnvelope? Envelope, string? CorrelationId, string? StepPath)
    {
        /// <summary>
        /// Written to the state key to clear it after an answer is handled.
        /// </summary>
        public static PendingGateState Empty { get; } = new(null, null, null);
    }
}
