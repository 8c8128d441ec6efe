namespace Dramenex.Contracts.Workflow;

/// <summary>
/// One exact downstream operation declared against a decoded execution result.
/// </summary>
public sealed record WorkflowNativeExecutionResultOperationIntentEntry(
    string IntentId,
    string Operation,
    string ConsumerNodeId,
    string? ProducerIntentId,
    string? ReferenceKind,
    string? ReferenceIntentId);
