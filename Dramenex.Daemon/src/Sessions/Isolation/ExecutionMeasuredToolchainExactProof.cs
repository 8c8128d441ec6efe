/*
 * Holds an immutable record of one measured toolchain: its reference, paths, per-file
 * measurements, digests, observed version and optional container and resource-limit details. Only
 * code in the same assembly can build one. The constructor copies its collections, so later
 * changes to the caller's lists do not show through the properties.
 */
using Dramenex.Contracts.Execution;

namespace Dramenex.Daemon.Sessions.Isolation;

public sealed class ExecutionMeasuredToolchainExactProof
{
    /// <summary>
    /// Files is copied into a fresh array before it is wrapped, so a null list throws from ToArray
    /// rather than becoming empty. Optional arguments left null stay null on their properties,
    /// except the probe directory and capability list handled below.
    /// </summary>
    internal ExecutionMeasuredToolchainExactProof(
        ExecutionMeasuredToolchainReference reference,
        string executablePath,
        string toolchainRoot,
        string workingDirectory,
        IReadOnlyList<ExecutionMeasuredToolchainFileMeasurement> files,
        string contentDigest,
        string versionProbeDigest,
        string observedVersion,
        string aggregateToolchainDigest,
        string? versionProbeWorkingDirectory = null,
        string? containerImageDigest = null,
        string? containerRuntimeId = null,
        int? processLimit = null,
        int? cpuLimitMillicores = null,
        IReadOnlyList<ExecutionWorkerIsolationCapability>? isolationCapabilities = null)
    {
        Reference = reference;
        ExecutablePath = executablePath;
        ToolchainRoot = toolchainRoot;
        WorkingDirectory = workingDirectory;
        Files = Array.AsReadOnly(files.ToArray());
        ContentDigest = contentDigest;
        VersionProbeDigest = versionProbeDigest;
        ObservedVersion = observedVersion;
        AggregateToolchainDigest = aggregateToolchainDigest;
        // When no separate probe directory is given, the version probe is recorded as having run
        // in the working directory. This property is therefore non-null whenever a working
        // directory was supplied, even though its own argument may be null.
        VersionProbeWorkingDirectory = versionProbeWorkingDirectory ?? workingDirectory;
        ContainerImageDigest = containerImageDigest;
        ContainerRuntimeId = containerRuntimeId;
        ProcessLimit = processLimit;
        CpuLimitMillicores = cpuLimitMillicores;
        // A null capability list becomes empty. Each entry is cloned with a with expression, a
        // shallow copy of the record, so the proof does not share capability instances with the
        // caller.
        IsolationCapabilities = Array.AsReadOnly((isolationCapabilities ?? [])
            .Select(static value => value with { })
            .ToArray());
    }

    public ExecutionMeasuredToolchainReference Reference { get; }

    public string ExecutablePath { get; }

    public string ToolchainRoot { get; }

    public string WorkingDirectory { get; }

    public IReadOnlyList<ExecutionMeasuredToolchainFileMeasurement> Files { get; }

    public string ContentDigest { get; }

    public string VersionProbeDigest { get; }

    public string ObservedVersion { get; }

    public string AggregateToolchainDigest { get; }

    public string VersionProbeWorkingDirectory { get; }

    public string? ContainerImageDigest { get; }

    public string? ContainerRuntimeId { get; }

    public int? ProcessLimit { get; }

    public int? CpuLimitMillicores { get; }

    public IReadOnlyList<ExecutionWorkerIsolationCapability> IsolationCapabilities { get; }
}
