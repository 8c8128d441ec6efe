/*
 * Gathers, as one immutable positional record, the identifiers, digests, fencing token, arguments,
 * binding, toolchain reference, timeout, source pins and resource declarations handed around as a
 * single request value.
 */
namespace Dramenex.Code.Server;

/// <summary>
/// The compiler generates value-based equality, but the list members compare by reference, so two
/// requests with equal list contents in different instances are unequal; no parameter is validated,
/// so nulls, empty strings or a negative TimeoutMs pass through.
/// </summary>
internal sealed record ExecutionNativePublishedWorkPlanRuntimeEvidenceRequest(
    string AccountId,
    string RunId,
    string NodeId,
    string AttemptId,
    int AttemptNumber,
    string ProjectId,
    string WorkspaceId,
    string TargetId,
    string MachineId,
    string PrincipalId,
    string DefinitionId,
    string InstanceId,
    string VersionId,
    string SourceContentHash,
    long WriterFencingToken,
    string OriginalExecutionOwner,
    string WorkspaceRoot,
    string ExecutionEnvironmentId,
    string OperationKey,
    string PublishedPermissionsJson,
    string PublishedPermissionsDigest,
    string InvocationDigest,
    IReadOnlyList<string> Arguments,
    Dramenex.Contracts.Workflow.WorkflowNativeExecutionBinding Binding,
    Dramenex.Contracts.Workflow.WorkflowNativeExecutionReference ToolchainReference,
    string LogicalExecutable,
    string WorkingDirectoryRelative,
    int TimeoutMs,
    IReadOnlyList<Dramenex.Contracts.Workflow.WorkflowNativeExecutionSourcePin> SourcePins,
    IReadOnlyList<ExecutionNativePublishedResourceDeclaration> Resources);
