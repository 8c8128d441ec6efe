/*
 * Finds and checks a prepared runner before the host starts it. Resolve reads manifest.json and
 * checks its protocol, runner version and Wasmtime pins. It then picks the entry for the requested
 * RID, confines that entry's relative path to the artifact directory, and checks the file's size
 * and SHA-256. ResolveExecutable and ResolveFromAppDirectory wrap Resolve, and
 * ResolveFromProcessLayout chooses which directory to give it. VerifyHandshake later compares the
 * runner's live ack with the same manifest.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Dramenex.ExtensionHost;

/// <summary>
/// Resolves and verifies prepared runner artifacts before the host spawns or
/// trusts them. Runner identity is the exact manifest RID, currently
/// <c>win-x64</c>, <c>linux-x64</c> or <c>osx-x64</c>; no same-family fallback exists.
/// </summary>
public static class RunnerArtifactResolver
{
    /// <summary>
    /// Membership is checked ignoring case, and the set holds only x64 RIDs, so any arm64 value
    /// from CurrentRid is rejected by EnsureApprovedRid.
    /// </summary>
    public static readonly IReadOnlySet<string> ApprovedRids = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "win-x64",
        "linux-x64",
        "osx-x64"
    };

    /// <summary>
    /// Windows is tested first, then macOS, and any other OS is treated as Linux; Arm64 gives the
    /// arm64 RID and every other architecture gives x64. On macOS Arm64 this yields "osx-arm64", so
    /// a Resolve call with no explicit rid throws "unapproved-rid:osx-arm64".
    /// </summary>
    public static string CurrentRid => OperatingSystem.IsWindows()
        ? RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "win-arm64" : "win-x64"
        : OperatingSystem.IsMacOS()
            ? RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "osx-arm64" : "osx-x64"
            : RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "linux-arm64" : "linux-x64";

    /// <summary>
    /// ReadManifest uses these options, so manifest property names are matched ignoring case and
    /// null values are left out when writing.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Gives as one string the same relative path that InstalledHostRoot builds with Path.Combine.
    /// </summary>
    public const string InstalledRootRelative = "runtimes/dramenex-extension-host";
    /// <summary>
    /// VerifyManifestIdentity needs the manifest's Wasmtime value to equal this text exactly,
    /// compared ordinally.
    /// </summary>
    public const string RequiredWasmtime = "48.0.2";

    public static string InstalledHostRoot(string appDir) =>
        Path.Combine(appDir, "runtimes", "dramenex-extension-host");

    /// <summary>Resolves the runner from the runtime's OWN appDir — it never
    /// trusts a caller-supplied app directory. Falls back
    /// only for the development fixture layout, where
    /// <c>dramenex-extension-host</c> lives below an ancestor of the app under
    /// platform/src/dramenex-extension-host/dist/layout/runtimes/dramenex-extension-host/.</summary>
    public static string ResolveFromProcessLayout()
    {
        // The base directory comes from the running process, so no caller can redirect the search.
        string appDir = AppContext.BaseDirectory;
        string installed = InstalledHostRoot(appDir);
        string installedManifest = Path.Combine(installed, "manifest.json");
        // An installed manifest is used without consulting the trust anchor; ResolveExecutable
        // then runs the full Resolve checks for CurrentRid.
        if (File.Exists(installedManifest))
        {
            return ResolveExecutable(installed);
        }

        // Ambient returns DevelopmentLayout only when no Pinned pins are embedded and the
        // environment variable opts in, so a pinned build never walks up the tree.
        if (!RunnerTrustAnchor.Ambient().AllowsDevelopmentLayoutProbe)
        {
            // Ordinary startup never walks above the server appDir. This keeps
            // checkout layouts from winning discovery.
            throw new InvalidOperationException("dramenex-extension-host manifest was not found.");
        }

        // The walk goes from appDir up to the filesystem root, and the nearest ancestor that holds
        // the fixture manifest is used.
        for (DirectoryInfo? dir = new DirectoryInfo(appDir); dir != null; dir = dir.Parent)
        {
            string candidate = Path.Combine(dir.FullName, "platform", "src", "dramenex-extension-host", "dist", "layout", "runtimes", "dramenex-extension-host");
            string manifest = Path.Combine(candidate, "manifest.json");
            if (File.Exists(manifest))
            {
                return ResolveExecutable(candidate);
            }
        }

        throw new InvalidOperationException("dramenex-extension-host manifest was not found.");
    }

    public static RunnerManifest ReadManifest(string manifestPath)
    {
        string text = File.ReadAllText(manifestPath);
        var result = JsonSerializer.Deserialize<RunnerManifest>(text, Json);
        // JSON whose value is the literal null deserializes to null, and that becomes
        // "runner-manifest". Read and parse exceptions pass through unchanged.
        return result ?? throw new InvalidOperationException("runner-manifest");
    }

    public static VerifiedRunnerArtifact ResolveFromAppDirectory(
        string appDir,
        string? rid = null)
    {
        // A null rid becomes CurrentRid inside Resolve.
        return Resolve(InstalledHostRoot(appDir), rid: rid);
    }

    public static string ResolveExecutable(
        string artifactDir,
        string? manifestPath = null,
        string? rid = null)
    {
        // Only the verified executable path is kept; the manifest and the runner entry are
        // dropped.
        return Resolve(artifactDir, manifestPath, rid).ExecutablePath;
    }

    public static void EnsureApprovedRid(string rid)
    {
        // Null, empty and whitespace values fail before the set lookup, and the message carries
        // the value as given.
        if (string.IsNullOrWhiteSpace(rid) || !ApprovedRids.Contains(rid))
        {
            throw new InvalidOperationException("unapproved-rid:" + rid);
        }
    }

    /// <summary>Protocol, version, and Wasmtime identities must match this
    /// platform layer's pins before the runner is spawned.</summary>
    public static void VerifyManifestIdentity(RunnerManifest manifest)
    {
        // The checks run in this order: protocol, runner version, then Wasmtime. The first
        // mismatch throws a code that names the failing field.
        if (manifest.Protocol != HostProtocol.Version)
        {
            throw new InvalidOperationException(
                $"version-skew:manifest-protocol:{manifest.Protocol}");
        }

        if (!string.Equals(manifest.Version, HostProtocol.RunnerVersion, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("version-skew:runner:" + manifest.Version);
        }

        if (!string.Equals(manifest.Wasmtime, RequiredWasmtime, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("version-skew:wasmtime:" + manifest.Wasmtime);
        }
    }

    /// <summary>Re-verifies the live handshake ack's protocol/runner/Wasmtime
    /// identity against the manifest — a live skew check beyond the static
    /// manifest pin — before any plugin work runs.</summary>
    public static void VerifyHandshake(HostMessage ack, RunnerManifest manifest)
    {
        // A null ack or any other message type fails before the version checks; ack?.Type keeps
        // the message from throwing on null.
        if (ack == null || ack.Type != "handshake-ack")
        {
            throw new InvalidOperationException("expected handshake-ack, got " + ack?.Type);
        }

        // An ack with no version passes this check; only a version that is present and differs
        // fails.
        if (ack.Version.HasValue && (int?)ack.Version.Value != HostProtocol.Version)
        {
            throw new InvalidOperationException($"version-skew:{ack.Version}");
        }

        // The manifest is first checked against the pins. Because the ack's runner version and
        // Wasmtime must then equal the manifest's exactly, they must also equal the pins.
        VerifyManifestIdentity(manifest);
        if (!string.Equals(ack.RunnerVersion, manifest.Version, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("version-skew:runner:" + ack.RunnerVersion);
        }

        if (!string.Equals(ack.Wasmtime, manifest.Wasmtime, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("version-skew:wasmtime:" + ack.Wasmtime);
        }
    }

    public static string Sha256File(string path)
    {
        using var stream = File.OpenRead(path);
        // Returns 64 lowercase hex characters, the same form that VerifyFile computes.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
    }

    public static void VerifySha256(string path, string expected)
    {
        // Passing a null size skips the length check, so only the hash is compared.
        VerifyFile(path, expected, null);
    }

    public static void VerifyFile(string path, string expectedSha256, long? size)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException(path);
        }

        using var stream = File.OpenRead(path);
        // The length is checked before hashing, so a file of the wrong size fails with
        // size-mismatch and is never read. The stream is still at position 0 when the hash reads
        // it.
        if (size is { } expectedLength && stream.Length != expectedLength)
        {
            throw new InvalidOperationException("size-mismatch:" + Path.GetFileName(path));
        }
        string actual = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant();
        // The comparison ignores case, so uppercase hex in a manifest matches the lowercase actual
        // value.
        if (!string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("checksum-mismatch:" + Path.GetFileName(path));
        }
    }

    public static VerifiedRunnerArtifact Resolve(string artifactDir, string? manifestPath = null, string? rid = null)
    {
        // The RID is approved before any file is touched.
        rid ??= CurrentRid;
        EnsureApprovedRid(rid);

        // An explicit manifestPath may lie outside artifactDir, but the runner file is still
        // resolved under artifactDir.
        string manifestFile = manifestPath ?? Path.Combine(artifactDir, "manifest.json");
        if (!File.Exists(manifestFile))
        {
            throw new FileNotFoundException("runner-manifest-missing", manifestFile);
        }

        RunnerManifest manifest = ReadManifest(manifestFile);
        // Identity is checked before the lookup, so a skewed manifest fails with version-skew even
        // when it lists the RID.
        VerifyManifestIdentity(manifest);
        // The first entry whose Rid matches ignoring case is used; any later duplicates are
        // ignored.
        var runner = manifest.Runners.FirstOrDefault(item =>
            string.Equals(item.Rid, rid, StringComparison.OrdinalIgnoreCase)) ??
            throw new FileNotFoundException("no runner for rid " + rid, manifestFile);
        if (!string.Equals(runner.Rid, rid, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("rid-mismatch:" + runner.Rid);
        }

        EnsureApprovedRid(runner.Rid);

        // The path is confined before VerifyFile reads any bytes.
        string path = ResolveContainedFile(artifactDir, runner.File);
        VerifyFile(path, runner.Sha256, runner.Size);
        // The result records the manifest path as an absolute path.
        return new VerifiedRunnerArtifact(path, Path.GetFullPath(manifestFile), manifest, runner);
    }

    /// <summary>
    /// This reads the same manifest as Resolve but checks no identity or RID. It only confines the
    /// component's path and checks its size and hash.
    /// </summary>
    public static string ResolveComponent(string artifactDir, string? manifestPath = null)
    {
        string manifestFile = manifestPath ?? Path.Combine(artifactDir, "manifest.json");
        if (!File.Exists(manifestFile))
        {
            throw new FileNotFoundException("runner-manifest-missing", manifestFile);
        }

        RunnerManifest manifest = ReadManifest(manifestFile);
        string path = ResolveContainedFile(artifactDir, manifest.Component.File);
        VerifyFile(path, manifest.Component.Sha256, manifest.Component.Size);
        return path;
    }

    /// <summary>
    /// Looks for manifest.json next to the executable, then one directory up and no further.
    /// Returns null when the input is blank, has no directory, or neither file exists.
    /// </summary>
    public static string? FindManifestPath(string executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return null;
        }

        string? directory = Path.GetDirectoryName(Path.GetFullPath(executablePath));
        if (directory == null)
        {
            return null;
        }

        string sibling = Path.Combine(directory, "manifest.json");
        if (File.Exists(sibling))
        {
            return sibling;
        }

        DirectoryInfo? parent = Directory.GetParent(directory);
        if (parent == null)
        {
            return null;
        }

        string parentManifest = Path.Combine(parent.FullName, "manifest.json");
        return File.Exists(parentManifest) ? parentManifest : null;
    }

    /// <summary>
    /// Resolves a manifest-relative file and rejects absolute paths and dot
    /// segments before any bytes are read. A malicious manifest must not be
    /// able to point the host outside its verified artifact directory.
    /// </summary>
    public static string ResolveContainedFile(string artifactDir, string relativeFile)
    {
        if (string.IsNullOrWhiteSpace(relativeFile))
        {
            throw new InvalidOperationException("manifest-path-empty");
        }

        // Backslashes become slashes, so Windows-style separators are checked on every OS.
        string slashNormalized = relativeFile.Replace('\\', '/');
        // Rejects rooted paths in either form, paths starting with "~", and any path with a colon,
        // such as the drive-relative "C:runner".
        if (Path.IsPathRooted(relativeFile) ||
            Path.IsPathRooted(slashNormalized) ||
            slashNormalized.StartsWith('/') ||
            slashNormalized.StartsWith('~') ||
            slashNormalized.Contains(':'))
        {
            throw new InvalidOperationException("manifest-path-escape:" + relativeFile);
        }

        // Rejects empty segments (as in "a//b" or a trailing slash), "." and "..". For example,
        // "bin/../x" fails here.
        foreach (string segment in slashNormalized.Split('/'))
        {
            if (segment is "" or "." or "..")
            {
                throw new InvalidOperationException("manifest-path-escape:" + relativeFile);
            }
        }

        // The trailing separator makes the prefix test compare whole directory names: root
        // "/opt/host/" does not match "/opt/hostile/x".
        string rootWithSeparator = Path.GetFullPath(artifactDir);
        if (!rootWithSeparator.EndsWith(Path.DirectorySeparatorChar))
        {
            rootWithSeparator += Path.DirectorySeparatorChar;
        }

        // The final test uses the fully normalized path. With artifactDir "/opt/host" and
        // "bin/runner", the candidate is "/opt/host/bin/runner", which starts with "/opt/host/"
        // and is returned.
        string candidate = Path.GetFullPath(Path.Combine(rootWithSeparator, relativeFile));
        if (!candidate.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("manifest-path-escape:" + relativeFile);
        }

        return candidate;
    }
}
