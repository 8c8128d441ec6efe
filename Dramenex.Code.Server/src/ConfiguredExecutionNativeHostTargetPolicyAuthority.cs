/*
 * Resolves the host execution policy for one account, machine and target from configured options,
 * and returns null when a configured entry is missing, ambiguous or out of range. ResolveAsync
 * unpacks an authenticated scope and passes its three identifiers to ResolveRegisteredTargetAsync.
 * That method checks the identifiers, finds exactly one matching entry and validates each field
 * against the entry's isolation profile. It then canonicalizes and sorts the allowed directories
 * and environment names and builds a snapshot carrying two SHA-256 revisions over length-prefixed
 * fields. No state is kept besides the injected options, and every result is an already completed
 * task.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Dramenex.Contracts.Execution;
using Microsoft.Extensions.Options;

namespace Dramenex.Code.Server;

internal sealed class ConfiguredExecutionNativeHostTargetPolicyAuthority : IExecutionNativeHostTargetPolicyAuthority
{
    /// <summary>
    /// Options are read through Value on each resolve, so the entry list is looked up again on
    /// every call.
    /// </summary>
    private readonly IOptions<ExecutionNativeHostPolicyOptions> options;

    public ConfiguredExecutionNativeHostTargetPolicyAuthority(
        IOptions<ExecutionNativeHostPolicyOptions> options)
    {
        this.options = options;
    }

    /// <summary>
    /// Throws only for a null scope. Every other failure comes back as a null snapshot from
    /// ResolveRegisteredTargetAsync.
    /// </summary>
    public Task<ExecutionNativeHostTargetPolicySnapshot?> ResolveAsync(
        ExecutionNativeMachineAuthenticatedScope authenticatedScope,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authenticatedScope);
        return ResolveRegisteredTargetAsync(
            authenticatedScope.AccountId,
            authenticatedScope.MachineId,
            authenticatedScope.TargetId,
            cancellationToken);
    }

    public Task<ExecutionNativeHostTargetPolicySnapshot?> ResolveRegisteredTargetAsync(
        string accountId,
        string machineId,
        string targetId,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked once here. After this point the work is synchronous and never
        // observes the token again.
        cancellationToken.ThrowIfCancellationRequested();
        // A null identifier becomes an empty string, which fails SafeIdentifier because it needs
        // at least one character. The result is null rather than an exception.
        if (!SafeIdentifier.IsMatch(accountId ?? string.Empty) ||
            !SafeIdentifier.IsMatch(machineId ?? string.Empty) ||
            !SafeIdentifier.IsMatch(targetId ?? string.Empty))
        {
            return Task.FromResult<ExecutionNativeHostTargetPolicySnapshot?>(null);
        }

        var configured = options.Value?.Targets;
        // An empty or oversized target list rejects every lookup instead of being truncated. For
        // example, 65 entries make even a single valid target unresolvable.
        if (configured is null || configured.Count is < 1 or > 64)
        {
            return Task.FromResult<ExecutionNativeHostTargetPolicySnapshot?>(null);
        }

        // Duplicate configured identities fail closed; they never select by array order.
        var matches = configured.Where(entry =>
            entry is not null &&
            string.Equals(entry.AccountId, accountId, StringComparison.Ordinal) &&
            string.Equals(entry.MachineId, machineId, StringComparison.Ordinal) &&
            string.Equals(entry.TargetId, targetId, StringComparison.Ordinal)).ToArray();
        // Null entries are skipped by the filter, and zero matches also yield null.
        if (matches.Length != 1)
        {
            return Task.FromResult<ExecutionNativeHostTargetPolicySnapshot?>(null);
        }

        var entry = matches[0];
        // Only these two Linux profiles count as process isolation, and only they get defaulted
        // limits below.
        var linuxContainer = entry.IsolationProfile == "linux-podman-v1";
        var linuxBubblewrap = entry.IsolationProfile ==
            "linux-mxc-bwrap-v1";
        var linuxProcessIsolation = linuxContainer || linuxBubblewrap;
        var windowsLpac =
            entry.IsolationProfile == "windows-lpac-v1";
        // Linux profiles fall back to 128 when ProcessLimit is unset. The LPAC profile keeps
        // whatever is configured, and other profiles get null. For example, podman with null gives
        // 128, while LPAC with null stays null and is rejected below.
        var effectiveProcessLimit = linuxProcessIsolation
            ? entry.ProcessLimit ??
              128
            : windowsLpac
                ? entry.ProcessLimit
                : null;
        // Uses the same fallback shape as the process limit, with a default of 2000 millicores for
        // the Linux profiles.
        var effectiveCpuLimit = linuxProcessIsolation
            ? entry.CpuLimitMillicores ??
              2000
            : windowsLpac
                ? entry.CpuLimitMillicores
                : null;

        // Any failed rule rejects the whole entry with null and no reason. The LPAC and Linux
        // profiles all require the effective limits to be exactly 128 and 2000. Memory must lie
        // between 64 MiB and 256 GiB inclusive. The heartbeat must be at least 100 ms and strictly
        // below the lease, so a 1000 ms lease with a 1000 ms heartbeat fails. The output limit may
        // be 0 to 262144 bytes.
        if (!entry.ExplicitEnabled ||
            !entry.AllowsHostProcess ||
            !SafeIdentifier.IsMatch(entry.AccountId) ||
            !SafeIdentifier.IsMatch(entry.MachineId) ||
            !SafeIdentifier.IsMatch(entry.TargetId) ||
            !ExecutionNativeRemotePaths.IsSupportedOperatingSystem(entry.TargetOperatingSystem) ||
            entry.IsolationProfile is not ("trusted-host-v1" or
                "windows-lpac-v1" or
                "linux-podman-v1" or
                "linux-mxc-bwrap-v1") ||
            entry.IsolationProfile == "trusted-host-v1" &&
                entry.TargetOperatingSystem != "windows" ||
            entry.IsolationProfile == "windows-lpac-v1" &&
                (entry.TargetOperatingSystem != "windows" ||
                entry.ContainerImageDigest is not null ||
                entry.ContainerRuntimeId is not null ||
                effectiveProcessLimit != 128 ||
                effectiveCpuLimit !=
                    2000) ||
            entry.IsolationProfile == "linux-podman-v1" &&
                (entry.TargetOperatingSystem != "linux" ||
                !ExecutionNativeIsolationPolicy.IsValidContainerImageDigest(
                    entry.ContainerImageDigest) ||
                entry.ContainerRuntimeId is not "runsc" ||
                effectiveProcessLimit != 128 ||
                effectiveCpuLimit !=
                    2000) ||
            entry.IsolationProfile == "linux-mxc-bwrap-v1" &&
                (entry.TargetOperatingSystem != "linux" ||
                entry.ContainerImageDigest is not null ||
                entry.ContainerRuntimeId is not
                    "mxc-bwrap" ||
                effectiveProcessLimit != 128 ||
                effectiveCpuLimit !=
                    2000) ||
            !linuxProcessIsolation && !windowsLpac &&
                (entry.ContainerImageDigest is not null ||
                entry.ContainerRuntimeId is not null ||
                entry.ProcessLimit is not null ||
                entry.CpuLimitMillicores is not null) ||
            !ExecutionWorkIdentityPolicy.IsDigest(entry.ExpectedToolchainDigest) ||
            entry.ProcessMemoryLimitBytes is < 67108864L or > 274877906944L ||
            entry.AllowedCanonicalDirectories is null ||
            entry.AllowedCanonicalDirectories.Count is < 1 or > 64 ||
            entry.AllowedCanonicalDirectories.Any(directory =>
                string.IsNullOrWhiteSpace(directory) || directory.Length > 4096 ||
                directory.Any(char.IsControl)) ||
            entry.AllowedEnvironmentNames is null ||
            entry.AllowedEnvironmentNames.Count > 128 ||
            entry.AllowedEnvironmentNames.Any(name => name is null || !EnvironmentName.IsMatch(name)) ||
            entry.AllowedEnvironmentNames.Distinct(StringComparer.Ordinal).Count() !=
                entry.AllowedEnvironmentNames.Count ||
            entry.ClaimLeaseMilliseconds is < 1000
                or > 900000 ||
            entry.HeartbeatIntervalMilliseconds <
                100 ||
            entry.HeartbeatIntervalMilliseconds >= entry.ClaimLeaseMilliseconds ||
            entry.MaximumOutputBytesPerStream is < 0 or > 262144)
        {
            return Task.FromResult<ExecutionNativeHostTargetPolicySnapshot?>(null);
        }

        // Windows paths are compared without regard to case, and Linux paths compare exactly.
        var comparer = entry.TargetOperatingSystem == "windows"
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;
        var canonicalDirectories = new List<string>(entry.AllowedCanonicalDirectories.Count);
        foreach (var directory in entry.AllowedCanonicalDirectories)
        {
            // A single directory that cannot be canonicalized for the target OS rejects the whole
            // entry.
            if (!ExecutionNativeRemotePaths.TryCanonicalizeAbsolute(
                    directory,
                    entry.TargetOperatingSystem,
                    out var canonical))
            {
                return Task.FromResult<ExecutionNativeHostTargetPolicySnapshot?>(null);
            }

            canonicalDirectories.Add(canonical);
        }

        // Sorting makes both revisions independent of the order the directories were configured
        // in.
        var directories = canonicalDirectories
            .Distinct(comparer)
            .OrderBy(path => path, comparer)
            .ToArray();
        // Entries that collapse to the same canonical path shrink the array, so duplicates are
        // rejected instead of silently merged. On Windows, two entries whose canonical forms
        // differ only in letter case trigger this.
        if (directories.Length != entry.AllowedCanonicalDirectories.Count)
        {
            return Task.FromResult<ExecutionNativeHostTargetPolicySnapshot?>(null);
        }
        // Duplicates were already rejected above, so only ordering is needed here.
        var environmentNames = entry.AllowedEnvironmentNames
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToArray();
        // The isolation revision omits identity, timing, output and enablement fields. Targets
        // with identical isolation settings therefore share this value while their full revisions
        // differ.
        var isolationPolicyRevision = ComputeIsolationPolicyRevision(
            entry,
            directories,
            environmentNames);
        var revision = ComputePolicyRevision(entry, directories, environmentNames);
        // An image digest is passed on only for the podman profile, and a runtime id for either
        // Linux profile. Other profiles get nulls even though validation has already required
        // those fields to be null.
        return Task.FromResult<ExecutionNativeHostTargetPolicySnapshot?>(
            new ExecutionNativeHostTargetPolicySnapshot(
                entry.AccountId,
                entry.MachineId,
                entry.TargetId,
                entry.TargetOperatingSystem,
                revision,
                entry.ExpectedToolchainDigest,
                entry.ProcessMemoryLimitBytes,
                Array.AsReadOnly(directories),
                Array.AsReadOnly(environmentNames),
                entry.ClaimLeaseMilliseconds,
                entry.HeartbeatIntervalMilliseconds,
                entry.MaximumOutputBytesPerStream,
                entry.AllowsHostProcess,
                entry.IsolationProfile,
                isolationPolicyRevision,
                linuxContainer ? entry.ContainerImageDigest : null,
                linuxProcessIsolation ? entry.ContainerRuntimeId : null,
                effectiveProcessLimit,
                effectiveCpuLimit));
    }

    /// <summary>
    /// The hashed input is the version tag followed by the fields in a fixed order. Reordering,
    /// adding or removing any WriteField call changes every revision produced.
    /// </summary>
    private static string ComputeIsolationPolicyRevision(
        ExecutionNativeHostPolicyEntry entry,
        IReadOnlyList<string> directories,
        IReadOnlyList<string> environmentNames)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            // The leading tag keeps this hash distinct from ComputePolicyRevision even when the
            // remaining bytes would coincide.
            WriteField(writer, "dramenex.execution-native-isolation-policy.v2");
            WriteField(writer, entry.IsolationProfile);
            WriteField(writer, entry.TargetOperatingSystem);
            WriteField(writer, entry.ExpectedToolchainDigest);
            WriteField(writer, "container-scope");
            // Null optional values are written as empty fields, so the field count stays fixed
            // whichever profile is used.
            WriteField(writer, entry.ContainerImageDigest ?? string.Empty);
            WriteField(writer, entry.ContainerRuntimeId ?? string.Empty);
            WriteField(writer, EffectiveProcessLimit(entry)?.ToString(
                CultureInfo.InvariantCulture) ?? string.Empty);
            WriteField(writer, EffectiveCpuLimitMillicores(entry)?.ToString(
                CultureInfo.InvariantCulture) ?? string.Empty);
            WriteField(writer, entry.ProcessMemoryLimitBytes.ToString(CultureInfo.InvariantCulture));
            // Writing the count before the list keeps the boundary between directories and
            // environment names unambiguous.
            WriteField(writer, directories.Count.ToString(CultureInfo.InvariantCulture));
            foreach (var directory in directories)
            {
                WriteField(writer, directory);
            }

            WriteField(writer, environmentNames.Count.ToString(CultureInfo.InvariantCulture));
            foreach (var name in environmentNames)
            {
                WriteField(writer, name);
            }

            WriteField(writer, entry.AllowsHostProcess
                ? "host-process-enabled"
                : "host-process-disabled");
        }

        // Produces "sha256:" followed by 64 lowercase hex digits.
        return "sha256:" + Convert.ToHexStringLower(
            SHA256.HashData(stream.ToArray()));
    }

    /// <summary>
    /// Covers everything that defines the target, including identity and timing, so any configured
    /// change to an accepted entry yields a new revision.
    /// </summary>
    private static string ComputePolicyRevision(
        ExecutionNativeHostPolicyEntry entry,
        IReadOnlyList<string> directories,
        IReadOnlyList<string> environmentNames)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
        {
            // Uses a different tag and extra section labels from the isolation revision, so the
            // two hashes cannot be confused.
            WriteField(writer, "dramenex.native-work.v1");
            WriteField(writer, "target-identity");
            WriteField(writer, entry.AccountId);
            WriteField(writer, entry.MachineId);
            WriteField(writer, entry.TargetId);
            WriteField(writer, entry.TargetOperatingSystem);
            WriteField(writer, entry.IsolationProfile);
            WriteField(writer, entry.ExpectedToolchainDigest);
            WriteField(writer, "container-scope");
            WriteField(writer, entry.ContainerImageDigest ?? string.Empty);
            WriteField(writer, entry.ContainerRuntimeId ?? string.Empty);
            WriteField(writer, EffectiveProcessLimit(entry)?.ToString(
                CultureInfo.InvariantCulture) ?? string.Empty);
            WriteField(writer, EffectiveCpuLimitMillicores(entry)?.ToString(
                CultureInfo.InvariantCulture) ?? string.Empty);
            WriteField(writer, entry.ProcessMemoryLimitBytes.ToString(CultureInfo.InvariantCulture));
            WriteField(writer, "directories");
            WriteField(writer, directories.Count.ToString(CultureInfo.InvariantCulture));
            foreach (var directory in directories)
            {
                WriteField(writer, directory);
            }

            WriteField(writer, "environment-names");
            WriteField(writer, environmentNames.Count.ToString(CultureInfo.InvariantCulture));
            foreach (var name in environmentNames)
            {
                WriteField(writer, name);
            }

            WriteField(writer, entry.ClaimLeaseMilliseconds.ToString(CultureInfo.InvariantCulture));
            WriteField(writer, entry.HeartbeatIntervalMilliseconds.ToString(CultureInfo.InvariantCulture));
            WriteField(writer, entry.MaximumOutputBytesPerStream.ToString(CultureInfo.InvariantCulture));
            WriteField(writer, entry.ExplicitEnabled ? "explicitly-enabled" : "disabled");
            WriteField(writer, entry.AllowsHostProcess ? "enabled" : "disabled");
        }
        return "sha256:" + Convert.ToHexStringLower(SHA256.HashData(stream.ToArray()));
    }

    /// <summary>
    /// Each field is a 4-byte length followed by its UTF-8 bytes. Thus "ab" then "c" hashes
    /// differently from "a" then "bc". The writer's encoding is unused because raw bytes are
    /// written.
    /// </summary>
    private static void WriteField(BinaryWriter writer, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }

    /// <summary>
    /// Recomputes the same effective value as the inline logic in ResolveRegisteredTargetAsync, so
    /// the hashes see the defaulted 128 rather than a null.
    /// </summary>
    private static int? EffectiveProcessLimit(ExecutionNativeHostPolicyEntry entry) =>
        IsLinuxContainerProfile(entry.IsolationProfile)
            ? entry.ProcessLimit ?? 128
            : entry.IsolationProfile == "windows-lpac-v1"
                ? entry.ProcessLimit
                : null;

    /// <summary>
    /// Mirrors the inline CPU fallback so that a defaulted 2000 is hashed the same as an explicit
    /// 2000.
    /// </summary>
    private static int? EffectiveCpuLimitMillicores(ExecutionNativeHostPolicyEntry entry) =>
        IsLinuxContainerProfile(entry.IsolationProfile)
            ? entry.CpuLimitMillicores ??
              2000
            : entry.IsolationProfile == "windows-lpac-v1"
                ? entry.CpuLimitMillicores
                : null;

    private static bool IsLinuxContainerProfile(string isolationProfile) =>
        isolationProfile == "linux-podman-v1" ||
        isolationProfile == "linux-mxc-bwrap-v1";

    /// <summary>
    /// Allows 1 to 200 characters starting with a letter or digit. \A and \z reject a trailing
    /// newline that $ would accept.
    /// </summary>
    private static readonly Regex SafeIdentifier = new(
        @"\A[a-zA-Z0-9][a-zA-Z0-9._:@+\-]{0,199}\z",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Allows 1 to 128 characters in total, starting with a letter or underscore.
    /// </summary>
    private static readonly Regex EnvironmentName = new(
        @"\A[A-Za-z_][A-Za-z0-9_]{0,127}\z",
        RegexOptions.CultureInvariant);
}
