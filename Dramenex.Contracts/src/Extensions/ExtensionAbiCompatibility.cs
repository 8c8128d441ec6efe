/*
 * Holds the state that extension ABI compatibility evaluations read and update: a sequence counter
 * and a list of audit entries. The state can be rebuilt from a JSON snapshot. Apply runs
 * ExtensionAbiCompatibility.EvaluateAgainst on a deep copy of the state. It copies that copy's
 * counter and audit list back only when the result reports Ok, so a failed evaluation leaves the
 * store as it was. GuestStore writes the same "seq" and "audit" properties that the snapshot
 * constructor reads.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

/// <summary>Result of an extension ABI compatibility evaluation.</summary>
public readonly record struct ExtensionAbiCompatibilityResult(
    bool Ok,
    string Status,
    string? Outcome = null,
    string? Code = null,
    string? Pointer = null,
    string? Message = null,
    JsonElement? Blocker = null,
    string? Required = null,
    string? Actual = null,
    string? Axis = null,
    bool MayExecute = false,
    bool MayPreview = false,
    JsonElement? Guest = null,
    JsonElement? Diagnostics = null,
    JsonElement? Audit = null,
    JsonElement? Store = null);

/// <summary>Injected store for ExtensionAbiCompatibility. Changes are only kept when an evaluation succeeds.</summary>
public sealed class ExtensionAbiCompatibilityStore
{
    internal int Seq { get; set; }
    internal List<AbiAuditEntry> Audit { get; set; } = new();

    public ExtensionAbiCompatibilityStore()
    {
    }

    public ExtensionAbiCompatibilityStore(JsonElement? snapshot)
    {
        // A null or non-object snapshot leaves Seq at 0 and Audit empty.
        if (snapshot is { ValueKind: JsonValueKind.Object } value)
        {
            // A missing "seq", or one that is not a 32-bit integer (for example 3.5 or "7"), falls
            // back to 0.
            Seq = value.TryGetProperty("seq", out var seq) && seq.TryGetInt32(out var n) ? n : 0;
            if (value.TryGetProperty("audit", out var audit) && audit.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in audit.EnumerateArray())
                {
                    Audit.Add(AbiAuditEntry.From(item));
                }
            }
        }
    }

    public ExtensionAbiCompatibilityResult Apply(JsonElement document)
    {
        // The evaluation works only on this copy, so any changes it makes never reach the live
        // state unless they are committed below.
        var clone = Clone();
        var result = ExtensionAbiCompatibility.EvaluateAgainst(document, clone);
        if (result.Ok)
        {
            // Committing swaps in the clone's list object rather than merging entries into the
            // existing list.
            Audit = clone.Audit;
            Seq = clone.Seq;
        }

        return result;
    }

    public JsonElement Snapshot() => ExtensionAbiCompatibility.El(GuestStore());

    /// <summary>
    /// Each entry is cloned individually, so the copy and the original share no AbiAuditEntry
    /// instances.
    /// </summary>
    internal ExtensionAbiCompatibilityStore Clone() => new()
    {
        Seq = Seq,
        Audit = Audit.Select(item => item.Clone()).ToList()
    };

    internal JsonObject GuestStore()
    {
        var audit = new JsonArray();
        foreach (var item in Audit)
        {
            audit.Add(item.ToNode());
        }

        return new JsonObject { ["audit"] = audit, ["seq"] = Seq };
    }
}

internal sealed class AbiAuditEntry
{
    public required string AuditId { get; init; }
    public double At { get; init; }
    public string? Actor { get; init; }
    public string? Reason { get; init; }
    public string? Command { get; init; }
    public string? PackageId { get; init; }
    public string? Digest { get; init; }
    public string? Outcome { get; init; }

    public AbiAuditEntry Clone() => new()
    {
        AuditId = AuditId,
        At = At,
        Actor = Actor,
        Reason = Reason,
        Command = Command,
        PackageId = PackageId,
        Digest = Digest,
        Outcome = Outcome
    };

    public JsonObject ToNode() => new()
    {
        ["auditId"] = AuditId,
        ["at"] = At,
        ["actor"] = Actor,
        ["reason"] = Reason,
        ["command"] = Command,
        ["packageId"] = PackageId,
        ["digest"] = Digest,
        ["outcome"] = Outcome
    };

    /// <summary>
    /// Absent or non-string fields become null, except that a missing auditId becomes an empty
    /// string. A missing or non-numeric "at" becomes 0.
    /// </summary>
    public static AbiAuditEntry From(JsonElement item) => new()
    {
        AuditId = Str(item, "auditId") ?? "",
        At = item.TryGetProperty("at", out var at) && at.TryGetDouble(out var d) ? d : 0,
        Actor = Str(item, "actor"),
        Reason = Str(item, "reason"),
        Command = Str(item, "command"),
        PackageId = Str(item, "packageId"),
        Digest = Str(item, "digest"),
        Outcome = Str(item, "outcome")
    };

    /// <summary>
    /// Returns null when the property is absent or holds any non-string value, including JSON null.
    /// </summary>
    private static string? Str(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
