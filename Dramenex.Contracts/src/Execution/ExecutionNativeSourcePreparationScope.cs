/*
 * Bundles the identifiers, digests, toolchain details and timeout for one execution attempt into
 * an immutable record whose equality compares every value.
 */
namespace Dramenex.Contracts.Execution;

public sealed record ExecutionNativeSourcePreparationScope(
    string AccountId,
    string RunId,
    string NodeId,
    string AttemptId,
    int AttemptNumber,
    string ProjectId,
    string WorkspaceId,
    string TargetId,
    string MachineId,
    string ExecutionEnvironmentId,
    string PrincipalId,
    string DefinitionId,
    string InstanceId,
    string VersionId,
    string SourceContentHash,
    long WriterFencingToken,
    string OriginalExecutionOwner,
    string OperationKey,
    string DeclaredWorkspaceRoot,
    string RepositoryId,
    string CommitSha,
    string ToolchainId,
    string ToolchainVersion,
    string LogicalExecutable,
    string WorkingDirectoryRelative,
    int TimeoutMs,
    string InvocationDigest,
    string PermissionsDigest)
{
    /// <summary>
    /// Absent from the positional constructor, so only an object initializer or with-expression
    /// sets it; otherwise it stays null, yet still counts in equality.
    /// </summary>
    public string TargetOperatingSystem { get; init; }

    /// <summary>
    /// Same rule as the operating system property.
    /// </summary>
    public string TargetIsolationProfile { get; init; }
}
