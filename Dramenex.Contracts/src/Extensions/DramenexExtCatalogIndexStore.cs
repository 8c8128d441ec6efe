/*
 * Holds in-memory state for a catalog-index command runner: release records, per-channel pointers,
 * stored file text and an audit list. The store builds its finalize store from the same storage
 * name and exposes that store's CLI, auth, upload and signing stores, so state set through either
 * route is shared. Run passes the store itself, with the arguments, to
 * DramenexExtCatalogIndex.Run.
 */
using System;
using System.Collections.Generic;

namespace Dramenex.Contracts.Extensions;

/// <summary>Immutable catalog index release record.</summary>
public sealed class DramenexExtCatalogIndexRelease
{
    public string ReleaseId { get; set; } = "";
    public string PackageId { get; set; } = "dev.example.notes";
    public string Version { get; set; } = "1.0.0";
    public string Digest { get; set; } = "";
    public string Owner { get; set; } = "dev.example";
    public bool Immutable { get; set; } = true;
    public bool BytesMutated { get; set; }
}

public sealed class DramenexExtCatalogIndexPointer
{
    public string Channel { get; set; } = "stable";
    public string ReleaseId { get; set; } = "";
    public string Digest { get; set; } = "";
    public string Etag { get; set; } = "";
    public int Generation { get; set; }
    /// <summary>
    /// A pointer can reference an earlier pointer, so pointers form a chain that ends when Previous
    /// is null.
    /// </summary>
    public DramenexExtCatalogIndexPointer? Previous { get; set; }
}

public sealed class DramenexExtCatalogIndexAuditEntry
{
    public string Command { get; set; } = "";
    public bool PointerOnly { get; set; } = true;
    public string? Channel { get; set; }
    public string? Etag { get; set; }
    public string? ReleaseId { get; set; }
    public bool BytesMutated { get; set; }
    public bool LiveHttp { get; set; }
}

/// <summary>Brokered catalog-index store (immutable releases, channel pointers).</summary>
public sealed class DramenexExtCatalogIndexStore
{
    public string Storage { get; }
    public DramenexExtCatalogFinalizeStore Finalize { get; }
    /// <summary>
    /// These four properties read through Finalize on every access instead of keeping their own
    /// references.
    /// </summary>
    public DramenexExtCliStore Cli => Finalize.Cli;
    public DramenexExtPublisherAuthStore Auth => Finalize.Auth;
    public DramenexExtCatalogUploadStore Upload => Finalize.Upload;
    public DramenexExtSigningStore Signing => Finalize.Signing;

    public Dictionary<string, string> Files { get; }
    public Dictionary<string, DramenexExtCatalogIndexRelease> Releases { get; }
    public Dictionary<string, DramenexExtCatalogIndexPointer> Channels { get; }
    public string? LastReleaseId { get; set; }
    public string? LastIndexId { get; set; }
    public int IndexVersion { get; set; }
    public string? IndexEtag { get; set; }
    public string Expiry { get; set; }
    public List<DramenexExtCatalogIndexAuditEntry> Audit { get; }
    public int RateLimit { get; set; }
    public int MutatingCount { get; set; }
    public List<(string Path, bool Utf8, string Data, int Attempt, bool PostAuth)> Invocations { get; } = new();

    public bool TelemetryOptIn
    {
        // Reads and writes go to the CLI store's flag, and this store keeps no copy of its own.
        get => Cli.TelemetryOptIn;
        set => Cli.TelemetryOptIn = value;
    }

    public DramenexExtCatalogIndexStore(string? storage = null)
    {
        // A null storage name falls back to the default, and that same name is then passed to the
        // finalize store.
        Storage = storage ?? "brokered-memory";
        Finalize = DramenexExtCatalogFinalize.CreateStore(Storage);
        // Ordinal comparers make keys case-sensitive, so "Stable" and "stable" are different
        // channels.
        Files = new Dictionary<string, string>(StringComparer.Ordinal);
        Releases = new Dictionary<string, DramenexExtCatalogIndexRelease>(StringComparer.Ordinal);
        Channels = new Dictionary<string, DramenexExtCatalogIndexPointer>(StringComparer.Ordinal);
        Audit = new List<DramenexExtCatalogIndexAuditEntry>();
        RateLimit = 32;
        Expiry = "2099-01-01T00:00:00.000Z";
    }

    /// <summary>
    /// The runner receives this instance, so it can read and change the dictionaries, counters and
    /// audit list above.
    /// </summary>
    public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null) =>
        DramenexExtCatalogIndex.Run(this, argv, cancelled, contractVersion);
}
