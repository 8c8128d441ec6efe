/*
 * Records that describe an LLM provider and its models, the token counts of a response, and the
 * reason generation ended. Token counts are unsigned, and the optional counts default to null.
 */
using System.Collections.Generic;

namespace Dramenex.Extensions.Abstractions.Llm;

public sealed record ProviderDescriptor(
    string Id,
    string Name,
    string Version,
    IReadOnlyList<string> Models
);

public sealed record Usage(
    uint InputTokens,
    uint OutputTokens,
    uint? CachedTokens = null,
    uint? ReasoningTokens = null,
    uint? TotalTokens = null,
    uint? CacheWriteTokens = null
);

public abstract record FinishReason
{
    protected FinishReason() { }

    public sealed record Stop : FinishReason;
    public sealed record Length : FinishReason;
    public sealed record Tool : FinishReason;
    public sealed record Cancelled : FinishReason;
    public sealed record ContentFilter : FinishReason;
    public sealed record Error : FinishReason;
    /// <summary>
    /// Unlike the cases above, which carry no data, this case holds a reason name and an optional
    /// JSON payload.
    /// </summary>
    public sealed record Unknown(string Name, string? PayloadJson = null) : FinishReason;
}
