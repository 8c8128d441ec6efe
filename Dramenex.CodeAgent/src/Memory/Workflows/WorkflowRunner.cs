/*
 * Runs a workflow spec as an async event stream. RunAsync walks the steps in order, skipping those
 * before a resume target or whose `when` condition resolves falsy, and wraps each agent run,
 * sub-workflow call or gate prompt in started/completed events. Agent steps stream the invoker's
 * events through RunAgentStepAsync, which reports its outcome through a shared AgentStepResult
 * because an iterator cannot return a value. ResolveReferences fills `{{inputs.X}}` and
 * `{{steps.X.output}}` from the run inputs and a per-run stepOutputs dictionary that grows as
 * steps succeed. A run that is not cancelled ends with a WorkflowFinishedEvent whose status is
 * "ok", "failed" or "declined".
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Dramenex.CodeAgent.Runtime;
using Microsoft.Extensions.Logging;

namespace Dramenex.CodeAgent.Memory.Workflows;

/// <summary>
/// Executes a <see cref="WorkflowSpec"/> step-by-step as an async stream of
/// <see cref="WorkflowRuntimeEvent"/>s. Agent steps spawn a real agent
/// (no LLM in the runner itself); gate steps surface a permission prompt that
/// the host (Gui.Wire) hands to its existing UI. Output of each step is captured
/// both as an event and as variable state for downstream <c>{{steps.X.output}}</c>
/// substitutions; client inputs flow through with <c>{{inputs.X}}</c>.
/// </summary>
public sealed class WorkflowRunner
{
    /// <summary>
    /// Matches `{{ expr }}` with the inner text captured lazily and stripped of surrounding spaces,
    /// so "{{ inputs.name }}" yields "inputs.name"; text containing a brace never matches.
    /// </summary>
    private static readonly Regex VariablePattern = new(@"\{\{\s*(?<expr>[^{}]+?)\s*\}\}", RegexOptions.Compiled);

    private readonly WorkspaceMemoryPack _pack;
    private readonly WorkflowRunnerOptions _options;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;

    /// <summary>
    /// All three dependencies are required, and a null for any of them throws
    /// ArgumentNullException.
    /// </summary>
    public WorkflowRunner(
        WorkspaceMemoryPack pack,
        WorkflowRunnerOptions options,
        Microsoft.Extensions.Logging.ILogger logger)
    {
        _pack = pack ?? throw new ArgumentNullException(nameof(pack));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async IAsyncEnumerable<WorkflowRuntimeEvent> RunAsync(
        WorkflowSpec spec,
        IReadOnlyDictionary<string, string> inputs,
        string parentPath,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default,
        string? resumeFromStepId = null,
        IReadOnlyDictionary<string, string>? previousStepOutputs = null)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var runInputs = WorkflowRunInputs.Build(spec, inputs);
        // Nested runs extend their parent's path; for example, parent "release" and slug "build"
        // give "release.build", and each step path then appends "." plus the step id.
        var path = string.IsNullOrEmpty(parentPath) ? spec.Slug : parentPath + "." + spec.Slug;
        // Case-insensitive so that `{{steps.Plan.output}}` finds a step whose id is "plan".
        var stepOutputs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Hydrate prior step outputs from a previous transcript so
        // {{steps.<id>.output}} references resolve on resume.
        if (previousStepOutputs is not null)
        {
            foreach (var kv in previousStepOutputs)
            {
                // Entries with empty keys are dropped, and null values are stored as empty strings
                // so that references resolve to "" rather than staying literal.
                if (!string.IsNullOrEmpty(kv.Key))
                    stepOutputs[kv.Key] = kv.Value ?? string.Empty;
            }
        }

        // Resume support: locate the first step matching the requested id and
        // skip everything before it. We still iterate from the start so loop
        // detection and the YAML position counter stay intact — we just don't
        // execute steps until we reach the target.
        var resumeSkipUntilIndex = -1;
        if (!string.IsNullOrEmpty(resumeFromStepId))
        {
            // Uses the first case-insensitive match; a match at index 0 skips nothing.
            for (var i = 0; i < spec.Steps.Count; i++)
            {
                if (string.Equals(spec.Steps[i].Id, resumeFromStepId, StringComparison.OrdinalIgnoreCase))
                {
                    resumeSkipUntilIndex = i;
                    break;
                }
            }
            // Without a match the index stays -1, so no step is skipped.
            if (resumeSkipUntilIndex < 0)
            {
                _logger.LogWarning(
                    "Resume requested for step id {StepId} but no such step in workflow {Slug}; running from start.",
                    resumeFromStepId, spec.Slug);
            }
        }

        // Holds the status reported in WorkflowFinishedEvent and stays "ok" unless a step fails or
        // a gate halts the run.
        var aborted = "ok";
        var stepIndex = -1;
        foreach (var step in spec.Steps)
        {
            stepIndex++;
            // Skipped steps emit no events at all, so their outputs are available only through
            // previousStepOutputs.
            if (resumeSkipUntilIndex >= 0 && stepIndex < resumeSkipUntilIndex)
                continue;
            // Cancellation is checked once per step, before its condition is evaluated.
            ct.ThrowIfCancellationRequested();
            if (!string.IsNullOrWhiteSpace(step.When))
            {
                // The condition is resolved before it is evaluated, so "{{steps.review.output}} ==
                // approved" compares the actual verdict; an unresolved reference stays as literal
                // text and is usually truthy.
                var resolved = ResolveReferences(step.When, runInputs.AsDictionary(), stepOutputs);
                if (!EvaluateConditionLoose(resolved))
                {
                    yield return new WorkflowStepSkippedEvent(step.Id, path + "." + step.Id, "when=" + step.When);
                    continue;
                }
            }

            // The pass counter restarts for every step, so the loop cap applies to each step
            // separately.
            var iteration = 0;
            do
            {
                // With MaxLoopIterations = 3, the fourth pass emits a failed completion and aborts
                // the run; a limit of 0 aborts on the very first pass.
                if (++iteration > _options.MaxLoopIterations)
                {
                    yield return new WorkflowStepCompletedEvent(step.Id, path + "." + step.Id, null, false,
                        $"Aborted after {_options.MaxLoopIterations} loop iterations.");
                    aborted = "failed";
                    break;
                }

                var stepPath = path + "." + step.Id;
                // Emitted on every pass, so a looping step produces repeated started/completed
                // pairs under the same stepPath.
                yield return new WorkflowStepStartedEvent(step.Id, stepPath, step.Kind, step.AgentSlug, step.SubWorkflowSlug, step.GateLabel, step.Phase, step.ViewMode, step.Risk, step.Effect, step.Requires);

                // Drain pending guidance for agent steps. A
                // WorkflowGuidanceAppliedEvent is emitted when at least one
                // note lined up; the notes are folded into the agent prompt
                // as an "Operator guidance" appendix so the model sees them.
                IReadOnlyList<WorkflowGuidanceNote> guidanceNotes = Array.Empty<WorkflowGuidanceNote>();
                // Guidance is drained only for agent steps and once per pass, so notes queued
                // during a pass are applied on the next one.
                if (step.Kind == WorkflowStepKind.Agent && _options.GuidanceProvider is not null)
                {
                    guidanceNotes = await _options.GuidanceProvider
                        .ConsumePendingAsync(step.Id, stepPath, ct)
                        .ConfigureAwait(false);
                    if (guidanceNotes.Count > 0)
                    {
                        yield return new WorkflowGuidanceAppliedEvent(step.Id, stepPath, guidanceNotes);
                    }
                }

                // Defaults to a successful step with no output; only the agent and sub-workflow
                // branches change these values.
                string? lastOutput = null;
                string? stepError = null;
                var stepOk = true;

                switch (step.Kind)
                {
                    case WorkflowStepKind.Agent:
                        var agentResult = new AgentStepResult();
                        // Agent events are forwarded as they arrive, and the outcome is read from
                        // agentResult only after the stream is exhausted.
                        await foreach (var ev in RunAgentStepAsync(step, stepPath, runInputs.AsDictionary(), stepOutputs, guidanceNotes, agentResult, ct)
                            .WithCancellation(ct).ConfigureAwait(false))
                        {
                            yield return ev;
                        }
                        if (agentResult.Error is not null)
                        {
                            stepOk = false;
                            stepError = agentResult.Error.Message;
                        }
                        else
                        {
                            lastOutput = agentResult.Output;
                        }
                        break;

                    case WorkflowStepKind.Gate:
                        lastOutput = "(gate)";
                        break;

                    // Cancellation is rethrown so it ends the whole run; any other exception marks
                    // this step as failed with its message.
                    case WorkflowStepKind.SubWorkflow:
                        try
                        {
                            lastOutput = await RunSubWorkflowStepAsync(step, runInputs.AsDictionary(), stepOutputs, stepPath, ct)
                                .ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            throw;
                        }
                        catch (Exception ex)
                        {
                            stepOk = false;
                            stepError = ex.Message;
                        }
                        break;
                }

                // Gate steps never reach the generic completion below: they emit their own events
                // and always leave this pass through break or continue.
                if (step.Kind == WorkflowStepKind.Gate)
                {
                    // A missing label falls back to "Approve?", and references in the label are
                    // resolved first.
                    var label = ResolveReferences(step.GateLabel ?? "Approve?", runInputs.AsDictionary(), stepOutputs);
                    var request = NewGateRequest(step.Id, stepPath, label, step.Risk, step.Effect);
                    yield return request;
                    var answer = await WaitForGateAsync(request, ct).ConfigureAwait(false);
                    // A broker failure ends the step with a failed completion and aborts the run.
                    if (answer.Error is not null)
                    {
                        yield return new WorkflowStepCompletedEvent(step.Id, stepPath, null, false, answer.Error);
                        aborted = "failed";
                        break;
                    }
                    yield return new WorkflowGateAnsweredEvent(step.Id, stepPath, request.CorrelationId, answer.Approved, answer.Note);
                    var verdict = answer.Approved ? "approved" : "declined";
                    yield return new WorkflowStepCompletedEvent(step.Id, stepPath, verdict, true, null);
                    // The verdict becomes the step output, so a later condition such as
                    // "{{steps.gate.output}} == declined" can branch on it.
                    stepOutputs[step.Id] = verdict;
                    // A decline with any OnDeny value other than Halt lets the run continue to the
                    // next step, with "declined" recorded as the output.
                    if (!answer.Approved && step.OnDeny == WorkflowGateOnDeny.Halt)
                    {
                        aborted = "declined";
                        break;
                    }
                    // With a loop prompt configured, approval runs the gate again.
                    if (!string.IsNullOrEmpty(step.LoopUntilGate) && answer.Approved) continue;
                    break;
                }

                yield return new WorkflowStepCompletedEvent(step.Id, stepPath, lastOutput, stepOk, stepError);
                // A failed step, or one with null output, leaves stepOutputs unchanged, so any
                // earlier value for that id is kept.
                if (stepOk && lastOutput is not null) stepOutputs[step.Id] = lastOutput;

                if (!stepOk)
                {
                    aborted = "failed";
                    break;
                }

                // Without a loop prompt the step runs exactly once.
                if (string.IsNullOrEmpty(step.LoopUntilGate))
                {
                    break;
                }

                // The loop question is a separate gate with ".loop" appended to the id and path;
                // for example, step "fix" asks as "fix.loop". Its answer is not stored in
                // stepOutputs.
                var loopStepId = step.Id + ".loop";
                var loopLabel = ResolveReferences(step.LoopUntilGate!, runInputs.AsDictionary(), stepOutputs);
                var loopRequest = NewGateRequest(loopStepId, stepPath + ".loop", loopLabel, step.Risk, step.Effect);
                yield return loopRequest;
                var loopAnswer = await WaitForGateAsync(loopRequest, ct).ConfigureAwait(false);
                if (loopAnswer.Error is not null)
                {
                    yield return new WorkflowStepCompletedEvent(loopStepId, stepPath + ".loop", null, false, loopAnswer.Error);
                    aborted = "failed";
                    break;
                }
                yield return new WorkflowGateAnsweredEvent(loopStepId, stepPath + ".loop", loopRequest.CorrelationId, loopAnswer.Approved, loopAnswer.Note);
                // Completes the loop gate with "loop" when approved and "done" when declined.
                yield return new WorkflowStepCompletedEvent(loopStepId, stepPath + ".loop", loopAnswer.Approved ? "loop" : "done", true, null);
                // loop yes = run body again, loop no = done
                if (loopAnswer.Approved) continue;
                break;
            } while (true);

            // Only these two statuses stop the remaining steps; a skipped or successful step keeps
            // the status at "ok".
            if (aborted is "failed" or "declined") break;
        }

        // Reached after the last step or an abort; a cancellation exception skips this event.
        yield return new WorkflowFinishedEvent(
            spec.Slug,
            path,
            aborted);
    }

    /// <summary>
    /// A mutable carrier filled in by RunAgentStepAsync: Output starts empty and Error is set on
    /// any non-cancellation failure.
    /// </summary>
    private sealed class AgentStepResult
    {
        public string Output { get; set; } = string.Empty;
        public Exception? Error { get; set; }
    }

    /// <summary>
    /// Streams one agent run as workflow events while collecting its text output into the caller's
    /// AgentStepResult.
    /// </summary>
    private async IAsyncEnumerable<WorkflowRuntimeEvent> RunAgentStepAsync(
        WorkflowStepSpec step,
        string stepPath,
        IReadOnlyDictionary<string, string> inputs,
        IReadOnlyDictionary<string, string> stepOutputs,
        IReadOnlyList<WorkflowGuidanceNote> guidanceNotes,
        AgentStepResult result,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        Memory.Agents.AgentSpec agent;
        string prompt;
        Dictionary<string, string> stepInputs;
        try
        {
            // Setup failures, such as a missing slug, an unknown agent or a duplicate input key,
            // are caught below and recorded in result.Error, and the stream then ends without
            // emitting events.
            ArgumentException.ThrowIfNullOrWhiteSpace(step.AgentSlug);
            if (!TryResolveAgent(step.AgentSlug!, out agent))
            {
                throw new InvalidOperationException(
                    $"Agent '{step.AgentSlug}' not found in {_pack.Root.AgentsDir}.");
            }

            prompt = ResolveReferences(step.Prompt ?? string.Empty, inputs, stepOutputs);
            // Stream discipline: ask the agent to narrate before each tool call so the
            // user has context for what is about to happen. The preamble is prepended
            // (not appended) so its constraint frames everything that follows.
            prompt = NarrationPreamble + "\n\n" + prompt;
            if (guidanceNotes.Count > 0)
            {
                // Operator guidance was queued before this step started. We
                // fold it into the prompt as an appendix block so the agent
                // absorbs it without us having to touch its instructions or
                // fight with the system prompt.
                var appendix = string.Join('\n', guidanceNotes.Select(static note => "- " + note.Note));
                prompt = prompt + "\n\nOperator guidance received before this step:\n" + appendix;
            }
            // Step input values are resolved against the same run inputs and outputs; ToDictionary
            // throws on keys that differ only in case, and that exception is captured as a setup
            // failure.
            stepInputs = step.Inputs
                .ToDictionary(
                    kv => kv.Key,
                    kv => ResolveReferences(kv.Value, inputs, stepOutputs),
                    StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            result.Error = ex;
            yield break;
        }

        // Register a user-message channel for this step. The host (Gui.Wire) calls
        // Register up front and Unregister in its finally, but we mirror the
        // router's contract here in case anything else routes through the runner.
        ChannelReader<string>? userChannel = null;
        var userMessageRouter = _options.UserMessageRouter;
        // If Register fails, the failure is logged and the agent runs with a null channel.
        if (userMessageRouter is not null)
        {
            try
            {
                userChannel = userMessageRouter.Register(step.Id, stepPath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "User-message router Register failed for step {StepId}; continuing without steering channel.", step.Id);
                userChannel = null;
            }
        }

        var lastText = new StringBuilder();
        var lastServiceText = new StringBuilder();
        IAsyncEnumerator<CodeAgentRuntimeEvent>? enumerator = null;
        try
        {
            // Synchronous failures from starting the invocation are recorded as the step error,
            // while cancellation propagates to the caller.
            enumerator = _options.AgentInvoker
                .InvokeAsync(agent, prompt, stepInputs, userChannel, ct)
                .GetAsyncEnumerator(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            result.Error = ex;
        }

        if (enumerator is not null)
        {
            // Iterates by hand because C# cannot yield inside a try block that has a catch clause,
            // so each MoveNextAsync is wrapped alone.
            while (true)
            {
                bool moved;
                CodeAgentRuntimeEvent? current;
                try
                {
                    moved = await enumerator.MoveNextAsync().ConfigureAwait(false);
                    current = moved ? enumerator.Current : null;
                }
                catch (OperationCanceledException)
                {
                    // On cancellation the enumerator is disposed and the channel unregistered
                    // here, since the normal cleanup below is skipped by the rethrow.
                    await enumerator.DisposeAsync().ConfigureAwait(false);
                    if (userMessageRouter is not null)
                    {
                        try { userMessageRouter.Unregister(step.Id); } catch { }
                    }
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other error stops the stream; the enumerator is still disposed below,
                    // and no output is stored.
                    result.Error = ex;
                    break;
                }

                if (!moved) break;

                switch (current)
                {
                    // Non-blank text chunks are trimmed and joined with newlines; whitespace-only
                    // chunks are not collected.
                    case CodeAgentTextEvent text when !string.IsNullOrWhiteSpace(text.Text):
                        if (lastText.Length > 0) lastText.AppendLine();
                        lastText.Append(text.Text.Trim());
                        break;
                    case CodeAgentServiceEvent svc when !string.IsNullOrWhiteSpace(svc.Text):
                        if (lastServiceText.Length > 0) lastServiceText.AppendLine();
                        lastServiceText.Append(svc.Text.Trim());
                        break;
                }

                // Every agent event is forwarded, including blank and uncollected ones.
                yield return new WorkflowAgentEvent(step.Id, stepPath, current);
            }

            await enumerator.DisposeAsync().ConfigureAwait(false);
        }

        if (userMessageRouter is not null)
        {
            // Errors from Unregister are swallowed so they cannot turn a finished step into a
            // failure.
            try { userMessageRouter.Unregister(step.Id); } catch { }
        }

        if (result.Error is null)
        {
            var output = lastText.ToString().Trim();
            // Agent text takes precedence, and service text is used only when no agent text was
            // collected.
            if (output.Length == 0) output = lastServiceText.ToString().Trim();
            // Output is capped at 24000 characters; for example, a 30000-character reply keeps its
            // first 24000 characters and gains a "...(truncated)" marker.
            result.Output = output.Length > 24000 ? output[..24000] + "\n\n...(truncated)" : output;
        }
    }

    /// <summary>
    /// Resolves the step inputs and returns whatever SubInvoker produces as the step output;
    /// exceptions propagate to RunAsync, which records them as a step failure.
    /// </summary>
    private async Task<string> RunSubWorkflowStepAsync(
        WorkflowStepSpec step,
        IReadOnlyDictionary<string, string> inputs,
        IReadOnlyDictionary<string, string> stepOutputs,
        string parentPath,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(step.SubWorkflowSlug);
        var resolved = step.Inputs.ToDictionary(
            kv => kv.Key,
            kv => ResolveReferences(kv.Value, inputs, stepOutputs),
            StringComparer.OrdinalIgnoreCase);
        return await _options.SubInvoker.InvokeAsync(step.SubWorkflowSlug!, resolved, parentPath, ct).ConfigureAwait(false);
    }

    private const string NarrationPreamble =
        "Before each tool call, write a single short sentence explaining what you are about to do and why. " +
        "This sentence appears in the user's live transcript — keep it terse and concrete. " +
        "If you call several tools in sequence, narrate each one. The user can stop or steer you at any time, " +
        "so make your intent visible before you act.";

    /// <summary>
    /// Builds a fresh registry and reloads every agent on each call, so lookups reflect the current
    /// agents directory.
    /// </summary>
    private bool TryResolveAgent(string agentSlug, out Memory.Agents.AgentSpec agent)
    {
        var registry = new Memory.Agents.WorkspaceAgentRegistry(_pack);
        var all = registry.LoadAll();
        return all.TryGetValue(agentSlug, out agent!);
    }

    private static WorkflowGateRequestedEvent NewGateRequest(
        string id,
        string path,
        string label,
        string? risk,
        string? effect)
    {
        // A new 32-hex-digit ("N" format) id for each prompt, echoed in WorkflowGateAnsweredEvent
        // to pair the answer with its request.
        var correlationId = Guid.NewGuid().ToString("N");
        return new WorkflowGateRequestedEvent(id, path, label, correlationId, risk, effect);
    }

    /// <summary>
    /// Blocks the runner until the host's <see cref="IWorkflowGateBroker"/>
    /// delivers an answer. Cancellation of the run's token propagates so a
    /// teardown unwinds cleanly.
    /// </summary>
    private async Task<(bool Approved, string? Note, string? Error)> WaitForGateAsync(
        WorkflowGateRequestedEvent request,
        CancellationToken ct)
    {
        try
        {
            var answer = await _options.GateBroker.WaitForAnswerAsync(request, ct).ConfigureAwait(false);
            return (answer.Approved, answer.Note, null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return (false, null, "Gate cancelled before answer.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (false, null, ex.Message);
        }
    }

    /// <summary>
    /// Substitutes known references and leaves unknown ones as literal text, then passes the result
    /// through the pack environment as a final resolution pass.
    /// </summary>
    public string ResolveReferences(
        string content,
        IReadOnlyDictionary<string, string> inputs,
        IReadOnlyDictionary<string, string> stepOutputs)
    {
        // Null becomes an empty string, and an empty string is returned unchanged.
        if (string.IsNullOrEmpty(content)) return content ?? string.Empty;
        var output = VariablePattern.Replace(content, match =>
        {
            var expr = match.Groups["expr"].Value.Trim();
            // The prefixes are case-sensitive, so "Inputs.x" is left literal even though step-id
            // lookup ignores case.
            if (expr.StartsWith("inputs.", StringComparison.Ordinal))
            {
                var name = expr["inputs.".Length..].Trim();
                // An unknown input name keeps the original placeholder text, braces included.
                return inputs.TryGetValue(name, out var value) ? value : match.Value;
            }
            if (expr.StartsWith("steps.", StringComparison.Ordinal))
            {
                var rest = expr["steps.".Length..];
                var dot = rest.IndexOf('.');
                // The id is the text up to the first dot: "steps.plan" and "steps.plan.output"
                // both yield plan's output, while "steps.plan.summary" stays literal.
                var stepId = dot < 0 ? rest : rest[..dot];
                if (stepOutputs.TryGetValue(stepId, out var value))
                {
                    if (dot < 0) return value;
                    var field = rest[(dot + 1)..].Trim();
                    return field == "output" ? value : match.Value;
                }
                return match.Value;
            }
            return match.Value;
        });
        return _pack.Environment.Resolve(output);
    }

    /// <summary>
    /// Loose condition evaluation: support "X == Y", "X != Y", and "X" truthy.
    /// Comparisons ignore case and surrounding quotes; "false|no|0|off" are falsy.
    /// </summary>
    internal static bool EvaluateConditionLoose(string expr)
    {
        // An empty condition counts as true, so the step runs.
        if (string.IsNullOrWhiteSpace(expr)) return true;
        var trimmed = expr.Trim();
        // "==" is checked before "!=", and an operator at index 0 is ignored, so "==x" falls
        // through to the truthy check.
        var eqIdx = trimmed.IndexOf("==", StringComparison.Ordinal);
        if (eqIdx > 0)
        {
            // Quotes are trimmed from both ends, so "'Approved' == approved" evaluates to true.
            var left = trimmed[..eqIdx].Trim().Trim('\'', '"');
            var right = trimmed[(eqIdx + 2)..].Trim().Trim('\'', '"');
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
        var neqIdx = trimmed.IndexOf("!=", StringComparison.Ordinal);
        if (neqIdx > 0)
        {
            var left = trimmed[..neqIdx].Trim().Trim('\'', '"');
            var right = trimmed[(neqIdx + 2)..].Trim().Trim('\'', '"');
            return !string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
        var lower = trimmed.ToLowerInvariant();
        // Any other text, including an unresolved placeholder, is truthy.
        if (lower is "false" or "0" or "no" or "off") return false;
        return true;
    }
}
