/*
 * Immutable records for a native work plan: a source entry pinning a repository commit and tree
 * digest, and a plan document whose constructor takes the required identity, digest, toolchain,
 * fencing and sub-document fields, while optional isolation, container and limit settings are set
 * via init.
 */
namespace Dramenex.Code.Server;

using Dramenex.Contracts;
using Dramenex.Contracts.Execution;

internal sealed record ExecutionNativeWorkSourceEntry(
    string RepositoryId,
    string CommitId,
    string TreeDigest);

/// <summary>
/// Record equality compares the array members by reference, so two plans holding equal but separate
/// arrays are unequal.
/// </summary>
internal sealed record ExecutionNativeWorkPlanDocument(
    int Version,
    ExecutionWorkIdentity Identity,
    string InvocationDigest,
    string InvocationSnapshotJson,
    string EvaluatedPublicInputsDigest,
    string SourceKind,
    string SourceId,
    string SourceContentHash,
    string SourceTrust,
    string RecipeContentDigest,
    string GraphInterfaceDigest,
    string ToolchainId,
    string ToolchainDigest,
    long WriterFencingToken,
    string OriginalExecutionOwner,
    ExecutionNativeWorkPlanWorkflowDocument Workflow,
    ExecutionNativeWorkPlanProcessDocument Process,
    ExecutionWorkerResourceDemand[] ResourceDemands,
    ExecutionNativeWorkPlanWorkerRequirementsDocument WorkerRequirements,
    string[] AllowedNativeOperations,
    ExecutionNativeWorkOutputDeclaration[] Outputs,
    string[] AllowedEnvironmentNames)
{
    public string? NativeOperationId { get; init; }

    public ExecutionNativeIsolationBinding? IsolationBinding { get; init; }

    public string? ContainerImageDigest { get; init; }

    public string? ContainerRuntimeId { get; init; }

    public int? ProcessLimit { get; init; }

    public int? CpuLimitMillicores { get; init; }

    /// <summary>
    /// Unlike the nullable limits above, an unset value reads as 0.
    /// </summary>
    public long ProcessMemoryLimitBytes { get; init; }
}
