namespace Dramenex.CodeAgent.Memory.Workflows;

/// <summary>
/// Parsed, immutable view of a workflow definition. <paramref name="Slug"/> is the workflow's lookup key.
/// </summary>
public sealed record WorkflowSpec(
    string Slug,
    string Name,
    string Description,
    IReadOnlyDictionary<string, WorkflowInputSpec> Inputs,
    IReadOnlyDictionary<string, WorkflowOutputSpec> Outputs,
    IReadOnlyList<WorkflowStepSpec> Steps);
