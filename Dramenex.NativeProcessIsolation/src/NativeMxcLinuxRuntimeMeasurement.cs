/*
 * Computes two SHA-256 digests that pin the exact bytes of the MXC runtime on Linux: one over the
 * managed SDK assembly, its loaded native library and the helper executables it uses, and one over
 * this assembly plus the supervisor entry executable and managed entry assembly. Measure validates
 * the invocation, collects a MeasuredContentFact (logical name, byte length, content digest) per
 * component, and folds each list into a domain-separated canonical digest. Files are read through
 * an anchor on their parent directory that opens the bare name without following symlinks,
 * requires a bounded single-link regular file, and re-checks its identity after reading. The
 * native library is also cross-checked against /proc/self/maps before and after the SDK version
 * query. The bootstrap Python interpreter must lie in root-owned directories that are not group-
 * or other-writable.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Dramenex.Contracts.Execution;
using Microsoft.Mxc.Sdk.V1;

namespace Dramenex.NativeProcessIsolation;

/// <summary>
/// Measures exact ordinary-file MXC runtime components before executor admission and container creation.
/// </summary>
public static partial class NativeMxcLinuxRuntimeMeasurement
{
    /// <summary>
    /// Domain strings are hashed first in ComputeCanonicalDigest, which keeps the SDK and bridge
    /// hash inputs distinct even for identical fact lists.
    /// </summary>
    private const string SdkDomain = "sdk1.0.0";
    private const string BridgeDomain = "dramenex-mxc-bridge-v1";
    /// <summary>
    /// 64 MiB (67,108,864 bytes) caps every measured file, both through the statx size checked
    /// before reading and through the bounded read itself.
    /// </summary>
    private const int MaximumFileBytes = 64 * 1024 * 1024;
    /// <summary>
    /// Upper bound for the /proc/self/maps content; an empty read is rejected as well.
    /// </summary>
    private const int MaximumMapsBytes = 8 * 1024 * 1024;
    private const string NativeLibraryFileName = "libmxc_ffi.so";
    /// <summary>
    /// Required assembly name of the managed supervisor entry, and the exact file name the apphost
    /// form must have.
    /// </summary>
    private const string ExpectedSupervisorAssemblyName = "dramenex";
    private const string TrustedBootstrapPythonPath = "/usr/bin/python3";

    // STATX_INO | STATX_MNT_ID.
    private const int StatxMeasurementMask = 0x1100;

    // O_PATH | O_CLOEXEC.
    private const ulong OpenPathFlags = 0x28_0000;

    // RESOLVE_NO_XDEV | RESOLVE_NO_MAGICLINKS | RESOLVE_BENEATH.
    private const ulong ResolveEntryFlags = 0x0B;

    // RESOLVE_NO_XDEV | RESOLVE_NO_MAGICLINKS | RESOLVE_NO_SYMLINKS | RESOLVE_BENEATH.
    private const ulong ResolveMeasuredFileFlags = 0x0F;

    /// <summary>
    /// Measures SDK authority and complete runtime command evidence from SDK and process-owned facts.
    /// </summary>
    /// <param name="invocation">Active SDK executable, command argument prefix, and executable search authorities.</param>
    /// <returns>Native digests ready for independent launch and accepted work-authority comparison.</returns>
    public static NativeMxcLinuxRuntimeComponents Measure(
        NativeMxcLinuxSupervisorInvocation invocation)
    {
        if (!OperatingSystem.IsLinux())
        {
            throw new PlatformNotSupportedException("mxc_runtime_measurement_requires_linux");
        }
        ArgumentNullException.ThrowIfNull(invocation);
        ValidateInvocation(invocation);
        // Runtime facts are gathered and hashed before bridge facts, and every measurement throws
        // on its first failed check, so no digest is returned from partial evidence.
        IReadOnlyList<MeasuredContentFact> runtimeComponents =
            MeasureRuntimeComponents(invocation);
        string sdkDigest = ComputeCanonicalDigest(SdkDomain, runtimeComponents);
        IReadOnlyList<MeasuredContentFact> bridgeComponents =
            MeasureBridgeComponents(invocation);
        string bridgeDigest = ComputeCanonicalDigest(BridgeDomain, bridgeComponents);
        // The computed strings must also pass the shared digest-format policy before they are
        // returned.
        if (!ExecutionWorkIdentityPolicy.IsDigest(sdkDigest) ||
            !ExecutionWorkIdentityPolicy.IsDigest(bridgeDigest))
        {
            throw new InvalidOperationException("mxc_computed_measurement_digest_invalid");
        }

        return new NativeMxcLinuxRuntimeComponents(sdkDigest, bridgeDigest);
    }

    /// <summary>
    /// Checks the invocation's shape before any file is measured; each failure throws
    /// ArgumentException naming the invocation parameter.
    /// </summary>
    private static void ValidateInvocation(NativeMxcLinuxSupervisorInvocation invocation)
    {
        if (string.IsNullOrWhiteSpace(invocation.ExecutablePath) ||
            !Path.IsPathFullyQualified(invocation.ExecutablePath))
        {
            throw new ArgumentException("mxc_invocation_executable_path_invalid", nameof(invocation));
        }
        // One or two prefix arguments are allowed here; MeasureBridgeComponents later narrows this
        // to exactly two for a dotnet host and exactly one for the apphost.
        if (invocation.ArgumentsPrefix is null ||
            invocation.ArgumentsPrefix.Count is < 1 or > 2 ||
            invocation.ArgumentsPrefix.Any(value =>
                string.IsNullOrWhiteSpace(value) || value.Contains('\0')))
        {
            throw new ArgumentException("mxc_invocation_arguments_invalid", nameof(invocation));
        }
        // Between 1 and 32 search directories are accepted.
        if (invocation.RuntimeSearchDirectories is null ||
            invocation.RuntimeSearchDirectories.Count is < 1 or > 32)
        {
            throw new ArgumentException("mxc_invocation_search_directories_invalid", nameof(invocation));
        }
        // Ordinal set: an exact duplicate is rejected, while entries that differ only by case
        // count as different directories.
        HashSet<string> directories = new(StringComparer.Ordinal);
        foreach (string directory in invocation.RuntimeSearchDirectories)
        {
            // Each entry must already be in normalized absolute form, so "/usr/bin/../bin" fails
            // because GetFullPath yields "/usr/bin"; a colon, newline or carriage return anywhere
            // in the entry is refused.
            if (string.IsNullOrWhiteSpace(directory) ||
                !Path.IsPathFullyQualified(directory) ||
                !Directory.Exists(directory) ||
                directory.Contains(':') ||
                directory.Contains('\n') ||
                directory.Contains('\r') ||
                !string.Equals(Path.GetFullPath(directory), directory, StringComparison.Ordinal) ||
                !directories.Add(directory))
            {
                throw new ArgumentException("mxc_invocation_search_directory_invalid", nameof(invocation));
            }

            // Opening an anchor and asserting it unchanged shows the directory can be held by
            // descriptor now; the anchor is disposed at once, so later lookups reopen it by path.
            using var directoryAnchor = NativeLinuxDirectoryAnchor.Open(directory);
            directoryAnchor.AssertUnchanged();
        }
    }

    /// <summary>
    /// Produces seven facts: the managed SDK assembly, libmxc_ffi.so, bwrap, systemd-run,
    /// systemctl, env and the bootstrap Python interpreter.
    /// </summary>
    private static IReadOnlyList<MeasuredContentFact> MeasureRuntimeComponents(
        NativeMxcLinuxSupervisorInvocation invocation)
    {
        var facts = new List<MeasuredContentFact>(7);
        var sdkAssembly = typeof(MxcContainer).Assembly;
        if (!ReferenceEquals(typeof(MxcPlatform).Assembly, sdkAssembly) ||
            !string.Equals(sdkAssembly.GetName().Name, "Microsoft.Mxc.Sdk", StringComparison.Ordinal) ||
            sdkAssembly.GetName().Version != new Version(1, 0, 0, 0))
        {
            throw new InvalidOperationException("mxc_managed_sdk_loaded_identity_invalid");
        }

        // Location is empty for assemblies loaded from a single-file bundle or from memory, and
        // measurement is refused in that case.
        string managedSdkPath = sdkAssembly.Location;
        if (string.IsNullOrWhiteSpace(managedSdkPath) ||
            !File.Exists(managedSdkPath))
        {
            throw new InvalidOperationException("mxc_managed_sdk_single_file_hash_unavailable");
        }
        // Loader snapshot and independent directory-anchored snapshot must be the same bytes.
        byte[] managedSdkBytes = ReadAndVerifyAssemblyBytes(
            sdkAssembly,
            Path.GetFullPath(managedSdkPath),
            "Microsoft.Mxc.Sdk",
            new Version(1, 0, 0, 0));
        string managedSdkDigest =
            "sha256:" + Convert.ToHexStringLower(SHA256.HashData(managedSdkBytes));
        facts.Add(new MeasuredContentFact(
            "Microsoft.Mxc.Sdk.dll",
            managedSdkBytes.Length,
            managedSdkDigest));
        // The native library check takes the SDK assembly already verified above and asks it to
        // report its native version.
        facts.Add(MeasureLoadedNativeLibrary(sdkAssembly));

        // bwrap is found through the caller's search directories and measured at its final symlink
        // target; the three fixed helpers below must sit at their /usr/bin paths and may not be
        // symlinks.
        string bubblewrapPath = LocateExecutable("bwrap", invocation.RuntimeSearchDirectories);
        MeasuredContentFact bubblewrapFact = MeasureRegularFile("bwrap", bubblewrapPath);
        facts.Add(bubblewrapFact);
        facts.Add(MeasureFixedExecutable("systemd-run", "/usr/bin/systemd-run"));
        facts.Add(MeasureFixedExecutable("systemctl", "/usr/bin/systemctl"));
        facts.Add(MeasureFixedExecutable("env", "/usr/bin/env"));
        // The resolved interpreter path is part of the logical name, e.g.
        // "bootstrap-python3:/usr/bin/python3.12", so a different interpreter file changes the SDK
        // digest even if its bytes were identical.
        string bootstrapPython = ResolveTrustedBootstrapPythonExecutable();
        facts.Add(MeasureElfExecutable(
            "bootstrap-python3:" + bootstrapPython,
            bootstrapPython));
        return facts;
    }

    /// <summary>
    /// Resolves /usr/bin/python3 to the interpreter it names: the entry itself, or the versioned
    /// python3.N beside it that its symlink names. Every directory on the way must be root-owned and
    /// not group- or other-writable, and the interpreter a root-owned single-link ELF executable.
    /// </summary>
    internal static string ResolveTrustedBootstrapPythonExecutable()
    {
        string directory = Path.GetDirectoryName(TrustedBootstrapPythonPath)!;
        // Ancestors are checked top-down by path; /usr/bin itself is checked through the same
        // anchor that is then searched, so the directory whose ownership was verified is the one
        // the entry is read from.
        RequireRootOwnedSystemDirectory("/");
        RequireRootOwnedSystemDirectory("/usr");
        using NativeLinuxDirectoryAnchor anchor = NativeLinuxDirectoryAnchor.Open(directory);
        RequireRootOwnedSystemDirectory(anchor);
        string name = Path.GetFileName(TrustedBootstrapPythonPath);
        // The inspection opens with no-follow, so a symlink entry reports its own link mode rather
        // than the target's.
        StatxBuffer entry = InspectAnchoredEntry(anchor, name);
        if ((entry.Mode & NativeLinuxInterop.FileTypeMask) == NativeLinuxInterop.S_IFLNK)
        {
            // The link text is read by path and must be a bare versioned name such as python3.12,
            // which keeps the target inside the same anchored directory; targets like ../python3
            // or /opt/python3.12 are refused.
            string? target = new FileInfo(TrustedBootstrapPythonPath).LinkTarget;
            if (target is null || !IsVersionedPythonExecutableName(target))
            {
                throw new InvalidOperationException("mxc_trusted_python3_link_untrusted");
            }
            name = target;
            // If the versioned target is itself a symlink, this no-follow stat reports a link and
            // RequireRootOwnedSafeExecutable rejects it, so at most one hop is followed.
            entry = InspectAnchoredEntry(anchor, name);
        }
        // The read reports an identity through its out parameter; comparing it with the inspected
        // stat ties the ownership and mode checks to the bytes that were read.
        byte[] bytes = NativeLinuxFileSecurity.ReadRegularFile(anchor, name, MaximumFileBytes, out NativeLinuxFileIdentity identity);
        RequireRootOwnedSafeExecutable(entry, identity, bytes, "mxc_trusted_python3_untrusted");
        anchor.AssertUnchanged();
        return Path.Combine(directory, name);
    }

    /// <summary>
    /// Accepts "python3." followed by one to four dot-separated decimal parts of one to three
    /// digits: "python3.12" and "python3.12.1" pass, while "python3.", "python3.1234" and
    /// "python3.12a" fail.
    /// </summary>
    private static bool IsVersionedPythonExecutableName(string fileName)
    {
        if (!fileName.StartsWith("python3.", StringComparison.Ordinal))
        {
            return false;
        }
        string[] components = fileName["python3.".Length..].Split('.');
        if (components.Length is < 1 or > 4)
        {
            return false;
        }
        foreach (string component in components)
        {
            if (component.Length is < 1 or > 3 ||
                !int.TryParse(
                    component,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out int value) ||
                value < 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Path overload: opens an anchor on the given directory and applies the descriptor-based check
    /// to it.
    /// </summary>
    private static void RequireRootOwnedSystemDirectory(string path)
    {
        using NativeLinuxDirectoryAnchor anchor =
            NativeLinuxDirectoryAnchor.Open(path);
        RequireRootOwnedSystemDirectory(anchor);
    }

    private static void RequireRootOwnedSystemDirectory(
        NativeLinuxDirectoryAnchor anchor)
    {
        // The statx result is taken between two anchor assertions, so the ownership check applies
        // to the directory the anchor still holds.
        anchor.AssertUnchanged();
        using DescriptorLease lease = anchor.BorrowDescriptor();
        StatxBuffer stat = NativeLinuxInterop.Statx(
            lease.Descriptor,
            StatxMeasurementMask,
            CancellationToken.None);
        if ((stat.Mode & NativeLinuxInterop.FileTypeMask) !=
                NativeLinuxInterop.DirectoryType ||
            stat.Uid != 0 ||
            (stat.Mode & 0b00_010_010) != 0)
        {
            throw new InvalidOperationException(
                "mxc_trusted_python3_system_ancestry_untrusted");
        }
        anchor.AssertUnchanged();
    }

    /// <summary>
    /// Opens one name beneath the anchored parent and returns its statx; names with a slash, "." or
    /// ".." are refused so the lookup stays a single step inside the parent.
    /// </summary>
    private static StatxBuffer InspectAnchoredEntry(
        NativeLinuxDirectoryAnchor parent,
        string name)
    {
        if (string.IsNullOrWhiteSpace(name) ||
            name.Contains('/') || name is "." or "..")
        {
            throw new InvalidOperationException(
                "mxc_trusted_python3_entry_name_invalid");
        }
        using DescriptorLease parentLease = parent.BorrowDescriptor();
        // ResolveEntryFlags omit RESOLVE_NO_SYMLINKS; the no-follow open flag instead lets a final
        // symlink be opened as itself so its mode can be inspected.
        OpenHow how = new()
        {
            Flags = OpenPathFlags |
                NativeLinuxInterop.GetNoFollowFlag(),
            Resolve = ResolveEntryFlags
        };
        using DirectoryDescriptorHandle handle =
            new(NativeLinuxInterop.OpenAt2(
                parentLease.Descriptor,
                NativeLinuxInterop.GetNullTerminatedUtf8(name),
                ref how,
                CancellationToken.None));
        return NativeLinuxInterop.Statx(
            handle.DangerousGetHandle(),
            StatxMeasurementMask,
            CancellationToken.None);
    }

    /// <summary>
    /// Rejects unless the stat shows a root-owned regular file with exactly one link, no group or
    /// other write bit, the other-execute bit set, the same device, inode and mount as the read,
    /// and an ELF image for this process architecture.
    /// </summary>
    private static void RequireRootOwnedSafeExecutable(
        StatxBuffer stat,
        NativeLinuxFileIdentity expectedIdentity,
        byte[] bytes,
        string denialCode)
    {
        var observedIdentity = new NativeLinuxFileIdentity(
            stat.DevMajor,
            stat.DevMinor,
            stat.Ino,
            stat.MountId);
        if ((stat.Mode & NativeLinuxInterop.FileTypeMask) !=
                NativeLinuxInterop.RegularFileType ||
            stat.Uid != 0 ||
            stat.NLink != 1 ||
            (stat.Mode & 0b00_010_010) != 0 ||
            observedIdentity != expectedIdentity ||
            (stat.Mode & 0b00_000_001) == 0 ||
            !IsExpectedElf(bytes))
        {
            throw new InvalidOperationException(denialCode);
        }
    }

    /// <summary>
    /// Produces three facts: this assembly, the entry host executable, and the managed supervisor
    /// assembly.
    /// </summary>
    private static IReadOnlyList<MeasuredContentFact> MeasureBridgeComponents(
        NativeMxcLinuxSupervisorInvocation invocation)
    {
        var facts = new List<MeasuredContentFact>(3);
        var bridgeAssembly = typeof(NativeMxcLinuxRuntimeMeasurement).Assembly;
        string? bridgeAssemblyPath = bridgeAssembly.Location;
        if (string.IsNullOrWhiteSpace(bridgeAssemblyPath) ||
            !File.Exists(bridgeAssemblyPath))
        {
            throw new InvalidOperationException("mxc_bridge_single_file_hash_unavailable");
        }
        // expectedVersion is null, so only the name and the MVID tie the file to the loaded bridge
        // assembly.
        byte[] bridgeAssemblyBytes = ReadAndVerifyAssemblyBytes(
            bridgeAssembly,
            Path.GetFullPath(bridgeAssemblyPath),
            "Dramenex.NativeProcessIsolation",
            expectedVersion: null);
        string bridgeAssemblyDigest =
            "sha256:" + Convert.ToHexStringLower(SHA256.HashData(bridgeAssemblyBytes));
        facts.Add(new MeasuredContentFact(
            "Dramenex.NativeProcessIsolation.dll",
            bridgeAssemblyBytes.Length,
            bridgeAssemblyDigest));

        // Symlinks are followed before the shape checks, so the file-name tests below apply to the
        // final target rather than the invoked name.
        string entryExecutable = ResolveFinalPath(Path.GetFullPath(invocation.ExecutablePath));
        if (!File.Exists(entryExecutable) || !IsExecutableFile(entryExecutable))
        {
            throw new InvalidOperationException("mxc_supervisor_entry_executable_missing_or_not_executable");
        }
        // There are two accepted shapes: a dotnet host with [supervisor dll,
        // "native-mxc-supervisor"], or an apphost named "dramenex" with only
        // ["native-mxc-supervisor"] and dramenex.dll beside it.
        if (string.Equals(
            Path.GetFileNameWithoutExtension(entryExecutable),
            "dotnet",
            StringComparison.Ordinal))
        {
            if (invocation.ArgumentsPrefix.Count != 2 ||
                !Path.IsPathFullyQualified(invocation.ArgumentsPrefix[0]) ||
                !string.Equals(
                    Path.GetExtension(invocation.ArgumentsPrefix[0]),
                    ".dll",
                    StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(
                    invocation.ArgumentsPrefix[1],
                    "native-mxc-supervisor",
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException("mxc_supervisor_dotnet_entry_shape_invalid");
            }
            // The managed entry is the first prefix argument, normalized; its assembly name is
            // enforced in MeasureManagedSupervisorEntry.
            facts.Add(MeasureElfExecutable("dotnet-host", entryExecutable));
            facts.Add(MeasureManagedSupervisorEntry(
                Path.GetFullPath(invocation.ArgumentsPrefix[0])));
        }
        else
        {
            if (!string.Equals(
                    Path.GetFileName(entryExecutable),
                    ExpectedSupervisorAssemblyName,
                    StringComparison.Ordinal) ||
                invocation.ArgumentsPrefix.Count != 1 ||
                !string.Equals(
                    invocation.ArgumentsPrefix[0],
                    "native-mxc-supervisor",
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException("mxc_supervisor_apphost_entry_shape_invalid");
            }
            facts.Add(MeasureElfExecutable("dramenex-apphost", entryExecutable));
            string? apphostDirectory = Path.GetDirectoryName(entryExecutable);
            if (apphostDirectory is null)
            {
                throw new InvalidOperationException("mxc_supervisor_apphost_directory_missing");
            }
            // dramenex.dll is looked up beside the resolved apphost, not beside a symlink that
            // pointed to it.
            string managedEntryPath = Path.Combine(apphostDirectory, "dramenex.dll");
            if (!File.Exists(managedEntryPath))
            {
                throw new InvalidOperationException("mxc_single_file_supervisor_entry_hash_unavailable");
            }
            facts.Add(MeasureManagedSupervisorEntry(managedEntryPath));
        }
        return facts;
    }

    private static MeasuredContentFact MeasureLoadedNativeLibrary(Assembly sdkAssembly)
    {
        if (!ReferenceEquals(typeof(MxcPlatform).Assembly, sdkAssembly))
        {
            throw new InvalidOperationException("mxc_sdk_platform_assembly_mismatch");
        }
        // A non-empty MXC_FFI_DIR is refused so that only the packaged image can be accepted; an
        // empty value is tolerated.
        string? nativeOverride = Environment.GetEnvironmentVariable("MXC_FFI_DIR");
        if (nativeOverride is not null && nativeOverride.Length > 0)
        {
            throw new InvalidOperationException("mxc_native_library_override_forbidden");
        }
        string packagedPath = ResolvePackagedNativeLibraryPath();
        // The packaged file is snapshotted before the version query, giving a baseline identity
        // and content for comparison.
        AnchoredFileSnapshot expectedSnapshot = ReadAnchoredRegularFile(packagedPath);
        // Before the query at most one library mapping may exist, and if one does it must already
        // be the packaged file.
        IReadOnlyList<MappedNativeLibrary> mappedBeforeLoad = ReadMappedNativeLibraries();
        if (mappedBeforeLoad.Count > 1)
        {
            throw new InvalidOperationException("mxc_native_library_multiple_loaded_images");
        }
        if (mappedBeforeLoad.Count == 1)
        {
            RequireMappedImageMatches(
                mappedBeforeLoad[0],
                packagedPath,
                expectedSnapshot.Identity);
        }

        // The SDK loader owns native initialization; this bounded query cannot accept a host path.
        string? nativeVersion = MxcPlatform.NativeVersion;
        // A blank version string, or one longer than 128 characters, counts as a failed probe.
        if (string.IsNullOrWhiteSpace(nativeVersion) || nativeVersion.Length > 128)
        {
            throw new InvalidOperationException("mxc_native_library_version_probe_invalid");
        }

        // After the query exactly one libmxc_ffi.so image must be mapped, with the packaged path,
        // device and inode.
        IReadOnlyList<MappedNativeLibrary> mapped = ReadMappedNativeLibraries();
        if (mapped.Count != 1)
        {
            throw new InvalidOperationException("mxc_native_library_loaded_image_missing_or_ambiguous");
        }
        RequireMappedImageMatches(mapped[0], packagedPath, expectedSnapshot.Identity);
        // The mapped file is read again; equal identity and equal SHA-256 of both snapshots show
        // the bytes did not change between the pre-query read and the load.
        AnchoredFileSnapshot loadedSnapshot = ReadAnchoredRegularFile(mapped[0].Path);
        RequireMappedImageMatches(mapped[0], packagedPath, loadedSnapshot.Identity);
        if (loadedSnapshot.Identity != expectedSnapshot.Identity ||
            !CryptographicOperations.FixedTimeEquals(
                SHA256.HashData(loadedSnapshot.Bytes),
                SHA256.HashData(expectedSnapshot.Bytes)))
        {
            throw new InvalidOperationException("mxc_native_library_changed_during_load");
        }

        string digest = "sha256:" + Convert.ToHexStringLower(SHA256.HashData(loadedSnapshot.Bytes));
        return new MeasuredContentFact(
            NativeLibraryFileName,
            loadedSnapshot.Bytes.Length,
            digest);
    }

    /// <summary>
    /// Only x64 and Arm64 have a runtime identifier here; any other architecture throws.
    /// </summary>
    private static string ResolvePackagedNativeLibraryPath()
    {
        string runtimeIdentity = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64 => "linux-x64",
            Architecture.Arm64 => "linux-arm64",
            _ => throw new PlatformNotSupportedException("mxc_native_library_architecture_unsupported")
        };
        // The app-local copy is preferred over the runtime-specific package copy.
        string appDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppContext.BaseDirectory));
        string[] candidates =
        [
            Path.Combine(appDirectory, NativeLibraryFileName),
            Path.Combine(
                appDirectory,
                "runtimes",
                runtimeIdentity,
                "native",
                NativeLibraryFileName)
        ];
        // The first existing candidate wins; only existence is tested here, and the file's shape
        // is checked when it is snapshotted.
        return candidates.FirstOrDefault(File.Exists) ??
            throw new InvalidOperationException("mxc_packaged_native_library_missing");
    }

    /// <summary>
    /// Returns each distinct file-backed mapping whose file name is exactly libmxc_ffi.so, ordered
    /// by path.
    /// </summary>
    private static IReadOnlyList<MappedNativeLibrary> ReadMappedNativeLibraries()
    {
        byte[] bytes = File.ReadAllBytes("/proc/self/maps");
        if (bytes.Length is 0 or > MaximumMapsBytes)
        {
            throw new InvalidOperationException("mxc_process_maps_invalid_size");
        }
        // Strict decoding throws on invalid UTF-8 instead of substituting replacement characters.
        UTF8Encoding strictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
        string content = strictUtf8.GetString(bytes);
        // Records compare by value, so the several segments of one mapped file (same path, device
        // and inode) collapse into one entry; two entries mean two distinct images.
        var images = new HashSet<MappedNativeLibrary>();
        foreach (string line in content.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            // Lines without a pathname, such as anonymous mappings, do not parse and are skipped,
            // but an unparseable line that mentions the library name aborts.
            if (!TryParseMappedFile(line, out MappedNativeLibrary image))
            {
                if (line.Contains(NativeLibraryFileName, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("mxc_native_library_mapping_malformed");
                }
                continue;
            }

            // The kernel appends " (deleted)" to mappings of unlinked files; such a library
            // mapping is refused rather than matched under its old name.
            string candidatePath = image.Path.EndsWith(
                " (deleted)",
                StringComparison.Ordinal)
                ? image.Path[..^" (deleted)".Length]
                : image.Path;
            if (!string.Equals(Path.GetFileName(candidatePath), NativeLibraryFileName, StringComparison.Ordinal))
            {
                continue;
            }
            if (!string.Equals(candidatePath, image.Path, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("mxc_native_library_mapping_deleted");
            }
            images.Add(image);
        }
        return [.. images.OrderBy(item => item.Path, StringComparer.Ordinal)];
    }

    /// <summary>
    /// Reads address, permissions, offset, device and inode, then takes everything after the
    /// following spaces as the path, which may contain spaces. For "7f00-7f10 r-xp 00000000 fd:01
    /// 4242   /opt/a/libmxc_ffi.so" it yields major 253, minor 1, inode 4242.
    /// </summary>
    private static bool TryParseMappedFile(string line, out MappedNativeLibrary image)
    {
        image = null!;
        int offset = 0;
        string[] fields = new string[5];
        for (int i = 0; i < fields.Length; i++)
        {
            while (offset < line.Length && line[offset] == ' ')
            {
                offset++;
            }
            int start = offset;
            while (offset < line.Length && line[offset] != ' ')
            {
                offset++;
            }
            if (start == offset)
            {
                return false;
            }
            fields[i] = line[start..offset];
        }
        while (offset < line.Length && line[offset] == ' ')
        {
            offset++;
        }
        // No text after the inode means an anonymous mapping, which has no file to compare.
        if (offset >= line.Length)
        {
            return false;
        }

        // Device numbers are parsed as hexadecimal and the inode as plain decimal.
        string[] device = fields[3].Split(':');
        if (device.Length != 2 ||
            !uint.TryParse(
                device[0],
                NumberStyles.HexNumber,
                CultureInfo.InvariantCulture,
                out uint deviceMajor) ||
            !uint.TryParse(
                device[1],
                NumberStyles.HexNumber,
                CultureInfo.InvariantCulture,
                out uint deviceMinor) ||
            !ulong.TryParse(
                fields[4],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out ulong inode))
        {
            return false;
        }

        image = new MappedNativeLibrary(
            DecodeProcMapsPath(line[offset..]),
            deviceMajor,
            deviceMinor,
            inode);
        return true;
    }

    private static string DecodeProcMapsPath(string value)
    {
        // Exactly decode the octal escapes emitted for special bytes in /proc pathnames.
        StringBuilder builder = new(value.Length);
        for (int offset = 0; offset < value.Length; offset++)
        {
            if (value[offset] == '\\' && offset + 3 < value.Length &&
                value[offset + 1] is >= '0' and <= '7' &&
                value[offset + 2] is >= '0' and <= '7' &&
                value[offset + 3] is >= '0' and <= '7')
            {
                // Three octal digits give the character code: "\012" is 1*8+2 = 10, a newline, and
                // "\040" is 4*8 = 32, a space; a backslash not followed by three octal digits is
                // kept as written.
                int decoded = (value[offset + 1] - '0') * 64 +
                    (value[offset + 2] - '0') * 8 +
                    value[offset + 3] - '0';
                builder.Append((char)decoded);
                offset += 3;
                continue;
            }
            builder.Append(value[offset]);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Maps lines carry no mount ID, so only the path, device numbers and a nonzero inode are
    /// compared with the snapshot identity.
    /// </summary>
    private static void RequireMappedImageMatches(
        MappedNativeLibrary image,
        string expectedPath,
        NativeLinuxFileIdentity fileIdentity)
    {
        string expectedFullPath = Path.GetFullPath(expectedPath);
        if (!string.Equals(image.Path, expectedFullPath, StringComparison.Ordinal) ||
            image.DeviceMajor != fileIdentity.DeviceMajor ||
            image.DeviceMinor != fileIdentity.DeviceMinor ||
            image.Inode == 0 ||
            image.Inode != fileIdentity.Inode)
        {
            throw new InvalidOperationException("mxc_native_library_mapping_identity_mismatch");
        }
    }

    private static string LocateExecutable(
        string executableName,
        IReadOnlyList<string> searchDirectories)
    {
        foreach (string directory in searchDirectories)
        {
            // Search directories are tried in their given order.
            string candidate = Path.Combine(directory, executableName);
            // A candidate whose final target is missing or has no execute bit is skipped and the
            // next directory is tried.
            if (File.Exists(candidate))
            {
                string finalPath = ResolveFinalPath(Path.GetFullPath(candidate));
                if (File.Exists(finalPath) && IsExecutableFile(finalPath))
                {
                    return finalPath;
                }
            }
        }

        // The error code embeds the name, e.g. mxc_executable_bwrap_missing.
        throw new InvalidOperationException($"mxc_executable_{executableName}_missing");
    }

    /// <summary>
    /// Any link target, even one pointing back into /usr/bin, rejects the fixed path; at least one
    /// execute bit must also be set.
    /// </summary>
    private static MeasuredContentFact MeasureFixedExecutable(string logicalName, string path)
    {
        FileInfo info = new(path);
        if (!info.Exists || info.LinkTarget is not null || !IsExecutableFile(path))
        {
            throw new InvalidOperationException($"mxc_fixed_executable_{logicalName}_missing_or_aliased");
        }

        return MeasureRegularFile(logicalName, path);
    }

    /// <summary>
    /// The snapshot is taken first and the ELF header is checked on those same bytes; the
    /// execute-bit test reads the mode by path.
    /// </summary>
    private static MeasuredContentFact MeasureElfExecutable(string logicalName, string path)
    {
        AnchoredFileSnapshot snapshot = ReadAnchoredRegularFile(path);
        if (!IsExecutableFile(path) || !IsExpectedElf(snapshot.Bytes))
        {
            throw new InvalidOperationException("mxc_supervisor_elf_shape_invalid");
        }

        return new MeasuredContentFact(
            logicalName,
            snapshot.Bytes.Length,
            "sha256:" + Convert.ToHexStringLower(SHA256.HashData(snapshot.Bytes)));
    }

    /// <summary>
    /// Requires the ELF magic, 64-bit class (byte 4 = 2), little-endian data (byte 5 = 1), at least
    /// 20 bytes for the type and machine fields, and e_type 2 or 3 (executable or shared object).
    /// </summary>
    private static bool IsExpectedElf(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 20 ||
            bytes[0] != 0x7f ||
            bytes[1] != (byte)'E' || bytes[2] != (byte)'L' || bytes[3] != (byte)'F' ||
            bytes[4] != 2 || bytes[5] != 1)
        {
            return false;
        }
        ushort type = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(16, 2));
        ushort machine = BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(18, 2));
        // Machine 62 is x86-64 and 183 is AArch64; any other process architecture maps to 0 and
        // fails every file.
        ushort expectedMachine = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64 => 62,
            Architecture.Arm64 => 183,
            _ => 0
        };
        return expectedMachine != 0 &&
            machine == expectedMachine &&
            type is 2 or 3;
    }

    /// <summary>
    /// The snapshot is taken before the identity checks, and the returned digest is computed from
    /// it.
    /// </summary>
    private static MeasuredContentFact MeasureManagedSupervisorEntry(string path)
    {
        AnchoredFileSnapshot snapshot = ReadAnchoredRegularFile(path);
        // The loaded-assembly cross-check runs only when the process entry assembly is named
        // dramenex; otherwise only the metadata checks below apply.
        var loaded = Assembly.GetEntryAssembly();
        if (loaded is not null &&
            string.Equals(
                loaded.GetName().Name,
                ExpectedSupervisorAssemblyName,
                StringComparison.Ordinal))
        {
            string? loadedPath = loaded.Location;
            if (string.IsNullOrWhiteSpace(loadedPath))
            {
                throw new InvalidOperationException("mxc_single_file_supervisor_entry_hash_unavailable");
            }
            if (!string.Equals(
                Path.GetFullPath(loadedPath),
                Path.GetFullPath(path),
                StringComparison.Ordinal))
            {
                throw new InvalidOperationException("mxc_selected_supervisor_entry_path_mismatch");
            }
            // Require name, MVID, and version identity on the snapshot bytes.
            ReadAndVerifyAssemblyBytes(
                loaded,
                path,
                ExpectedSupervisorAssemblyName,
                loaded.GetName().Version);
        }

        // The image must carry CLI metadata and a managed entry point token rather than a native
        // entry RVA.
        using var pe = new PEReader(new MemoryStream(snapshot.Bytes, writable: false));
        if (!pe.HasMetadata ||
            pe.PEHeaders.CorHeader is not { } corHeader ||
            (corHeader.Flags & CorFlags.NativeEntryPoint) != 0 ||
            corHeader.EntryPointTokenOrRelativeVirtualAddress == 0)
        {
            throw new InvalidOperationException("mxc_supervisor_managed_entry_shape_invalid");
        }

        MetadataReader metadata = pe.GetMetadataReader();
        if (!metadata.IsAssembly)
        {
            throw new InvalidOperationException("mxc_supervisor_managed_entry_not_assembly");
        }
        // The token's top byte is the table and its low 24 bits the row: 0x06000001 is MethodDef
        // row 1, valid only if the module defines at least one method.
        int token = corHeader.EntryPointTokenOrRelativeVirtualAddress;
        int rowNumber = token & 0x00ff_ffff;
        if ((token >>> 24) != (int)TableIndex.MethodDef ||
            rowNumber < 1 ||
            rowNumber > metadata.MethodDefinitions.Count)
        {
            throw new InvalidOperationException("mxc_supervisor_managed_entry_token_invalid");
        }
        MethodDefinition method = metadata.GetMethodDefinition(
            MetadataTokens.MethodDefinitionHandle(rowNumber));
        if ((method.Attributes & MethodAttributes.Static) == 0)
        {
            throw new InvalidOperationException("mxc_supervisor_managed_entry_method_invalid");
        }
        AssemblyDefinition assembly = metadata.GetAssemblyDefinition();
        // The snapshot's own metadata must name the assembly dramenex and carry a non-empty module
        // MVID.
        if (!string.Equals(
                metadata.GetString(assembly.Name),
                ExpectedSupervisorAssemblyName,
                StringComparison.Ordinal) ||
            metadata.GetGuid(metadata.GetModuleDefinition().Mvid) == Guid.Empty)
        {
            throw new InvalidOperationException("mxc_supervisor_managed_entry_identity_invalid");
        }

        return new MeasuredContentFact(
            "dramenex.dll",
            snapshot.Bytes.Length,
            "sha256:" + Convert.ToHexStringLower(SHA256.HashData(snapshot.Bytes)));
    }

    /// <summary>
    /// Follows a symlink chain to its final target; if the path is not a link, or resolution
    /// throws, the normalized input is returned and later checks decide.
    /// </summary>
    private static string ResolveFinalPath(string path)
    {
        try
        {
            FileInfo info = new(path);
            FileSystemInfo? resolved = info.ResolveLinkTarget(returnFinalTarget: true);
            return resolved is null ? Path.GetFullPath(path) : Path.GetFullPath(resolved.FullName);
        }
        catch
        {
            return Path.GetFullPath(path);
        }
    }

    /// <summary>
    /// True if any of the owner, group or other execute bits is set; errors such as a missing file
    /// count as not executable.
    /// </summary>
    private static bool IsExecutableFile(string path)
    {
        try
        {
            UnixFileMode mode = File.GetUnixFileMode(path);
            return (mode & (
                UnixFileMode.UserExecute |
                UnixFileMode.GroupExecute |
                UnixFileMode.OtherExecute)) != 0;
        }
        catch
        {
            return false;
        }
    }

    private static MeasuredContentFact MeasureRegularFile(string logicalName, string absolutePath)
    {
        AnchoredFileSnapshot snapshot = ReadAnchoredRegularFile(absolutePath);
        string digest = "sha256:" + Convert.ToHexStringLower(SHA256.HashData(snapshot.Bytes));
        return new MeasuredContentFact(logicalName, snapshot.Bytes.Length, digest);
    }

    /// <summary>
    /// Reads a file through an anchor on its parent and returns its bytes with device, inode and
    /// mount identity; the name is opened before and after the read, and both stats must agree.
    /// </summary>
    private static AnchoredFileSnapshot ReadAnchoredRegularFile(string absolutePath)
    {
        string fullPath = Path.GetFullPath(absolutePath);
        // GetDirectoryName returns null for the root path, which has no parent to anchor.
        string directory = Path.GetDirectoryName(fullPath) ??
            throw new InvalidOperationException("mxc_measured_file_directory_invalid");
        string name = Path.GetFileName(fullPath);
        if (string.IsNullOrWhiteSpace(name) ||
            name is "." or ".." ||
            name.Contains('/'))
        {
            throw new InvalidOperationException("mxc_measured_file_name_invalid");
        }

        using NativeLinuxDirectoryAnchor anchor = NativeLinuxDirectoryAnchor.Open(directory);
        anchor.AssertUnchanged();
        byte[] nameBytes = NativeLinuxInterop.GetNullTerminatedUtf8(name);
        NativeLinuxFileIdentity openedIdentity;
        using (DescriptorLease lease = anchor.BorrowDescriptor())
        {
            // With RESOLVE_NO_SYMLINKS a symlink at the final name makes the open fail instead of
            // being followed.
            OpenHow pathHow = new()
            {
                Flags = OpenPathFlags,
                Resolve = ResolveMeasuredFileFlags
            };
            using var pathHandle = new DirectoryDescriptorHandle(
                NativeLinuxInterop.OpenAt2(lease.Descriptor, nameBytes, ref pathHow, CancellationToken.None));
            StatxBuffer pathStat = NativeLinuxInterop.Statx(
                pathHandle.DangerousGetHandle(),
                StatxMeasurementMask,
                CancellationToken.None);
            // Pre-read check: a directory, device, hard-linked file or file over 64 MiB is refused
            // before any bytes are read.
            if ((pathStat.Mode & NativeLinuxInterop.FileTypeMask) !=
                    NativeLinuxInterop.RegularFileType ||
                pathStat.NLink != 1 ||
                pathStat.Size > MaximumFileBytes)
            {
                throw new IOException(
                    "Measured file must be a bounded single-link regular file.");
            }
            openedIdentity = new NativeLinuxFileIdentity(
                pathStat.DevMajor,
                pathStat.DevMinor,
                pathStat.Ino,
                pathStat.MountId);
        }

        byte[] bytes = NativeLinuxFileSecurity.ReadRegularFile(
            anchor,
            name,
            MaximumFileBytes,
            CancellationToken.None);
        anchor.AssertUnchanged();
        NativeLinuxFileIdentity identity;
        using (DescriptorLease lease = anchor.BorrowDescriptor())
        {
            // The second open resolves the name again; its size must equal the byte count actually
            // read, so truncation or growth seen at the end fails.
            OpenHow verificationHow = new()
            {
                Flags = OpenPathFlags,
                Resolve = ResolveMeasuredFileFlags
            };
            using var verificationHandle = new DirectoryDescriptorHandle(
                NativeLinuxInterop.OpenAt2(lease.Descriptor, nameBytes, ref verificationHow, CancellationToken.None));
            StatxBuffer verificationStat = NativeLinuxInterop.Statx(
                verificationHandle.DangerousGetHandle(),
                StatxMeasurementMask,
                CancellationToken.None);
            identity = new NativeLinuxFileIdentity(
                verificationStat.DevMajor,
                verificationStat.DevMinor,
                verificationStat.Ino,
                verificationStat.MountId);
            if ((verificationStat.Mode & NativeLinuxInterop.FileTypeMask) !=
                    NativeLinuxInterop.RegularFileType ||
                verificationStat.NLink != 1 ||
                (long)verificationStat.Size != bytes.Length)
            {
                throw new IOException("Measured file changed while it was read.");
            }
        }

        // Equal identity before and after shows the name referred to one file throughout;
        // replacing it by rename in between changes the inode.
        if (openedIdentity != identity)
        {
            throw new IOException("Measured file identity changed while it was read.");
        }
        return new AnchoredFileSnapshot(bytes, identity);
    }

    /// <summary>
    /// Compares the on-disk snapshot with the loaded assembly: the metadata name must equal both
    /// the expected and the loaded name, and the module MVID must be non-empty and equal to the
    /// loaded module's.
    /// </summary>
    private static byte[] ReadAndVerifyAssemblyBytes(
        Assembly assembly,
        string assemblyPath,
        string expectedName,
        Version? expectedVersion)
    {
        byte[] bytes = ReadAnchoredRegularFile(assemblyPath).Bytes;

        string? loadedName = assembly.GetName().Name;
        Guid loadedMvid = assembly.ManifestModule.ModuleVersionId;
        if (loadedMvid == Guid.Empty)
        {
            throw new InvalidOperationException("mxc_loaded_assembly_mvid_invalid");
        }
        using var pe = new PEReader(new MemoryStream(bytes, writable: false));
        if (!pe.HasMetadata)
        {
            throw new BadImageFormatException("Assembly snapshot lacks CLI metadata.");
        }
        MetadataReader metadata = pe.GetMetadataReader();
        AssemblyDefinition definition = metadata.GetAssemblyDefinition();
        string snapshotName = metadata.GetString(definition.Name);
        Guid snapshotMvid = metadata.GetGuid(metadata.GetModuleDefinition().Mvid);
        if (!string.Equals(snapshotName, expectedName, StringComparison.Ordinal) ||
            !string.Equals(snapshotName, loadedName, StringComparison.Ordinal) ||
            snapshotMvid == Guid.Empty ||
            snapshotMvid != loadedMvid)
        {
            throw new InvalidOperationException("mxc_assembly_identity_verification_mismatch");
        }
        // The version is checked only when one is given, against both the file's assembly
        // definition and the loaded assembly.
        if (expectedVersion is not null &&
            (definition.Version != expectedVersion ||
             assembly.GetName().Version != expectedVersion))
        {
            throw new InvalidOperationException("mxc_assembly_version_verification_mismatch");
        }
        return bytes;
    }

    /// <summary>
    /// Sorting by logical name makes the result independent of the order facts were collected in;
    /// the output is "sha256:" plus 64 lowercase hex digits.
    /// </summary>
    private static string ComputeCanonicalDigest(
        string domain,
        IEnumerable<MeasuredContentFact> facts)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        AppendField(hash, domain);
        foreach (MeasuredContentFact fact in facts.OrderBy(item => item.LogicalName, StringComparer.Ordinal))
        {
            AppendField(hash, fact.LogicalName);
            AppendField(hash, fact.Length.ToString(CultureInfo.InvariantCulture));
            AppendField(hash, fact.Digest);
        }
        return "sha256:" + Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    /// <summary>
    /// Writes a 4-byte big-endian length before the UTF-8 bytes so field boundaries are
    /// unambiguous: ("ab","c") and ("a","bc") hash differently, and the name "env" is fed in as 00
    /// 00 00 03 followed by its three bytes.
    /// </summary>
    private static void AppendField(IncrementalHash hash, string value)
    {
        byte[] encoded = Encoding.UTF8.GetBytes(value);
        Span<byte> length = stackalloc byte[sizeof(int)];
        BinaryPrimitives.WriteInt32BigEndian(length, encoded.Length);
        hash.AppendData(length);
        hash.AppendData(encoded);
        CryptographicOperations.ZeroMemory(encoded);
    }

    /// <summary>
    /// One measured component: logical name used for ordering, byte count, and the
    /// "sha256:"-prefixed hex digest of its content.
    /// </summary>
    private sealed record MeasuredContentFact(
        string LogicalName,
        long Length,
        string Digest);

    /// <summary>
    /// File bytes paired with the identity confirmed after they were read.
    /// </summary>
    private sealed record AnchoredFileSnapshot(
        byte[] Bytes,
        NativeLinuxFileIdentity Identity);

    /// <summary>
    /// Value equality of this record is what collapses repeated mappings of one file in
    /// ReadMappedNativeLibraries.
    /// </summary>
    private sealed record MappedNativeLibrary(
        string Path,
        uint DeviceMajor,
        uint DeviceMinor,
        ulong Inode);
}
