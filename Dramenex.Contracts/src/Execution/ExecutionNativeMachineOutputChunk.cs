using System.Text.Json.Serialization;

namespace Dramenex.Contracts.Execution;

/// <summary>A stdout or stderr chunk emitted by execution.</summary>
public sealed record ExecutionNativeMachineOutputChunk
{
    /// <summary>Execution contract version.</summary>
    [JsonPropertyName("contractVersion")]
    [JsonPropertyOrder(1)]
    public required string ContractVersion { get; init; }

    /// <summary>Stable output stream name.</summary>
    [JsonPropertyName("stream")]
    [JsonPropertyOrder(2)]
    public required string Stream { get; init; }

    /// <summary>Cursor of this chunk.</summary>
    [JsonPropertyName("cursor")]
    [JsonPropertyOrder(3)]
    public required int Cursor { get; init; }

    /// <summary>Emitted output text.</summary>
    [JsonPropertyName("text")]
    [JsonPropertyOrder(4)]
    public required string Text { get; init; }

    /// <summary>Whether this chunk was truncated.</summary>
    [JsonPropertyName("truncated")]
    [JsonPropertyOrder(5)]
    public required bool Truncated { get; init; }
}
