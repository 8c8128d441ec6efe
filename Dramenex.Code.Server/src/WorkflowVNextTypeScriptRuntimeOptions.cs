using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.NativeProcessIsolation;

namespace Dramenex.Code.Server;

internal sealed partial record WorkflowVNextTypeScriptRuntimeOptions(
    string NodePath,
    string ToolScriptPath,
    string InspectorPath,
    string HostPath)
{
    internal const string ManifestSchemaVersion = "dramenex.workflow.typescript-toolchain-manifest.v2";
    private static readonly string[] SupportedRuntimeIdentifiers =
    {
        "win-x64",
        "linux-x64",
        "osx-x64",
        "osx-arm64"
    };
    private const long MaxManifestBytes = 4L * 1024 * 1024;
    private const long MaxFileBytes = 128L * 1024 * 1024;
    private const long MaxTotalBytes = 1024L * 1024 * 1024;
    private const int MaxFileCount = 10_000;

    internal string RuntimeIdentifier { get; init; } = string.Empty;
    internal string BundleRoot { get; init; } = string.Empty;
    internal string ManifestPath { get; init; } = string.Empty;

    internal static WorkflowVNextTypeScriptRuntimeOptions Resolve()
    {
        var configuredRoot = Environment.GetEnvironmentVariable("DRAMENEX_WORKFLOW_TYPESCRIPT_ROOT");
        var bundleParent = string.IsNullOrWhiteSpace(configuredRoot)
            ? Path.Combine(AppContext.BaseDirectory, "workflow-typescript")
            : configuredRoot;
        return ResolveForRid(bundleParent, RuntimeInformation.RuntimeIdentifier);
    }

    internal static WorkflowVNextTypeScriptRuntimeOptions ResolveForRid(string bundleParent, string runtimeIdentifier)
    {
        var bundleRoot = Path.Combine(bundleParent, runtimeIdentifier);
        bool windows = string.Equals(runtimeIdentifier, "win-x64", StringComparison.Ordinal);
        var supported = SupportedRuntimeIdentifiers.Contains(runtimeIdentifier, StringComparer.Ordinal);
        var nodeFile = windows ? "node.exe" : "node";
        var wasmFile = windows ? "wasm-tools.exe" : "wasm-tools";
        var hostFile = windows ? "dramenex-workflow-code-host.exe" : "dramenex-workflow-code-host";
        if (!supported)
        {
            nodeFile = string.Empty;
            wasmFile = string.Empty;
            hostFile = string.Empty;
        }

        return new WorkflowVNextTypeScriptRuntimeOptions(
            Path.Combine(bundleRoot, nodeFile),
            Path.Combine(bundleRoot, "scripts", "workflow-vnext", "publish-typescript-component.mjs"),
            Path.Combine(bundleRoot, wasmFile),
            Path.Combine(bundleRoot, hostFile))
        {
            RuntimeIdentifier = runtimeIdentifier,
            BundleRoot = bundleRoot,
            ManifestPath = Path.Combine(bundleRoot, "manifest.json")
        };
    }

    internal bool Available =>
        IsExecutionHostSupported(
            RuntimeIdentifier,
            OperatingSystem.IsWindows(),
            OperatingSystem.IsLinux(),
            RuntimeInformation.OSArchitecture) &&
        NativeBoundedStdioProcess.GetHostLaunchReadiness().IsReady &&
        BundleVerified;

    internal bool BundleVerified => VerifyBundle(
        BundleRoot,
        RuntimeIdentifier,
        ManifestPath,
        NodePath,
        ToolScriptPath,
        InspectorPath,
        HostPath);

    internal static bool IsExecutionHostSupported(
        string runtimeIdentifier,
        bool windows,
        bool linux,
        Architecture architecture) =>
        architecture == Architecture.X64 &&
        windows != linux &&
        ((windows && string.Equals(runtimeIdentifier, "win-x64", StringComparison.Ordinal)) ||
         (linux && string.Equals(runtimeIdentifier, "linux-x64", StringComparison.Ordinal)));

    internal static bool IsSupportedRuntimeIdentifier(string runtimeIdentifier) =>
        SupportedRuntimeIdentifiers.Contains(runtimeIdentifier, StringComparer.Ordinal);

    private static bool TrustedFileExists(
        string path,
        HashSet<string> trustedDirectories,
        FileAttributes? knownFileAttributes = null)
    {
        try
        {
            if (!Path.IsPathFullyQualified(path) || !File.Exists(path)) return false;
            var fullPath = Path.GetFullPath(path);
            var attributes = knownFileAttributes ?? File.GetAttributes(fullPath);
            if (attributes.HasFlag(FileAttributes.ReparsePoint)) return false;
            for (var directory = Path.GetDirectoryName(fullPath);
                 directory is not null;
                 directory = Path.GetDirectoryName(directory))
            {
                if (trustedDirectories.Contains(directory)) continue;
                if (File.GetAttributes(directory).HasFlag(FileAttributes.ReparsePoint)) return false;
                trustedDirectories.Add(directory);
            }

            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static bool IsWithin(string root, string path)
    {
        var fullRoot = Path.GetFullPath(root);
        var fullPath = Path.GetFullPath(path);
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        var relative = Path.GetRelativePath(fullRoot, fullPath);
        return relative != "." && !Path.IsPathRooted(relative) &&
               !relative.Equals("..", comparison) &&
               !relative.StartsWith(".." + Path.DirectorySeparatorChar, comparison);
    }

    private static bool SamePath(string left, string right) =>
        string.Equals(
            Path.GetFullPath(left),
            Path.GetFullPath(right),
            OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal);

    private static bool IsSha256(string? value) =>
        value?.Length == 64 &&
        value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static bool HasUniqueProperties(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name) || !HasUniqueProperties(property.Value)) return false;
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray())
            {
                if (!HasUniqueProperties(item)) return false;
            }
        }

        return true;
    }

    private static bool HasExactProperties(JsonElement value, params string[] names) =>
        value.ValueKind == JsonValueKind.Object &&
        value.EnumerateObject().Count() == names.Length &&
        names.All(name => value.TryGetProperty(name, out _));

    internal static string ComputeManifestDigest(
        string runtimeIdentifier,
        JsonElement versions,
        string artifactManifestSha256,
        JsonElement files)
    {
        var bytes = EncodeManifestDigestPayload(runtimeIdentifier, versions, artifactManifestSha256, files);
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    internal static byte[] EncodeManifestDigestPayload(
        string runtimeIdentifier,
        JsonElement versions,
        string artifactManifestSha256,
        JsonElement files)
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("{\"runtimeIdentifier\":");
        AppendCanonicalJsonString(builder, runtimeIdentifier);
        builder.Append(",\"toolchainVersions\":{");
        var firstVersion = true;
        void AppendVersion(string name)
        {
            if (!firstVersion) builder.Append(',');
            firstVersion = false;
            AppendCanonicalJsonString(builder, name);
            builder.Append(':');
            AppendCanonicalJsonString(builder, versions.GetProperty(name).GetString());
        }

        AppendVersion("node");
        AppendVersion("wasmTools");
        AppendVersion("workflowCodeHost");
        AppendVersion("typescript");
        AppendVersion("componentizeJs");
        AppendVersion("esbuild");
        builder.Append("},\"artifactManifestSha256\":");
        AppendCanonicalJsonString(builder, artifactManifestSha256);
        builder.Append(",\"files\":[");
        var first = true;
        foreach (var entry in files.EnumerateArray())
        {
            if (!first) builder.Append(',');
            first = false;
            builder.Append("{\"path\":");
            AppendCanonicalJsonString(builder, entry.GetProperty("path").GetString());
            builder.Append(",\"bytes\":");
            builder.Append(entry.GetProperty("bytes").GetInt64().ToString(CultureInfo.InvariantCulture));
            builder.Append(",\"sha256\":");
            AppendCanonicalJsonString(builder, entry.GetProperty("sha256").GetString());
            if (entry.TryGetProperty("executable", out var executable))
            {
                if (executable.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
                    throw new InvalidOperationException("typescript_manifest_mode_invalid");
                builder.Append(",\"executable\":");
                builder.Append(executable.GetBoolean() ? "true" : "false");
            }

            builder.Append('}');
        }

        builder.Append("]}");
        return System.Text.Encoding.UTF8.GetBytes(builder.ToString());
    }

    private static void AppendCanonicalJsonString(System.Text.StringBuilder builder, string value)
    {
        builder.Append('"');
        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            switch (character)
            {
                case '"': builder.Append("\\\""); continue;
                case '\\': builder.Append("\\\\"); continue;
                case '\b': builder.Append("\\b"); continue;
                case '\f': builder.Append("\\f"); continue;
                case '\n': builder.Append("\\n"); continue;
                case '\r': builder.Append("\\r"); continue;
                case '\t': builder.Append("\\t"); continue;
            }

            if (character < 0x20)
            {
                builder.Append("\\u");
                builder.Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
                continue;
            }

            if (char.IsHighSurrogate(character))
            {
                if (index + 1 >= value.Length || !char.IsLowSurrogate(value[index + 1]))
                    throw new InvalidOperationException("typescript_manifest_unicode_invalid");
                builder.Append(character).Append(value[++index]);
                continue;
            }

            if (char.IsLowSurrogate(character))
                throw new InvalidOperationException("typescript_manifest_unicode_invalid");
            builder.Append(character);
        }

        builder.Append('"');
    }

    private static bool HasOnlyUnicodeScalars(string value)
    {
        for (var index = 0; index < value.Length; index++)
        {
            if (char.IsHighSurrogate(value[index]))
            {
                if (index + 1 >= value.Length || !char.IsLowSurrogate(value[index + 1])) return false;
                index++;
                continue;
            }

            if (char.IsLowSurrogate(value[index])) return false;
        }

        return true;
    }

    private static bool FixedTimeHashEquals(string path, string expected)
    {
        using var stream = File.OpenRead(path);
        var actual = SHA256.HashData(stream);
        return CryptographicOperations.FixedTimeEquals(actual, Convert.FromHexString(expected));
    }

    private static bool FixedTimeHashEquals(ReadOnlySpan<byte> contentDigest, string expected) =>
        CryptographicOperations.FixedTimeEquals(contentDigest, Convert.FromHexString(expected));

    private static bool PosixLaunchIntentIsDeclared(
        string runtimeIdentifier,
        IReadOnlyDictionary<string, (long Bytes, string Sha256, bool? Executable)> entries,
        WorkflowVNextTypeScriptRuntimeOptions expected)
    {
        var prefix = "workflow-typescript/" + runtimeIdentifier + "/";
        foreach (var path in new[]
                 {
                     expected.NodePath,
                     expected.InspectorPath,
                     expected.HostPath
                 })
        {
            if (!entries.TryGetValue(prefix + Path.GetFileName(path), out var entry) ||
                entry.Executable != true)
                return false;
        }

        return entries.TryGetValue(prefix + "runtime-identifier.txt", out var marker) &&
               marker.Executable == false;
    }

    internal static UnixFileMode NormalizedPosixMode(bool executable) =>
        executable
            ? UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
              UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
              UnixFileMode.OtherRead | UnixFileMode.OtherExecute
            : UnixFileMode.UserRead | UnixFileMode.UserWrite |
              UnixFileMode.GroupRead |
              UnixFileMode.OtherRead;

    internal static bool PosixModeMatchesDeclaredIntent(
        bool? declaredExecutable,
        UnixFileMode actual) =>
        declaredExecutable is { } executable && actual == NormalizedPosixMode(executable);

#pragma warning disable CA1416
    private static bool VerifyPayloadTree(
        string bundleRoot,
        string runtimeIdentifier,
        string manifestPath,
        IReadOnlyDictionary<string, (long Bytes, string Sha256, bool? Executable)> entries,
        long declaredTotalBytes,
        NativeLinuxDirectoryAnchor? linuxRoot,
        HashSet<string> trustedDirectories)
    {
        var runtimeMarkerPath = Path.Combine(bundleRoot, "runtime-identifier.txt");
        var markerKey = "workflow-typescript/" + runtimeIdentifier + "/runtime-identifier.txt";
        if (!entries.ContainsKey(markerKey)) return false;
        if (linuxRoot is not null)
        {
            var marker = NativeLinuxFileSecurity.ReadRegularFile(
                linuxRoot,
                "runtime-identifier.txt",
                64);
            if (!marker.SequenceEqual(System.Text.Encoding.UTF8.GetBytes(runtimeIdentifier + "\n")))
                return false;
        }
        else if (!TrustedFileExists(runtimeMarkerPath, trustedDirectories) ||
                 File.ReadAllText(runtimeMarkerPath) != runtimeIdentifier + "\n")
            return false;
        var actualPaths = new HashSet<string>(StringComparer.Ordinal);
        var stack = new Stack<(string Directory, int Depth)>();
        stack.Push((Path.GetFullPath(bundleRoot), 0));
        var childCount = 0;
        long actualBytes = 0;
        while (stack.Count > 0)
        {
            var (directory, depth) = stack.Pop();
            if (depth > 32 || ++childCount > 2048) return false;
            var entriesInDirectory = Directory.GetFileSystemEntries(directory);
            if (entriesInDirectory.Length > 2048) return false;
            foreach (var entry in entriesInDirectory)
            {
                var attributes = File.GetAttributes(entry);
                if (attributes.HasFlag(FileAttributes.ReparsePoint)) return false;
                if (attributes.HasFlag(FileAttributes.Directory))
                {
                    stack.Push((entry, depth + 1));
                    continue;
                }

                if (!TrustedFileExists(entry, trustedDirectories, attributes))
                    return false;
                if (SamePath(entry, manifestPath))
                {
                    if (!SamePath(entry, Path.Combine(bundleRoot, "manifest.json"))) return false;
                    continue;
                }

                var relative = Path.GetRelativePath(bundleRoot, entry).Replace(Path.DirectorySeparatorChar, '/');
                var key = "workflow-typescript/" + runtimeIdentifier + "/" + relative;
                if (!entries.TryGetValue(key, out var expected) || !actualPaths.Add(key))
                    return false;
                long length;
                if (linuxRoot is not null)
                {
                    if (expected.Bytes > MaxFileBytes || actualBytes > MaxTotalBytes - expected.Bytes)
                        return false;
                    UnixFileMode mode = default;
                    var contents = NativeLinuxFileSecurity.ReadRegularFileWithMode(
                        linuxRoot,
                        relative,
                        Math.Max(1, checked((int)expected.Bytes)),
                        out mode);
                    if (!PosixModeMatchesDeclaredIntent(expected.Executable, mode)) return false;
                    length = contents.LongLength;
                    if (length != expected.Bytes ||
                        !FixedTimeHashEquals(SHA256.HashData(contents), expected.Sha256))
                        return false;
                }
                else
                {
                    if (runtimeIdentifier != "win-x64" &&
                        !PosixModeMatchesDeclaredIntent(expected.Executable, File.GetUnixFileMode(entry)))
                        return false;
                    var info = new FileInfo(entry);
                    if (info.Length != expected.Bytes ||
                        info.Length > MaxFileBytes ||
                        !FixedTimeHashEquals(entry, expected.Sha256))
                        return false;
                    length = info.Length;
                }

                actualBytes = checked(actualBytes + length);
                if (actualBytes > MaxTotalBytes) return false;
            }
        }

        return actualPaths.Count == entries.Count && actualBytes == declaredTotalBytes;
    }
#pragma warning restore CA1416
}
