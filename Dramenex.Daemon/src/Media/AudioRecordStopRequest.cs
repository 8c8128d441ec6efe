/*
 * Carries the ID of the capture to stop, serialized as JSON "captureId".
 */
using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Media;

public sealed record AudioRecordStopRequest([property: JsonPropertyName("captureId")] string CaptureId);
