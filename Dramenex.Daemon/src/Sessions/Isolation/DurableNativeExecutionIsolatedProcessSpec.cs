using System.Diagnostics.CodeAnalysis;
using Dramenex.Contracts.Execution;

namespace Dramenex.Daemon.Sessions.Isolation;

/// <summary>
/// Exact allow-listed process specification crossing the control-plane/daemon trust
/// seam. Paths are daemon-local. The caller cannot add inherited handles, shell text,
/// runtime arguments, ambient environment variables, network names, or arbitrary
/// mounts through this specification; the daemon maps this value to its own trusted
/// typed runner.
/// </summary>
public sealed record DurableNativeExecutionIsolatedProcessSpec
{
    /// <summary>
    /// Every required member must be set in the object initializer; the compiler rejects a spec
    /// that omits one.
    /// </summary>
    public required string OperationIdentity { get; init; }
    public required ExecutionNativeIsolationBinding IsolationBinding { get; init; }
    public required string RuntimeId { get; init; }
    public required string ExecutablePath { get; init; }
    public required string WorkingDirectory { get; init; }
    public required string SourceWorkspaceDirectory { get; init; }
    public required string OwnedOperationDirectory { get; init; }
    public required string PrivateHomeDirectory { get; init; }
    public required string PrivateTempDirectory { get; init; }
    public required IReadOnlyList<string> Arguments { get; init; }
    public required IReadOnlyList<string> ToolchainDirectories { get; init; }
    public required IReadOnlyDictionary<string, string> Environment { get; init; }
    /// <summary>
    /// Required with no default, unlike the timeout, process and CPU limits below, which default to
    /// 60 seconds, 128 processes and 2,000 millicores, that is two CPUs.
    /// </summary>
    public required long MemoryLimitBytes { get; init; }

    /// <summary>Supervisor timeout in milliseconds, enforced by the daemon supervisor.</summary>
    public int TimeoutMs { get; init; } = 60_000;

    public required string ContainerImageDigest { get; init; }

    /// <summary>Optional PIDs cap for container/OCI.</summary>
    public int ProcessLimit { get; init; } = 128;

    /// <summary>CPU cap for container/OCI as millicpus.</summary>
    public int CpuLimitMillicores { get; init; } = 2_000;
}
