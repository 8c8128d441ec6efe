/*
 * Holds the shared state for compatibility runs: the same storage name is passed to every
 * component store factory, alongside a file map, an optional compose snapshot, an invocation log
 * and a telemetry flag, and Run hands the whole store to DramenexExtCompat.Run.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Dramenex.Contracts.Extensions;

public sealed class DramenexExtCompatComposeSnapshot
{
    /// <summary>
    /// The null! initializers only silence nullable warnings, so a property left unset in the
    /// object initializer reads as null.
    /// </summary>
    public DramenexExtCliResult New { get; init; } = null!;
    public DramenexExtCliResult Inspect { get; init; } = null!;
    public DramenexExtCliResult Profile { get; init; } = null!;
    public DramenexExtCliResult Wizard { get; init; } = null!;
    public DramenexExtCliResult Rust { get; init; } = null!;
    public DramenexExtCliResult PythonStable { get; init; } = null!;
    public DramenexExtCliResult PythonPreview { get; init; } = null!;
    public DramenexExtCliResult Go { get; init; } = null!;
}

public sealed class DramenexExtCompatStore
{
    public DramenexExtCompatStore(string? storage = null)
    {
        // A null argument falls back to "brokered-memory", so every component store receives the
        // same non-null name.
        Storage = storage ?? "brokered-memory";
        Cli = DramenexExtCli.CreateStore(Storage);
        Wizard = DramenexExtNew.CreateStore(Storage);
        Rust = DramenexExtRustSdk.CreateStore(Storage);
        Python = DramenexExtPythonPreview.CreateStore(Storage);
        Go = DramenexExtGoSupport.CreateStore(Storage);
        // Ordinal comparison makes file keys case-sensitive, so names that differ only by case are
        // separate entries.
        Files = new(StringComparer.Ordinal);
    }

    public string Storage { get; }
    public DramenexExtCliStore Cli { get; }
    public DramenexExtNewStore Wizard { get; }
    public DramenexExtRustSdkStore Rust { get; }
    public DramenexExtPythonPreviewStore Python { get; }
    public DramenexExtGoSupportStore Go { get; }
    public Dictionary<string, string> Files { get; }
    public DramenexExtCompatComposeSnapshot? ComposeSnapshot { get; set; }
    public List<(string Name, bool Ready, string Package, int ExitCode, bool NotLive)> Invocations { get; } = new();

    public bool TelemetryOptIn
    {
        // The flag is kept only in the Cli store, so reads and writes here go straight to it.
        get => Cli.TelemetryOptIn;
        set => Cli.TelemetryOptIn = value;
    }

    public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null) =>
        DramenexExtCompat.Run(this, argv, cancelled, contractVersion);
}
