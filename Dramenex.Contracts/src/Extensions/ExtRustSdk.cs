/*
 * Keeps the in-memory state for a Rust SDK command runner: toolchain probe results, installed
 * packages, open stream handles, virtual files and a log of invocations. DramenexExtRustSdkStore
 * combines this state with a CLI store and a wizard store built from the same storage argument.
 * Its Run method passes the store itself to DramenexExtRustSdk.Run, so state changes there are
 * visible to later calls.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Extensions;

public sealed class ToolchainProbe
{
    public bool Present { get; set; }
    public string Version { get; set; }
}

public sealed class ToolchainSnapshot
{
    /// <summary>
    /// Each of the three probes starts as its own object, with Present false and Version null until
    /// something sets them.
    /// </summary>
    public ToolchainProbe Rustc { get; set; } = new();
    public ToolchainProbe Cargo { get; set; } = new();
    public ToolchainProbe WasmTools { get; set; } = new();
}

public sealed class Installation
{
    public Installation(string packageId, string kind, string profile, string root, string world)
    {
        PackageId = packageId;
        Kind = kind;
        Profile = profile;
        Root = root;
        World = world;
    }

    public string PackageId { get; }
    public string Kind { get; }
    public string Profile { get; }
    public string Root { get; }
    public string World { get; }
}

/// <summary>
/// Handle and PackageId are fixed at construction, while the Cancelled and Disposed flags can
/// change afterwards.
/// </summary>
public sealed class StreamState
{
    public StreamState(int handle, string packageId)
    {
        Handle = handle;
        PackageId = packageId;
    }

    public int Handle { get; }
    public string PackageId { get; }
    public bool Cancelled { get; set; }
    public bool Disposed { get; set; }
}

public sealed class DramenexExtRustSdkStore
{
    public DramenexExtRustSdkStore(string? storage = null)
    {
        // Both sub-stores get the same storage value, and the Storage property reads it back
        // through Cli.
        Cli = DramenexExtCli.CreateStore(storage);
        Wizard = DramenexExtNew.CreateStore(storage);
        // All three maps use ordinal comparison, so keys are case-sensitive: "Pkg" and "pkg" are
        // separate entries.
        Files = new Dictionary<string, string>(StringComparer.Ordinal);
        Installations = new Dictionary<string, Installation>(StringComparer.Ordinal);
        Streams = new Dictionary<string, StreamState>(StringComparer.Ordinal);
        // Handle numbering starts at 1 rather than 0.
        NextHandle = 1;
        Toolchain = new ToolchainSnapshot();
        Invocations = new List<(string Name, bool Cancelled, string Project, int Threads, bool Offline)>();
    }

    public DramenexExtCliStore Cli { get; }
    public DramenexExtNewStore Wizard { get; }
    public string Storage => Cli.Storage;
    /// <summary>
    /// Reads and writes go straight to Cli, so this store keeps no separate copy of the flag.
    /// </summary>
    public bool TelemetryOptIn
    {
        get => Cli.TelemetryOptIn;
        set => Cli.TelemetryOptIn = value;
    }
    public Dictionary<string, string> Files { get; }
    public Dictionary<string, Installation> Installations { get; }
    public Dictionary<string, StreamState> Streams { get; }
    public int NextHandle { get; set; }
    public string? LastRoot { get; set; }
    public string? LastPackageId { get; set; }
    public string? LastProfile { get; set; }
    public string? LastKind { get; set; }
    public ToolchainSnapshot Toolchain { get; set; }
    public List<(string Name, bool Cancelled, string Project, int Threads, bool Offline)> Invocations { get; }

    /// <summary>
    /// Hands this store on to DramenexExtRustSdk.Run.
    /// </summary>
    public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null)
        => DramenexExtRustSdk.Run(this, argv, cancelled, contractVersion);
}
