/*
 * Holds the in-memory state that durable-data operations act on: namespaces keyed by string, a
 * string-to-string identity map, a crash flag and a transaction counter. Apply passes this store
 * and the JSON document to ExtensionDurableData.Apply, which reaches the state through the
 * internal accessors. The classes that follow model each namespace's quota, records, staged
 * transaction, snapshot and journal.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Extensions;

public sealed class ExtensionDurableDataStore {
    /// <summary>
    /// Ordinal comparison is case-sensitive, so keys that differ only in case are separate entries.
    /// </summary>
    private readonly Dictionary<string, NamespaceState> _namespaces = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _byIdentity = new(StringComparer.Ordinal);
    private bool _crashed;
    private int _txSeq;

    public ExtensionDurableDataResult Apply(JsonElement document) => ExtensionDurableData.Apply(this, document);

    internal bool Crashed { get => _crashed; set => _crashed = value; }
    /// <summary>
    /// Pre-increments, so the first call returns 1 and each later call returns one more.
    /// </summary>
    internal int NextTx() => ++_txSeq;
    internal Dictionary<string, NamespaceState> Namespaces => _namespaces;
    internal Dictionary<string, string> ByIdentity => _byIdentity;
}

/// <summary>
/// A new namespace starts at schema version 1, revision 1, disposition "active" and an empty
/// ordinal record map. Its identity fields and quota must be set at creation and can't change
/// afterwards.
/// </summary>
internal sealed class NamespaceState {
    public required string AccountId { get; init; }
    public required string PackageId { get; init; }
    public required string ContributionId { get; init; }
    public required string InstanceId { get; init; }
    public required string Handle { get; init; }
    public string? AuthorizedDigest { get; set; }
    public string? StaleDigest { get; set; }
    public string? PendingDigest { get; set; }
    public int SchemaVersion { get; set; } = 1;
    public string Disposition { get; set; } = "active";
    public required QuotaState Quota { get; init; }
    public Dictionary<string, RecordState> Records { get; set; } = new(StringComparer.Ordinal);
    public int Revision { get; set; } = 1;
    public TxState? Tx { get; set; }
    public SnapshotState? MigrateSnapshot { get; set; }
    public JournalState? Journal { get; set; }
}

internal sealed class QuotaState {
    public int MaxKeys { get; init; }
    public int MaxBytes { get; init; }
    public int MaxBlobBytes { get; init; }
}

internal sealed class RecordState {
    public required string Kind { get; init; }
    public required string Json { get; init; }
    public string? ContentType { get; init; }
    public int Bytes { get; init; }
    public bool Tombstone { get; init; }
}

internal sealed class TxState {
    public required string Id { get; init; }
    /// <summary>
    /// Staging has only a getter, so the map is created with the transaction and can be filled but
    /// not replaced.
    /// </summary>
    public Dictionary<string, RecordState> Staging { get; } = new(StringComparer.Ordinal);
}

internal sealed class SnapshotState {
    public int SchemaVersion { get; init; }
    public Dictionary<string, RecordState> Records { get; init; } = new(StringComparer.Ordinal);
}

internal sealed class JournalState {
    public required string Phase { get; init; }
    public SnapshotState? Snapshot { get; init; }
}

internal readonly record struct PrincipalState(string AccountId, string PackageId, string ContributionId, string InstanceId, string Digest);
internal readonly record struct CatalogRecord(string PackageId, string Digest, string Status);
