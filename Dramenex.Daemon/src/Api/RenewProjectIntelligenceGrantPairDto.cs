/*
 * Maps a JSON grant-pair renewal payload with separate identifiers and millisecond expiries for
 * the read and execution grants, plus two status flags.
 */
using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Api;

/// <summary>
/// Both expiries are long, holding millisecond counts beyond int range.
/// </summary>
public sealed record RenewProjectIntelligenceGrantPairDto(
    [property: JsonPropertyName("readGrantId")] string ReadGrantId,
    [property: JsonPropertyName("readExpiresAtMs")] long ReadExpiresAtMs,
    [property: JsonPropertyName("executionGrantId")] string ExecutionGrantId,
    [property: JsonPropertyName("executionExpiresAtMs")] long ExecutionExpiresAtMs,
    [property: JsonPropertyName("renewed")] bool Renewed,
    [property: JsonPropertyName("workItemStillRunning")] bool WorkItemStillRunning);
