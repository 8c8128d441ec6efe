using Dramenex.CodeAgent.Runtime;

namespace Dramenex.CodeAgent.Memory.Workflows;

/// <summary>A <c>@gate</c> is requesting user approval before its effect.</summary>
public sealed record WorkflowGateRequestedEvent(
    string GateId, string StepPath, string Label, string CorrelationId,
    string Risk, string Effect) : WorkflowRuntimeEvent(GateId, StepPath);

/// <summary>A requested gate was answered (approved or denied).</summary>
public sealed record WorkflowGateAnsweredEvent(
    string GateId, string StepPath, string CorrelationId, bool Approved,
    string? Note) : WorkflowRuntimeEvent(GateId, StepPath);

/// <summary>Guidance notes attached to <paramref name="StepPath"/> were applied.</summary>
public sealed record WorkflowGuidanceAppliedEvent(
    string StepId, string StepPath,
    IReadOnlyList<WorkflowGuidanceNote> Notes) : WorkflowRuntimeEvent(StepId, StepPath);

/// <summary>The workflow finished with the given <paramref name="Outcome"/>.</summary>
public sealed record WorkflowFinishedEvent(
    string StepId, string StepPath, string Outcome) : WorkflowRuntimeEvent(StepId, StepPath);

/// <summary>The workflow run failed with the given <paramref name="Diagnostic"/>.</summary>
public sealed record WorkflowRunFailedEvent(
    string StepId, string StepPath, string Diagnostic) : WorkflowRuntimeEvent(StepId, StepPath);

/// <summary>A nested runtime event from the workflow's agent execution.</summary>
public sealed record WorkflowAgentEvent(
    string StepId, string StepPath, CodeAgentRuntimeEvent Event) : WorkflowRuntimeEvent(StepId, StepPath);

/// <summary>The workflow received a new user message.</summary>
public sealed record WorkflowUserMessageReceivedEvent(
    string StepId, string StepPath, string Text, DateTimeOffset At)
    : WorkflowRuntimeEvent(StepId, StepPath);
