/*
 * Reads and authenticates the macOS backend's native libraries, copies them into a detached
 * directory, and re-checks such a directory later. ReadLibraries follows selection.json to a
 * backend manifest named by its own SHA-256. It checks the manifest's hash and identity, verifies
 * the executable and every root-level .dylib byte for byte in both the selected payload and
 * product-install, and returns the library census. CopyLibraries repeats that read and proceeds
 * only if the result equals the census the caller holds, then fills a destination that must not
 * yet contain any of the files. VerifyLibraries checks that a directory holds exactly that census.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dramenex.ControlPlane;

namespace Dramenex.PlatformServices.Update;

/// <summary>Ships and preserves product-owned macOS native libraries outside the replaceable component graph.</summary>
internal static class MacOsDetachedCore
{
    /// <summary>
    /// Both names must appear among the manifest's .dylib entries; a manifest that lists other
    /// libraries but misses either one is rejected as incomplete.
    /// </summary>
    private static readonly string[] RequiredLibraries = ["libe_sqlite3.dylib", "libsodium.dylib"];
    private const string BackendSchema = "dramenex.desktop-backend-component.v1";
    /// <summary>
    /// The v1 selection layout keeps the payload under backend/&lt;digest&gt;/files; the v2 layout,
    /// matched by its literal string, uses product-install instead.
    /// </summary>
    private const string SelectionSchema = "dramenex.desktop-component-selection.v1";

    internal static NativeLibrary[] ReadLibraries(string appRoot)
    {
        MacOsCellLaunchAgent.RequireRegularPath(appRoot);
        appRoot = Path.GetFullPath(appRoot);
        var resources = Path.Combine(appRoot, "Contents", "Resources");
        var selectionFile = Path.Combine(resources, "desktop-components", "selection.json");
        MacOsCellLaunchAgent.RequireRegularPath(selectionFile);
        using var selectionDocument = JsonDocument.Parse(File.ReadAllBytes(selectionFile));
        var selection = selectionDocument.RootElement;
        // v2 selections read the payload from product-install; any schema other than v1 or v2
        // fails the check below.
        var currentSelection = selection.GetProperty("schemaVersion").GetString() ==
                               "dramenex.desktop-component-selection.v2";
        // Because && binds tighter than ||, this rejects an unknown schema, a missing or
        // non-string digest, or a digest that is not 64 lowercase hex characters.
        if (!currentSelection &&
            selection.GetProperty("schemaVersion").GetString() != SelectionSchema
            || !selection.TryGetProperty("backendManifestSha256", out var digestValue) ||
            digestValue.ValueKind != JsonValueKind.String || !IsSha256(digestValue.GetString()))
            throw new InvalidDataException("The signed Mac package has no valid selected backend manifest.");
        var digest = digestValue.GetString()!;
        var backend = Path.Combine(resources, "desktop-components", "backend", digest);
        var manifestPath = Path.Combine(backend, "component-manifest.json");
        MacOsCellLaunchAgent.RequireRegularPath(manifestPath);
        var manifestBytes = File.ReadAllBytes(manifestPath);
        // The manifest's directory name is its own hash, so recomputing it over the exact bytes
        // read ties the manifest to the selection; those same bytes are then parsed, so there is
        // no second read that could differ.
        if (Sha256(manifestBytes) != digest)
            throw new InvalidDataException("Selected Mac backend manifest digest changed.");
        using var document = JsonDocument.Parse(manifestBytes);
        var root = document.RootElement;
        if (root.GetProperty("schemaVersion").GetString() != BackendSchema ||
            root.GetProperty("componentId").GetString() != "desktop.backend" ||
            root.GetProperty("targetRid").GetString() != "osx-x64" ||
            !root.TryGetProperty("files", out var files) ||
            files.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("Selected Mac backend manifest has an unsupported identity.");

        var libraries = new Dictionary<string, NativeLibrary>(StringComparer.Ordinal);
        var seenPaths = new HashSet<string>(StringComparer.Ordinal);
        NativeLibrary? selectedApp = null;
        foreach (var file in files.EnumerateArray())
        {
            var relative = file.GetProperty("path").GetString()!;
            // Paths must be forward-slash, relative and free of empty, '.' or '..' segments, so
            // 'lib//x.dylib' and './dramenex' fail. seenPaths also rejects a repeated path, even
            // one that is neither the executable nor a library.
            if (string.IsNullOrEmpty(relative) || relative.Contains('\\') || relative.StartsWith('/') ||
                relative.Split('/').Any(part => part is "" or "." or "..") || !seenPaths.Add(relative))
                throw new InvalidDataException("Selected Mac backend manifest has an unsafe or duplicate path.");
            var length = file.GetProperty("sizeBytes").GetInt64();
            var sha = file.GetProperty("sha256").GetString()!;
            var mode = file.GetProperty("mode").GetInt32();
            // Mode must fit in the nine Unix permission bits, 0 to 511 (octal 777), because it is
            // later compared with File.GetUnixFileMode.
            if (length <= 0 || !IsSha256(sha) || mode is < 0 or > 511)
                throw new InvalidDataException("Selected Mac backend native-library entry is invalid.");
            // Only the exact root entry "dramenex" is the executable; other non-dylib entries are
            // ignored.
            if (relative == "dramenex")
                selectedApp = new(relative, length, sha, mode);
            else if (relative.EndsWith(".dylib", StringComparison.Ordinal))
            {
                // Libraries are copied flat into the detached directory, so nested .dylib entries
                // are refused rather than flattened.
                if (relative.Contains('/'))
                    throw new InvalidDataException("Selected Mac native libraries must use their authenticated root-relative paths.");
                libraries.Add(relative, new(relative, length, sha, mode));
            }
        }
        // Checked after the loop, so the executable's position in the array does not matter.
        if (selectedApp is null)
            throw new InvalidDataException("Selected Mac backend manifest does not declare its executable.");

        var installed = Path.Combine(resources, "product-install");
        var selectedPayload = currentSelection ? installed : Path.Combine(backend, "files");
        // Under v2 the payload is product-install itself, so a files directory beside the manifest
        // would be a second, unchecked copy.
        if (currentSelection && Directory.Exists(Path.Combine(backend, "files")))
            throw new InvalidDataException("Installed backend metadata must not contain a second payload.");
        // For v2, selectedPayload equals installed, so this check and the one below hash the same
        // file; for v1 they compare the staged copy with the installed copy.
        VerifyLibraryFile(ResolveContainedFile(selectedPayload, "dramenex"), selectedApp);
        MacOsCellLaunchAgent.RequireRegularPath(installed);
        MacOsCellLaunchAgent.RequireRegularPath(Path.Combine(installed, "product.json"));
        VerifyLibraryFile(ResolveContainedFile(installed, "dramenex"), selectedApp);
        foreach (var required in RequiredLibraries)
            if (!libraries.ContainsKey(required))
                throw new InvalidDataException("The selected Mac backend native runtime is incomplete.");
        foreach (var library in libraries.Values)
        {
            var sourceFile = ResolveContainedFile(selectedPayload, library.RelativePath);
            var installedFile = ResolveContainedFile(installed, library.RelativePath);
            VerifyLibraryFile(sourceFile, library);
            VerifyLibraryFile(installedFile, library);
        }
        // Ordinal ordering makes the result stable, which matters because CopyLibraries compares
        // whole arrays with SequenceEqual.
        return [.. libraries.Values.OrderBy(library => library.RelativePath, StringComparer.Ordinal)];
    }

    internal static void CopyLibraries(string appRoot, string destination, NativeLibrary[] expected)
    {
        MacOsCellLaunchAgent.RequireRegularPath(destination);
        // SequenceEqual uses the record's value equality over path, length, hash and mode, and it
        // is order-sensitive. expected must therefore be in the ordinal order ReadLibraries
        // returns. A null expected is rejected here.
        if (expected is null || !ReadLibraries(appRoot).SequenceEqual(expected))
            throw new InvalidDataException("The selected source native runtime changed.");
        // Every target is checked before any copy, so a conflict leaves the destination untouched
        // instead of half-filled.
        foreach (var library in expected)
        {
            var target = DestinationPath(destination, library.RelativePath);
            MacOsCellLaunchAgent.RequireRegularPath(target);
            if (File.Exists(target) || Directory.Exists(target))
                throw new IOException("Preserve existing detached native runtime.");
        }
        foreach (var library in expected)
        {
            // The source is resolved again from selection.json rather than taken from
            // ReadLibraries; the closing VerifyLibraries pass checks what was actually written.
            var source = ResolveSelectedComponentFile(appRoot, library.RelativePath);
            var target = DestinationPath(destination, library.RelativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            MacOsCellLaunchAgent.RequireRegularPath(Path.GetDirectoryName(target)!);
            // File.Copy without overwrite throws if a target appeared after the pre-check.
            File.Copy(source, target);
            // The manifest mode is applied explicitly to each copy; on Windows the mode is neither
            // set nor verified.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(target, (UnixFileMode)library.Mode);
        }
        VerifyLibraries(destination, expected);
    }

    internal static void VerifyLibraries(string directory, NativeLibrary[] expected)
    {
        MacOsCellLaunchAgent.RequireRegularPath(directory);
        // The census is validated first: it must be non-empty with distinct names, and each entry
        // must be a root-level .dylib with a positive size, a lowercase SHA-256 and a mode from 0
        // to 511.
        if (expected is null || expected.Length == 0 ||
            expected.Select(library => library.RelativePath).Distinct(StringComparer.Ordinal).Count() !=
            expected.Length ||
            expected.Any(library => !IsNativeRelativePath(library.RelativePath) || library.Length <= 0 ||
                                   !IsSha256(library.Sha256) || library.Mode is < 0 or > 511))
            throw new InvalidDataException("Invalid detached native runtime census.");
        // Only top-level .dylib names are compared, so an extra or missing library fails, while
        // other files and subdirectories are ignored.
        var actualNames = Directory
            .GetFiles(directory, "*.dylib", SearchOption.TopDirectoryOnly)
            .Select(file => Path.GetFileName(file))
            .Order(StringComparer.Ordinal)
            .ToArray();
        var expectedNames = expected.Select(library => library.RelativePath).Order(StringComparer.Ordinal).ToArray();
        if (!actualNames.SequenceEqual(expectedNames))
            throw new InvalidDataException("Detached native runtime census changed.");
        foreach (var library in expected)
            VerifyLibraryFile(DestinationPath(directory, library.RelativePath), library);
    }

    /// <summary>
    /// Re-derives the payload root from selection.json: v1 maps to backend/&lt;digest&gt;/files, v2
    /// to product-install, and any other schema throws. The manifest hash is recomputed from disk
    /// first, so a manifest changed since ReadLibraries is caught here.
    /// </summary>
    private static string ResolveSelectedComponentFile(string appRoot, string relativePath)
    {
        var resources = Path.Combine(Path.GetFullPath(appRoot), "Contents", "Resources");
        using var selectionDocument = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(resources, "desktop-components", "selection.json")));
        var digest = selectionDocument.RootElement.GetProperty("backendManifestSha256").GetString();
        if (!IsSha256(digest))
            throw new InvalidDataException("Selected Mac backend manifest digest is malformed.");
        var backend = Path.Combine(resources, "desktop-components", "backend", digest!);
        var manifest = Path.Combine(backend, "component-manifest.json");
        MacOsCellLaunchAgent.RequireRegularPath(manifest);
        if (Sha256File(manifest) != digest)
            throw new InvalidDataException("Selected Mac backend manifest digest changed.");
        var schema = selectionDocument.RootElement.GetProperty("schemaVersion").GetString();
        string root;
        switch (schema)
        {
            case SelectionSchema:
                root = Path.Combine(backend, "files");
                break;
            case "dramenex.desktop-component-selection.v2":
                root = Path.Combine(resources, "product-install");
                break;
            default:
                throw new InvalidDataException("Unsupported installed backend layout.");
        }
        return ResolveContainedFile(root, relativePath);
    }

    /// <summary>
    /// Maps a validated forward-slash path to a full path under root. The trailing separator on the
    /// prefix keeps a sibling such as /x/filesX/a from passing as inside /x/files.
    /// </summary>
    private static string ResolveContainedFile(string root, string relativePath)
    {
        if (!IsSafeRelativePath(relativePath))
            throw new InvalidDataException("Selected component path is unsafe.");
        var rootFull = Path.GetFullPath(root);
        var full = Path.GetFullPath(Path.Combine(rootFull, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        var rootPrefix = Path.EndsInDirectorySeparator(rootFull) ? rootFull : rootFull + Path.DirectorySeparatorChar;
        if (!full.StartsWith(rootPrefix, StringComparison.Ordinal))
            throw new InvalidDataException("Selected native-library path escapes its component.");
        MacOsCellLaunchAgent.RequireRegularPath(full);
        return full;
    }

    /// <summary>
    /// Builds the target path with no containment check; both callers pass names already limited to
    /// root-level .dylib entries.
    /// </summary>
    private static string DestinationPath(string root, string relativePath) =>
        Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));

    private static bool IsNativeRelativePath(string value) =>
        !string.IsNullOrWhiteSpace(value) && !value.Contains('/') &&
        value.EndsWith(".dylib", StringComparison.Ordinal) && IsSafeRelativePath(value);

    /// <summary>
    /// Rejects backslashes, rooted paths and empty, '.' or '..' segments: 'a/b' passes, while
    /// 'a//b', '/a' and 'a/../b' fail.
    /// </summary>
    private static bool IsSafeRelativePath(string value) =>
        !string.IsNullOrWhiteSpace(value) && !value.Contains('\\') && !Path.IsPathRooted(value) &&
        value.Split('/').All(part => part.Length > 0 && part is not "." and not "..");

    private static void VerifyLibraryFile(string path, NativeLibrary expected)
    {
        MacOsCellLaunchAgent.RequireRegularPath(path);
        var info = new FileInfo(path);
        // Size is compared before hashing, so a file of the wrong size fails without being read;
        // the hash is streamed from disk.
        if (!info.Exists || info.Length != expected.Length || Sha256File(path) != expected.Sha256)
            throw new InvalidDataException("Selected Mac native-library bytes differ from the authenticated component.");
        if (!OperatingSystem.IsWindows() && (int)File.GetUnixFileMode(path) != expected.Mode)
            throw new InvalidDataException("Selected Mac native-library mode differs from the authenticated component.");
    }

    /// <summary>
    /// Only lowercase hex matches, in line with Convert.ToHexStringLower, so digests compare as
    /// plain strings and an uppercase digest is rejected.
    /// </summary>
    private static bool IsSha256(string? value) =>
        value is not null && Regex.IsMatch(value, "^[a-f0-9]{64}$");

    private static string Sha256File(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    private static string Sha256(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>
    /// Value equality over all four fields is what CopyLibraries compares; Name is only another
    /// accessor for RelativePath.
    /// </summary>
    internal sealed record NativeLibrary(string RelativePath, long Length, string Sha256, int Mode)
    {
        internal string Name => RelativePath;
    }
}
