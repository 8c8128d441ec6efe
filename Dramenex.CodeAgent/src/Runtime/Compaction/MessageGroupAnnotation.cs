/*
 * Holds a mutable record of how one message was grouped and what compaction has done to it. The
 * grouping fields are fixed at creation, while the token count, exclusion and summary links are
 * updated in place.
 */
using System.Runtime.CompilerServices;

namespace Dramenex.CodeAgent.Runtime.Compaction;

public sealed class MessageGroupAnnotation
{
    public required string GroupId { get; init; }

    public required GroupKind Kind { get; init; }

    /// <summary>
    /// Gives the ordinal of the message's group within the conversation; every message in the group
    /// shares it.
    /// </summary>
    public required int Index { get; init; }

    public required bool HasReasoning { get; init; }

    /// <summary>
    /// Null means the message has not been counted yet.
    /// </summary>
    public int? TokenCount { get; set; }

    public bool Excluded { get; set; }

    public string? ExcludeReason { get; set; }

    public IReadOnlyList<string>? SummaryOfMessageIds { get; set; }

    public IReadOnlyList<string>? SummaryOfGroupIds { get; set; }

    public string? SummarizedBySummaryId { get; set; }
}
