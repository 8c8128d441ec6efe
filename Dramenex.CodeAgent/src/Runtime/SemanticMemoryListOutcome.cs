namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Bounded recency/filter outcome. Keeping the status and page cursor in this typed value lets callers page an exact result
/// set and tell an intentional empty page apart from a backend/timeout failure without inspecting heterogeneous hit values.
/// </summary>
public sealed record SemanticMemoryListOutcome(
    SemanticMemoryListStatus Status,
    IReadOnlyList<MemoryHit> Hits,
    bool HasMore,
    string? NextCursor,
    TimeSpan Latency);
