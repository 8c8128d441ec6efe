/*
 * Holds everything needed to launch the PGlite sidecar: the command, its arguments, working
 * directory and environment. It also carries the capability file path, the API URL, the data
 * directory and the owner lock path. The constructor and Deconstruct are written out by hand, and
 * their parameter order matches, so positional construction and deconstruction line up. The
 * properties are init-only, so a `with` expression can copy the record with changed values.
 */
namespace Dramenex.PlatformServices;

/// <summary>Platform-neutral executable spec for the dramenex cell (lanvedor-cell-pglite) PGlite sidecar.</summary>
public sealed record LanvedorPgliteSidecarSpec
{
    /// <summary>
    /// The parameters share the property names, so `this.` is needed to assign each property. The
    /// list and dictionary references are stored as given, not copied.
    /// </summary>
    public LanvedorPgliteSidecarSpec(
        string Command,
        IReadOnlyList<string> Arguments,
        string WorkingDirectory,
        IReadOnlyDictionary<string, string> Environment,
        string CapabilityPath,
        string ApiUrl,
        string PgliteDir,
        string OwnerLockPath)
    {
        this.Command = Command;
        this.Arguments = Arguments;
        this.WorkingDirectory = WorkingDirectory;
        this.Environment = Environment;
        this.CapabilityPath = CapabilityPath;
        this.ApiUrl = ApiUrl;
        this.PgliteDir = PgliteDir;
        this.OwnerLockPath = OwnerLockPath;
    }

    public string Command { get; init; }
    public IReadOnlyList<string> Arguments { get; init; }
    public string WorkingDirectory { get; init; }
    public IReadOnlyDictionary<string, string> Environment { get; init; }
    public string CapabilityPath { get; init; }
    public string ApiUrl { get; init; }
    public string PgliteDir { get; init; }
    public string OwnerLockPath { get; init; }

    /// <summary>
    /// The outputs come in the same order as the constructor parameters, so `var (command, args,
    /// ...) = spec` unpacks them in that order.
    /// </summary>
    public void Deconstruct(
        out string Command,
        out IReadOnlyList<string> Arguments,
        out string WorkingDirectory,
        out IReadOnlyDictionary<string, string> Environment,
        out string CapabilityPath,
        out string ApiUrl,
        out string PgliteDir,
        out string OwnerLockPath)
    {
        Command = this.Command;
        Arguments = this.Arguments;
        WorkingDirectory = this.WorkingDirectory;
        Environment = this.Environment;
        CapabilityPath = this.CapabilityPath;
        ApiUrl = this.ApiUrl;
        PgliteDir = this.PgliteDir;
        OwnerLockPath = this.OwnerLockPath;
    }
}
