namespace Dramenex.Contracts.Extensions;

/// <summary>A virtual signed artifact of the extension CLI, as dist install/update downloads it.</summary>
public sealed class DistArtifact
{
    public string Version { get; set; } = "";
    public string Payload { get; set; } = "";
    public string Checksum { get; set; } = "";
    public string Signature { get; set; } = "";
    public string KeyId { get; set; } = "";
    public string Rid { get; set; } = "";
    public string Uri { get; set; } = "";
}

public sealed class DramenexExtDistStore
{
    public DramenexExtDistStore(string? storage = null)
    {
        // Null falls back to "brokered-memory"; the CLI and gate stores share that name.
        Storage = storage ?? "brokered-memory";
        Cli = DramenexExtCli.CreateStore(Storage);
        Gate = DramenexExtLocalGate.CreateStore(Storage);
        Files = new(StringComparer.Ordinal);
    }

    public string Storage { get; }
    public DramenexExtCliStore Cli { get; }
    public DramenexExtLocalGateStore Gate { get; }
    public Dictionary<string, string> Files { get; }
    public List<string> PathEntries { get; } = [];
    public string? InstalledVersion { get; set; }
    public string? PreviousVersion { get; set; }
    public string? Proxy { get; set; }
    /// <summary>Downloads are virtual: no HTTP call is ever made.</summary>
    public int HttpCalls => 0;
    public List<(string Command, bool Ok, string Code, int ExitCode, bool JsonMode)> Invocations { get; } = [];
    /// <summary>No state of its own; reads and writes go to the Cli store.</summary>
    public bool TelemetryOptIn { get => Cli.TelemetryOptIn; set => Cli.TelemetryOptIn = value; }

    public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null)
        => DramenexExtDist.Run(this, argv, cancelled, contractVersion);
}
