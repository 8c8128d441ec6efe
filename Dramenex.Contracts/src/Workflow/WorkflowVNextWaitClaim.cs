/*
 * Carries the outcome of a claim on a wait: whether it was admitted, why, and the affected wait
 * record.
 */
namespace Dramenex.Contracts.Workflow;

public sealed record WorkflowVNextWaitClaim(
    bool Admitted,
    string Reason,
    WorkflowVNextWaitRecord Wait,
    bool DuplicateWake = false,
    long? PreservedDueAt = null);
