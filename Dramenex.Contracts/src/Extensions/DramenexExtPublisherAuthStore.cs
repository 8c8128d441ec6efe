/*
 * Holds the mutable state for publisher-auth commands: publisher and namespace records, files, a
 * session object, an audit list, counters and a log of invocations. The constructor builds three
 * sub-stores from one storage name, and Run hands the whole store to DramenexExtPublisherAuth.Run,
 * so each call reads and changes this same instance.
 */
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

public sealed class DramenexExtPublisherRecord
{
    public string Publisher { get; set; } = "";
    public string Account { get; set; } = "acct_dev_example";
    public string Org { get; set; } = "org.dev.example";
    public string Role { get; set; } = "publisher-admin";
    public string KeyId { get; set; } = "dramenex.test.local";
    public string KeyStatus { get; set; } = "active";
    public int KeyVersion { get; set; } = 1;
}

public sealed class DramenexExtPublisherNamespaceRecord
{
    public string Name { get; set; } = "";
    public string Owner { get; set; } = "";
    public bool Reserved { get; set; } = true;
}

public sealed class DramenexExtPublisherAuthStore
{
    public DramenexExtPublisherAuthStore(string? storage = null)
    {
        // A null storage falls back to "brokered-memory", and that one name goes to all three
        // CreateStore calls.
        Storage = storage ?? "brokered-memory";
        Cli = DramenexExtCli.CreateStore(Storage);
        Signing = DramenexExtSigning.CreateStore(Storage);
        Catalog = DramenexExtCatalogArtifact.CreateStore(Storage);
        // Ordinal comparers make keys case-sensitive, so "Acme" and "acme" are separate entries.
        Files = new(StringComparer.Ordinal);
        Publishers = new(StringComparer.Ordinal);
        Namespaces = new(StringComparer.Ordinal);
        Audit = [];
    }

    public string Storage { get; }
    public DramenexExtCliStore Cli { get; }
    public DramenexExtSigningStore Signing { get; }
    public DramenexExtCatalogArtifactStore Catalog { get; }
    public Dictionary<string, string> Files { get; }
    public Dictionary<string, DramenexExtPublisherRecord> Publishers { get; }
    public Dictionary<string, DramenexExtPublisherNamespaceRecord> Namespaces { get; }
    public JsonObject? Session { get; set; }
    public string? LastPublisher { get; set; }
    public List<JsonObject> Audit { get; }
    public int RateLimit { get; set; } = 32;
    public int MutatingCount { get; set; }
    /// <summary>
    /// Has no field of its own; reads and writes go straight to the Cli store's flag.
    /// </summary>
    public bool TelemetryOptIn
    {
        get => Cli.TelemetryOptIn;
        set => Cli.TelemetryOptIn = value;
    }

    public List<(string Command, bool DryRun, string Publisher, int Version, bool ConsentShown)> Invocations { get; } = [];

    /// <summary>
    /// Passes this instance along, so the static handler works on the state held here.
    /// </summary>
    public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null) =>
        DramenexExtPublisherAuth.Run(this, argv, cancelled, contractVersion);
}
