/*
 * Immutable positional record that groups the account, run, attempt, workspace and definition
 * identifiers with a writer fencing token, digests and the allowed native operation names.
 */
namespace Dramenex.Code.Server;
using System.Collections.Generic;
/// <summary>
/// Synthesized record equality compares AllowedNativeOperations by set reference, so two instances
/// with equal-content sets are unequal.
/// </summary>
internal sealed record ExecutionNativePublishedPermissionEvidence(
    string AccountId,
    string RunId,
    string AttemptId,
    int AttemptNumber,
    string ProjectId,
    string WorkspaceId,
    string MachineId,
    string PrincipalId,
    string DefinitionId,
    string InstanceId,
    string VersionId,
    string SourceContentHash,
    string OriginalExecutionOwner,
    string TargetId,
    string ExecutionEnvironmentId,
    long WriterFencingToken,
    string OperationKey,
    string PermissionsDigest,
    string InvocationDigest,
    IReadOnlySet<string> AllowedNativeOperations);
