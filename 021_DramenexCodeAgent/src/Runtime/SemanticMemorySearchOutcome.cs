namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Distinguishes a successful empty semantic search from infrastructure that never produced a trustworthy
/// answer.
/// </summary>
public enum SemanticMemorySearchStatus
{
    RelevantHits,
    /// <summary>
    /// A completed search that found nothing, unlike BackendUnavailable or TimedOut.
    /// </summary>
    NoRelevantMemories,
    BackendUnavailable,
    TimedOut
}

public sealed record SemanticMemorySearchOutcome(
    SemanticMemorySearchStatus Status,
    IReadOnlyList<MemoryHit> Hits,
    TimeSpan Latency);
