using System.Collections.Concurrent;

namespace Dramenex.Extensions.Abstractions.Llm;

/// <summary>
/// One normalized message: a role plus ordered typed content parts.
/// </summary>
public sealed record LlmMessage(
    string Role,
    IReadOnlyList<ContentPart> Parts,
    string? AuthorName = null);

/// <summary>
/// One streamed provider event scoped by RequestId.
/// </summary>
public sealed record ProviderEvent(
    string RequestId,
    ContentPart? Part,
    Usage? Usage,
    FinishReason Finish,
    string? Warning,
    TypedError? Error,
    string? ProviderRequestId = null,
    string? ProviderResponseId = null);
