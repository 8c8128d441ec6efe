/*
 * Defines the JSON reply to stopping an audio recording.
 */
using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Media;

/// <summary>
/// Every field except Ok is nullable, so a reply can hold null in any of the other five.
/// </summary>
public sealed record AudioRecordStopResponse(
  [property: JsonPropertyName("ok")] bool Ok,
  [property: JsonPropertyName("encoding")] string? Encoding,
  [property: JsonPropertyName("mime")] string? Mime,
  [property: JsonPropertyName("durationMs")] long? DurationMs,
  [property: JsonPropertyName("bytes")] string? Bytes,
  [property: JsonPropertyName("error")] string? Error);
