using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Infra;

/// <summary>
/// Snapshot of gateway + Ollama connectivity.
///
/// All fields are JSON-serialized with camelCase names so clients in other
/// languages can deserialize without per-language casing gymnastics.
/// </summary>
public sealed record InfraHealth(
    [property: JsonPropertyName("gateway")] GatewayHealth Gateway,
    [property: JsonPropertyName("ollama")] OllamaHealth Ollama,
    [property: JsonPropertyName("checkedAt")] long CheckedAt);

/// <summary>
/// Connectivity state of the openclaw gateway: whether it is reachable, a
/// status label, and the reason behind that status.
/// </summary>
public sealed record GatewayHealth(
    [property: JsonPropertyName("reachable")] bool Reachable,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("reason")] string Reason);
