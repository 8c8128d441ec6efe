/*
 * Checks a worker's self-reported platform, toolchain, health, capacity and capability lists, and
 * returns a normalized copy. RequireValid runs the checks in a fixed order and throws an
 * ArgumentException whose message is a short code at the first failure. RequirePlatformToken trims
 * and lower-cases the operating system and architecture before they are matched against fixed name
 * lists. Plain capabilities come back sorted ordinally and isolation declarations come back sorted
 * by profile, so reports that list the same entries in different orders produce the same output.
 * Isolation profiles are tied to the operating system: a Windows worker may declare
 * trusted-host-v1 and windows-lpac-v1, a Linux worker may declare linux-podman-v1 and
 * linux-mxc-bwrap-v1, and a macOS worker may declare none.
 */
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Execution;

/// <summary>
/// Deserialization fails on JSON members that match no property here, rather than dropping them
/// silently.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ExecutionWorkerReport : IEquatable<ExecutionWorkerReport>
{
    public const int MaximumCapabilities = 64;
    public const int MaximumCapabilityLength = 64;
    public const int MaximumWorkerSlots = 512;
    /// <summary>
    /// Allows one to 32 characters starting with a lowercase letter. \A and \z anchor the whole
    /// string, so a trailing newline also fails. It is matched only after trimming and
    /// lower-casing.
    /// </summary>
    private static readonly Regex PlatformToken = new("\\A[a-z][a-z0-9._-]{0,31}\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Capability names start with a lowercase letter or digit and may also contain colons, up to
    /// 64 characters in all, the same limit as MaximumCapabilityLength.
    /// </summary>
    private static readonly Regex CapabilityToken = new("\\A[a-z0-9][a-z0-9._:-]{0,63}\\z", RegexOptions.CultureInvariant);
    private static readonly string[] OperatingSystemNames = ["linux", "macos", "windows"];
    private static readonly string[] ArchitectureNames = ["arm", "arm64", "x64", "x86"];

    public required string OperatingSystem { get; init; }
    public required string Architecture { get; init; }
    public required string ToolchainDigest { get; init; }
    public required IReadOnlyList<string> Capabilities { get; init; }
    public required string HealthStatus { get; init; }
    public required bool Enabled { get; init; }
    public required bool Draining { get; init; }
    public required int WorkerSlotCapacity { get; init; }
    /// <summary>
    /// Unlike the other members, this one is optional. RequireValid treats null as an empty list
    /// and accepts at most two entries.
    /// </summary>
    public IReadOnlyList<ExecutionWorkerIsolationCapability> IsolationCapabilities { get; init; }

    public static ExecutionWorkerReport RequireValid(ExecutionWorkerReport? report)
    {
        if (report is null)
        {
            throw new ArgumentException("worker_report_required", nameof(report));
        }

        var operatingSystem = RequirePlatformToken(report.OperatingSystem, nameof(report.OperatingSystem));
        var architecture = RequirePlatformToken(report.Architecture, nameof(report.Architecture));
        // The normalized names are checked here, so an input of "Linux" passes as "linux".
        if (!OperatingSystemNames.Contains(operatingSystem, StringComparer.Ordinal))
        {
            throw new ArgumentException("worker_report_operating_system_invalid", nameof(report.OperatingSystem));
        }
        if (!ArchitectureNames.Contains(architecture, StringComparer.Ordinal))
        {
            throw new ArgumentException("worker_report_architecture_invalid", nameof(report.Architecture));
        }
        if (!ExecutionWorkIdentityPolicy.IsDigest(report.ToolchainDigest))
        {
            throw new ArgumentException("worker_report_toolchain_digest_invalid", nameof(report.ToolchainDigest));
        }
        // The comparison is ordinal and case-sensitive, unlike the operating system and
        // architecture, which are lower-cased first. "Healthy" is therefore rejected.
        if (report.HealthStatus is not ("healthy" or "degraded" or "unhealthy" or "unknown"))
        {
            throw new ArgumentException("worker_report_health_invalid", nameof(report.HealthStatus));
        }
        var workerSlotCapacity = report.WorkerSlotCapacity;
        // The accepted range is 0 to 512 inclusive, so a worker may report no slots.
        if (workerSlotCapacity is < 0 or > MaximumWorkerSlots)
        {
            throw new ArgumentException("worker_report_capacity_invalid", nameof(report.WorkerSlotCapacity));
        }
        if (report.Capabilities is null || report.Capabilities.Count > MaximumCapabilities)
        {
            throw new ArgumentException("worker_report_capabilities_invalid", nameof(report.Capabilities));
        }
        var capabilities = new string[report.Capabilities.Count];
        var capabilitySet = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < report.Capabilities.Count; index += 1)
        {
            var capability = report.Capabilities[index];
            // The null check comes first because Regex.IsMatch throws on null. Duplicates are
            // detected through the set, so listing "gpu" twice fails rather than being collapsed
            // into one entry.
            if (string.IsNullOrWhiteSpace(capability)
                || capability.Length > MaximumCapabilityLength
                || !CapabilityToken.IsMatch(capability)
                || !capabilitySet.Add(capability))
            {
                throw new ArgumentException("worker_report_capabilities_invalid", nameof(report.Capabilities));
            }
            capabilities[index] = capability;
        }

        // An ordinal sort gives a culture-independent canonical order, e.g. ["node", "docker"]
        // becomes ["docker", "node"].
        Array.Sort(capabilities, StringComparer.Ordinal);

        var capabilityDeclarations = report.IsolationCapabilities ?? Array.Empty<ExecutionWorkerIsolationCapability>();
        // At most two declarations are accepted, because the operating-system rules below allow no
        // more than two distinct profiles on any single operating system.
        if (capabilityDeclarations.Count > 2)
        {
            throw new ArgumentException(
                "worker_report_isolation_capabilities_invalid",
                nameof(report.IsolationCapabilities));
        }
        var canonicalCapabilities = new ExecutionWorkerIsolationCapability[capabilityDeclarations.Count];
        var declaredProfiles = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < capabilityDeclarations.Count; index += 1)
        {
            var capability = capabilityDeclarations[index];
            // Each entry must be non-null, name one of the four known profiles, carry a digest
            // that IsDigest accepts, and not repeat a profile already seen in this report.
            if (capability is null
                || capability.IsolationProfile is not ("trusted-host-v1"
                    or "windows-lpac-v1"
                    or "linux-podman-v1" or "linux-mxc-bwrap-v1")
                || !ExecutionWorkIdentityPolicy.IsDigest(capability.IsolationCapabilityDigest)
                || !declaredProfiles.Add(capability.IsolationProfile))
            {
                throw new ArgumentException(
                    "worker_report_isolation_capabilities_invalid",
                    nameof(report.IsolationCapabilities));
            }
            // Both Linux profiles require a Linux worker, a process limit of exactly 128 and a CPU
            // limit of exactly 2000 millicores. The runtime checks below then tell the two
            // profiles apart.
            if (capability.IsolationProfile is "linux-podman-v1"
                or "linux-mxc-bwrap-v1")
            {
                if (operatingSystem != "linux"
                    || capability.ProcessLimit != 128
                    || capability.CpuLimitMillicores != 2000)
                {
                    throw new ArgumentException(
                        "worker_report_linux_isolation_capability_invalid",
                        nameof(report.IsolationCapabilities));
                }
                // podman must name a valid image digest and the runsc runtime, while mxc-bwrap
                // must have no image and must name the mxc-bwrap runtime.
                if (capability.IsolationProfile == "linux-podman-v1"
                    && (!ExecutionNativeIsolationPolicy.IsValidContainerImageDigest(capability.ContainerImageDigest)
                        || capability.ContainerRuntimeId != "runsc"))
                {
                    throw new ArgumentException(
                        "worker_report_linux_isolation_capability_invalid",
                        nameof(report.IsolationCapabilities));
                }
                if (capability.IsolationProfile == "linux-mxc-bwrap-v1"
                    && (capability.ContainerImageDigest is not null || capability.ContainerRuntimeId != "mxc-bwrap"))
                {
                    throw new ArgumentException(
                        "worker_report_linux_isolation_capability_invalid",
                        nameof(report.IsolationCapabilities));
                }
            }
            else if (capability.IsolationProfile == "windows-lpac-v1")
            {
                if (operatingSystem != "windows"
                    || capability.ContainerImageDigest is not null
                    || capability.ContainerRuntimeId is not null
                    || capability.ProcessLimit != 128
                    || capability.CpuLimitMillicores != 2000)
                {
                    throw new ArgumentException(
                        "worker_report_windows_lpac_isolation_capability_invalid",
                        nameof(report.IsolationCapabilities));
                }
            }
            else if (capability.ContainerImageDigest is not null || capability.ContainerRuntimeId is not null
                || capability.ProcessLimit is not null || capability.CpuLimitMillicores is not null
                || (capability.IsolationProfile == "trusted-host-v1" && operatingSystem != "windows"))
            {
                throw new ArgumentException(
                    "worker_report_isolation_capability_platform_mismatch",
                    nameof(report.IsolationCapabilities));
            }
            // A with-expression with no changes stores a shallow copy, so the returned report
            // holds its own instances rather than the caller's.
            canonicalCapabilities[index] = capability with { };
        }

        // Sorting by profile name makes the index order canonical, e.g. [windows-lpac-v1,
        // trusted-host-v1] becomes [trusted-host-v1, windows-lpac-v1]. Profiles are unique, so no
        // ties arise.
        Array.Sort(
            canonicalCapabilities,
            (left, right) => StringComparer.Ordinal.Compare(
                left.IsolationProfile,
                right.IsolationProfile));

        // The result holds the normalized platform names and the sorted arrays. The remaining
        // values pass through unchanged once they have cleared the checks above.
        return new ExecutionWorkerReport
        {
            OperatingSystem = operatingSystem,
            Architecture = architecture,
            ToolchainDigest = report.ToolchainDigest,
            Capabilities = capabilities,
            HealthStatus = report.HealthStatus,
            Enabled = report.Enabled,
            Draining = report.Draining,
            WorkerSlotCapacity = report.WorkerSlotCapacity,
            IsolationCapabilities = canonicalCapabilities.AsReadOnly()
        };
    }

    private static string RequirePlatformToken(string value, string parameterName)
    {
        // Length is checked before trimming, so a value padded beyond 32 characters fails even
        // when its trimmed form would fit.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 32)
        {
            throw new ArgumentException("worker_report_platform_invalid", parameterName);
        }
        // For example, " X64 " becomes "x64". That value must then match PlatformToken and, in
        // RequireValid, one of the name lists.
        var normalized = value.Trim().ToLowerInvariant();
        if (!PlatformToken.IsMatch(normalized))
        {
            throw new ArgumentException("worker_report_platform_invalid", parameterName);
        }
        return normalized;
    }
}
