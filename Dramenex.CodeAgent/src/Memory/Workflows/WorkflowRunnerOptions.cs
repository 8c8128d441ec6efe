namespace Dramenex.CodeAgent.Memory.Workflows
{
    /// <summary>
    /// <para>
    /// Runtime dependencies and execution controls for <see cref="WorkflowRunner"/>. Host-side
    /// invokers and gate broker are opt-in because their concrete definitions live in runtime
    /// packages (Grok/GitHub providers, shell adapters, dialog/UX) rather than in
    /// Dramenex.CodeAgent, and Dramenex.CodeAgent does not depend on those packages.
    /// </para>
    /// <para>
    /// Minimal wiring is one line: <c>new WorkflowRunnerOptions(AgentInvoker: ..., SubInvoker: null, GateBroker: null)</c>. Sub-
    /// workflow steps, approval gates, and user-input steps only become available when their
    /// respective invokers/broker are wired. Steps that need an unwired invoker fail with a
    /// clean <c>Error</c> on the corresponding <see cref="WorkflowResult"/> and emit a
    /// <see cref="WorkflowStepStartedEvent"/> + <see cref="WorkflowStepCompletedEvent"/> for
    /// the timeline.
    /// </para>
    /// </summary>
    /// <param name="AgentInvoker">Invokes a declared agent by <c>agent_slug</c>. Required for any non-trivial workflow. Hosts pipe the workflow's effective model (planner / coder / etc.) into <c>ModelHint</c>; if absent, the agent's own declared <c>model</c> frontmatter wins.</param>
    /// <param name="SubInvoker">Invokes a declared workflow by <c>sub_workflow_slug</c>. The host calls back into <see cref="WorkflowRunner"/> with its own runner instance for the sub-run.</param>
    /// <param name="GateBroker">Emits approval requests and blocks until each is answered. A separate instance per sub-run keeps the timeline channels independent.</param>
    /// <param name="MaxLoopIterations">Hard cap on <c>loop_until</c> body iterations across the run.</param>
    /// <param name="GuidanceProvider">Optional host-side bridge to the per-project "ask before changing X" workflow guidance store. When wired, the runner consults it at step boundaries via a synthetic guidance gate. Defaults to null (no guidance gating).</param>
    /// <param name="UserMessageRouter">Optional host-side bridge to a per-peer inbound queue. When wired, every <c>WorkflowUserInputStep</c> consults the router first — if a guidance message arrived for the peer (from any transport), it short-circuits the modal: the router consumes the message and the runner records the result output_key + event without rendering a gate, so a remote operator answering picks up on the next dispatched step rather than waiting for a local UX answer. Defaults to null (gate behavior unchanged).</param>
    public sealed record WorkflowRunnerOptions(
        IWorkflowAgentInvoker AgentInvoker,
        IWorkflowSubInvoker? SubInvoker,
        IWorkflowGateBroker? GateBroker,
        int MaxLoopIterations = 8,
        IWorkflowGuidanceProvider? GuidanceProvider = null,
        IWorkflowUserMessageRouter? UserMessageRouter = null);
}
