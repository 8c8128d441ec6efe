/*
 * Status request whose only field is an optional working directory, serialized as "cwd".
 */
using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Sessions;

public sealed record GitStatusRequest([property: JsonPropertyName("cwd")] string? Cwd = null);
