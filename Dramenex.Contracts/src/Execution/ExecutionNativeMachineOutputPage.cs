using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dramenex.Contracts.Execution;

/// <summary>A cursor page over bounded execution output.</summary>
public sealed record ExecutionNativeMachineOutputPage
{
    /// <summary>Execution contract version.</summary>
    [JsonPropertyName("contractVersion")]
    [JsonPropertyOrder(1)]
    public required string ContractVersion { get; init; }

    /// <summary>Output chunks strictly after the supplied cursor.</summary>
    [JsonPropertyName("chunks")]
    [JsonPropertyOrder(2)]
    public required IReadOnlyList<ExecutionNativeMachineOutputChunk> Chunks { get; init; }

    /// <summary>Cursor for the next page.</summary>
    [JsonPropertyName("nextCursor")]
    [JsonPropertyOrder(3)]
    public required int NextCursor { get; init; }

    /// <summary>Whether output evidence has been truncated.</summary>
    [JsonPropertyName("truncated")]
    [JsonPropertyOrder(4)]
    public required bool Truncated { get; init; }

    /// <summary>Whether this page completes the selected output evidence.</summary>
    [JsonPropertyName("complete")]
    [JsonPropertyOrder(5)]
    public required bool Complete { get; init; }
}
