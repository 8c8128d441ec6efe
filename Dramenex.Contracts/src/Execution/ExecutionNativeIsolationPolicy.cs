/*
 * Validates a native isolation binding and the plan settings that go with it. Require accepts only
 * the four named profiles, and both digest fields must pass ExecutionWorkIdentityPolicy.IsDigest.
 * When a target OS is given, trusted-host-v1 and windows-lpac-v1 must target "windows", and the
 * two Linux profiles must target "linux". IsQualifiedUntrustedV4 and RequirePlanConfiguration both
 * call Require first, then add their own checks. IsQualifiedUntrustedV4 checks the plan version
 * and excludes trusted-host. RequirePlanConfiguration checks the memory range and the container
 * and limit settings for each profile. Every failure throws
 * ExecutionNativeIsolationPolicyException with a short code.
 */
namespace Dramenex.Contracts.Execution;

public static class ExecutionNativeIsolationPolicy
{
    /// <summary>
    /// The only accepted profile that IsQualifiedUntrustedV4 never qualifies, and the only one
    /// whose container and limit settings must all be null.
    /// </summary>
    public const string TrustedHostV1 = "trusted-host-v1";
    public const string WindowsLpacV1 = "windows-lpac-v1";
    /// <summary>
    /// RequirePlanConfiguration also demands these two LPAC-named values for both Linux profiles.
    /// </summary>
    public const int WindowsLpacProcessLimit = 128;
    public const int WindowsLpacCpuLimitMillicores = 2000;

    public const string LinuxPodmanV1 = "linux-podman-v1";
    public const string LinuxMxcBwrapV1 = "linux-mxc-bwrap-v1";
    /// <summary>
    /// The runtime id that RequirePlanConfiguration requires for linux-podman-v1.
    /// </summary>
    public const string LinuxContainerRuntimeRunsc = "runsc";
    public const string LinuxContainerProcessIdNamespace = "container";
    /// <summary>
    /// The runtime id that RequirePlanConfiguration requires for linux-mxc-bwrap-v1.
    /// </summary>
    public const string LinuxMxcBwrapRuntimeId = "mxc-bwrap";
    public const string LinuxMxcBwrapSdkVersion = "1.0.0";
    public const string LinuxMxcBwrapPolicyVersion = "1.0.0";

    /// <summary>
    /// The profile match is an ordinal, case-sensitive constant pattern, so "Windows-LPAC-v1"
    /// fails. A null target skips the OS check, so any valid profile passes. For example,
    /// linux-podman-v1 with target "windows" throws isolation_profile_target_mismatch.
    /// </summary>
    public static ExecutionNativeIsolationBinding Require(
        ExecutionNativeIsolationBinding binding,
        string? targetOperatingSystem = null)
    {
        if (binding is null
            || binding.IsolationProfile is not (TrustedHostV1 or WindowsLpacV1 or LinuxPodmanV1 or LinuxMxcBwrapV1)
            || !ExecutionWorkIdentityPolicy.IsDigest(binding.IsolationPolicyRevision)
            || !ExecutionWorkIdentityPolicy.IsDigest(binding.IsolationCapabilityDigest))
            throw Invalid("isolation_binding_invalid");
        // Every failing case shares one code, including an OS that ExecutionNativeRemotePaths does
        // not support.
        if (targetOperatingSystem is not null &&
            (!ExecutionNativeRemotePaths.IsSupportedOperatingSystem(targetOperatingSystem)
                || (binding.IsolationProfile == TrustedHostV1
                    && !string.Equals(targetOperatingSystem, "windows", StringComparison.Ordinal))
                || (binding.IsolationProfile == WindowsLpacV1
                    && !string.Equals(targetOperatingSystem, "windows", StringComparison.Ordinal))
                || (binding.IsolationProfile == LinuxPodmanV1
                    && !string.Equals(targetOperatingSystem, "linux", StringComparison.Ordinal))
                || (binding.IsolationProfile == LinuxMxcBwrapV1
                    && !string.Equals(targetOperatingSystem, "linux", StringComparison.Ordinal))))
            throw Invalid("isolation_profile_target_mismatch");
        // Returns a new record instance rather than the caller's.
        return binding with { };
    }

    /// <summary>
    /// If any part is null, the first overload receives null and throws isolation_binding_invalid.
    /// </summary>
    public static ExecutionNativeIsolationBinding Require(
        string? isolationProfile,
        string? isolationPolicyRevision,
        string? isolationCapabilityDigest,
        string? targetOperatingSystem = null)
        => Require(isolationProfile is null || isolationPolicyRevision is null
            || isolationCapabilityDigest is null
            ? null
            : new ExecutionNativeIsolationBinding(
                isolationProfile, isolationPolicyRevision, isolationCapabilityDigest),
            targetOperatingSystem);

    public static bool IsQualifiedUntrustedV4(
        int planVersion,
        ExecutionNativeIsolationBinding? binding,
        string? targetOperatingSystem)
    {
        // Unlike Require, a null target OS is disqualifying here.
        if (planVersion != 4 || binding is null || targetOperatingSystem is null) return false;
        try
        {
            // Once Require passes, the profile already matches the OS, so the test below in effect
            // only rules out trusted-host-v1.
            Require(binding, targetOperatingSystem);
            return (string.Equals(binding.IsolationProfile, WindowsLpacV1, StringComparison.Ordinal)
                    && string.Equals(targetOperatingSystem, "windows", StringComparison.Ordinal))
                || (string.Equals(binding.IsolationProfile, LinuxPodmanV1, StringComparison.Ordinal)
                    && string.Equals(targetOperatingSystem, "linux", StringComparison.Ordinal))
                || (string.Equals(binding.IsolationProfile, LinuxMxcBwrapV1, StringComparison.Ordinal)
                    && string.Equals(targetOperatingSystem, "linux", StringComparison.Ordinal));
        }
        catch (ExecutionNativeIsolationPolicyException)
        {
            // Policy failures become false. Other exceptions, such as from an unsupported IsDigest
            // input, are not caught.
            return false;
        }
    }

    public static ExecutionNativeIsolationBinding RequirePlanConfiguration(
        ExecutionNativeIsolationBinding? binding,
        string? targetOperatingSystem,
        string? containerImageDigest,
        string? containerRuntimeId,
        int? processLimit,
        int? cpuLimitMillicores,
        long processMemoryLimitBytes)
    {
        var requiredBinding = Require(binding, targetOperatingSystem);
        // Inclusive range of 64 MiB (64×1024×1024 = 67,108,864) to 256 GiB (256×1024³ =
        // 274,877,906,944). This applies to every profile, so trusted-host plans are also bounded.
        if (processMemoryLimitBytes is < 67_108_864 or > 274_877_906_944)
            throw Invalid("isolation_process_memory_limit_invalid");
        // Podman requires a sha256 image digest, the runsc runtime, exactly 128 processes and
        // exactly 2000 millicores.
        if (requiredBinding.IsolationProfile == LinuxPodmanV1)
        {
            if (!IsValidContainerImageDigest(containerImageDigest)
                || !string.Equals(containerRuntimeId, LinuxContainerRuntimeRunsc, StringComparison.Ordinal)
                || processLimit != WindowsLpacProcessLimit
                || cpuLimitMillicores != WindowsLpacCpuLimitMillicores)
                throw Invalid("isolation_linux_container_configuration_invalid");
        }
        else if (requiredBinding.IsolationProfile == LinuxMxcBwrapV1)
        {
            // Bubblewrap runs with no image, so a digest is rejected, while the runtime id must be
            // "mxc-bwrap".
            if (containerImageDigest is not null
                || !string.Equals(containerRuntimeId, LinuxMxcBwrapRuntimeId, StringComparison.Ordinal)
                || processLimit != WindowsLpacProcessLimit
                || cpuLimitMillicores != WindowsLpacCpuLimitMillicores)
                throw Invalid("isolation_linux_mxc_configuration_invalid");
        }
        else if (requiredBinding.IsolationProfile == WindowsLpacV1)
        {
            // LPAC takes neither an image nor a runtime id, but still requires the same fixed
            // limits.
            if (containerImageDigest is not null || containerRuntimeId is not null
                || processLimit != WindowsLpacProcessLimit
                || cpuLimitMillicores != WindowsLpacCpuLimitMillicores)
                throw Invalid("isolation_windows_lpac_configuration_invalid");
        }
        else if (containerImageDigest is not null || containerRuntimeId is not null
                 || processLimit is not null || cpuLimitMillicores is not null)
        {
            // Only trusted-host-v1 reaches this branch. Any non-null container or limit setting
            // fails.
            throw Invalid("isolation_container_configuration_unexpected");
        }
        // Returns the copy made by Require, not the caller's binding.
        return requiredBinding;
    }

    /// <summary>
    /// 71 = 7 characters of "sha256:" + 64 hex digits. Hex must be lowercase, so an uppercase 'A'
    /// fails.
    /// </summary>
    public static bool IsValidContainerImageDigest(string? value)
        => value is { Length: 71 }
           && value.StartsWith("sha256:", StringComparison.Ordinal)
           && value[7..].All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static ExecutionNativeIsolationPolicyException Invalid(string code) => new(code);
}

/// <summary>
/// Code repeats the string that is also passed as the exception message.
/// </summary>
public sealed class ExecutionNativeIsolationPolicyException(string code) : ArgumentException(code)
{
    public string Code { get; } = code;
}
