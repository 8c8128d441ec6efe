namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Immutable deterministic declaration of downstream operations against decoded execution results.
/// </summary>
public sealed class WorkflowNativeExecutionResultOperationIntent
{
    /// <summary>
    /// Only the parser constructs this type. It passes a read-only wrapper over a copied array, so
    /// callers cannot change the declared operations.
    /// </summary>
    internal WorkflowNativeExecutionResultOperationIntent(
        IReadOnlyList<WorkflowNativeExecutionResultOperationIntentEntry> operations)
    {
        Operations = operations;
    }

    /// <summary>Canonical contract identifier serialized in requests and diagnostics.</summary>
    public string Contract => WorkflowNativeExecutionResultOperationIntentParser.Contract;

    /// <summary>Accepted operation-intent document revision.</summary>
    public int ContractVersion => WorkflowNativeExecutionResultOperationIntentParser.ContractVersion;

    /// <summary>Declared operations in document order.</summary>
    public IReadOnlyList<WorkflowNativeExecutionResultOperationIntentEntry> Operations { get; }
}
