namespace Dramenex.Contracts.Extensions;

/// <summary>The last catalog state known good, kept for offline and rollback defense.</summary>
public sealed class DramenexExtYankRevokeLastKnownGood
{
    public bool Cache { get; set; }
    public string Digest { get; set; } = "";
    public string Expiry { get; set; } = "";
    public bool Freeze { get; set; }
    public bool RollbackDefense { get; set; }
}

/// <summary>
/// State of yank-revoke. Trust, index, finalize, signing and CLI state come from the release
/// update store, so the sibling libraries act on the same catalog.
/// </summary>
public sealed class DramenexExtYankRevokeStore
{
    public DramenexExtYankRevokeStore(string? storage = null)
    {
        // Null falls back to "brokered-memory", which the update store and its siblings share.
        Storage = storage ?? "brokered-memory";
        Update = DramenexExtReleaseUpdate.CreateStore(Storage);
        DramenexExtYankRevoke.RaiseNestedRateLimits(this);
    }

    public string Storage { get; }
    public DramenexExtReleaseUpdateStore Update { get; }
    public DramenexExtHostTrustStore Trust => Update.Trust;
    public DramenexExtCatalogIndexStore Index => Update.Index;
    public DramenexExtCatalogFinalizeStore Finalize => Update.Finalize;
    public DramenexExtSigningStore Signing => Update.Trust.Signing;
    public DramenexExtCliStore Cli => Update.Cli;
    /// <summary>Ordinal keys, so paths differing only in case are separate entries.</summary>
    public Dictionary<string, string> Files { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Bytes { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> ByteDigests { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, bool> Yanked { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, bool> Revoked { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, bool> Quarantined { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, bool> Disabled { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, bool> Stopped { get; } = new(StringComparer.Ordinal);
    public List<System.Text.Json.Nodes.JsonObject> Audit { get; } = [];
    public string? AuthoritativeDigest { get; set; }
    public string? KeyId { get; set; }
    public bool KeyRevoked { get; set; }
    public bool Compromised { get; set; }
    public bool PublisherSuspended { get; set; }
    public bool Frozen { get; set; }
    public bool AdminOverride { get; set; }
    public DramenexExtYankRevokeLastKnownGood? LastKnownGood { get; set; }
    internal DramenexExtYankRevoke.YankPlan? Prepared { get; set; }
    public int RateLimit { get; set; } = 32;
    public int MutatingCount { get; set; }
    public List<(string Command, bool Ok, string Code, int ExitCode, bool JsonMode)> Invocations { get; } = [];
    /// <summary>No state of its own; reads and writes go to the Cli store.</summary>
    public bool TelemetryOptIn { get => Cli.TelemetryOptIn; set => Cli.TelemetryOptIn = value; }

    public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null)
        => DramenexExtYankRevoke.Run(this, argv, cancelled, contractVersion);
}
