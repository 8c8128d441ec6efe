using System.Collections.Generic;
using System.Text.Json;

namespace Dramenex.Extensions.Abstractions.Middleware;

/// <summary>
/// Describes a text replacement applied by message middleware.
/// </summary>
public sealed record MessageMiddlewareTextPatch(
    string MessageId,
    string PartId,
    string Text);

/// <summary>
/// Copy-only request data exposed to message middleware.
/// </summary>
public sealed record MessageMiddlewareRequest(
    int SchemaVersion,
    string Operation,
    string InvocationId,
    MessageMiddlewareConversation? Conversation = null,
    MessageMiddlewareProviderCompletion? Completion = null,
    MessageMiddlewareCommittedMessage? CommittedMessage = null);

/// <summary>
/// Result returned by message middleware. Every member defaults to null, so a response built with
/// no arguments carries no text patches, no observation and no audit description. Each patch
/// targets one message part by its message and part identifiers and carries that part's replacement
/// text.
/// </summary>
public sealed record MessageMiddlewareResponse(
    IReadOnlyList<MessageMiddlewareTextPatch>? TextPatches = null,
    JsonElement? Observation = null,
    string? AuditDescription = null);

/// <summary>Token usage reported for a provider attempt.</summary>
public sealed record MessageMiddlewareUsage(
    uint? InputTokens,
    uint? OutputTokens,
    uint? CachedTokens = null,
    uint? ReasoningTokens = null,
    uint? TotalTokens = null,
    string Source = "provider");

/// <summary>
/// Immutable summary of a completed attempt.
/// </summary>
public sealed record MessageMiddlewareProviderCompletion(
    int LatencyMilliseconds,
    MessageMiddlewareUsage ActualUsage,
    int UserMessageCount,
    int AssistantMessageCount,
    int ToolCallCount,
    int ToolResultCount,
    int AttachmentCount,
    long EstimatedInputCharacters,
    long EstimatedOutputCharacters,
    bool TextStatisticsAreEstimates,
    MessageMiddlewareConversation? Response = null);
