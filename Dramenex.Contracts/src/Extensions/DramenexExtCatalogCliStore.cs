/*
 * Holds the mutable state of one brokered catalog CLI session: a yank-revoke store built from the
 * storage name, with its nested sub-stores exposed as pass-through properties, plus local flags,
 * files, audit entries and invocation records. Run passes this same instance to
 * DramenexExtCatalogCli.Run, so every command shares this state.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// State store for the brokered extension catalog CLI. Trust, index, finalize,
/// upload, auth and CLI state are taken from the shared yank-revoke store.
/// </summary>
public sealed class DramenexExtCatalogCliStore
{
    public string Storage { get; }
    public DramenexExtYankRevokeStore Yank { get; }
    public DramenexExtHostTrustStore Trust => Yank.Trust;
    public DramenexExtCatalogIndexStore Index => Yank.Index;
    public DramenexExtCatalogFinalizeStore Finalize => Yank.Finalize;
    public DramenexExtCatalogUploadStore Upload => Yank.Finalize.Upload;
    public DramenexExtPublisherAuthStore Auth => Yank.Trust.Auth;
    public DramenexExtCliStore Cli => Yank.Cli;
    /// <summary>
    /// Keys use the ordinal comparer, so lookups are case-sensitive and culture-independent.
    /// </summary>
    public Dictionary<string, string> Files { get; } = new(StringComparer.Ordinal);
    public List<JsonObject> Audit { get; } = [];
    public string? TokenRef { get; set; }
    public bool LoggedIn { get; set; }
    public bool LoggedOut { get; set; }
    public bool Published { get; set; }
    public bool Resumed { get; set; }
    public bool Yanked { get; set; }
    public bool CatalogReachable { get; set; }
    public bool Installed { get; set; }
    public string? AuthoritativeDigest { get; set; }
    internal DramenexExtCatalogCli.CatalogCliPlan? Prepared { get; set; }
    public int RateLimit { get; set; } = 32;
    public int MutatingCount { get; set; }
    public List<(string Command, bool Ok, string Reason, int Status, bool Resume)> Invocations { get; } = [];
    /// <summary>
    /// Stored only on Yank, so this store and the yank-revoke store always read the same opt-in.
    /// </summary>
    public bool TelemetryOptIn
    {
        get => Yank.TelemetryOptIn;
        set => Yank.TelemetryOptIn = value;
    }

    public DramenexExtCatalogCliStore(string? storage = null)
    {
        // A null argument falls back to "brokered-memory", and that name is passed on to
        // CreateStore.
        Storage = storage ?? "brokered-memory";
        Yank = DramenexExtYankRevoke.CreateStore(Storage);
        // Runs last, after Yank is assigned, so the helper receives an already built store.
        DramenexExtCatalogCli.RaiseNestedRateLimits(this, 256);
    }

    public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null)
        => DramenexExtCatalogCli.Run(this, argv, cancelled, contractVersion);
}
