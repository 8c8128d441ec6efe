/*
 * Holds the in-memory state for host-side extension trust checks: install and stage records, file
 * contents, authoritative mappings, the most recent IDs, and a log of invocations. A single
 * catalog index store is built from the storage name, and the finalize, CLI, publisher-auth and
 * signing stores are all reached through it. Run hands this whole store to the static
 * DramenexExtHostTrust.Run, which works against its state.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// The boolean flags start false, and the string fields start with fixed package, version, origin
/// and trust values unless they are set.
/// </summary>
public sealed class DramenexExtHostTrustInstall
{
    public string InstallId { get; set; } = "";
    public string Digest { get; set; } = "";
    public string ReleaseId { get; set; } = "";
    public string PackageId { get; set; } = "dev.example.notes";
    public string Version { get; set; } = "1.0.0";
    public string OriginClass { get; set; } = "marketplace";
    public string TrustClass { get; set; } = "catalog-signed";
    public bool Authoritative { get; set; }
    public bool Materialized { get; set; }
    public bool Extracted { get; set; }
    public bool Started { get; set; }
}

public sealed class DramenexExtHostTrustStage
{
    public string StageId { get; set; } = "";
    public string Digest { get; set; } = "";
    public string ReleaseId { get; set; } = "";
    public string PackageId { get; set; } = "dev.example.notes";
    public string OriginClass { get; set; } = "marketplace";
    public string TrustClass { get; set; } = "catalog-signed";
    public bool Authoritative { get; set; }
    public bool Committed { get; set; }
}

public sealed class DramenexExtHostTrustStore
{
    public string Storage { get; }
    public DramenexExtCatalogIndexStore Index { get; }
    /// <summary>
    /// These four properties read through Index on every access, so they always reflect the index
    /// created in the constructor.
    /// </summary>
    public DramenexExtCatalogFinalizeStore Finalize => Index.Finalize;
    public DramenexExtCliStore Cli => Index.Cli;
    public DramenexExtPublisherAuthStore Auth => Index.Auth;
    public DramenexExtSigningStore Signing => Index.Signing;

    public Dictionary<string, string> Files { get; }
    public Dictionary<string, DramenexExtHostTrustInstall> Installs { get; }
    public Dictionary<string, DramenexExtHostTrustStage> Stages { get; }
    public Dictionary<string, string> Authoritative { get; }
    public string? LastInstallId { get; set; }
    public string? LastStageId { get; set; }
    public string? LastDigest { get; set; }
    internal DramenexExtHostTrust.TrustEvaluation? Prepared { get; set; }
    public List<(string Origin, bool Profile, string Type, int RatePer, bool State)> Invocations { get; } = [];
    public int RateLimit { get; set; }
    public int MutatingCount { get; set; }

    public DramenexExtHostTrustStore(string? storage = null)
    {
        // A null storage falls back to "brokered-memory", and that same value goes to CreateStore,
        // so Storage and Index always agree.
        Storage = storage ?? "brokered-memory";
        Index = DramenexExtCatalogIndex.CreateStore(Storage);
        // Ordinal comparers make keys case-sensitive, so "A" and "a" are stored as separate
        // entries.
        Files = new(StringComparer.Ordinal);
        Installs = new(StringComparer.Ordinal);
        Stages = new(StringComparer.Ordinal);
        Authoritative = new(StringComparer.Ordinal);
        // RateLimit starts at 32, and MutatingCount starts at 0.
        RateLimit = 32;
    }

    public bool TelemetryOptIn
    {
        // This property keeps no value of its own; both reads and writes go to Index.Cli.
        get => Cli.TelemetryOptIn;
        set => Cli.TelemetryOptIn = value;
    }

    public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null)
        => DramenexExtHostTrust.Run(this, argv, cancelled, contractVersion);
}
