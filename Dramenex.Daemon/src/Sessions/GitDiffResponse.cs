/*
 * Diff reply pairing a success flag with optional diff text and error message, each null unless
 * supplied.
 */
using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Sessions;

public sealed record GitDiffResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("diff")] string? Diff = null,
    [property: JsonPropertyName("error")] string? Error = null);
