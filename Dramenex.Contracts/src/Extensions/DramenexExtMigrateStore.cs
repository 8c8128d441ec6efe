/*
 * Holds the state for one migrate session: three sub-stores created from a shared storage name, an
 * in-memory path-to-content file map, a log of invocation tuples and an optional compose snapshot.
 * Run passes this whole object to DramenexExtMigrate.Run, which is the only path into the command
 * logic shown.
 */
using Dramenex.Contracts;
namespace Dramenex.Contracts.Extensions;
using System;
using System.Collections.Generic;
using System.Text.Json;

public sealed class DramenexExtMigrateStore
{
    public DramenexExtMigrateStore(string storage = null)
    {
        // A null argument falls back to "brokered-memory", and all three sub-stores get this same
        // name.
        Storage = storage ?? "brokered-memory";
        Cli = DramenexExtCli.CreateStore(Storage);
        Doctor = DramenexExtDoctorCheck.CreateStore(Storage);
        TemplateUpdate = DramenexExtTemplateUpdate.CreateStore(Storage);
        // The ordinal comparer makes file keys case-sensitive and culture-independent.
        Files = new Dictionary<string, string>(StringComparer.Ordinal);
        // Seeding runs last, so it sees every other property already assigned.
        DramenexExtMigrate.SeedDefaultProject(this);
    }

    public string Storage { get; }
    public DramenexExtCliStore Cli { get; }
    public DramenexExtDoctorCheckStore Doctor { get; }
    public DramenexExtTemplateUpdateStore TemplateUpdate { get; }
    public Dictionary<string, string> Files { get; }
    public DramenexExtMigrateComposeSnapshot ComposeSnapshot { get; set; }
    public List<(string Action, bool DryRun, string ManifestPath, int Files, bool ReceiptValid)> Invocations { get; } = new();
    /// <summary>
    /// Keeps no flag of its own; both get and set go to Cli.
    /// </summary>
    public bool TelemetryOptIn { get => Cli.TelemetryOptIn; set => Cli.TelemetryOptIn = value; }

    public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object contractVersion = null)
        => DramenexExtMigrate.Run(this, argv, cancelled, contractVersion);
}

/// <summary>
/// Init-only properties fix these seven results once the snapshot is built.
/// </summary>
public sealed class DramenexExtMigrateComposeSnapshot
{
    public DramenexExtCliResult New { get; init; }
    public DramenexExtCliResult Inspect { get; init; }
    public DramenexExtCliResult Profile { get; init; }
    public DramenexExtCliResult DoctorHelp { get; init; }
    public DramenexExtCliResult DoctorDoctor { get; init; }
    public DramenexExtCliResult UpdateHelp { get; init; }
    public DramenexExtCliResult UpdateDryRun { get; init; }
}
