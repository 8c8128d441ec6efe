/*
 * Holds the constants, file names, size and time limits, state names and JSON settings shared by a
 * gated Linux MXC job supervisor and the side that talks to it, plus checks on a process spec
 * before it is run. RequireSpec first checks the platform, isolation profile, policy and numeric
 * limits, then path shape through RequireAbsolutePath, then containment between grants through
 * IsWithin. The records at the end hold runtime component digests, the supervisor's status report
 * and the release signal.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Mxc.Sdk;
using Dramenex.Contracts.Execution;

namespace Dramenex.NativeProcessIsolation;

/// <summary>Exact Linux MXC-engine gated transport and private job protocol.</summary>
public static class NativeMxcLinuxProtocol
{
    public const int Version = 1;
    /// <summary>
    /// Any private or toolchain grant that contains one of these directories, or sits inside one,
    /// is rejected by RequireSpec.
    /// </summary>
    internal static IReadOnlyList<string> DeniedResolverRuntimeDirectories { get; } =
        Array.AsReadOnly(new[] { "/run/systemd/resolve", "/run/NetworkManager", "/run/resolvconf" });
    public const string SupervisorCommand = "native-mxc-supervisor"; public const string RequestFileName = "mxc-request.json"; public const string StatusFileName = "mxc-status.json"; public const string ReleaseFileName = "mxc-release.json"; public const string LeaseFileName = "mxc-lease.json"; public const string StandardOutputFileName = "mxc-stdout.bin"; public const string StandardErrorFileName = "mxc-stderr.bin";
    public const int MaximumMetadataBytes = 128 * 1024; public const int MaximumOutputBytesPerStream = 8 * 1024 * 1024; public const int MaximumBootstrapBytes = 64 * 1024; public const int BootstrapTimeoutMs = 30_000; public const int MaximumGateWaitMs = 120_000;
    public const string StateReady = "ready-gated"; public const string StateReleased = "released"; public const string StateCompleted = "completed"; public const string StateFailed = "failed";
    /// <summary>
    /// Web defaults give camelCase property names. Turning off case-insensitive matching means
    /// names must match exactly. Unknown members make deserialization throw, and nesting is capped
    /// at 16 levels.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = false, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 16 };
    /// <summary>
    /// Hashes the UTF-8 bytes and writes the 32-byte digest as 64 lowercase hex characters, so the
    /// result is always 71 characters long, prefix included.
    /// </summary>
    public static string IdentityDigest(string identity) => "sha256:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(identity)));
    /// <summary>
    /// Accepts only "scope_" followed by exactly 32 lowercase hex digits (6 + 32 = 38 characters).
    /// For example, "scope_" + 32 hex gives "dramenex-native-" + those 32 hex + ".service".
    /// </summary>
    public static string UnitNameForScope(string scopeId) { if (!scopeId.StartsWith("scope_", StringComparison.Ordinal) || scopeId.Length != 38 || scopeId.AsSpan(6).ContainsAnyExcept("0123456789abcdef")) throw new ArgumentException("mxc_process_scope_id_invalid", nameof(scopeId)); return "dramenex-native-" + scopeId[6..] + ".service"; }
    /// <summary>
    /// Throws on the first check that fails. Path shape is checked before any containment test, so
    /// IsWithin only ever compares absolute paths with no empty, "." or ".." segments.
    /// </summary>
    public static void RequireSpec(NativeMxcLinuxProcessSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException("mxc_requires_linux");
        if (spec.IsolationBinding.IsolationProfile != "linux-mxc-bwrap-v1") throw new ArgumentException("mxc_isolation_profile_invalid");
        ExecutionNativeIsolationPolicy.Require(spec.IsolationBinding, "linux");
        // Memory must be from 64 MiB to 256 GiB inclusive. The process and CPU limits must equal
        // exactly 128 and 2000. The timeout must be from 1 ms to 1,200,000 ms (20 minutes).
        if (string.IsNullOrWhiteSpace(spec.OperationIdentity) || Encoding.UTF8.GetByteCount(spec.OperationIdentity) > 32768 || spec.MemoryLimitBytes < 64L * 1024 * 1024 || spec.MemoryLimitBytes > 256L * 1024 * 1024 * 1024 || spec.ProcessLimit != 128 || spec.CpuLimitMillicores != 2000 || spec.TimeoutMs is < 1 or > 1_200_000 || spec.Arguments.Count > 256 || spec.ToolchainDirectories.Count > 32) throw new ArgumentException("mxc_process_spec_invalid");
        foreach (var path in new[] { spec.ExecutablePath, spec.WorkingDirectory, spec.SourceWorkspaceDirectory, spec.OwnedOperationDirectory, spec.PrivateHomeDirectory, spec.PrivateTempDirectory }.Concat(spec.ToolchainDirectories)) RequireAbsolutePath(path);
        var privateRoots = new[] { spec.SourceWorkspaceDirectory, spec.PrivateHomeDirectory, spec.PrivateTempDirectory, spec.OwnedOperationDirectory };
        // Each pair is tested in both directions. Since IsWithin is true for equal paths, two
        // identical private roots also count as overlapping.
        for (var index = 0; index < privateRoots.Length; index++) for (var other = index + 1; other < privateRoots.Length; other++) if (IsWithin(privateRoots[index], privateRoots[other]) || IsWithin(privateRoots[other], privateRoots[index])) throw new ArgumentException("mxc_private_grants_overlap");
        // Toolchain roots may overlap each other, but none may contain, or lie inside, any of the
        // four private roots.
        if (spec.ToolchainDirectories.Any(root => IsWithin(spec.OwnedOperationDirectory, root) || IsWithin(root, spec.OwnedOperationDirectory) || IsWithin(spec.SourceWorkspaceDirectory, root) || IsWithin(root, spec.SourceWorkspaceDirectory) || IsWithin(spec.PrivateHomeDirectory, root) || IsWithin(root, spec.PrivateHomeDirectory) || IsWithin(spec.PrivateTempDirectory, root) || IsWithin(root, spec.PrivateTempDirectory))) throw new ArgumentException("mxc_toolchain_grant_exposes_private_state");
        if (privateRoots.Concat(spec.ToolchainDirectories).Any(root => DeniedResolverRuntimeDirectories.Any(denied => IsWithin(root, denied) || IsWithin(denied, root)))) throw new ArgumentException("mxc_grant_overlaps_denied_host_runtime");
        // The working directory must be the workspace itself or lie under it. The executable may
        // lie in the workspace or in any toolchain root.
        if (!IsWithin(spec.WorkingDirectory, spec.SourceWorkspaceDirectory) || (!IsWithin(spec.ExecutablePath, spec.SourceWorkspaceDirectory) && !spec.ToolchainDirectories.Any(root => IsWithin(spec.ExecutablePath, root)))) throw new ArgumentException("mxc_process_path_not_admitted");
        // Arguments and environment values are capped at 16 KiB of UTF-8 each. There can be at
        // most 128 environment entries, and each key must be non-empty and free of '=' and NUL.
        if (spec.Arguments.Any(value => value is null || value.Contains('\0') || Encoding.UTF8.GetByteCount(value) > 16 * 1024) || spec.Environment.Count > 128 || spec.Environment.Any(item => string.IsNullOrEmpty(item.Key) || item.Key.Contains('=') || item.Key.Contains('\0') || item.Value is null || item.Value.Contains('\0') || Encoding.UTF8.GetByteCount(item.Value) > 16 * 1024)) throw new ArgumentException("mxc_process_input_invalid");
    }
    /// <summary>
    /// A pure string test that never touches the filesystem. For root "/a/b", "/a/b/c" is within it
    /// but "/a/bc" is not, because the match requires the prefix "/a/b/". Trailing slashes are
    /// trimmed from the root only.
    /// </summary>
    public static bool IsWithin(string path, string root) => path == root || path.StartsWith(root.TrimEnd('/') + "/", StringComparison.Ordinal);
    public static void RequireAbsolutePath(string path)
    {
        // Splitting on '/' and skipping the leading empty part catches "." and ".." segments and
        // also trailing slashes: "/a/".Split gives "", "a", "", and the final empty part is
        // rejected.
        if (string.IsNullOrEmpty(path) || path[0] != '/' || path == "/" || path.Contains('\0') || path.Contains('\\') || path.Contains("//", StringComparison.Ordinal) || path.Split('/').Skip(1).Any(part => part is "" or "." or "..")) throw new ArgumentException("mxc_absolute_path_invalid");
    }
}

public sealed record NativeMxcLinuxRuntimeComponents(string RuntimeDigest, string BridgeDigest);
/// <summary>
/// The truncation flags default to false, and BootstrapCheckFailure is left out of the written JSON
/// when it is null.
/// </summary>
public sealed record NativeMxcLinuxSupervisorStatus(int Version, string ProcessScopeId, string OperationIdentityDigest, string UnitName, string UnitInvocationId, string State, ExecutionNativeStartedMxcScopeEvidence Measurement, long ProcessStartedAtUnixMilliseconds, int? ExitCode, string DenialCode, bool StandardOutputTruncated = false, bool StandardErrorTruncated = false, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? BootstrapCheckFailure = null);
/// <summary>
/// Carries the protocol version, the scope id and the lease nonce.
/// </summary>
public sealed record NativeMxcLinuxReleaseSignal(int Version, string ProcessScopeId, string LeaseNonce);
