using System.Collections.Generic;

namespace Dramenex.CodeAgent.Memory.Workflows
{
    /// <summary>
    /// <para>
    /// Per-step record emitted by <see cref="WorkflowRunner"/> as the run progresses. Unlike
    /// <see cref="WorkflowEvent"/> (the parse-time declaration of step kinds), these events
    /// fire post-substitution against the run-scoped context — every string has values for
    /// <c>${sess:*}</c> / <c>${proj:*}</c> / <c>${wf:*}</c> already resolved. Hosts subscribe
    /// alongside <see cref="WorkflowRunner"/>'s existing <c>OnStepStream</c> field to render
    /// the timeline panel.
    /// </para>
    /// <para>
    /// The pattern matches the existing <c>Dramenex.Contracts.Wire</c> per-step event family used
    /// by the agent loop and the unified
    /// session-lifecycle contract — keeping the runner's observable surface aligned with the
    /// per-turn family lets the TUI card adapters render workflow steps without
    /// a separate widget family.
    /// </para>
    /// </summary>
    public abstract record WorkflowRuntimeEvent(
        string StepId,
        string StepPath);

    /// <summary>
    /// <para>
    /// Emitted immediately before a step's execution. Carries the kind (action / condition /
    /// loop_until / parallel / agent / sub_workflow), the resolved step id and path under
    /// the workflow tree (with <c>/phase[idx]/...</c> + <c>[loop=N]</c> context baked in), and
    /// the post-substitution agent / sub-workflow / label / view-mode fields for concrete step
    /// kinds. The host renders this from the timeline panel: one row per step, with a
    /// <c>Running</c> chip until the matching <see cref="WorkflowStepCompletedEvent"/> lands.
    /// </para>
    /// <para>
    /// Hosts can also use the <c>Kind</c> / <c>AgentSlug</c> / <c>ViewMode</c> combination to
    /// pick which card adapter (text / diff / spinner / progress) should subscribe to the
    /// per-step <c>OnStepStream</c> for the running step.
    /// </para>
    /// </summary>
    /// <param name="StepId">Resolved step id (post-substitution). Matches <c>WorkflowStep.Id</c>.</param>
    /// <param name="StepPath">Path under the workflow tree (e.g. <c>/steps[0]</c>, <c>/phase[plan]/steps[2]/loop=1</c>).</param>
    /// <param name="Kind">Step kind discriminator.</param>
    /// <param name="AgentSlug">Agent slug for <see cref="WorkflowStepKind.Agent"/> or <see cref="WorkflowStepKind.Action"/>; <see langword="null"/> otherwise.</param>
    /// <param name="SubWorkflowSlug">Sub-workflow slug for <see cref="WorkflowStepKind.SubWorkflow"/>; <see langword="null"/> otherwise.</param>
    /// <param name="Label">Post-substitution work-order label.</param>
    /// <param name="Phase">Owning phase alias, or <see langword="null"/>.</param>
    /// <param name="ViewMode">Resolved <see cref="Dramenex.CodeAgent.Agents.Abstractions.AgentViewModes"/> string.</param>
    /// <param name="Risk">Risk classification (read-only / mutating / external / secret-touching), or <see langword="null"/> if omitted.</param>
    /// <param name="Effect">Free-form summary of what the step does, or <see langword="null"/> if omitted.</param>
    /// <param name="Requires">Capability tokens the step declares, possibly empty.</param>
    public sealed record WorkflowStepStartedEvent(
        string StepId,
        string StepPath,
        WorkflowStepKind Kind,
        string? AgentSlug,
        string?
 SubWorkflowSlug,
        string Label,
        string? Phase,
        string ViewMode,
        string? Risk,
        string?
 Effect,
        IReadOnlyList<string> Requires) : WorkflowRuntimeEvent(
        StepId,
        StepPath);

    /// <summary>
    /// <para>
    /// Emitted immediately after a step's execution finishes (success, non-fatal failure, or
    /// the runner's classified exception path). Mirrors what the existing per-step
    /// <c>OnStepStream</c> emission already surfaces at the state-store / signal-bus layer;
    /// the timeline panel pairs Started→Completed pairs into one row that flips its status
    /// dot from blue (running) to green (success) / red (non-success).
    /// </para>
    /// <para>
    /// <paramref name="Output"/> is the captured stdout-style summary the runner writes to
    /// the per-step context block, post-<c>shape</c> (preferred_*_chars) truncation. The
    /// host pre-captures this into the per-step output map; emitting it on the event
    /// lets the card adapters render historical results without re-walking workflow context.
    /// </para>
    /// </summary>
    /// <param name="StepId">Resolved step id matching the corresponding Started event.</param>
    /// <param name="StepPath">Path under the workflow tree matching the Started event.</param>
    /// <param name="Output">Captured output, post-shape truncation. May be empty.</param>
    /// <param name="Success"><see langword="true"/> on happy-path completion; <see langword="false"/> on any classified failure.</param>
    /// <param name="Error">Failure reason, or <see langword="null"/> on success.</param>
    public sealed record WorkflowStepCompletedEvent(
        string StepId,
        string StepPath,
        string Output,
        bool Success,
        string? Error) : WorkflowRuntimeEvent(
        StepId,
        StepPath);

    /// <summary>
    /// <para>
    /// Emitted when a step is skipped without running. Currently fired by
    /// <c>NextPhaseWhen</c> phase guards (the only pre-step skip in <see cref="WorkflowRunner"/>).
    /// Hosts pair this with the most recent <see cref="WorkflowStepStartedEvent"/> carrying the
    /// same <see cref="WorkflowRuntimeEvent.StepId"/> to mark the row in the timeline
    /// panel as <c>Skipped</c> rather than <c>Completed/Failed</c>.
    /// </para>
    /// </summary>
    /// <param name="StepId">Resolved step id (post-substitution) — matches a prior <see cref="WorkflowStepStartedEvent"/> if the host wants Started→Skipped pairing, or stands alone if the runner couldn't substitute.</param>
    /// <param name="StepPath">Path under the workflow tree.</param>
    /// <param name="Reason">Human-readable explanation. The phase-guard path emits <c>NextPhaseWhen evaluated to id=&lt;actual&gt;; expected id=&lt;expected&gt;</c>.</param>
    public sealed record WorkflowStepSkippedEvent(
        string StepId,
        string StepPath,
        string Reason) : WorkflowRuntimeEvent(
        StepId,
        StepPath);
}
