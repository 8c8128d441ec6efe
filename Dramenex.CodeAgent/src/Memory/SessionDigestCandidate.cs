using System.Text.Json.Serialization;

namespace Dramenex.CodeAgent.Memory;

/// <summary>
/// One fact proposed by a session digest. Status is proposed, accepted or rejected; WriteStatus
/// tracks the memory write of an accepted candidate (pending, indexed, failed, outcome_unknown),
/// and ProviderEventId the write still pending at the memory server.
/// </summary>
public sealed record SessionDigestCandidate
{
    [JsonPropertyName("id")] public required string Id { get; init; }
    [JsonPropertyName("text")] public required string Text { get; init; }
    [JsonPropertyName("entityType")] public string? EntityType { get; init; }
    [JsonPropertyName("status")] public string Status { get; init; } = "proposed";
    [JsonPropertyName("writeStatus")] public string? WriteStatus { get; init; }
    [JsonPropertyName("providerEventId")] public string? ProviderEventId { get; init; }
}
