/*
 * Holds one CI-templates session: a storage name, CLI and local-gate stores built from it, a file
 * map and an invocation log. Run passes this object to DramenexExtCiTemplates.Run.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Dramenex.Contracts.Extensions;

public sealed class DramenexExtCiTemplatesStore
{
    public DramenexExtCiTemplatesStore(string? storage = null)
    {
        // A null argument falls back to "brokered-memory", so both stores get a non-null name.
        Storage = storage ?? "brokered-memory";
        Cli = DramenexExtCli.CreateStore(Storage);
        Gate = DramenexExtLocalGate.CreateStore(Storage);
        Files = new Dictionary<string, string>(StringComparer.Ordinal);
    }

    public string Storage { get; }
    public DramenexExtCliStore Cli { get; }
    public DramenexExtLocalGateStore Gate { get; }
    public Dictionary<string, string> Files { get; }
    public List<(string OperationId, bool Ok, string Status, int ResponseBytes, bool StorageAttempted)> Invocations { get; } = new();
    /// <summary>
    /// These five flags are fixed at false whatever the stores hold.
    /// </summary>
    public bool ExecutedGuest => false;
    public bool Spawn => false;
    public bool LiveSidecar => false;
    public bool LiveWasm => false;
    public bool HostWrite => false;
    /// <summary>
    /// Reads and writes go straight to the CLI store, so both share one value.
    /// </summary>
    public bool TelemetryOptIn { get => Cli.TelemetryOptIn; set => Cli.TelemetryOptIn = value; }

    public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null) =>
        DramenexExtCiTemplates.Run(this, argv, cancelled, contractVersion);
}
