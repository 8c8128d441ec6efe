/*
 * Bundles a semantic memory search's status, returned hits and elapsed latency into one immutable
 * value.
 */
namespace Dramenex.CodeAgent.Runtime;

public sealed record SemanticMemorySearchOutcome(
    SemanticMemorySearchStatus Status,
    IReadOnlyList<MemoryHit> Hits,
    TimeSpan Latency);
