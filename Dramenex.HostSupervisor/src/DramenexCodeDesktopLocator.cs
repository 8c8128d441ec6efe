using Dramenex.PlatformServices;

namespace Dramenex.HostSupervisor;

/// <summary>
/// Resolves how to launch the bundled dramenex-code Tauri desktop shell.
/// Prefers a release binary; falls back to yarn tauri:dev.
/// </summary>
public sealed class DramenexCodeDesktopLocator
{
    private readonly BinaryLocator _binaryLocator;

    public DramenexCodeDesktopLocator()
        : this(new BinaryLocator())
    {
    }

    public DramenexCodeDesktopLocator(BinaryLocator binaryLocator)
    {
        _binaryLocator = binaryLocator;
    }

    /// <param name="preferDev">When true, skip cargo release binaries and use yarn tauri:dev.</param>
    public LaunchSpec? Resolve(bool preferDev = false)
    {
        // The repo is resolved even when a binary is preferred, because the repo's build output
        // folders are also binary candidates. Returns null when no binary exists and there is no
        // repo with a standalone folder.
        var repo = ResolveDramenexCodeRepo();
        if (!preferDev)
        {
            foreach (var candidate in EnumerateTauriBinaryCandidates(repo))
            {
                if (File.Exists(candidate))
                {
                    // Runs from the binary's own folder, falling back to the current directory
                    // when that folder can't be determined.
                    return new LaunchSpec(
                        candidate,
                        Path.GetDirectoryName(candidate) ?? Environment.CurrentDirectory,
                        []);
                }
            }
        }

        if (repo is null)
        {
            return null;
        }

        var standalone = Path.Combine(repo, "standalone");
        if (!Directory.Exists(standalone))
        {
            return null;
        }

        return new LaunchSpec(
            ResolveYarnExecutable(),
            standalone,
            ["tauri:dev"]);
    }

    /// <summary>
    /// Order: the Dramenex CLI's folder first, then the repo's release build, then its debug build,
    /// each trying TauriBinaryNames in order. This is lazy, so Resolve stops probing at the first
    /// file that exists.
    /// </summary>
    private IEnumerable<string> EnumerateTauriBinaryCandidates(string? repo)
    {
        var dramenexPath = _binaryLocator.LocateDramenexBinary();
        if (!string.IsNullOrWhiteSpace(dramenexPath))
        {
            var cliDir = Path.GetDirectoryName(dramenexPath);
            if (!string.IsNullOrWhiteSpace(cliDir))
            {
                foreach (var name in TauriBinaryNames)
                {
                    yield return Path.Combine(cliDir, name);
                }
            }
        }

        if (repo is null)
        {
            yield break;
        }

        var targetRoot = Path.Combine(repo, "standalone", "src-tauri", "target");
        foreach (var cli in new[] { "release", "debug" })
        {
            foreach (var name in TauriBinaryNames)
            {
                yield return Path.Combine(targetRoot, cli, name);
            }
        }
    }

    private static IEnumerable<string> TauriBinaryNames =>
        OperatingSystem.IsWindows()
            ? ["dramenex-code.exe", "Dramenex Code.exe"]
            : OperatingSystem.IsMacOS()
                ? ["Dramenex Code", "dramenex-code"]
                : ["dramenex-code"];

    private static string ResolveYarnExecutable() =>
        OperatingSystem.IsWindows() ? "yarn.cmd" : "yarn";

    /// <summary>
    /// DRAMENEX_CODE_REPO wins only if it contains a standalone folder; otherwise this walks up
    /// from the Dramenex binary. At each level a folder named dramenex-platform first tries its
    /// sibling dramenex-code, then the level's own dramenex-code child. Example:
    /// /src/dramenex-platform/bin/dramenex reaches /src/dramenex-platform and tries
    /// /src/dramenex-code.
    /// </summary>
    private string? ResolveDramenexCodeRepo()
    {
        var envRepo = Environment.GetEnvironmentVariable("DRAMENEX_CODE_REPO");
        if (!string.IsNullOrWhiteSpace(envRepo))
        {
            var candidate = Path.GetFullPath(envRepo.Trim());
            if (Directory.Exists(Path.Combine(candidate, "standalone")))
            {
                return candidate;
            }
        }

        var dramenexPath = _binaryLocator.LocateDramenexBinary();
        if (string.IsNullOrWhiteSpace(dramenexPath))
        {
            return null;
        }

        for (var dir = new DirectoryInfo(Path.GetDirectoryName(dramenexPath)!); dir is not null; dir = dir.Parent)
        {
            if (string.Equals(dir.Name, "dramenex-platform", StringComparison.OrdinalIgnoreCase) && dir.Parent is not null)
            {
                var sibling = Path.Combine(dir.Parent.FullName, "dramenex-code");
                if (Directory.Exists(Path.Combine(sibling, "standalone")))
                {
                    return sibling;
                }
            }

            var candidate = Path.Combine(dir.FullName, "dramenex-code");
            if (Directory.Exists(Path.Combine(candidate, "standalone")))
            {
                return candidate;
            }
        }

        return null;
    }

    public sealed record LaunchSpec(
        string FileName,
        string WorkingDirectory,
        IReadOnlyList<string> Arguments);
}
