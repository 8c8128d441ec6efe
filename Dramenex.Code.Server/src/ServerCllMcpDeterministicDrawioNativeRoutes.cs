/*
 * Declares three sealed positional records that only hold values and have no behaviour of their
 * own.
 */
namespace Dramenex.Code.Server;

/// <summary>
/// Record equality compares the AllowedNativeOperations set by reference, not by its members, so
/// two bindings with equal-content sets are unequal.
/// </summary>
internal sealed record ExecutionNativeWorkflowCapabilityBinding(
    string PrincipalId,
    string DefinitionId,
    string InstanceId,
    string VersionId,
    string SourceKind,
    string SourceId,
    string DraftSourceId,
    string ProjectId,
    string WorkspaceId,
    string WorkspaceRoot,
    string DeclaredWorkspaceRoot,
    string TargetId,
    string MachineId,
    string ExecutionEnvironmentId,
    string NodeId,
    string AttemptId,
    int AttemptNumber,
    string OperationKey,
    string OriginalExecutionOwner,
    long WriterFencingToken,
    IReadOnlySet<string> AllowedNativeOperations);

/// <summary>
/// Nothing here checks TimeoutMs; the ToolchainDirectories list is also compared by reference in
/// record equality.
/// </summary>
internal sealed record ExecutionNativeWorkProcessBinding(
    string Executable,
    string WorkingDirectory,
    int TimeoutMs,
    IReadOnlyList<string> ToolchainDirectories,
    string ArgumentDigest);

/// <summary>
/// All four members are strings, so equality is purely by value.
/// </summary>
internal sealed record ExecutionNativeWorkOutputDeclaration(
    string RelativePath,
    string Kind,
    string MediaType,
    string RawReportFormat);
