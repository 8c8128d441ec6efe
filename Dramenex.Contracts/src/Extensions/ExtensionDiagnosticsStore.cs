/*
 * Holds in-memory diagnostics state for extension subjects and passes each incoming JSON document
 * to the static ExtensionDiagnostics.Apply, which returns an ExtensionDiagnosticsResult. The store
 * keeps a crash flag, an audit sequence counter, an optional checkpoint, subject states keyed by
 * string, and a second string-to-string map named ByIdentity. These fields are internal so the
 * static helpers can read and change them directly. Each subject state holds its grants, logs,
 * errors, crashes and audit entries as mutable record classes, and each of those classes has a
 * Clone method that copies its fields into a new instance.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Only Ok is required; every other member defaults to null or false, so a result sets just the
/// fields that apply to it.
/// </summary>
public readonly record struct ExtensionDiagnosticsResult(
    bool Ok,
    string? Status = null,
    string? Code = null,
    string? Pointer = null,
    string? Message = null,
    JsonElement? Guest = null,
    string? SubjectHandle = null,
    JsonElement? Bundle = null,
    bool Reused = false);

public sealed class ExtensionDiagnosticsStore
{
    internal bool Crashed;
    internal int AuditSeq;
    internal DiagnosticsCheckpoint? Checkpoint;
    /// <summary>
    /// Ordinal comparers make lookups in both maps case-sensitive and independent of culture.
    /// </summary>
    internal readonly Dictionary<string, DiagnosticsSubjectState> Subjects = new(StringComparer.Ordinal);
    internal readonly Dictionary<string, string> ByIdentity = new(StringComparer.Ordinal);

    public ExtensionDiagnosticsStore()
    {
        // Runs before the constructor returns, so Snapshot sees the fields at their initial
        // values: Crashed false, AuditSeq zero, Checkpoint null and both maps empty.
        ExtensionDiagnostics.Snapshot(this);
    }

    public ExtensionDiagnosticsResult Apply(JsonElement document)
    {
        return ExtensionDiagnostics.Apply(this, document);
    }
}

internal sealed class DiagnosticsSubjectState
{
    public required string AccountId { get; init; }
    public required string ApplicationId { get; init; }
    public required string PackageId { get; init; }
    public required string ContributionId { get; init; }
    public required string InstanceId { get; init; }
    public required string Handle { get; init; }
    /// <summary>
    /// Digest and PackageVersion can change after creation, unlike the identity fields above, which
    /// are init-only.
    /// </summary>
    public required string Digest { get; set; }
    public string? PackageVersion { get; set; }
    /// <summary>
    /// A new state starts at revision 1, with LastCommand "open" and every collection and JSON
    /// object empty.
    /// </summary>
    public int Revision { get; set; } = 1;
    public JsonObject Abi { get; set; } = [];
    public List<string> HealthCommands { get; set; } = [];
    public JsonObject HealthSnapshot { get; set; } = [];
    public List<DiagnosticsGrantRecord> Grants { get; set; } = [];
    public List<DiagnosticsLogRecord> Logs { get; set; } = [];
    public List<DiagnosticsErrorRecord> Errors { get; set; } = [];
    public List<DiagnosticsCrashRecord> Crashes { get; set; } = [];
    public DiagnosticsCrashRecord? Crash { get; set; }
    public bool Tracing { get; set; }
    public int LogSeq { get; set; }
    public List<DiagnosticsAuditRecord> Audit { get; set; } = [];
    public int UpdatedAt { get; set; }
    public string LastCommand { get; set; } = "open";
}

internal sealed class DiagnosticsGrantRecord
{
    public required string PermissionId { get; set; }
    public required string Status { get; set; }
    public required string Family { get; set; }
    public DiagnosticsGrantRecord Clone() => new() { PermissionId = PermissionId, Status = Status, Family = Family };
}

internal sealed class DiagnosticsLogRecord
{
    public int Seq { get; set; }
    public int At { get; set; }
    public required string Plane { get; set; }
    public required string Event { get; set; }
    public required string Level { get; set; }
    public required string Code { get; set; }
    public required string InvocationId { get; set; }
    public string? Message { get; set; }
    public JsonObject Fields { get; set; } = [];
    public DiagnosticsLogRecord Clone() => new()
    {
        Seq = Seq,
        At = At,
        Plane = Plane,
        Event = Event,
        Level = Level,
        Code = Code,
        InvocationId = InvocationId,
        Message = Message,
        Fields = JsonNode.Parse(Fields.ToJsonString())!.AsObject()
    };
}

internal sealed class DiagnosticsErrorRecord
{
    public int At { get; set; }
    public required string Plane { get; set; }
    public required string Code { get; set; }
    public required string InvocationId { get; set; }
    public DiagnosticsErrorRecord Clone() => new() { At = At, Plane = Plane, Code = Code, InvocationId = InvocationId };
}

internal sealed class DiagnosticsCrashRecord
{
    public int At { get; set; }
    public required string Plane { get; set; }
    public int Generation { get; set; }
    public int ExitCode { get; set; }
    public required string Signal { get; set; }
    public bool Trap { get; set; }
    public required string InvocationId { get; set; }
    public required string Digest { get; set; }
    public DiagnosticsCrashRecord Clone() => new()
    {
        At = At,
        Plane = Plane,
        Generation = Generation,
        ExitCode = ExitCode,
        Signal = Signal,
        Trap = Trap,
        InvocationId = InvocationId,
        Digest = Digest
    };
}

internal sealed class DiagnosticsAuditRecord
{
    public int Seq { get; set; }
    public int At { get; set; }
    public required string Command { get; set; }
    public string? ActorId { get; set; }
    public string? ActorKind { get; set; }
    public string? Reason { get; set; }
    public bool Ok { get; set; }
    public bool Reused { get; set; }
    public required string Handle { get; set; }
    public DiagnosticsAuditRecord Clone() => new()
    {
        Seq = Seq,
        At = At,
        Command = Command,
        ActorId = ActorId,
        ActorKind = ActorKind,
        Reason = Reason,
        Ok = Ok,
        Reused = Reused,
        Handle = Handle
    };
}

internal sealed class DiagnosticsCheckpoint
{
    public int AuditSeq { get; set; }
    /// <summary>
    /// A list of key and state pairs rather than a dictionary, so it keeps the order in which pairs
    /// are added and does not reject duplicate keys itself.
    /// </summary>
    public List<(string Key, DiagnosticsSubjectState State)> Subjects { get; set; } = [];
    /// <summary>
    /// Uses the same ordinal comparer as the store's ByIdentity map.
    /// </summary>
    public Dictionary<string, string> ByIdentity { get; set; } = new(StringComparer.Ordinal);
}

/// <summary>
/// Record structs compare by value, so two principals with the same six strings are equal.
/// </summary>
internal readonly record struct DiagnosticsPrincipal(
    string AccountId,
    string ApplicationId,
    string PackageId,
    string ContributionId,
    string InstanceId,
    string Digest);

/// <summary>
/// AccountId, ApplicationId and PackageId may be null, unlike ActorId and Kind.
/// </summary>
internal readonly record struct DiagnosticsActor(
    string ActorId,
    string Kind,
    string? AccountId,
    string? ApplicationId,
    string? PackageId);
