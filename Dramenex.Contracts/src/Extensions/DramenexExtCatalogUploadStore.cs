/*
 * Defines a mutable record for one extension package upload, and a store holding upload state in
 * ordinal string-keyed dictionaries and lists next to CLI, publisher auth and catalog artifact
 * stores created from the same storage name. Run hands the store itself, the arguments, a
 * cancellation flag and an optional contract version to DramenexExtCatalogUpload.Run, which works
 * on that shared state.
 */
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

public sealed class DramenexExtCatalogUploadRecord
{
    public string UploadId { get; set; } = "";
    public string UploadKey { get; set; } = "";
    public string PackageId { get; set; } = "dev.example.notes";
    public string Version { get; set; } = "1.0.0";
    public string Digest { get; set; } = "";
    /// <summary>
    /// 1048576 is 1024 * 1024 bytes, so the default Size is 1 MiB.
    /// </summary>
    public int Size { get; set; } = 1048576;
    public string Owner { get; set; } = "dev.example";
    public string ContentType { get; set; } = "application/vnd.dramenex.extension";
    public string Checksum { get; set; } = "";
    public bool Complete { get; set; }
    public bool Interrupted { get; set; }
    public bool Resumed { get; set; }
    public bool Aborted { get; set; }
    public bool CatalogVisible { get; set; }
    public bool UploadRecorded { get; set; }
    public int UploadedBytes { get; set; }
    public int UploadedParts { get; set; }
}

public sealed class DramenexExtCatalogUploadStore
{
    public string Storage { get; }
    public DramenexExtCliStore Cli { get; }
    public DramenexExtPublisherAuthStore Auth { get; }
    public DramenexExtCatalogArtifactStore Catalog { get; }
    public Dictionary<string, string> Files { get; }
    public Dictionary<string, DramenexExtCatalogUploadRecord> Drafts { get; }
    public string? LastUploadId { get; set; }
    public List<JsonObject> Audit { get; }
    public int RateLimit { get; set; }
    public int QuotaLimit { get; set; }
    public int MutatingCount { get; set; }
    public List<(string Token, bool AuthCleared, string Envelope, int Status, bool LeakedHeader)> Invocations { get; } = new();
    /// <summary>
    /// Reads and writes go straight to Cli, so the store keeps no copy of its own.
    /// </summary>
    public bool TelemetryOptIn { get => Cli.TelemetryOptIn; set => Cli.TelemetryOptIn = value; }
    public DramenexExtCatalogUploadStore(string? storage = null)
    {
        // A null storage name falls back to "brokered-memory", and this one name is passed to all
        // three sub-store factories.
        Storage = storage ?? "brokered-memory";
        Cli = DramenexExtCli.CreateStore(Storage);
        Auth = DramenexExtPublisherAuth.CreateStore(Storage);
        Catalog = DramenexExtCatalogArtifact.CreateStore(Storage);
        // Ordinal keys are case-sensitive, so IDs that differ only in case are separate entries.
        Files = new(StringComparer.Ordinal);
        Drafts = new(StringComparer.Ordinal);
        Audit = new();
        RateLimit = 32;
        // 64 * 1024 * 1024 is 67,108,864 bytes, or 64 MiB, sixty-four times the default record
        // Size.
        QuotaLimit = 64 * 1024 * 1024;
    }
    public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null) => DramenexExtCatalogUpload.Run(this, argv, cancelled, contractVersion);
}
