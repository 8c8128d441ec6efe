/*
 * Holds the mutable state of a privacy-declaration command session: stored files, audit entries,
 * current and previous declarations, consent and check flags, counters and recorded invocations,
 * layered over a catalog-finalize store whose CLI and telemetry flag it exposes. Run hands this
 * store and the arguments to DramenexExtPrivacyDecl.Run, which works on this state.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

public sealed class DramenexExtPrivacyDeclStore
{
    public DramenexExtPrivacyDeclStore(string? storage = null)
    {
        // A null storage falls back to "brokered-memory", and the same value creates the finalize
        // store on the next line.
        Storage = storage ?? "brokered-memory";
        Finalize = DramenexExtCatalogFinalize.CreateStore(Storage);
        DeletionContact = "privacy@example.dev";
        RateLimit = 32;
        // Runs after Finalize and the other properties are set, because it is handed this store.
        DramenexExtPrivacyDecl.RaiseNestedRateLimits(this, 256);
    }

    public string Storage { get; }
    public DramenexExtCatalogFinalizeStore Finalize { get; }
    public DramenexExtCliStore Cli => Finalize.Cli;
    public Dictionary<string, string> Files { get; } = new(StringComparer.Ordinal);
    public List<JsonObject> Audit { get; } = new();
    public bool Declared { get; set; }
    public bool Checked { get; set; }
    public bool Consented { get; set; }
    public bool? LastConsistent { get; set; }
    /// <summary>
    /// There is no field of its own here, so reads and writes go straight to the finalize store.
    /// </summary>
    public bool TelemetryOptIn { get => Finalize.TelemetryOptIn; set => Finalize.TelemetryOptIn = value; }
    public int DeclarationVersion { get; set; }
    public JsonObject? Declaration { get; set; }
    public JsonObject? PreviousDeclaration { get; set; }
    public string DeletionContact { get; set; }
    public DramenexExtPrivacyDecl.PrivacyDeclPrepared? Prepared { get; set; }
    public int RateLimit { get; set; }
    public int MutatingCount { get; set; }

    public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null)
        => DramenexExtPrivacyDecl.Run(this, argv, cancelled, contractVersion);

    public List<(string Tool, bool Warm, string Digest, int DeclarationVersion, bool Cancelled)> Invocations { get; } = new();
}
