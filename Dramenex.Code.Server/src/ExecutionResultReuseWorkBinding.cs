/*
 * Bundles a validated work identity with its invocation digest, current flag and source trust,
 * plus init-only plan, platform, isolation and resource settings, into one immutable value.
 */
using Dramenex.Auth;
using Dramenex.Contracts.Execution;

namespace Dramenex.Code.Server;

public sealed record ExecutionResultReuseWorkBinding(
    ValidatedExecutionWorkIdentitySnapshot Identity,
    string InvocationDigest,
    bool IsCurrent,
    ExecutionSourceTrust SourceTrust)
{
    public int PlanVersion { get; init; }

    public string OperatingSystem { get; init; }

    public ExecutionNativeIsolationBinding IsolationBinding { get; init; }

    public string? ContainerImageDigest { get; init; }

    public string? ContainerRuntimeId { get; init; }

    /// <summary>
    /// ProcessLimit and CpuLimitMillicores are nullable, so unset differs from zero, while
    /// ProcessMemoryLimitBytes defaults to 0 when not initialized.
    /// </summary>
    public int? ProcessLimit { get; init; }

    public int? CpuLimitMillicores { get; init; }

    public long ProcessMemoryLimitBytes { get; init; }

    public ExecutionNativeStartedIsolationEvidence StartedIsolationEvidence { get; init; }
}
