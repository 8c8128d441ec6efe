namespace Dramenex.CodeAgent.Memory.Workflows;

/// <summary>
/// One top-level output of a workflow. <paramref name="Source"/> is the raw source line.
/// </summary>
public sealed record WorkflowOutputSpec(string Name, string Type, string? Description, string? Source);
