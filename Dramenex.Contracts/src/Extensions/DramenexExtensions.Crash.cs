/*
 * Holds the state for crash-related extension commands. A store bundles a CLI store, a profile
 * store and diagnostics built over one storage name, plus a project table and a file map. Its Run
 * method passes itself and the arguments to DramenexExtCrash.Run.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Dramenex.Contracts.Extensions;

public sealed class CrashProject
{
    public string Id { get; set; } = "";
    public string Root { get; set; } = "";
    public string SupportTier { get; set; } = "declarative";
    /// <summary>
    /// Keys compare ordinally, so paths that differ only in case stay separate entries.
    /// </summary>
    public Dictionary<string, string> Files { get; set; } = new(StringComparer.Ordinal);
}

public sealed class DramenexExtCrashStore
{
    public DramenexExtCrashStore(string? storage = null)
    {
        // A null storage name falls back to "brokered-memory", and the same name goes to both the
        // CLI and profile stores.
        Storage = storage ?? "brokered-memory";
        Cli = DramenexExtCli.CreateStore(Storage);
        Profile = DramenexExtProfile.CreateStore(Storage);
        Diagnostics = new();
        Projects = DramenexExtCrash.DefaultProjects();
        Files = new(StringComparer.Ordinal);
    }

    public string Storage { get; }
    public DramenexExtCliStore Cli { get; }
    public DramenexExtProfileStore Profile { get; }
    public ExtensionDiagnosticsStore Diagnostics { get; }

    public Dictionary<string, CrashProject> Projects { get; }

    public Dictionary<string, string> Files { get; }
    /// <summary>
    /// These capability flags are fixed at false and have no setter.
    /// </summary>
    public bool ExecutedGuest => false;
    public bool Spawn => false;
    public bool LiveSidecar => false;
    public bool LiveWasm => false;
    public bool LiveComponent => false;
    /// <summary>
    /// Reads and writes go straight through to the CLI store, so the two values never disagree.
    /// </summary>
    public bool TelemetryOptIn { get => Cli.TelemetryOptIn; set => Cli.TelemetryOptIn = value; }

    public List<(string Method, bool Ok, string Mime, int Bytes, bool Mutated)> Invocations { get; } = new();

    public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null) =>
        DramenexExtCrash.Run(this, argv, cancelled, contractVersion);
}
