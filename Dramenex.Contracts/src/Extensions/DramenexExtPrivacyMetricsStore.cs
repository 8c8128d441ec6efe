/*
 * Keeps the state of one privacy and metrics CLI session: a catalog index store and a privacy
 * declaration store built from one storage name, a file map, audit entries, counters and flags.
 * Run hands the whole instance to DramenexExtPrivacyMetrics.Run, which works on this shared state.
 */
using System.Net.Mail;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

/// <summary>State store for the privacy and metrics CLI.</summary>
public sealed class DramenexExtPrivacyMetricsStore
{
    public DramenexExtPrivacyMetricsStore(string? storage = null)
    {
        // A null storage falls back to "brokered-memory", and both stores below are created with
        // that same name.
        Storage = storage ?? "brokered-memory";
        Index = DramenexExtCatalogIndex.CreateStore(Storage);
        Privacy = DramenexExtPrivacyDecl.CreateStore(Storage);
        // The ordinal comparer makes file keys match case-sensitively.
        Files = new(StringComparer.Ordinal);
        Audit = [];
        // This value is set before the next call, which receives the partly built store together
        // with 256.
        RateLimit = 32;
        DramenexExtPrivacyMetrics.RaiseNestedRateLimits(this, 256);
    }

    public string Storage { get; }
    public DramenexExtCatalogIndexStore Index { get; }
    public DramenexExtPrivacyDeclStore Privacy { get; }
    public DramenexExtCliStore Cli => Index.Cli;
    public Dictionary<string, string> Files { get; }
    public List<JsonObject> Audit { get; }
    public bool Recorded { get; set; }
    public bool Reported { get; set; }
    public bool Deleted { get; set; }
    public bool OptOut { get; set; }
    public int Installs { get; set; }
    public int Updates { get; set; }
    public int Failures { get; set; }
    public int BotsExcluded { get; set; }
    public DramenexExtPrivacyMetrics.PrivacyMetricsPrepared? Prepared { get; set; }
    public int RateLimit { get; set; }
    public int MutatingCount { get; set; }
    public bool TelemetryOptIn
    {
        // Reads only the index store, so a change made directly on Privacy.TelemetryOptIn is not
        // seen here.
        get => Index.TelemetryOptIn;
        set
        {
            Index.TelemetryOptIn = value;
            Privacy.TelemetryOptIn = value;
        }
    }

    public List<(string Command, bool Mutating, string Visibility, int RateLimit, bool Replay)> Invocations { get; } = [];

    public DramenexExtCliResult Run(
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null)
    {
        return DramenexExtPrivacyMetrics.Run(this, argv, cancelled, contractVersion);
    }
}
