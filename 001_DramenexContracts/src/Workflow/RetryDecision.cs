namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Action is any string; omitted timing fields stay null, Released stays true.
/// </summary>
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
