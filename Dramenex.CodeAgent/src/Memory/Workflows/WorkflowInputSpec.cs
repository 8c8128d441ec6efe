namespace Dramenex.CodeAgent.Memory.Workflows;

/// <summary>
/// One input declaration of a workflow. <paramref name="Default"/> is passed through as raw text.
/// </summary>
public sealed record WorkflowInputSpec(string Name, string Type, bool Required, string? Description, string? Default);
