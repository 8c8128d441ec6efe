namespace Dramenex.Contracts.Extensions;

using System.Collections.Generic;
using System.Text.Json.Nodes;

// ---- =dramenex-ext catalog finalize ----
//
// The guarded moderation / quarantine / release step. The CLI finalizes a
// completed catalog upload into exactly one terminal state: a released
// catalog release artifact, an accepted quarantine, or a failed
// finalization.
//
// The finalize flow is an in-memory model (no process, daemon, or socket).

/// One finalize record (release / quarantine / failed).
public sealed class DramenexExtCatalogFinalizeRecord
{
    public string ReleaseId { get; set; } = "";
    public string UploadId { get; set; } = "";
    public string UploadKey { get; set; } = "";
    /// <summary>
    /// A new record carries these package, version and owner values until they are overwritten.
    /// </summary>
    public string PackageId { get; set; } = "dev.example.notes";
    public string Version { get; set; } = "1.0.0";
    public string Digest { get; set; } = "";
    public string Owner { get; set; } = "dev.example";
    public bool Complete { get; set; }
    /// <summary>
    /// Unlike the other strings, Code has no initializer, so it stays null until it is assigned.
    /// </summary>
    public string Code { get; set; }
    public string Corpus { get; set; } = "";
    public string QuarantineId { get; set; } = "";
    public bool CatalogVisible { get; set; }
    public bool Quarantined { get; set; }
    public bool Failed { get; set; }
}

/// A brokered catalog store with durable finalize records a moderated
/// package either passes into a release, is quarantined into, or fails.
public sealed class DramenexExtCatalogFinalizeStore
{
    // (code, fresh_use, replay_key_applied, bytes_used, is_remote_upload)
    public List<(string Code, bool Fresh, string ReplayKeyApplied, int BytesUsed, bool IsRemoteUpload)> Invocations { get; } = new();

    public DramenexExtCatalogFinalizeStore(string? storage = null)
    {
        // A null storage name falls back to "brokered-memory", and every sub-store below is
        // created with this same name.
        Storage = storage ?? "brokered-memory";
        Cli = DramenexExtCli.CreateStore(Storage);
        Auth = DramenexExtPublisherAuth.CreateStore(Storage);
        Catalog = DramenexExtCatalogArtifact.CreateStore(Storage);
        Upload = DramenexExtCatalogUpload.CreateStore(Storage);
        Signing = DramenexExtSigning.CreateStore(Storage);
        // All three maps compare keys ordinally: matching is case-sensitive and
        // culture-independent, so "A.vsix" and "a.vsix" are separate entries.
        Files = new Dictionary<string, string>(StringComparer.Ordinal);
        Releases = new Dictionary<string, DramenexExtCatalogFinalizeRecord>(StringComparer.Ordinal);
        Quarantines = new Dictionary<string, DramenexExtCatalogFinalizeRecord>(StringComparer.Ordinal);
    }

    public string Storage { get; }
    public DramenexExtCliStore Cli { get; }
    public DramenexExtPublisherAuthStore Auth { get; }
    public DramenexExtCatalogArtifactStore Catalog { get; }
    public DramenexExtCatalogUploadStore Upload { get; }
    public DramenexExtSigningStore Signing { get; }

    /// client path -> release record id.
    public Dictionary<string, string> Files { get; }

    public Dictionary<string, DramenexExtCatalogFinalizeRecord> Releases { get; }
    public Dictionary<string, DramenexExtCatalogFinalizeRecord> Quarantines { get; }

    public string? LastReleaseId { get; set; }
    public string? LastQuarantineId { get; set; }
    public string? LastFailedId { get; set; }

    public List<JsonObject> Audit { get; } = new();
    public int RateLimit { get; set; } = 32;
    public int MutatingCount { get; set; }

    public bool TelemetryOptIn
    {
        // There is no separate field here: reads and writes go through the CLI store, so changing
        // either one changes both.
        get => Cli.TelemetryOptIn;
        set => Cli.TelemetryOptIn = value;
    }

    public DramenexExtCliResult Run(
        IEnumerable<string> argv,
        bool cancelled = false,
        object? contractVersion = null)
    {
        // Passes this store as the state the finalize run reads and updates.
        return DramenexExtCatalogFinalize.Run(this, argv, cancelled, contractVersion);
    }
}
