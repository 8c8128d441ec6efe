/*
 * Two immutable records carry the runtime evidence for a published work plan: qualification flags,
 * optional source, toolchain, permission, resource, workspace and isolation details, plus
 * init-only container limits.
 */
using System.Collections.Generic;
using Dramenex.Contracts.Execution;

namespace Dramenex.Code.Server;

/// <summary>
/// The last two parameters default to null, so callers that have no workspace materialization or
/// isolation binding can omit them.
/// </summary>
internal sealed record ExecutionNativePublishedWorkPlanRuntimeEvidence(
    bool SourceClosureQualified,
    IReadOnlyList<ExecutionNativeWorkSourceEntry>? SourceClosure,
    string? SourceTrust,
    ExecutionNativePublishedToolchainEvidence? Toolchain,
    ExecutionNativePublishedPermissionEvidence? Permissions,
    bool ResourceDemandsQualified,
    IReadOnlyList<ExecutionNativePublishedResourceEvidence>? ResourceBindings,
    ExecutionNativePublishedWorkspaceMaterializationEvidence? WorkspaceMaterialization = null,
    ExecutionNativeIsolationBinding? IsolationBinding = null)
{
    /// <summary>
    /// These init-only properties sit outside the primary constructor and are set through an object
    /// initializer or a `with` expression.
    /// </summary>
    public string? ContainerImageDigest { get; init; }
    public string? ContainerRuntimeId { get; init; }
    public int? ProcessLimit { get; init; }
    public int? CpuLimitMillicores { get; init; }
    /// <summary>
    /// Unlike the nullable limits above, this is a plain long, so leaving it unset yields 0 rather
    /// than null.
    /// </summary>
    public long ProcessMemoryLimitBytes { get; init; }
}

/// <summary>
/// Every parameter is non-nullable, and the declared workspace root and the actual one are kept as
/// separate values.
/// </summary>
internal sealed record ExecutionNativePublishedWorkspaceMaterializationEvidence(
    string AccountId,
    string RunId,
    string NodeId,
    string AttemptId,
    int AttemptNumber,
    string SourceId,
    string SourceContentHash,
    string ProjectId,
    string WorkspaceId,
    string TargetId,
    string MachineId,
    string ExecutionEnvironmentId,
    string DeclaredWorkspaceRoot,
    string WorkspaceRoot,
    IReadOnlyList<ExecutionNativeWorkSourceEntry> SourceClosure);
