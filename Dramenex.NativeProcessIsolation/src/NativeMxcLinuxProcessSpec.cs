/*
 * Holds one process launch request under native isolation: paths, arguments, environment, the
 * isolation binding and resource limits. Every required member must be set at construction, while
 * the other limits fall back to defaults.
 */
using Dramenex.Contracts.Execution;

namespace Dramenex.NativeProcessIsolation;

public sealed record NativeMxcLinuxProcessSpec
{
    public required string OperationIdentity { get; init; }
    public required ExecutionNativeIsolationBinding IsolationBinding { get; init; }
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
    /// Unlike the other limits, memory has no default, so every caller must choose it.
    /// </summary>
    public required long MemoryLimitBytes { get; init; }
    public int ProcessLimit { get; init; } = 128;
    /// <summary>
    /// A value of 2000 millicores is two full CPUs.
    /// </summary>
    public int CpuLimitMillicores { get; init; } = 2000;
    /// <summary>
    /// A value of 60000 ms is one minute.
    /// </summary>
    public int TimeoutMs { get; init; } = 60000;
    public bool IsQualificationProbe { get; init; }
}
