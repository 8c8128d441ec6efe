/*
 * Holds the in-memory state of remote target placements: a list of placement records, a list of
 * audit entries, a sequence counter and a saved checkpoint of those three. It also defines the
 * result shape returned when a JSON document is applied. Every copy between live state and a
 * checkpoint goes through per-item Clone calls. As a result, a checkpoint, a restored store and a
 * cloned store never share a record, a capability list or an Abi object. Apply on the store hands
 * itself and the document to the lifecycle's static Apply.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Outcome of one Apply call: only Ok and Status must be given, and every other field defaults to
/// null when left out.
/// </summary>
public readonly record struct ExtensionRemoteTargetLifecycleResult(
    bool Ok,
    string Status,
    string? Code = null,
    string? Pointer = null,
    string? Message = null,
    JsonElement? Blocker = null,
    JsonElement? Guest = null,
    JsonElement? Placements = null,
    JsonElement? Audit = null,
    int? SideEffects = null,
    int? Generation = null,
    string? TicketId = null,
    string? TargetTruth = null,
    string? ControlIntent = null,
    int? BytesReceived = null,
    int? BytesTotal = null,
    bool? Matched = null,
    JsonElement? Store = null);

public sealed class ExtensionRemoteTargetStore
{
    /// <summary>
    /// Counter carried through Snapshot, Restore and Clone alongside the two lists; it starts at
    /// zero in a new store.
    /// </summary>
    internal int Seq { get; set; }
    internal List<RemoteTargetPlacementRecord> Placements { get; set; } = [];
    internal List<RemoteTargetAuditEntry> Audit { get; set; } = [];
    /// <summary>
    /// Last saved copy of the state; it is replaced by a fresh snapshot on construction and on
    /// Restore, so it never aliases the live lists.
    /// </summary>
    internal RemoteTargetCheckpoint Checkpoint { get; set; } = new();

    public ExtensionRemoteTargetStore()
    {
        // Captures the empty starting state, so a restore before any change returns to empty lists
        // and Seq zero.
        Checkpoint = Snapshot();
    }

    internal ExtensionRemoteTargetStore(RemoteTargetCheckpoint checkpoint)
    {
        // Items are cloned rather than taken as given, so later changes to this store cannot reach
        // the checkpoint it was built from.
        Placements = checkpoint.Placements.Select(item => item.Clone()).ToList();
        Audit = checkpoint.Audit.Select(item => item.Clone()).ToList();
        Seq = checkpoint.Seq;
        Checkpoint = Snapshot();
    }

    /// <summary>
    /// Snapshot deep-copies once and the constructor copies again, so the clone is fully
    /// independent of this store; the clone's Checkpoint is this store's current state, not its
    /// saved checkpoint.
    /// </summary>
    public ExtensionRemoteTargetStore Clone() => new(Snapshot());

    public ExtensionRemoteTargetLifecycleResult Apply(JsonElement document) =>
        ExtensionRemoteTargetLifecycle.Apply(this, document);

    internal RemoteTargetCheckpoint Snapshot() => new()
    {
        Placements = Placements.Select(item => item.Clone()).ToList(),
        Audit = Audit.Select(item => item.Clone()).ToList(),
        Seq = Seq,
    };

    /// <summary>
    /// Replaces the live state with copies of the given checkpoint and then re-snapshots; passing
    /// this store's own Checkpoint works because the copies are made before the field is
    /// reassigned.
    /// </summary>
    internal void Restore(RemoteTargetCheckpoint checkpoint)
    {
        Placements = checkpoint.Placements.Select(item => item.Clone()).ToList();
        Audit = checkpoint.Audit.Select(item => item.Clone()).ToList();
        Seq = checkpoint.Seq;
        Checkpoint = Snapshot();
    }
}

internal sealed class RemoteTargetCheckpoint
{
    public int Seq { get; set; }
    public List<RemoteTargetPlacementRecord> Placements { get; set; } = [];
    public List<RemoteTargetAuditEntry> Audit { get; set; } = [];
}

/// <summary>
/// Mutable state of one placement; a new record starts with Status intended, ControlIntent place,
/// TargetTruth absent and zero counters.
/// </summary>
internal sealed class RemoteTargetPlacementRecord
{
    public required string TicketId { get; init; }
    public int Generation { get; set; }
    public string Status { get; set; } = "intended";
    public required string AccountId { get; init; }
    public required string ApplicationId { get; init; }
    public required string PackageId { get; init; }
    public required string Digest { get; set; }
    public string? Version { get; set; }
    public string? Signature { get; set; }
    public required string SourceMachineId { get; set; }
    public required string TargetMachineId { get; init; }
    public required string TargetCellId { get; init; }
    public JsonObject? Abi { get; set; }
    public List<string> Capabilities { get; set; } = [];
    public int BytesTotal { get; set; }
    public int BytesReceived { get; set; }
    public string? Checksum { get; set; }
    public string ControlIntent { get; set; } = "place";
    public string TargetTruth { get; set; } = "absent";
    public string? InstalledDigest { get; set; }
    public string? PreviousDigest { get; set; }
    public int SideEffects { get; set; }
    public string? StaleReason { get; set; }
    public string? LastMutation { get; set; }
    public int IssuedAt { get; set; }
    public int UpdatedAt { get; set; }
    public int? ExpiresAt { get; set; }
    public int? Ttl { get; set; }
    public string? Actor { get; set; }
    public string? Reason { get; set; }
    public int Retries { get; set; }
    public required string PlacementKey { get; init; }
    public bool Verified { get; set; }
    public bool Acked { get; set; }

    /// <summary>
    /// Copies every property; Capabilities goes into a new list and Abi through CloneObj, while
    /// strings are immutable and numbers are copied by value.
    /// </summary>
    public RemoteTargetPlacementRecord Clone() => new()
    {
        TicketId = TicketId,
        Generation = Generation,
        Status = Status,
        AccountId = AccountId,
        ApplicationId = ApplicationId,
        PackageId = PackageId,
        Digest = Digest,
        Version = Version,
        Signature = Signature,
        SourceMachineId = SourceMachineId,
        TargetMachineId = TargetMachineId,
        TargetCellId = TargetCellId,
        Abi = Abi is null ? null : CloneObj(Abi),
        Capabilities = [.. Capabilities],
        BytesTotal = BytesTotal,
        BytesReceived = BytesReceived,
        Checksum = Checksum,
        ControlIntent = ControlIntent,
        TargetTruth = TargetTruth,
        InstalledDigest = InstalledDigest,
        PreviousDigest = PreviousDigest,
        SideEffects = SideEffects,
        StaleReason = StaleReason,
        LastMutation = LastMutation,
        IssuedAt = IssuedAt,
        UpdatedAt = UpdatedAt,
        ExpiresAt = ExpiresAt,
        Ttl = Ttl,
        Actor = Actor,
        Reason = Reason,
        Retries = Retries,
        PlacementKey = PlacementKey,
        Verified = Verified,
        Acked = Acked,
    };

    /// <summary>
    /// Deep-copies the JSON object by serializing it to text and parsing it back, so the copy
    /// shares no nodes with the original.
    /// </summary>
    private static JsonObject CloneObj(JsonObject item) => JsonNode.Parse(item.ToJsonString())!.AsObject();
}

/// <summary>
/// All properties are init-only, so an entry cannot be changed after creation, only replaced as a
/// whole.
/// </summary>
internal sealed class RemoteTargetAuditEntry
{
    public required string AuditId { get; init; }
    public int At { get; init; }
    public string? Actor { get; init; }
    public string? Reason { get; init; }
    public required string Command { get; init; }
    public string? Version { get; init; }
    public required string Digest { get; init; }
    public required string AccountId { get; init; }
    public required string ApplicationId { get; init; }
    public required string PackageId { get; init; }
    public string? TicketId { get; init; }
    public int Generation { get; init; }
    public required string Outcome { get; init; }
    public string? ControlIntent { get; init; }
    public string? TargetTruth { get; init; }

    /// <summary>
    /// Makes a distinct object with the same values, which keeps snapshot lists from holding the
    /// live entry instances.
    /// </summary>
    public RemoteTargetAuditEntry Clone() => new()
    {
        AuditId = AuditId,
        At = At,
        Actor = Actor,
        Reason = Reason,
        Command = Command,
        Version = Version,
        Digest = Digest,
        AccountId = AccountId,
        ApplicationId = ApplicationId,
        PackageId = PackageId,
        TicketId = TicketId,
        Generation = Generation,
        Outcome = Outcome,
        ControlIntent = ControlIntent,
        TargetTruth = TargetTruth,
    };
}
