namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Action is any string; omitted timing fields stay null, Released stays true.
/// </summary>
/// <summary>
/// Where a finished attempt goes: Kind is success-port, failure-port, cancel-port, timeout-port or
/// unhandled-policy; Handled is true when a connected port takes it; Policy is abort or continue
/// for unhandled-policy.
/// </summary>
public sealed record WorkflowFailureRouting(string Kind, bool Handled, string? Policy = null, string? Port = null);

public sealed record RetryDecision(
    string Action,
    int AttemptNumber,
    string Reason,
    WorkflowFailureRouting? Routing = null,
    long? DelayMs = null,
    long? DueAt = null,
    long? DeadlineAt = null,
    int? FailedAttemptNumber = null,
    bool Released = true);
