/*
 * Defines the JSON shapes for one unit of execution work, for how a consumer stage binds to a
 * producer's result, and for how a source checkout is requested and then reported back. Each
 * property has an explicit camelCase JSON name, so renaming a C# property leaves the wire format
 * unchanged, while editing a JsonPropertyName changes it. When System.Text.Json deserializes these
 * types, every required member must be present or it throws. Only PreviousAttemptId and
 * CredentialHandle are optional. The receipt nests submodule and LFS identities, and a dependency
 * binding embeds a complete work identity for its producer.
 */
using System.Text.Json.Serialization;

namespace Dramenex.Contracts;

/// <summary>
/// Every property except PreviousAttemptId is required, so code that builds this with an object
/// initializer must set all the others or it will not compile.
/// </summary>
public sealed class ExecutionWorkIdentity
{
    [JsonPropertyName("contractVersion")] public required string ContractVersion { get; set; }
    [JsonPropertyName("accountId")] public required string AccountId { get; set; }
    [JsonPropertyName("workId")] public required string WorkId { get; set; }
    [JsonPropertyName("sourceClosureDigest")] public required string SourceClosureDigest { get; set; }
    [JsonPropertyName("recipeId")] public required string RecipeId { get; set; }
    [JsonPropertyName("recipeVersion")] public required string RecipeVersion { get; set; }
    [JsonPropertyName("recipeDigest")] public required string RecipeDigest { get; set; }
    [JsonPropertyName("graphInterfaceId")] public required string GraphInterfaceId { get; set; }
    [JsonPropertyName("graphInterfaceVersion")] public required string GraphInterfaceVersion { get; set; }
    [JsonPropertyName("graphInterfaceDigest")] public required string GraphInterfaceDigest { get; set; }
    [JsonPropertyName("parameterDigest")] public required string ParameterDigest { get; set; }
    [JsonPropertyName("environmentDigest")] public required string EnvironmentDigest { get; set; }
    [JsonPropertyName("workerTargetId")] public required string WorkerTargetId { get; set; }
    [JsonPropertyName("workerMachineId")] public required string WorkerMachineId { get; set; }
    [JsonPropertyName("toolchainId")] public required string ToolchainId { get; set; }
    [JsonPropertyName("toolchainDigest")] public required string ToolchainDigest { get; set; }
    [JsonPropertyName("jobId")] public required string JobId { get; set; }
    [JsonPropertyName("stageId")] public required string StageId { get; set; }
    [JsonPropertyName("attemptId")] public required string AttemptId { get; set; }
    /// <summary>
    /// Stored as a 64-bit integer, unlike the string identifiers around it, so the JSON must carry
    /// it as a number: by default System.Text.Json rejects a quoted string for a long.
    /// </summary>
    [JsonPropertyName("attemptNumber")] public required long AttemptNumber { get; set; }
    /// <summary>
    /// Neither required nor non-nullable, so incoming JSON may leave it out and it then stays null;
    /// it is the only optional member of the identity.
    /// </summary>
    [JsonPropertyName("previousAttemptId")] public string? PreviousAttemptId { get; set; }
    [JsonPropertyName("runId")] public required string RunId { get; set; }
    [JsonPropertyName("nodeId")] public required string NodeId { get; set; }
    [JsonPropertyName("operationKey")] public required string OperationKey { get; set; }
    [JsonPropertyName("resultId")] public required string ResultId { get; set; }
}

public sealed class ExecutionDependencyBinding
{
    [JsonPropertyName("contractVersion")] public required string ContractVersion { get; set; }
    [JsonPropertyName("accountId")] public required string AccountId { get; set; }
    [JsonPropertyName("consumerWorkId")] public required string ConsumerWorkId { get; set; }
    [JsonPropertyName("consumerJobId")] public required string ConsumerJobId { get; set; }
    [JsonPropertyName("consumerStageId")] public required string ConsumerStageId { get; set; }
    [JsonPropertyName("consumerInterfaceId")] public required string ConsumerInterfaceId { get; set; }
    [JsonPropertyName("consumerInterfaceVersion")] public required string ConsumerInterfaceVersion { get; set; }
    [JsonPropertyName("consumerInterfaceDigest")] public required string ConsumerInterfaceDigest { get; set; }
    /// <summary>
    /// Embeds the producer's whole identity rather than a single key, so the producer's attempt,
    /// run, node and digest values travel inside every binding that names it.
    /// </summary>
    [JsonPropertyName("producerIdentity")] public required ExecutionWorkIdentity ProducerIdentity { get; set; }
    [JsonPropertyName("requiredProducerOutcome")] public required string RequiredProducerOutcome { get; set; }
    [JsonPropertyName("joinPolicy")] public required string JoinPolicy { get; set; }
    [JsonPropertyName("failurePolicy")] public required string FailurePolicy { get; set; }
}

public sealed class ExecutionSourceWorkspaceRequest
{
    [JsonPropertyName("contractVersion")] public required string ContractVersion { get; set; }
    [JsonPropertyName("accountId")] public required string AccountId { get; set; }
    [JsonPropertyName("workId")] public required string WorkId { get; set; }
    [JsonPropertyName("attemptId")] public required string AttemptId { get; set; }
    [JsonPropertyName("workspaceId")] public required string WorkspaceId { get; set; }
    [JsonPropertyName("repositoryId")] public required string RepositoryId { get; set; }
    [JsonPropertyName("repositoryUrl")] public required string RepositoryUrl { get; set; }
    [JsonPropertyName("commitSha")] public required string CommitSha { get; set; }
    /// <summary>
    /// The only optional member of the request; if the JSON leaves it out, it deserializes as null.
    /// </summary>
    [JsonPropertyName("credentialHandle")] public string? CredentialHandle { get; set; }
    [JsonPropertyName("submodulePolicy")] public required string SubmodulePolicy { get; set; }
    [JsonPropertyName("lfsPolicy")] public required string LfsPolicy { get; set; }
}

public sealed class ExecutionSubmoduleIdentity
{
    [JsonPropertyName("contractVersion")] public required string ContractVersion { get; set; }
    [JsonPropertyName("path")] public required string Path { get; set; }
    [JsonPropertyName("repositoryId")] public required string RepositoryId { get; set; }
    [JsonPropertyName("repositoryUrl")] public required string RepositoryUrl { get; set; }
    [JsonPropertyName("commitSha")] public required string CommitSha { get; set; }
    [JsonPropertyName("treeSha")] public required string TreeSha { get; set; }
}

public sealed class ExecutionLfsObjectIdentity
{
    [JsonPropertyName("contractVersion")] public required string ContractVersion { get; set; }
    [JsonPropertyName("path")] public required string Path { get; set; }
    [JsonPropertyName("oid")] public required string Oid { get; set; }
    /// <summary>
    /// A 64-bit size can hold objects beyond int range: a 3 GiB object is 3,221,225,472 bytes,
    /// which is more than the 2,147,483,647 an int can hold.
    /// </summary>
    [JsonPropertyName("size")] public required long Size { get; set; }
}

/// <summary>
/// Repeats the request's account, work, attempt, workspace, repository and policy fields, so a
/// receipt can be compared field by field with the request that produced it.
/// </summary>
public sealed class ExecutionSourceClosureReceipt
{
    [JsonPropertyName("contractVersion")] public required string ContractVersion { get; set; }
    [JsonPropertyName("accountId")] public required string AccountId { get; set; }
    [JsonPropertyName("workId")] public required string WorkId { get; set; }
    [JsonPropertyName("attemptId")] public required string AttemptId { get; set; }
    [JsonPropertyName("workspaceId")] public required string WorkspaceId { get; set; }
    [JsonPropertyName("repositoryId")] public required string RepositoryId { get; set; }
    [JsonPropertyName("repositoryUrl")] public required string RepositoryUrl { get; set; }
    /// <summary>
    /// The requested commit and the resolved commit are separate fields, so a reader can check
    /// whether they match instead of assuming they do.
    /// </summary>
    [JsonPropertyName("requestedCommitSha")] public required string RequestedCommitSha { get; set; }
    [JsonPropertyName("resolvedCommitSha")] public required string ResolvedCommitSha { get; set; }
    [JsonPropertyName("treeSha")] public required string TreeSha { get; set; }
    [JsonPropertyName("sourceClosureDigest")] public required string SourceClosureDigest { get; set; }
    [JsonPropertyName("submodulePolicy")] public required string SubmodulePolicy { get; set; }
    [JsonPropertyName("lfsPolicy")] public required string LfsPolicy { get; set; }
    /// <summary>
    /// Being required means the property must be present, but an empty JSON array satisfies that;
    /// when reading, System.Text.Json fills this IReadOnlyList with a List instance.
    /// </summary>
    [JsonPropertyName("submodules")] public required IReadOnlyList<ExecutionSubmoduleIdentity> Submodules { get; set; }
    [JsonPropertyName("lfsObjects")] public required IReadOnlyList<ExecutionLfsObjectIdentity> LfsObjects { get; set; }
}
