namespace Dramenex.Auth;

/// <summary>
/// Request to issue a workflow-run result consumer execution capability.
/// </summary>
public sealed record WorkflowRunResultConsumerCapabilityIssueRequest(
    string ConsumerExecutionId,
    string ResultOperationIntentId,
    string? ProducerAttemptId = null,
    string? ReferenceId = null);
