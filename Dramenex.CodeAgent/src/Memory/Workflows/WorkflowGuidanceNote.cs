namespace Dramenex.CodeAgent.Memory.Workflows;

/// <summary>
/// A single piece of guidance for a workflow. <paramref name="CreatedAt"/> is available for
/// ordering by recency.
/// </summary>
public sealed record WorkflowGuidanceNote(string Note, long CreatedAt);
