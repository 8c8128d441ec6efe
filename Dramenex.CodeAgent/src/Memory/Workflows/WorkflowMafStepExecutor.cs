/*
 * Runs one workflow step inside the agent workflow framework and passes the envelope along. A step
 * starts from a plain envelope, or from a continue or loop-back message that names its step id. It
 * first honours the declined flag and any when: condition, then runs an agent or a sub-workflow
 * and stores the result under its step id. It then forwards the envelope, or, as the last step
 * with no loop gate, emits the finished event and yields the final output. Starts, skips, agent
 * events and completions all go through the emit callback, and a failed step throws after
 * reporting so the run fails.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading.Channels;
using Dramenex.CodeAgent.Memory.Agents;
using Dramenex.CodeAgent.Runtime;
using Dramenex.Contracts;
using Microsoft.Agents.AI;
using Microsoft.Agents.AI.Workflows;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Dramenex.CodeAgent.Memory.Workflows;

/// <summary>
/// Executes a single workflow step as a MAF <see cref="Executor{TInput}"/>. Carries the
/// envelope forward to the next step, or yields the finish output at the tail.
/// </summary>
internal sealed class WorkflowMafStepExecutor : Executor<WorkflowMafEnvelope>
{
    /// <summary>
    /// Prepended to every agent-step prompt so the agent narrates its intended action
    /// before each tool call. The user reads these as plain transcript entries and can
    /// steer / interrupt mid-step if the plan looks wrong.
    /// </summary>
    private const string NarrationPreamble =
        "Before each tool call, write a single short sentence explaining what you are about " +
        "to do and why. This sentence appears in the user's live transcript — keep it terse " +
        "and concrete. If you call several tools in sequence, narrate each one. The user can " +
        "stop or steer you at any time, so make your intent visible before you act.";

    /// <summary>
    /// _stepIndex and _stepCount decide whether this step is the tail. When loopEnabled is set, the
    /// tail forwards its envelope instead of finishing the run.
    /// </summary>
    private readonly WorkflowStepSpec _step;
    private readonly int _stepIndex;
    private readonly int _stepCount;
    private readonly bool _hasLoopGate;
    private readonly string _parentPath;
    private readonly WorkspaceMemoryPack _pack;
    private readonly WorkflowRunnerOptions _options;
    private readonly Func<WorkflowRuntimeEvent, ValueTask> _emit;
    private readonly ILogger _logger;

    public WorkflowMafStepExecutor(
        WorkflowStepSpec step,
        int stepIndex,
        int stepCount,
        bool loopEnabled,
        string parentPath,
        WorkspaceMemoryPack pack,
        WorkflowRunnerOptions options,
        Func<WorkflowRuntimeEvent, ValueTask> emit,
        ILogger logger)
        : base(ExecutorIdFor(step, stepIndex))
    {
        _step = step;
        _stepIndex = stepIndex;
        _stepCount = stepCount;
        _hasLoopGate = loopEnabled;
        _parentPath = parentPath;
        _pack = pack;
        _options = options;
        _emit = emit;
        _logger = logger;
    }

    /// <summary>
    /// Indexes are zero-padded to three digits: index 4 with step id "build" gives
    /// "step-004-build". Ids therefore differ by position even when two steps share a step id.
    /// </summary>
    public static string ExecutorIdFor(WorkflowStepSpec step, int index)
        => $"step-{index:D3}-{step.Id}";

    /// <summary>
    /// Besides the envelope input taken by HandleAsync, two routes accept continue and loop-back
    /// messages. The protocol also declares that this executor sends envelopes and yields
    /// WorkflowMafFinished.
    /// </summary>
    protected override ProtocolBuilder ConfigureProtocol(ProtocolBuilder protocolBuilder)
        => base.ConfigureProtocol(protocolBuilder)
            .SendsMessageType(typeof(WorkflowMafEnvelope))
            .YieldsOutputType(typeof(WorkflowMafFinished))
            .ConfigureRoutes(routeBuilder =>
            {
                routeBuilder.AddHandler<WorkflowMafContinue>(HandleContinueAsync);
                routeBuilder.AddHandler<WorkflowMafLoopBack>(HandleLoopBackAsync);
            });

    private ValueTask HandleContinueAsync(
        WorkflowMafContinue message,
        IWorkflowContext context,
        CancellationToken cancellationToken)
    {
        // A continue message can reach several executors. Only the one whose step id matches
        // exactly (ordinal comparison) runs, and the rest return without doing anything.
        if (!string.Equals(message.TargetStepId, _step.Id, StringComparison.Ordinal))
        {
            return ValueTask.CompletedTask;
        }

        return HandleAsync(message.Envelope, context, cancellationToken);
    }

    private ValueTask HandleLoopBackAsync(
        WorkflowMafLoopBack loopBack,
        IWorkflowContext context,
        CancellationToken cancellationToken)
    {
        // Loop-back messages use the same exact step-id match as continue messages.
        if (!string.Equals(loopBack.TargetStepId, _step.Id, StringComparison.Ordinal))
        {
            return ValueTask.CompletedTask;
        }

        // The check uses >, so with MaxLoopIterations 3 a loop-back carrying iteration 3 still
        // runs and iteration 4 fails.
        if (loopBack.Iteration > _options.MaxLoopIterations)
        {
            // Report the step as failed, then fault.
            return new ValueTask(FailAsync($"Aborted after {_options.MaxLoopIterations} loop iterations."));
        }

        return HandleAsync(loopBack.Envelope, context, cancellationToken);

        // The completion event with success false is awaited before the throw, so listeners see
        // the reason before the run faults. The step path is built the same way as in HandleAsync.
        async Task FailAsync(string reason)
        {
            string stepPath = loopBack.Envelope.Path + "." + _step.Id;
            await _emit(new WorkflowStepCompletedEvent(_step.Id, stepPath, null, false, reason)).ConfigureAwait(false);
            throw new InvalidOperationException(reason);
        }
    }

    public override async ValueTask HandleAsync(
        WorkflowMafEnvelope message,
        IWorkflowContext context,
        CancellationToken cancellationToken)
    {
        var ct = cancellationToken;
        // The step path appends the step id to the run path: path "release.deploy" and step
        // "build" give "release.deploy.build".
        string stepPath = message.Path + "." + _step.Id;

        // Honour the 'declined' sentinel: emit a skip, then forward (or yield-finish if at tail).
        if (message.Declined)
        {
            // A declined envelope is forwarded unchanged, so every later step also skips and the
            // tail finishes with outcome "declined".
            await _emit(new WorkflowStepSkippedEvent(_step.Id, stepPath, "declined")).ConfigureAwait(false);
            await SendForwardOrFinishAsync(context, message, "declined", ct).ConfigureAwait(false);
            return;
        }

        // Conditional skip: evaluate `when:` against the current envelope. Falsey →
        // skip cleanly without invoking the agent or sub-workflow.
        if (!string.IsNullOrWhiteSpace(_step.When))
        {
            // References are resolved before the condition is evaluated: "{{inputs.env}} == prod"
            // with env "prod" becomes "prod == prod", which is true. A false result skips this
            // step, but the run's outcome stays "ok".
            string resolvedWhen = WorkflowMafTemplate.ResolveReferences(_step.When!, message.Inputs, message.StepOutputs, _pack);
            bool go = WorkflowMafTemplate.EvaluateConditionLoose(resolvedWhen);
            if (!go)
            {
                await _emit(new WorkflowStepSkippedEvent(_step.Id, stepPath, "when=" + _step.When)).ConfigureAwait(false);
                await SendForwardOrFinishAsync(context, message, "ok", ct).ConfigureAwait(false);
                return;
            }
        }

        // The started event comes only after both skip checks, so skipped steps never report a
        // start.
        await _emit(new WorkflowStepStartedEvent(_step.Id, stepPath, _step.Kind, _step.AgentSlug, _step.SubWorkflowSlug, _step.GateLabel, _step.Phase, _step.ViewMode, _step.Risk, _step.Effect, _step.Requires)).ConfigureAwait(false);

        string? output = null;
        string? error = null;
        bool success = true;

        if (_step.Kind == WorkflowStepKind.Agent)
        {
            try
            {
                output = await RunAgentStepAsync(stepPath, message, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown unchanged, so it ends the run as a cancellation and is
                // not reported as a step failure.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception marks the step failed. Its message becomes the error in both
                // the completion event and the exception thrown below.
                success = false;
                error = ex.Message;
            }
        }
        else if (_step.Kind == WorkflowStepKind.Gate)
        {
            // Gate steps are not handled by this executor.
            success = false;
            error = "Gate step routed to non-gate executor — runner wiring bug.";
        }
        else if (_step.Kind == WorkflowStepKind.SubWorkflow)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_step.SubWorkflowSlug))
                {
                    throw new InvalidOperationException("Sub-workflow step has no slug.");
                }

                // The sub-workflow receives only this step's declared inputs, with references
                // resolved against the current envelope.
                Dictionary<string, string> subInputs = _step.Inputs.ToDictionary(
                    kv => kv.Key,
                    kv => WorkflowMafTemplate.ResolveReferences(kv.Value, message.Inputs, message.StepOutputs, _pack),
                    StringComparer.OrdinalIgnoreCase);
                // The step path is passed as the sub-run's parent path, and the returned string
                // becomes this step's output.
                output = await _options.SubInvoker.InvokeAsync(
                    _step.SubWorkflowSlug!, subInputs, stepPath, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                success = false;
                error = ex.Message;
            }
        }
        else
        {
            success = false;
            error = $"Unsupported step kind: {_step.Kind}";
        }

        // The completion event is emitted for failures as well, before the throw, so the error is
        // visible to listeners.
        await _emit(new WorkflowStepCompletedEvent(_step.Id, stepPath, output, success, error)).ConfigureAwait(false);

        if (!success)
        {
            // Propagate the failure to the caller of the workflow run.
            throw new InvalidOperationException(error ?? "Step failed.");
        }

        // The outputs are copied into a fresh case-insensitive dictionary, which leaves the
        // incoming envelope unchanged. A step rerun through a loop-back overwrites its earlier
        // output under the same id, and a null output adds no entry.
        Dictionary<string, string> nextOutputs = new(message.StepOutputs, StringComparer.OrdinalIgnoreCase);
        if (output is not null)
        {
            nextOutputs[_step.Id] = output;
        }

        // The with expression copies the record and keeps its inputs, path, slug and declined
        // flag.
        var nextEnvelope = message with { StepOutputs = nextOutputs };
        await SendForwardOrFinishAsync(context, nextEnvelope, "ok", ct).ConfigureAwait(false);
    }

    private async ValueTask SendForwardOrFinishAsync(
        IWorkflowContext context,
        WorkflowMafEnvelope envelope,
        string outcome,
        CancellationToken ct)
    {
        // With stepCount 5, only stepIndex 4 is the tail.
        bool isTail = _stepIndex == _stepCount - 1;
        if (isTail && !_hasLoopGate)
        {
            // True terminus. Emit the user-facing finished event AND yield the internal
            // finish output.
            await _emit(new WorkflowFinishedEvent(envelope.Slug, envelope.Path, outcome)).ConfigureAwait(false);
            await context.YieldOutputAsync(new WorkflowMafFinished(envelope.Slug, envelope.Path, outcome, envelope.StepOutputs), ct).ConfigureAwait(false);
            return;
        }

        // Non-tail steps, and a tail that has a loop gate, send the envelope on as a message
        // instead of finishing the run.
        await context.SendMessageAsync(envelope, ct).ConfigureAwait(false);
    }

    private async Task<string> RunAgentStepAsync(string stepPath, WorkflowMafEnvelope envelope, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_step.AgentSlug))
        {
            throw new InvalidOperationException("Agent step is missing AgentSlug.");
        }

        // The agent registry is loaded from the pack again on every agent step. The step fails if
        // its slug is not among the loaded agents.
        var registry = new WorkspaceAgentRegistry(_pack);
        var agents = registry.LoadAll();
        if (!agents.TryGetValue(_step.AgentSlug!, out var agentSpec))
        {
            throw new InvalidOperationException($"Agent '{_step.AgentSlug}' not found in {_pack.Root.AgentsDir}.");
        }

        // A null prompt resolves to an empty string, so the agent still receives the narration
        // preamble.
        string prompt = WorkflowMafTemplate.ResolveReferences(_step.Prompt ?? string.Empty, envelope.Inputs, envelope.StepOutputs, _pack);
        // Prepend the narration preamble for every agent step so every tool call
        // self-annotates with a short sentence the user can see.
        prompt = string.Concat(NarrationPreamble, "\n\n", prompt);

        IReadOnlyList<WorkflowGuidanceNote> guidanceNotes = Array.Empty<WorkflowGuidanceNote>();
        if (_options.GuidanceProvider is not null)
        {
            // Pending guidance for this step is consumed before the agent runs. If any arrives, it
            // is reported and appended after the prompt as a list: two notes become two lines
            // starting with "- ".
            guidanceNotes = await _options.GuidanceProvider.ConsumePendingAsync(_step.Id, stepPath, ct).ConfigureAwait(false);
            if (guidanceNotes.Count > 0)
            {
                await _emit(new WorkflowGuidanceAppliedEvent(_step.Id, stepPath, guidanceNotes)).ConfigureAwait(false);
                string guidanceBlock = string.Join('\n', guidanceNotes.Select(note => "- " + note.Note));
                prompt = prompt + "\n\nOperator guidance received before this step:\n" + guidanceBlock;
            }
        }

        // Step inputs are resolved the same way as the prompt and passed to the agent invoker as
        // their own case-insensitive dictionary.
        Dictionary<string, string> inputs = _step.Inputs.ToDictionary(
            kv => kv.Key,
            kv => WorkflowMafTemplate.ResolveReferences(kv.Value, envelope.Inputs, envelope.StepOutputs, _pack),
            StringComparer.OrdinalIgnoreCase);

        // Register a per-step message queue before invoking the agent so mid-step
        // user input is routed to this agent. Without a router the step runs
        // unattended.
        ChannelReader<string>? inputQueueReader = null;
        IWorkflowUserMessageRouter? router = _options.UserMessageRouter;
        if (router is not null)
        {
            try
            {
                // If registration throws, the step only logs a warning and runs without a message
                // queue instead of failing.
                inputQueueReader = router.Register(_step.Id, stepPath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "User-message router Register failed for step {StepId}.", _step.Id);
                inputQueueReader = null;
            }
        }

        StringBuilder outputBuilder = new();
        StringBuilder fallbackBuilder = new();
        string? executorFailure = null;
        try
        {
            // Every runtime event is forwarded as an agent event after the switch, including
            // events the switch ignores, so the transcript sees the whole stream.
            await foreach (var runtimeEvent in _options.AgentInvoker
                .InvokeAsync(agentSpec, prompt, inputs, inputQueueReader, ct)
                .WithCancellation(ct)
                .ConfigureAwait(false))
            {
                switch (runtimeEvent)
                {
                    // Non-blank text fragments are trimmed and joined with newlines to form the
                    // step's main output.
                    case CodeAgentTextEvent text when !string.IsNullOrWhiteSpace(text.Text):
                        if (outputBuilder.Length > 0)
                        {
                            outputBuilder.AppendLine();
                        }

                        outputBuilder.Append(text.Text.Trim());
                        break;
                    // Service text is collected as fallback output. Only the first message that
                    // starts with the executor-failure prefix is kept, and it later fails the
                    // step.
                    case CodeAgentServiceEvent status when !string.IsNullOrWhiteSpace(status.Text):
                        if (status.Text.StartsWith("Agent executor failed:", StringComparison.Ordinal))
                        {
                            executorFailure ??= status.Text.Trim();
                        }

                        if (fallbackBuilder.Length > 0)
                        {
                            fallbackBuilder.AppendLine();
                        }

                        fallbackBuilder.Append(status.Text.Trim());
                        break;
                }

                await _emit(new WorkflowAgentEvent(_step.Id, stepPath, runtimeEvent)).ConfigureAwait(false);
            }
        }
        finally
        {
            // Always tear down the per-step queue, even when ct is cancelled or the
            // agent invoker faults mid-stream.
            if (router is not null)
            {
                try
                {
                    router.Unregister(_step.Id);
                }
                catch
                {
                    // Swallow secondary failures so the original agent
                    // exception (or success result) propagates unchanged.
                }
            }
        }

        // The failure is raised only after the stream has ended and the queue has been
        // unregistered, so every event has already been emitted.
        if (executorFailure is not null)
        {
            throw new InvalidOperationException(executorFailure);
        }

        string rawOutput = outputBuilder.ToString().Trim();
        // If the agent produced no non-blank text, the joined service messages become the output
        // instead.
        if (rawOutput.Length == 0)
        {
            rawOutput = fallbackBuilder.ToString().Trim();
        }

        // Outputs longer than 24000 characters are cut to their first 24000 and get a truncation
        // suffix. This bounds what later prompts embed through {{steps.id.output}}.
        return rawOutput.Length > 24000 ? rawOutput[..24000] + "\n\n...(truncated)" : rawOutput;
    }
}
