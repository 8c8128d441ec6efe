using System.Diagnostics;
using System.Globalization;

namespace Dramenex.PlatformServices;

/// <summary>
/// Locates the lanvedor-pglite sidecar package and the Node runtime, and builds the spec and the
/// process start info that the cell uses to launch it on a loopback port.
/// </summary>
public static class LanvedorPgliteSidecar
{
    public const string LoopbackHost = "127.0.0.1";

    /// <summary>The file name of the Node runtime bundled under runtime/node.</summary>
    public static string BundledNodeFileName => OperatingSystem.IsWindows() ? "node.exe" : "node";

    /// <summary>
    /// The package directory comes from the argument, else LANVEDOR_PGLITE_PACKAGE_DIR, else
    /// DRAMENEX_INSTALL_DIR/packages/lanvedor-pglite; Node from the argument, else
    /// DRAMENEX_NODE_PATH, else "node" on the PATH. A package without package.json or index.js
    /// throws InvalidOperationException, so the caller keeps memory offline.
    /// </summary>
    public static LanvedorPgliteSidecarSpec CreateSpec(
        string homeDir,
        string? packageDirectory = null,
        string? nodeCommand = null,
        int? port = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(homeDir);
        var home = Path.GetFullPath(homeDir);
        var installDir = Environment.GetEnvironmentVariable("DRAMENEX_INSTALL_DIR");
        var package = packageDirectory
            ?? Environment.GetEnvironmentVariable("LANVEDOR_PGLITE_PACKAGE_DIR")
            ?? (string.IsNullOrWhiteSpace(installDir) ? null : Path.Combine(installDir, "packages", "lanvedor-pglite"));
        if (string.IsNullOrWhiteSpace(package) ||
            !(File.Exists(Path.Combine(package, "package.json")) || File.Exists(Path.Combine(package, "index.js"))))
        {
            throw new InvalidOperationException("The lanvedor-pglite sidecar package was not found.");
        }

        package = Path.GetFullPath(package);
        var node = nodeCommand ?? Environment.GetEnvironmentVariable("DRAMENEX_NODE_PATH");
        if (string.IsNullOrWhiteSpace(node)) node = "node";
        var apiPort = port ?? LanvedorCellCapabilities.DefaultPgliteApiPort;
        var pgliteDir = Path.Combine(home, "pglite");
        var capabilityPath = Path.Combine(home, LanvedorCellCapabilities.PgliteCapabilityFileName);
        var ownerLockPath = Path.Combine(home, ".pglite-owner.lock");
        var apiUrl = "http://" + LoopbackHost + ":" + apiPort.ToString(CultureInfo.InvariantCulture);
        var environment = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["LANVEDOR_PGLITE_API_HOST"] = LoopbackHost,
            ["LANVEDOR_PGLITE_API_PORT"] = apiPort.ToString(CultureInfo.InvariantCulture),
            ["LANVEDOR_PGLITE_DIR"] = pgliteDir,
            ["LANVEDOR_PGLITE_CAPABILITY_PATH"] = capabilityPath,
            ["DRAMENEX_HOME_DIR"] = home,
        };
        // Node runs the package directory itself, which resolves its package.json main entry.
        return new LanvedorPgliteSidecarSpec(
            node, [package], package, environment, capabilityPath, apiUrl, pgliteDir, ownerLockPath);
    }

    public static ProcessStartInfo CreateStartInfo(LanvedorPgliteSidecarSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var startInfo = new ProcessStartInfo(spec.Command)
        {
            WorkingDirectory = spec.WorkingDirectory,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
        };
        foreach (var argument in spec.Arguments) startInfo.ArgumentList.Add(argument);
        foreach (var (name, value) in spec.Environment) startInfo.Environment[name] = value;
        return startInfo;
    }
}
