/*
 * Checks a service activation JSON object and adds an error diagnostic for each problem it finds:
 * sleeping flags set to true, an unknown degradation reason, a checkpoint that ContainsSecret
 * flags, and a non-numeric nextRetryAt. Each diagnostic path is the caller's path plus "/" and the
 * field name. ToRecord works in the other direction, serializing a SupervisorActivationSnapshot
 * into a versioned service-activation JSON record. The class keeps no mutable state. Its private
 * helpers read single properties and build the error diagnostics that validation uses.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

public static class WorkflowVNextSupervisor
{
    public const string EventType = "dramenex.workflow.vnext.service.event-emitted";
    public const string UpdatedEventType = "dramenex.workflow.vnext.service.updated";
    public const string MessageReceived = "message-received";
    public const string SlotKind = "activation";
    public const int DefaultMaxSessions = 1;
    public const int DefaultMaxProcessesPerHost = 32;
    public const int CrashLoopThreshold = 5;
    public const int CrashLoopWindowMs = 60000;
    public const int DefaultBackoffMs = 30000;
    public const int MaxBackoffMs = 300000;
    public const int DefaultLeaseTtlMs = 30000;

    public static readonly IReadOnlyList<string> Commands = ["start", "connect", "health", "checkpoint", "reconnect", "backoff", "stop", "update", "revoke", "quarantine", "pause", "resume", "tick", "crash", "emit"];
    /// <summary>
    /// Membership is ordinal and case-sensitive, so "Crash_Loop" is not accepted as "crash_loop".
    /// </summary>
    public static readonly IReadOnlySet<string> DegradationReasons = new HashSet<string>(StringComparer.Ordinal) { "crash_loop", "stale_process", "rate_limited", "quota_reset", "offline", "paused", "uninstalled", "revoked", "adapter_updated", "auth_expired", "quarantined", "process_limit", "session_limit", "split_ownership", "stale_fencing_token" };
    public static readonly IReadOnlySet<string> SleepingFields = new HashSet<string>(StringComparer.Ordinal) { "sleeping", "sleepThread", "processFreeze", "sleepingProcess" };

    public static WorkflowVNextSupervisorStore CreateStore() => new();
    public static bool OccupiesSingleton(SupervisorActivationSnapshot snapshot) => snapshot.OccupiesSingleton;

    public static void ValidateActivation(JsonElement activation, string path, List<WorkflowDiagnostic> diagnostics)
    {
        // Arrays, strings and other non-object values return without adding any diagnostic.
        if (activation.ValueKind != JsonValueKind.Object) return;
        // Each flag is reported on its own, so two true flags give two diagnostics. Only JSON true
        // counts; the string "true" or the number 1 does not.
        foreach (var field in SleepingFields)
        {
            if (IsTrue(activation, field))
                diagnostics.Add(Error("sleeping_process_forbidden", "A service cannot wait for a provider reset by sleeping a process. Persist nextRetryAt and release the session.", path + "/" + field));
        }
        // A non-string degradationReason becomes null here, so it passes without a diagnostic.
        var degradation = StringProp(activation, "degradationReason");
        if (degradation is not null && !DegradationReasons.Contains(degradation))
            diagnostics.Add(Error("unknown_degradation_reason", $"Unknown degradation reason '{degradation}'.", path + "/degradationReason"));
        // A string checkpoint is checked by its text and an object checkpoint by its raw JSON.
        // Numbers, arrays and booleans are not checked.
        if (activation.TryGetProperty("checkpoint", out var checkpoint) && (checkpoint.ValueKind == JsonValueKind.Object || checkpoint.ValueKind == JsonValueKind.String) && WorkflowVNextMcpSources.ContainsSecret(checkpoint.ValueKind == JsonValueKind.String ? checkpoint.GetString()! : checkpoint.GetRawText()))
            diagnostics.Add(Error("secret_in_checkpoint", "Service checkpoints cannot persist connector secrets.", path + "/checkpoint"));
        // A missing or null nextRetryAt is allowed. Any other non-number, such as the string
        // "soon", is an error.
        if (activation.TryGetProperty("nextRetryAt", out var retry) && retry.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined && retry.ValueKind != JsonValueKind.Number)
            diagnostics.Add(Error("invalid_nextRetryAt", "nextRetryAt must be unix time in milliseconds.", path + "/nextRetryAt"));
    }

    /// <summary>
    /// Writes the record into memory, then parses and clones it so the returned element still works
    /// after the document is disposed.
    /// </summary>
    public static JsonElement ToRecord(SupervisorActivationSnapshot snapshot)
    {
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream);
        writer.WriteStartObject();
        writer.WriteString("contract", "dramenex.workflow.vnext");
        writer.WriteNumber("contractVersion", 1);
        writer.WriteString("recordKind", "service-activation");
        writer.WriteString("id", snapshot.Id);
        writer.WriteString("instanceId", snapshot.InstanceId);
        writer.WriteString("versionId", snapshot.VersionId);
        writer.WritePropertyName("owner"); writer.WriteStartObject();
        writer.WriteString("accountId", snapshot.AccountId);
        writer.WriteString("projectId", "prj_demo");
        writer.WriteString("workspaceId", "ws_demo");
        writer.WriteEndObject();
        writer.WriteString("desiredState", snapshot.DesiredState);
        writer.WriteString("observedState", snapshot.ObservedState);
        writer.WriteString("health", snapshot.Health);
        // Only an object checkpoint is copied, so a string checkpoint is left out of the record.
        if (snapshot.Checkpoint is { ValueKind: JsonValueKind.Object } checkpoint) { writer.WritePropertyName("checkpoint"); checkpoint.WriteTo(writer); }
        // Any cursor kind except null or undefined is copied as is, including strings and arrays.
        if (snapshot.Cursor is { ValueKind: not JsonValueKind.Undefined and not JsonValueKind.Null } cursor) { writer.WritePropertyName("cursor"); cursor.WriteTo(writer); }
        if (snapshot.DegradationReason is not null) writer.WriteString("degradationReason", snapshot.DegradationReason);
        // ResourceOwner is written under the JSON name processOwner.
        if (snapshot.ResourceOwner is not null) writer.WriteString("processOwner", snapshot.ResourceOwner);
        if (snapshot.NextRetryAt is { } retry) writer.WriteNumber("nextRetryAt", retry);
        // Always written as false, whatever the snapshot holds.
        writer.WriteBoolean("sleeping", false);
        writer.WriteNumber("emittedEventCount", snapshot.EmittedEventCount);
        writer.WriteNumber("revision", 1);
        // The etag includes the id and the same fixed revision; for example, Id "a1" gives
        // W/"service-activation:a1:1".
        writer.WriteString("etag", $"W/\"service-activation:{snapshot.Id}:1\"");
        writer.WriteEndObject();
        // Flushing is needed before ToArray; otherwise buffered bytes would be missing from the
        // array.
        writer.Flush();
        using var document = JsonDocument.Parse(stream.ToArray());
        return document.RootElement.Clone();
    }

    private static bool IsTrue(JsonElement document, string name) => document.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
    private static string? StringProp(JsonElement document, string name) => document.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    /// <summary>
    /// Every diagnostic built here has severity "error".
    /// </summary>
    private static WorkflowDiagnostic Error(string code, string message, string path) => new(code, message, "error", path);
}
