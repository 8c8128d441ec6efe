namespace Dramenex.CodeAgent.Memory.Workflows;

/// <summary>
/// The user's answer to a workflow gate. <paramref name="Note"/> is optional guidance
/// (notably when rejecting).
/// </summary>
public sealed record WorkflowGateAnswer(bool Approved, string? Note = null);
