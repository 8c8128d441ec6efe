namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Bounded result of parsing an untrusted downstream result-operation intent document.
/// </summary>
public sealed record WorkflowNativeExecutionResultOperationIntentParseResult(
    bool IsValid,
    WorkflowNativeExecutionResultOperationIntent? Intent,
    IReadOnlyList<WorkflowDiagnostic> Diagnostics);
