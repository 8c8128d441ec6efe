/*
 * Holds the mutable state that the moderation command runner works on: publisher-org and catalog
 * stores created from one storage name, in-memory files, evidence and audit lists, an invocation
 * log, the current package identity, and boolean step flags. Run passes the whole store to
 * DramenexExtModeration.Run, so successive calls see and change the same state.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

/// <summary>Hosted moderation actions and installed denial/recovery checks.</summary>
public sealed class DramenexExtModerationStore
{
    public DramenexExtModerationStore(string? storage = null)
    {
        // A null storage name falls back to "brokered-memory", and both Org and Catalog are
        // created from that same name.
        Storage = storage ?? "brokered-memory";
        Org = DramenexExtPublisherOrg.CreateStore(Storage);
        Catalog = DramenexExtCatalogFinalize.CreateStore(Storage);
        // Ordinal comparison makes file keys case-sensitive and culture-independent.
        Files = new(StringComparer.Ordinal);
        Evidence = new();
        Audit = new();
        OrgId = "org.dev.example";
        PackageId = "org.dramenex.moderation";
        Publisher = "dev.example";
        Reviewer = "org.reviewer";
        LastAction = "approve";
        // The starting catalog state is looked up under "approve", matching the initial
        // LastAction.
        LastCatalogState = DramenexExtModeration.CatalogStates["approve"];
        RateLimit = 32;
        // Called last, after RateLimit is set to 32, with this store and 256.
        DramenexExtModeration.RaiseNestedRateLimits(this, 256);
    }
    public string Storage { get; }
    public DramenexExtPublisherOrgStore Org { get; }
    public DramenexExtCatalogFinalizeStore Catalog { get; }
    /// <summary>
    /// Cli has no field of its own; it is read through Org on every access.
    /// </summary>
    public DramenexExtCliStore Cli => Org.Cli;
    public Dictionary<string, string> Files { get; }
    public List<JsonObject> Evidence { get; }
    public List<(string Action, bool Live, string State, int Status, bool Retry)> Invocations { get; } = new();
    public List<JsonObject> Audit { get; }
    public string OrgId { get; set; }
    public string PackageId { get; set; }
    public string Publisher { get; set; }
    public string Reviewer { get; set; }
    public string LastAction { get; set; }
    public string LastCatalogState { get; set; }
    public string? LastReason { get; set; }
    public bool Reviewed { get; set; }
    public bool Appealed { get; set; }
    public bool EmergencyRecorded { get; set; }
    public bool Restored { get; set; }
    public bool InstallStopped { get; set; }
    public bool ActivationStopped { get; set; }
    public bool Notified { get; set; }
    internal DramenexExtModeration.ModerationPrepared? Prepared { get; set; }
    public int RateLimit { get; set; }
    public int MutatingCount { get; set; }
    /// <summary>
    /// Get and set go straight to Org, so this store and Org always report the same opt-in value.
    /// </summary>
    public bool TelemetryOptIn { get => Org.TelemetryOptIn; set => Org.TelemetryOptIn = value; }
    public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null)
        => DramenexExtModeration.Run(this, argv, cancelled, contractVersion);
}
