/*
 * Immutable record that groups six boolean qualification flags with the identifiers, recipe and
 * graph-interface data, toolchain digests, allow-lists, outputs, source closure and resource
 * demands of one native work attempt. It also carries optional init-only isolation, container and
 * limit settings. It has no logic of its own. Its generated value equality compares lists, sets
 * and byte memory by reference or by the underlying memory, not by their contents.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Dramenex.Contracts.Execution;

namespace Dramenex.Code.Server;

/// <summary>
/// Every positional parameter becomes an init-only property, and each must be supplied except
/// LogicalExecutable, which defaults to null.
/// </summary>
internal sealed record ExecutionNativeWorkPlanQualification(
    bool Complete,
    bool SourceClosureComplete,
    bool ResourceDemandsQualified,
    bool OutputsQualified,
    bool WorkerRequirementsQualified,
    bool NativePermissionsQualified,
    string AccountId,
    string RunId,
    string NodeId,
    string AttemptId,
    int AttemptNumber,
    string SourceKind,
    string SourceId,
    string SourceContentHash,
    string TargetId,
    string MachineId,
    string MaterializedWorkspaceRoot,
    string DeclaredWorkspaceRoot,
    string WorkId,
    string JobId,
    string StageId,
    string RecipeId,
    string RecipeVersion,
    ReadOnlyMemory<byte> RegisteredRecipeContent,
    string GraphInterfaceId,
    string GraphInterfaceVersion,
    string CanonicalGraphInterfaceJson,
    string EvaluatedPublicInputsCanonicalJson,
    string ToolchainId,
    string Executable,
    string WorkingDirectory,
    int TimeoutMs,
    IReadOnlyList<string> ToolchainDirectories,
    string ExpectedToolchainDigest,
    string MeasuredToolchainDigest,
    string MeasuredInventoryDigest,
    string SourceTrust,
    ExecutionWorkerWorkRequirements WorkerRequirements,
    IReadOnlySet<string> AllowedNativeOperations,
    IReadOnlyList<ExecutionNativeWorkOutputDeclaration> Outputs,
    IReadOnlyList<ExecutionNativeWorkSourceEntry> SourceClosure,
    IReadOnlyList<ExecutionWorkerResourceDemand> ResourceDemands,
    IReadOnlySet<string> AllowedEnvironmentNames,
    string? LogicalExecutable = null)
{
    /// <summary>
    /// These members are outside the positional constructor, so they can be set only in an object
    /// initializer; any that are not set stay null.
    /// </summary>
    public ExecutionNativeIsolationBinding? IsolationBinding { get; init; }

    public string? ContainerImageDigest { get; init; }

    public string? ContainerRuntimeId { get; init; }

    /// <summary>
    /// Null here means no limit was given, which differs from an explicit zero.
    /// </summary>
    public int? ProcessLimit { get; init; }

    public int? CpuLimitMillicores { get; init; }

    /// <summary>
    /// Unlike the other limits this is not nullable, so when it is not set it reads as 0 rather
    /// than null.
    /// </summary>
    public long ProcessMemoryLimitBytes { get; init; }
}
