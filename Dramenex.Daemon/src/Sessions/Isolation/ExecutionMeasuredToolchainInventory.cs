/*
 * Defines the data shapes for an inventory of measured toolchains used by session isolation. A
 * reference names a toolchain by id, version, logical executable and expected content digest. A
 * measurement records a resolved executable, its root, per-file lengths and digests, and
 * version-probe results, and it freezes its file list when built. Manifest entries and inventory
 * options are mutable records that carry the toolchain list, isolation settings and resource
 * limits.
 */
namespace Dramenex.Daemon.Sessions.Isolation;

public sealed record ExecutionMeasuredToolchainReference(
    string Id,
    string Version,
    string LogicalExecutable,
    string ExpectedContentDigest);

public sealed record ExecutionMeasuredToolchainFileMeasurement(
    string RelativePath,
    long Length,
    string Digest);

public sealed class ExecutionMeasuredToolchainMeasurement
{
    /// <summary>
    /// Internal, so only code in this assembly can create measurements; every value is fixed after
    /// construction.
    /// </summary>
    internal ExecutionMeasuredToolchainMeasurement(
        string id,
        string version,
        string logicalExecutable,
        string executablePath,
        string toolchainRoot,
        IReadOnlyList<ExecutionMeasuredToolchainFileMeasurement> files,
        string contentDigest,
        string versionProbeDigest,
        string observedVersion,
        string expectedContentDigest,
        bool hasCompleteExactManifest)
    {
        Id = id;
        Version = version;
        LogicalExecutable = logicalExecutable;
        ExecutablePath = executablePath;
        ToolchainRoot = toolchainRoot;
        // Copies the incoming list into a new array behind a read-only wrapper, so later changes
        // to the caller's list do not show through Files; a null list throws from ToArray.
        Files = Array.AsReadOnly(files.ToArray());
        ContentDigest = contentDigest;
        VersionProbeDigest = versionProbeDigest;
        ObservedVersion = observedVersion;
        ExpectedContentDigest = expectedContentDigest;
        HasCompleteExactManifest = hasCompleteExactManifest;
    }

    public string Id { get; }
    public string Version { get; }
    public string LogicalExecutable { get; }
    public string ExecutablePath { get; }
    public string ToolchainRoot { get; }
    public IReadOnlyList<ExecutionMeasuredToolchainFileMeasurement> Files { get; }
    public string ContentDigest { get; }
    public string VersionProbeDigest { get; }
    public string ObservedVersion { get; }
    public string ExpectedContentDigest { get; }
    public bool HasCompleteExactManifest { get; }
}

/// <summary>
/// Record equality compares the List properties by reference, so two entries with equal contents
/// but separate lists are not equal.
/// </summary>
public sealed record ExecutionMeasuredToolchainManifestEntry
{
    public ExecutionMeasuredToolchainManifestEntry()
    {
    }

    public ExecutionMeasuredToolchainManifestEntry(
        string id,
        string toolchainDirectory,
        string executableRelativePath,
        IReadOnlyList<string> versionArguments,
        IReadOnlyList<string> measuredRelativePaths,
        IReadOnlyList<string> capabilities)
    {
        Id = id;
        ToolchainDirectory = toolchainDirectory;
        ExecutableRelativePath = executableRelativePath;
        // A null argument becomes an empty list and a non-null one is copied, so the entry owns
        // its own lists.
        VersionArguments = versionArguments?.ToList() ?? [];
        MeasuredRelativePaths = measuredRelativePaths?.ToList() ?? [];
        Capabilities = capabilities?.ToList() ?? [];
    }

    public string Id { get; set; } = string.Empty;
    public string ToolchainDirectory { get; set; } = string.Empty;
    public string ExecutableRelativePath { get; set; } = string.Empty;
    public List<string> VersionArguments { get; set; } = [];
    public List<string> MeasuredRelativePaths { get; set; } = [];
    public List<string> Capabilities { get; set; } = [];

    /// <summary>
    /// These three have no initializer and the positional constructor never sets them, so they stay
    /// null until assigned.
    /// </summary>
    public string Version { get; set; }
    public string LogicalExecutable { get; set; }
    public string ExpectedContentDigest { get; set; }
}

public sealed record ExecutionMeasuredToolchainInventoryOptions
{
    /// <summary>
    /// The flags default to false and WorkerSlotCapacity to zero unless set.
    /// </summary>
    public bool Enabled { get; set; }
    public bool Draining { get; set; }
    public bool AdmissionEnforced { get; set; }
    public int WorkerSlotCapacity { get; set; }

    public string LinuxIsolationProfile { get; set; } = "linux-mxc-bwrap-v1";
    public string MxcSupervisorExecutable { get; set; }
    public List<string> MxcSupervisorArgumentsPrefix { get; set; } = [];
    public List<string> MxcRuntimeSearchDirectories { get; set; } = [];
    /// <summary>
    /// 256 × 1024 × 1024 = 268,435,456 bytes.
    /// </summary>
    public long MxcProbeMemoryLimitBytes { get; set; } = 256L * 1024 * 1024;
    public string ContainerImageDigest { get; set; }
    public string ContainerRuntimeId { get; set; } = "mxc-bwrap";
    public int ProcessLimit { get; set; } = 128;
    /// <summary>
    /// 2000 millicores is two full cores.
    /// </summary>
    public int CpuLimitMillicores { get; set; } = 2000;

    /// <summary>
    /// Starts empty, so an unconfigured inventory lists no toolchains.
    /// </summary>
    public List<ExecutionMeasuredToolchainManifestEntry> Toolchains { get; set; } = [];
}
