/*
 * Immutable positional record pairing three status flags and an optional reason with a task
 * record.
 */
namespace Dramenex.Contracts.Workflow;

public sealed record WorkflowVNextHumanTaskResponse(
    bool Ok,
    bool Reused,
    bool Resumed,
    string? Reason,
    WorkflowVNextHumanTaskRecord Task);
