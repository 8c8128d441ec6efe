namespace Dramenex.Contracts.Workflow;

public readonly record struct WorkflowNativeExecutionReference(
    string Id,
    string Version);

public readonly record struct WorkflowNativeExecutionSourcePinReference(
    string RepositoryId,
    string CommitSha);

/// <summary>Which producer attempt a consumer may read a result from.</summary>
public enum WorkflowNativeExecutionProducerSelection
{
    LatestSucceeded,
    PinnedAttempt
}

/// <summary>What the producer's test report must show before its result may be consumed.</summary>
public enum WorkflowNativeExecutionRequiredTests
{
    None,
    Passed
}

/// <summary>
/// ContractName and CurrentContractVersion give the expected contract values, but the record does
/// not check Contract or ContractVersion against them.
/// </summary>
public sealed record WorkflowNativeExecutionResultConsumptionPolicy(
    string Contract,
    int ContractVersion,
    WorkflowNativeExecutionProducerSelection ProducerSelection,
    bool RequireSameJobAndStage,
    WorkflowNativeExecutionRequiredTests RequiredTests)
{
    public const string ContractName = "dramenex.workflow.native-execution.result-consumption-policy";
    public const int CurrentContractVersion = 1;
}
