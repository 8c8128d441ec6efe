/*
 * Holds the mutable state of extension resource handles (the handle records, an audit log and a
 * sequence counter) and lets that state be copied and rolled back. Snapshot deep-copies all three
 * into a ResourceHandleCheckpoint, and the checkpoint constructor and Restore copy them back out,
 * so a store and a checkpoint never share a record or JSON object. Every construction path and
 * Restore ends by taking a fresh Snapshot into Checkpoint, so Checkpoint starts out equal to the
 * current state. Apply passes the store itself and a JSON document to
 * ExtensionResourceHandleLifecycle and returns its result.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Plain copy of a store's counter, handles and audit log, produced by Snapshot and read by the
/// internal constructor and Restore.
/// </summary>
internal sealed class ResourceHandleCheckpoint
{
    public int Seq { get; set; }
    public List<ResourceHandleRecord> Handles { get; set; } = [];
    public List<ResourceHandleAuditEntry> Audit { get; set; } = [];
}

internal sealed class ResourceHandleRecord
{
    public required string HandleId { get; init; }
    public int Generation { get; set; }
    public required string Kind { get; init; }
    public string Status { get; set; } = "active";
    public required string AccountId { get; init; }
    public required string ApplicationId { get; init; }
    public required string PackageId { get; init; }
    public required string Digest { get; set; }
    public string? Version { get; set; }
    public required string ContributionId { get; set; }
    public required string Placement { get; set; }
    public JsonObject Scope { get; set; } = new();
    public string ResourceKey { get; set; } = "";
    public JsonObject? Host { get; set; }
    public int SideEffects { get; set; }
    public string? StaleReason { get; set; }
    public string? LastMutation { get; set; }
    public int IssuedAt { get; set; }
    public int UpdatedAt { get; set; }
    public int? ExpiresAt { get; set; }
    public int? Ttl { get; set; }
    public string? Actor { get; set; }
    public string? Reason { get; set; }

    /// <summary>
    /// Strings are immutable, so sharing them is a full copy, but Scope and Host are mutable JSON
    /// trees and go through CloneObj, so edits to the clone cannot reach the original record.
    /// </summary>
    public ResourceHandleRecord Clone() => new()
    {
        HandleId = HandleId,
        Generation = Generation,
        Kind = Kind,
        Status = Status,
        AccountId = AccountId,
        ApplicationId = ApplicationId,
        PackageId = PackageId,
        Digest = Digest,
        Version = Version,
        ContributionId = ContributionId,
        Placement = Placement,
        Scope = CloneObj(Scope),
        Host = Host is null ? null : CloneObj(Host),
        SideEffects = SideEffects,
        StaleReason = StaleReason,
        LastMutation = LastMutation,
        IssuedAt = IssuedAt,
        UpdatedAt = UpdatedAt,
        ExpiresAt = ExpiresAt,
        Ttl = Ttl,
        Actor = Actor,
        Reason = Reason,
        ResourceKey = ResourceKey,
    };

    /// <summary>
    /// Deep-copies by writing the object out as a JSON string and parsing it back, which yields a
    /// new tree with no nodes shared with the source.
    /// </summary>
    private static JsonObject CloneObj(JsonObject item) =>
        JsonNode.Parse(item.ToJsonString())!.AsObject();
}

internal sealed class ResourceHandleAuditEntry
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
    public string? HandleId { get; init; }
    public int Generation { get; init; }
    public required string Kind { get; init; }
    public required string Outcome { get; init; }

    /// <summary>
    /// Every property is a string or a value type, so a member-wise copy is already a full copy.
    /// </summary>
    public ResourceHandleAuditEntry Clone() => new()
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
        HandleId = HandleId,
        Generation = Generation,
        Kind = Kind,
        Outcome = Outcome,
    };
}

/// <summary>
/// Only Ok and Status must be given, and every other field is null unless the code that builds the
/// result sets it.
/// </summary>
public readonly record struct ExtensionResourceHandleLifecycleResult(
    bool Ok,
    string Status,
    string? Code = null,
    string? Pointer = null,
    string? Message = null,
    JsonElement? Blocker = null,
    JsonElement? Guest = null,
    JsonElement? Handles = null,
    JsonElement? Audit = null,
    int? SideEffects = null,
    int? Generation = null,
    string? HandleId = null,
    JsonElement? Store = null);

public sealed class ExtensionResourceHandleStore
{
    internal int Seq { get; set; }
    internal List<ResourceHandleRecord> Handles { get; set; } = [];
    internal List<ResourceHandleAuditEntry> Audit { get; set; } = [];
    /// <summary>
    /// Baseline copy of the state, refreshed by each constructor and by Restore, so calling
    /// Restore(Checkpoint) returns the store to the state it had at that point.
    /// </summary>
    internal ResourceHandleCheckpoint Checkpoint { get; set; } = new();

    public ExtensionResourceHandleStore() { Checkpoint = Snapshot(); }

    internal ExtensionResourceHandleStore(ResourceHandleCheckpoint checkpoint)
    {
        // Copies the records instead of adopting the checkpoint's lists, so later changes to this
        // store cannot alter the checkpoint the caller passed in.
        Handles = checkpoint.Handles.Select(item => item.Clone()).ToList();
        Audit = checkpoint.Audit.Select(item => item.Clone()).ToList();
        Seq = checkpoint.Seq;
        Checkpoint = Snapshot();
    }

    /// <summary>
    /// Snapshot copies once and the constructor copies again, and the clone's Checkpoint is reset
    /// to its current state rather than carrying over the source's older Checkpoint.
    /// </summary>
    public ExtensionResourceHandleStore Clone() => new(Snapshot());

    public ExtensionResourceHandleLifecycleResult Apply(JsonElement document) =>
        ExtensionResourceHandleLifecycle.Apply(this, document);

    internal ResourceHandleCheckpoint Snapshot() => new()
    {
        Handles = Handles.Select(item => item.Clone()).ToList(),
        Audit = Audit.Select(item => item.Clone()).ToList(),
        Seq = Seq,
    };

    /// <summary>
    /// Replaces all state with copies and then re-baselines Checkpoint; if the argument is the
    /// store's own Checkpoint, it is fully read before the property is replaced, so restoring to
    /// the old baseline still works.
    /// </summary>
    internal void Restore(ResourceHandleCheckpoint checkpoint)
    {
        Handles = checkpoint.Handles.Select(item => item.Clone()).ToList();
        Audit = checkpoint.Audit.Select(item => item.Clone()).ToList();
        Seq = checkpoint.Seq;
        Checkpoint = Snapshot();
    }
}
