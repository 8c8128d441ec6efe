/*
 * Holds the state of an extension health store: subjects keyed by string, a second
 * string-to-string map, an audit sequence counter, a crash flag and a checkpoint whose members
 * mirror the subjects, the map and the counter. The store itself has no logic; its constructor and
 * Apply pass the instance itself to static ExtensionHealth methods. Layer, cursor and audit
 * records each offer a field-by-field Clone.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Only Ok must be given; every other member defaults to null or false, so new(true) carries no
/// status, code, pointer, message, guest element or handle and is not marked as reused.
/// </summary>
public readonly record struct ExtensionHealthResult(
    bool Ok,
    string Status = null,
    string Code = null,
    string Pointer = null,
    string Message = null,
    JsonElement? Guest = null,
    string SubjectHandle = null,
    bool Reused = false);

public sealed class ExtensionHealthStore
{
    internal bool Crashed;
    internal int AuditSeq;
    internal StoreCheckpoint Checkpoint;
    /// <summary>
    /// Ordinal comparison makes keys case-sensitive and culture-independent, so "A" and "a" are two
    /// separate entries.
    /// </summary>
    internal readonly Dictionary<string, HealthSubjectState> Subjects = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, string> ByIdentity = new(StringComparer.Ordinal);

    /// <summary>
    /// Field initializers run before this body, so Snapshot sees both dictionaries already created
    /// and empty, and AuditSeq at zero.
    /// </summary>
    public ExtensionHealthStore() {
        ExtensionHealth.Snapshot(this);
    }

    /// <summary>
    /// The document is handed on unchanged; the whole result comes from ExtensionHealth.Apply.
    /// </summary>
    public ExtensionHealthResult Apply(JsonElement document) {
        return ExtensionHealth.Apply(this, document);
    }
}

/// <summary>
/// A new subject starts at schema version 1 and revision 1, with "open" as its last command and an
/// empty cursor, layer map, death list and audit list; the identity fields and Digest must be set
/// in the object initializer.
/// </summary>
internal sealed class HealthSubjectState
{
    public int SchemaVersion { get; set; } = 1;
    public required string AccountId { get; init; }
    public required string ApplicationId { get; init; }
    public required string PackageId { get; init; }
    public required string ContributionId { get; init; }
    public required string InstanceId { get; init; }
    public required string Handle { get; init; }
    public required string Digest { get; set; }
    public string PreviousDigest { get; set; }
    public int? PreviousSchemaVersion { get; set; }
    public HealthCursorState Cursor { get; set; } = new();
    public string PreviousCursor { get; set; }
    public bool Quarantined { get; set; }
    public bool Disabled { get; set; }
    public int Generation { get; set; }
    public bool Running { get; set; }
    public int CrashLoopThreshold { get; set; }
    public int CrashLoopWindowMs { get; set; }
    public Dictionary<string, HealthLayerState> Layers { get; set; } = new(StringComparer.Ordinal);
    public string LastCommand { get; set; } = "open";
    public int UpdatedAt { get; set; }
    public List<int> Deaths { get; set; } = new();
    public int Revision { get; set; } = 1;
    public List<HealthAuditEntry> Audit { get; set; } = new();
}

internal sealed class HealthLayerState
{
    public string Status { get; set; } = "unknown";
    public string FailureKind { get; set; }
    public string Code { get; set; }
    public bool Sticky { get; set; }
    public int? ObservedAt { get; set; }
    public bool HeartbeatIgnored { get; set; }
    public int RetryCount { get; set; }

    /// <summary>
    /// All seven properties are strings, bools or ints, so this copy fully detaches the clone from
    /// the source.
    /// </summary>
    public HealthLayerState Clone() => new() {
        Status = Status,
        FailureKind = FailureKind,
        Code = Code,
        Sticky = Sticky,
        ObservedAt = ObservedAt,
        HeartbeatIgnored = HeartbeatIgnored,
        RetryCount = RetryCount
    };
}

internal sealed class HealthCursorState
{
    public string Current { get; set; }
    public string LastGood { get; set; }
    public bool Recovered { get; set; }

    public HealthCursorState Clone() => new() {
        Current = Current,
        LastGood = LastGood,
        Recovered = Recovered
    };
}

internal sealed class HealthAuditEntry
{
    public int Seq { get; set; }
    public int At { get; set; }
    public required string Command { get; set; }
    public string ActorId { get; set; }
    public string ActorKind { get; set; }
    public string Reason { get; set; }
    public bool Ok { get; set; }
    public bool Reused { get; set; }
    public bool HeartbeatIgnored { get; set; }
    public required string Handle { get; set; }

    /// <summary>
    /// Copies all ten properties, including the required Command and Handle.
    /// </summary>
    public HealthAuditEntry Clone() => new() {
        Seq = Seq,
        At = At,
        Command = Command,
        ActorId = ActorId,
        ActorKind = ActorKind,
        Reason = Reason,
        Ok = Ok,
        Reused = Reused,
        HeartbeatIgnored = HeartbeatIgnored,
        Handle = Handle
    };
}

internal sealed class StoreCheckpoint
{
    /// <summary>
    /// Subjects are kept here as key/state pairs in a list rather than in a dictionary.
    /// </summary>
    public List<(string, HealthSubjectState)> Subjects { get; set; } = new();
    public Dictionary<string, string> ByIdentity { get; set; } = new(StringComparer.Ordinal);
    public int AuditSeq { get; set; }
}

internal readonly record struct HealthPrincipal(
    string AccountId,
    string ApplicationId,
    string PackageId,
    string ContributionId,
    string InstanceId,
    string Digest);

internal readonly record struct HealthActor(
    string ActorId,
    string Kind,
    string AccountId,
    string ApplicationId,
    string PackageId);

internal readonly record struct HealthCatalogRecord(string PackageId, string Digest, string Status);
