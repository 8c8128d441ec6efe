/*
 * Defines the JSON shapes the daemon exchanges about PTYs: a cleanup request, a single-PTY
 * acknowledgement, a cleanup result, and an outbound event. Each record maps its properties to
 * fixed camelCase keys through JsonPropertyName. Optional constructor parameters default to null
 * or zero, so JSON that omits a key still binds. Static factories build the success and failure
 * forms so their fields stay consistent.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Cleanup request: either {"ptyId":"...","signal":"..."} to kill one PTY by id,
/// or {"ptyId":...,"sessionId":...,"workspaceId":...,"machineId":...,"windowId":...,"signal":"..."} to
/// kill by selector. Both shapes arrive in the same request body, so we accept all
/// optional fields here.
/// </summary>
public sealed record PtyCleanupRequest(
    [property: JsonPropertyName("ptyId")]       string? PtyId       = null,
    [property: JsonPropertyName("sessionId")]   string? SessionId   = null,
    [property: JsonPropertyName("workspaceId")] string? WorkspaceId = null,
    [property: JsonPropertyName("machineId")]   string? MachineId   = null,
    [property: JsonPropertyName("windowId")]    string? WindowId    = null,
    [property: JsonPropertyName("signal")]      string? Signal      = null)
{
    /// <summary>
    /// True when at least one of the five identifier fields holds non-whitespace text; Signal alone
    /// never counts. For example, {"signal":"SIGTERM"} gives false, and {"ptyId":"  "} also gives
    /// false. JsonIgnore keeps this computed value out of serialized JSON.
    /// </summary>
    [JsonIgnore]
    public bool HasSelector =>
        !string.IsNullOrWhiteSpace(PtyId)
        || !string.IsNullOrWhiteSpace(SessionId)
        || !string.IsNullOrWhiteSpace(WorkspaceId)
        || !string.IsNullOrWhiteSpace(MachineId)
        || !string.IsNullOrWhiteSpace(WindowId);
}

/// <summary>{"success":bool,"ptyId":"...","error":"..."}</summary>
public sealed record PtyAckResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("ptyId")]   string? PtyId = null,
    [property: JsonPropertyName("error")]   string? Error = null)
{
    /// <summary>
    /// Builds a success acknowledgement for the given id and leaves Error null.
    /// </summary>
    public static PtyAckResponse Ok(string ptyId) => new(true, ptyId);
    /// <summary>
    /// Takes the id as optional, so a failure can still be reported when no PTY id is known.
    /// </summary>
    public static PtyAckResponse Fail(string error, string? ptyId = null) => new(false, ptyId, error);
}

/// <summary>
/// {"success":bool,"count":int,"ptyIds":[...],"error":"..."}.
/// </summary>
public sealed record PtyCleanupResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("count")]   int Count = 0,
    [property: JsonPropertyName("ptyIds")]  IReadOnlyList<string>? PtyIds = null,
    [property: JsonPropertyName("error")]   string? Error = null)
{
    /// <summary>
    /// Uses an empty array instead of null for PtyIds, so a failed cleanup reports count 0 with an
    /// empty id list.
    /// </summary>
    public static PtyCleanupResponse Fail(string error) => new(false, 0, Array.Empty<string>(), error);
}

/// <summary>
/// Outbound PTY event (data, exit, signal) with optional session output fields.
/// </summary>
public sealed record PtyEvent(
    [property: JsonPropertyName("type")]        string Type,
    [property: JsonPropertyName("event")]       string Event,
    [property: JsonPropertyName("ptyId")]       string PtyId,
    [property: JsonPropertyName("data")]        string? Data     = null,
    [property: JsonPropertyName("exitCode")]    int? ExitCode    = null,
    [property: JsonPropertyName("signal")]      string? Signal   = null,
    [property: JsonPropertyName("seq")]         long? Seq        = null,
    [property: JsonPropertyName("stream")]      string? Stream   = null,
    [property: JsonPropertyName("sessionId")]   string? SessionId   = null,
    [property: JsonPropertyName("workspaceId")] string? WorkspaceId = null,
    [property: JsonPropertyName("machineId")]   string? MachineId   = null,
    [property: JsonPropertyName("windowId")]    string? WindowId    = null,
    [property: JsonPropertyName("t")]           long T           = 0);
