/*
 * Reply describing one filesystem path: a success flag, its kind, size and modification time, plus
 * an error message.
 */
using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Size and ModifiedAt are nullable longs, and every field except Success defaults to null.
/// </summary>
public sealed record StatPathResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("path")] string? Path = null,
    [property: JsonPropertyName("kind")] string? Kind = null,
    [property: JsonPropertyName("size")] long? Size = null,
    [property: JsonPropertyName("modifiedAt")] long? ModifiedAt = null,
    [property: JsonPropertyName("error")] string? Error = null);
