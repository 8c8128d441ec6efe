/*
 * Two immutable records describe when a workflow wait falls due and log audit events about waits.
 */
namespace Dramenex.Contracts.Workflow;

public sealed record WorkflowVNextWaitDue(
    long DueAt,
    long DelayMs,
    string Timezone,
    string Clock,
    string WaitKind);

/// <summary>
/// Detail is optional and stays null unless passed.
/// </summary>
public sealed record WorkflowVNextWaitAudit(
    long At,
    string Kind,
    string WaitId,
    int FenceGeneration,
    string? Detail = null);
