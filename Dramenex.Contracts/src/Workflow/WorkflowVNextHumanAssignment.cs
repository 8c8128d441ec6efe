using System.Runtime.CompilerServices;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Concrete assignee.
/// </summary>
public sealed record WorkflowVNextHumanAssignment(
    string? UserId,
    string? RoleId,
    string? AppId,
    long? AssignedAt
);
