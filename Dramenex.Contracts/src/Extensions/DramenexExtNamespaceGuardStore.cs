/*
 * Holds the state for one namespace-guard session: registered files, reserved and tombstoned
 * names, an audit list, flags for the latest name, and a log of each invocation. Run hands this
 * instance and argv to DramenexExtNamespaceGuard.Run, so these members stay on the instance
 * between calls. The publisher-org store, built from the same storage label, supplies the CLI
 * store and the telemetry setting.
 */
using System.Collections;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

public sealed class DramenexExtNamespaceGuardStore
{
    public DramenexExtNamespaceGuardStore(string? storage = null)
    {
        // A null storage becomes "brokered-memory", and the org store is created from that same
        // label.
        Storage = storage ?? "brokered-memory";
        Org = DramenexExtPublisherOrg.CreateStore(Storage);
        // Ordinal comparers make keys case-sensitive, so "Org.X" and "org.x" are separate entries.
        Files = new(StringComparer.Ordinal);
        Reserved = new(StringComparer.Ordinal);
        Tombstones = new(StringComparer.Ordinal);
        Audit = new();
        OrgId = "org.dev.example";
        LastName = "org.dramenex.namespace";
        // LastCanonical comes from the guard's normalizer, so it has the form that method
        // produces.
        LastCanonical = DramenexExtNamespaceGuard.NormalizeNamespace("org.dramenex.namespace");
        RateLimit = 32;
        DramenexExtNamespaceGuard.RaiseNestedRateLimits(this, 256);
    }

    public string Storage { get; }
    public DramenexExtPublisherOrgStore Org { get; }
    /// <summary>
    /// Read through Org on each access, so it returns whatever Org currently holds.
    /// </summary>
    public DramenexExtCliStore Cli { get => Org.Cli; }
    public Dictionary<string, string> Files { get; }
    public Dictionary<string, string> Reserved { get; }
    public HashSet<string> Tombstones { get; }
    public List<JsonObject> Audit { get; }
    public string OrgId { get; set; }
    public string? LastName { get; set; }
    public string? LastCanonical { get; set; }
    public bool ReservedRecorded { get; set; }
    public bool Verified { get; set; }
    public bool Disputed { get; set; }
    public bool Tombstoned { get; set; }
    internal DramenexExtNamespaceGuard.NamespaceGuardPrepared? Prepared { get; set; }
    public int RateLimit { get; set; }
    public int MutatingCount { get; set; }
    public List<(string Verb, bool Ok, string Category, int ExitCode, bool Cancelled)> Invocations { get; } = new();

    public bool TelemetryOptIn
    {
        // The value lives on Org; this property only forwards reads and writes.
        get => Org.TelemetryOptIn;
        set => Org.TelemetryOptIn = value;
    }

    public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false,
        object? contractVersion = null) => DramenexExtNamespaceGuard.Run(this, argv, cancelled, contractVersion);
}
