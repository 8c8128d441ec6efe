/*
 * Holds the in-memory state of release updates: consent flags, a staged release, the digests of
 * the authoritative, prior, available, last activated and drained releases, plus files, channel
 * pointers, history, audit entries and recorded invocations. The store builds its host trust store
 * from the storage name and reaches the index, finalize and CLI stores through it. Run passes the
 * store itself to DramenexExtReleaseUpdate.Run, which reads and changes this state.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

public sealed class DramenexExtReleaseUpdateConsent
{
    public bool Explicit { get; set; }
    public bool Permission { get; set; }
    public bool Publisher { get; set; }
    public bool MajorContract { get; set; }
}

public sealed class DramenexExtReleaseUpdateStage
{
    public bool Authoritative { get; set; }
    /// <summary>
    /// Starts as an empty string, not null.
    /// </summary>
    public string Digest { get; set; } = "";
    public bool Committed { get; set; }
    public bool Conformance { get; set; }
    public bool Health { get; set; }
}

public sealed class DramenexExtReleaseUpdateStore
{
    /// <summary>
    /// A null storage name falls back to "brokered-memory". Trust must be assigned before the later
    /// lines, because Index and Finalize read through it.
    /// </summary>
    public DramenexExtReleaseUpdateStore(string? storage = null)
    {
        Storage = storage ?? "brokered-memory";
        Trust = DramenexExtHostTrust.CreateStore(Storage);
        RateLimit = 256;
        Trust.RateLimit = 256;
        Index.RateLimit = 256;
        Finalize.RateLimit = 256;
        Trust.Auth.RateLimit = 256;
        Index.Upload.RateLimit = 256;
        Finalize.Upload.RateLimit = 256;
    }

    public string Storage { get; }
    public DramenexExtHostTrustStore Trust { get; }
    /// <summary>
    /// These are read from Trust on every access and are not held by this store.
    /// </summary>
    public DramenexExtCatalogIndexStore Index => Trust.Index;
    public DramenexExtCatalogFinalizeStore Finalize => Trust.Finalize;
    public DramenexExtCliStore Cli => Trust.Cli;
    /// <summary>
    /// Ordinal keys, so names that differ only by case are separate entries.
    /// </summary>
    public Dictionary<string, string> Files { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, DramenexExtReleaseUpdateConsent> Consents { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> ChannelPointers { get; } = new(StringComparer.Ordinal);
    public List<string> History { get; } = [];
    public string? AuthoritativeDigest { get; set; }
    public string? PriorDigest { get; set; }
    public string? AvailableDigest { get; set; }
    public string? LastActivatedDigest { get; set; }
    public string? DrainedDigest { get; set; }
    public DramenexExtReleaseUpdateStage? Staged { get; set; }
    internal DramenexExtReleaseUpdate.UpdatePlan? Prepared { get; set; }
    public List<JsonObject> Audit { get; } = [];
    internal Dictionary<string, DramenexExtReleaseUpdate.ReleaseSnapshot> Releases { get; } = new(StringComparer.Ordinal);
    public List<(string Argv0, bool Ok, string Code, int ExitCode, bool Mutating)> Invocations { get; } = [];
    public int RateLimit { get; set; }
    public int MutatingCount { get; set; }

    /// <summary>
    /// Has no field of its own; the value lives on Trust.
    /// </summary>
    public bool TelemetryOptIn
    {
        get => Trust.TelemetryOptIn;
        set => Trust.TelemetryOptIn = value;
    }

    public DramenexExtCliResult Run(IEnumerable<string> argv, bool cancelled = false, object? contractVersion = null)
        => DramenexExtReleaseUpdate.Run(this, argv, cancelled, contractVersion);
}
