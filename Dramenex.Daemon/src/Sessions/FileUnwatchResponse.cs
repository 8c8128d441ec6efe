using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Host response to a session file unwatch request.
/// </summary>
public sealed record FileUnwatchResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("watchId")] string? WatchId = null,
    [property: JsonPropertyName("error")] string? Error = null);
