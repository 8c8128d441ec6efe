/*
 * Holds one page of native-work output for a route. ExecutionNativeWorkProtocol.RequireOutputPage
 * checks its route, chunk cursors and sizes, and NextCursor, but does not check Truncated or
 * Complete.
 */
namespace Dramenex.Contracts.Execution;

public sealed record ExecutionNativeWorkOutputPageResponse
{
    public required string ContractVersion { get; init; }

    public required string AccountId { get; init; }

    public required string MachineId { get; init; }

    public required string TargetId { get; init; }

    public required string ExecutionId { get; init; }

    public required IReadOnlyList<ExecutionNativeWorkOutputChunk> Chunks { get; init; }

    public required long NextCursor { get; init; }

    public required bool Truncated { get; init; }

    public required bool Complete { get; init; }
}
