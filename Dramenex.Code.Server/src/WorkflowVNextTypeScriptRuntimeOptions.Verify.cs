using System.Text.Json;
using Dramenex.NativeProcessIsolation;

namespace Dramenex.Code.Server;

internal sealed partial record WorkflowVNextTypeScriptRuntimeOptions
{
    /// <summary>
    /// The bundle counts as verified only when its manifest is a well-formed v2 manifest for this
    /// runtime identifier whose digest matches its content, the four launch files lie inside the
    /// bundle with their launch intent declared, and the files on disk are exactly the listed ones
    /// with the listed sizes and hashes. Any read or parse failure reads as "not verified".
    /// </summary>
    private static bool VerifyBundle(
        string bundleRoot,
        string runtimeIdentifier,
        string manifestPath,
        string nodePath,
        string toolScriptPath,
        string inspectorPath,
        string hostPath)
    {
        try
        {
            if (!IsSupportedRuntimeIdentifier(runtimeIdentifier) || string.IsNullOrWhiteSpace(bundleRoot)) return false;
            // This one set is filled here and handed on to the payload walk, and it ignores case
            // only on Windows.
            var trustedDirectories = new HashSet<string>(
                OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            // The manifest itself is not required to lie under bundleRoot, unlike the four launch
            // files.
            if (!TrustedFileExists(manifestPath, trustedDirectories)) return false;
            foreach (var path in new[] { nodePath, toolScriptPath, inspectorPath, hostPath })
            {
                if (!IsWithin(bundleRoot, path) || !TrustedFileExists(path, trustedDirectories)) return false;
            }

            var manifestInfo = new FileInfo(manifestPath);
            // Checking the size before reading rejects an empty manifest and bounds the memory
            // used by ReadAllBytes.
            if (manifestInfo.Length == 0 || manifestInfo.Length > MaxManifestBytes) return false;
            using var document = JsonDocument.Parse(File.ReadAllBytes(manifestPath));
            var root = document.RootElement;
            if (!HasUniqueProperties(root)
                || !HasExactProperties(root, "schemaVersion", "runtimeIdentifier", "toolchainVersions", "artifactManifestSha256", "files", "manifestSha256")
                || root.GetProperty("schemaVersion").GetString() != ManifestSchemaVersion
                || root.GetProperty("runtimeIdentifier").GetString() != runtimeIdentifier)
            {
                return false;
            }

            var versions = root.GetProperty("toolchainVersions");
            if (!HasExactProperties(versions, "node", "wasmTools", "workflowCodeHost", "typescript", "componentizeJs", "esbuild")
                || versions.EnumerateObject().Any(static version =>
                    version.Value.ValueKind != JsonValueKind.String
                    || string.IsNullOrWhiteSpace(version.Value.GetString())
                    || !HasOnlyUnicodeScalars(version.Value.GetString()!)))
            {
                return false;
            }

            var artifactManifestSha256 = root.GetProperty("artifactManifestSha256").GetString();
            var files = root.GetProperty("files");
            if (!IsSha256(artifactManifestSha256)
                || files.ValueKind != JsonValueKind.Array
                || files.GetArrayLength() == 0
                || files.GetArrayLength() > MaxFileCount)
            {
                return false;
            }

            // For win-x64 this is "workflow-typescript/win-x64/". Every listed path must extend
            // it, and a path equal to the bare prefix is rejected.
            var prefix = "workflow-typescript/" + runtimeIdentifier + "/";
            var entries = new Dictionary<string, (long Bytes, string Sha256, bool? Executable)>(StringComparer.Ordinal);
            long totalBytes = 0;
            foreach (var file in files.EnumerateArray())
            {
                // The executable flag is optional, and its presence decides which exact property
                // set the entry must have. Checking for an object first keeps TryGetProperty from
                // throwing on array or scalar entries.
                var hasExecutable = file.ValueKind == JsonValueKind.Object && file.TryGetProperty("executable", out _);
                if (!(hasExecutable
                        ? HasExactProperties(file, "path", "bytes", "sha256", "executable")
                        : HasExactProperties(file, "path", "bytes", "sha256")))
                {
                    return false;
                }

                var path = file.GetProperty("path");
                var bytes = file.GetProperty("bytes");
                var sha256 = file.GetProperty("sha256").GetString();
                // TryGetInt64 fails for fractional or out-of-range numbers, and a non-number kind
                // throws InvalidOperationException, which is caught below.
                if (path.ValueKind != JsonValueKind.String
                    || path.GetString() is not { } pathText
                    || !HasOnlyUnicodeScalars(pathText)
                    || !pathText.StartsWith(prefix, StringComparison.Ordinal)
                    || pathText.Length == prefix.Length
                    || !bytes.TryGetInt64(out var length)
                    || length < 0
                    || length > MaxFileBytes
                    || !IsSha256(sha256))
                {
                    return false;
                }

                bool? executable = null;
                if (hasExecutable)
                {
                    var value = file.GetProperty("executable");
                    // Only JSON true or false is accepted, so a quoted "true" fails.
                    if (value.ValueKind is not JsonValueKind.True and not JsonValueKind.False) return false;
                    executable = value.GetBoolean();
                }

                // Paths are compared ordinally, so a repeated path fails the check, while paths
                // differing only in case count as separate entries.
                if (!entries.TryAdd(pathText, (length, sha256!, executable))) return false;
                // On overflow, checked throws OverflowException, which the catch below turns into
                // "not verified" rather than letting the sum wrap below the limit.
                totalBytes = checked(totalBytes + length);
                if (totalBytes > MaxTotalBytes) return false;
            }

            // Only non-Windows bundles must declare which entries carry the executable bit for the
            // launch files.
            if (!string.Equals(runtimeIdentifier, "win-x64", StringComparison.Ordinal)
                && !PosixLaunchIntentIsDeclared(
                    runtimeIdentifier,
                    entries,
                    new WorkflowVNextTypeScriptRuntimeOptions(nodePath, toolScriptPath, inspectorPath, hostPath)))
            {
                return false;
            }

            var declaredDigest = root.GetProperty("manifestSha256").GetString();
            // The digest is recomputed only after every field has been validated.
            if (!IsSha256(declaredDigest)
                || !string.Equals(
                    ComputeManifestDigest(runtimeIdentifier, versions, artifactManifestSha256!, files),
                    declaredDigest,
                    StringComparison.Ordinal))
            {
                return false;
            }

            // On Linux the tree is read through a held directory anchor, so no path component can
            // be swapped for a link between the checks and the reads.
            using var linuxRoot = OperatingSystem.IsLinux()
                ? NativeLinuxDirectoryAnchor.Open(Path.GetFullPath(bundleRoot))
                : null;
            return VerifyPayloadTree(bundleRoot, runtimeIdentifier, manifestPath, entries, totalBytes, linuxRoot, trustedDirectories);
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException
            or JsonException
            or InvalidOperationException
            or FormatException
            or OverflowException
            or KeyNotFoundException
            or ArgumentException
            or System.ComponentModel.Win32Exception)
        {
            // Exception types outside this list still propagate to the caller.
            return false;
        }
    }
}
