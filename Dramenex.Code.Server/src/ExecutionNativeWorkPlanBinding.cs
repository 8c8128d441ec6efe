/*
 * Holds, as one immutable record, everything bound to a native execution work plan: account and
 * execution ids, a validated identity, digests, a writer fencing token, resource demands, worker
 * requirements, outputs, allowed environment names, process, invocation and workflow bindings. The
 * constructor parameters are required, while init-only properties add plan version, isolation,
 * container and limit settings, the plan's use, retained claim and grant values, and current
 * controller state.
 */
using System.Security.Cryptography;
using Dramenex.Auth;
using Dramenex.Code.Server;
using Dramenex.Contracts.Execution;
using Microsoft.Extensions.Primitives;

namespace Dramenex.Code.Server;

/// <summary>
/// Record equality compares each member with its default comparer, so the list and set members
/// match only when they are the same instances.
/// </summary>
internal sealed record ExecutionNativeWorkPlanBinding(
    string AccountId,
    string ExecutionId,
    ValidatedExecutionWorkIdentitySnapshot Identity,
    string InvocationDigest,
    string OriginalExecutionOwner,
    string CanonicalWorkPlanDigest,
    long WriterFencingToken,
    IReadOnlyList<ExecutionWorkerResourceDemand> ResourceDemands,
    ExecutionWorkerWorkRequirements WorkerRequirements,
    IReadOnlyList<ExecutionNativeWorkOutputDeclaration> Outputs,
    IReadOnlySet<string> AllowedEnvironmentNames,
    string SourceTrust,
    ExecutionNativeWorkProcessBinding Process,
    ValidatedExecutionInvocationInput Invocation,
    Dramenex.Daemon.Sessions.Isolation.DurableNativeExecutionProcessDescriptor ProcessDescriptor,
    ExecutionNativeWorkflowCapabilityBinding Workflow)
{
    public int PlanVersion { get; init; }
    public string NativeOperationId { get; init; }
    public ExecutionNativeIsolationBinding IsolationBinding { get; init; }
    public string ContainerImageDigest { get; init; }
    public string ContainerRuntimeId { get; init; }
    /// <summary>
    /// Both limits are nullable and stay null when not set, unlike ProcessMemoryLimitBytes, which
    /// reads 0 when not set.
    /// </summary>
    public int? ProcessLimit { get; init; }
    public int? CpuLimitMillicores { get; init; }
    public long ProcessMemoryLimitBytes { get; init; }
    public ExecutionNativeWorkPlanUse Use { get; init; }
    /// <summary>
    /// Each retained value is null unless set through an initializer or a with expression.
    /// </summary>
    public string? RetainedClaimId { get; init; }
    public string? RetainedAdmissionLeaseId { get; init; }
    public string? RetainedGrantId { get; init; }
    public string? RetainedGrantGeneration { get; init; }
    public string? RetainedFence { get; init; }
    public string? RetainedStartPinDigest { get; init; }
    /// <summary>
    /// These three controller values are nullable and stay null when not set.
    /// </summary>
    public string? CurrentControllerOwner { get; init; }
    public long? CurrentControllerRevision { get; init; }
    public long? CurrentControllerLeaseExpiresAtUnixMilliseconds { get; init; }
}
