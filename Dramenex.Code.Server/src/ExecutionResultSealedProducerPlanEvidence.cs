/*
 * Gathers a work identity, digests, isolation binding, resource limits, platform, source and
 * workflow identifiers, allowed native operations and declared outputs into one immutable value,
 * with no behaviour of its own.
 */
using System.Collections.Generic;
using Dramenex.Contracts.Execution;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

/// <summary>
/// Record equality compares every positional value, but the two lists compare by reference.
/// Container digest, runtime id, process limit and CPU limit may be null; the memory limit cannot.
/// </summary>
internal sealed record ExecutionResultSealedProducerPlanEvidence(
    ValidatedExecutionWorkIdentitySnapshot Identity,
    string InvocationDigest,
    string SourceTrust,
    int PlanVersion,
    string NativeOperationId,
    ExecutionNativeIsolationBinding IsolationBinding,
    string? ContainerImageDigest,
    string? ContainerRuntimeId,
    int? ProcessLimit,
    int? CpuLimitMillicores,
    long ProcessMemoryLimitBytes,
    string StartPinDigest,
    string OperatingSystem,
    string Architecture,
    string SourceContentHash,
    long WriterFencingToken,
    string SourceKind,
    string SourceId,
    string DefinitionId,
    string InstanceId,
    string VersionId,
    string ProjectId,
    string WorkspaceId,
    WorkflowNativeExecutionBinding StaticBinding,
    string CanonicalWorkPlanDigest,
    string WorkflowPrincipalId,
    string ExecutionEnvironmentId,
    string WorkspaceRoot,
    IReadOnlyList<string> AllowedNativeOperations,
    IReadOnlyList<ExecutionNativeWorkOutputDeclaration> Outputs);
