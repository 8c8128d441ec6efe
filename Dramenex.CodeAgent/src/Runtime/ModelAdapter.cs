using System.Runtime.CompilerServices;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Result of a single Converse call against a managed model.
/// </summary>
public sealed class AdapterResponse
{
    /// <summary>
    /// May be null. When ToolCalls is empty, /run parsing reads this text, so it must cope with
    /// null.
    /// </summary>
    public string? ResponseText { get; init; }
    public bool IsTerminal { get; init; }

    /// <summary>
    /// Native tool-call requests emitted by the model. Preferred over /run
    /// parsing when the adapter supports function calling. Empty = use
    /// ResponseText for /run parsing.
    /// </summary>
    public IReadOnlyList<AdapterToolCall> ToolCalls { get; init; } = [];
    /// <summary>
    /// Token counts default to 0 when the adapter leaves them unset, so 0 cannot be told apart from
    /// usage that was not reported.
    /// </summary>
    public long InputTokens { get; init; }
    public long OutputTokens { get; init; }
    /// <summary>
    /// Also 0 when unset; treat 0 as unknown rather than as an empty window.
    /// </summary>
    public int ContextWindow { get; init; }

    /// <summary>
    /// Normalized stop reason. Populated when the adapter can surface it:
    ///   tool_calls / tool_use -> "tools"
    ///   stop / end_turn       -> "length" when output hit the cap, otherwise
    ///                            not emitted (omitted means "stop")
    ///   length / max_tokens   -> "length"
    ///   content_filter        -> "content-filter"
    /// Callers that need byte-compatible behavior with single-step runs
    /// (CodeAgentResult.FinishReason) should only update their field when
    /// the adapter returns a non-null value.
    /// </summary>
    public string? FinishReason { get; init; }
}

/// <summary>
/// A stop condition evaluated against the accumulated assistant text after
/// every platform step. Backends that can enforce only a subset (e.g.
/// Microsoft.Extensions.AI's StopSequences) are expected to either discard
/// unsupported entries or evaluate them in the outer loop.
/// </summary>
public abstract record AdapterStopCondition;

/// <summary>
/// End the loop when the accumulated response contains this literal
/// substring. Case-sensitive, ordinal match.
/// </summary>
public sealed record StopSequence(string Value) : AdapterStopCondition;

/// <summary>
/// Per-request options layered on top of the adapter's defaults. Keep the
/// shape flat and JSON-serializable so it round-trips cleanly through
/// checkpoint persistence if the caller decides to store it.
/// </summary>
public sealed record AdapterGenerationOptions
{
    /// <summary>
    /// Each null option falls back to the adapter's own default rather than meaning zero or none.
    /// </summary>
    public double? Temperature { get; init; }
    public int? MaxOutputTokens { get; init; }
    public int? MaxSteps { get; init; }
    public TimeSpan? Timeout { get; init; }
    public IReadOnlyList<AdapterStopCondition>? StopConditions { get; init; }
}

/// <summary>
/// HTTP-level exception from the chat adapter. Carries the status, an optional
/// Retry-After hint, and a bounded slice of the response body for diagnostics.
/// </summary>
public sealed class AdapterHttpException : InvalidOperationException
{
    /// <summary>
    /// Because this derives from InvalidOperationException, a catch for that type also catches this
    /// one, so a handler meant only for HTTP failures must come first. The body is stored as
    /// passed, so any bounding must happen before construction.
    /// </summary>
    public AdapterHttpException(string message, int statusCode, TimeSpan? retryAfter, string responseBody, Exception? innerException = null) : base(message, innerException)
    {
        StatusCode = statusCode;
        RetryAfter = retryAfter;
        ResponseBody = responseBody;
    }

    /// <summary>
    /// Kept as a plain int rather than HttpStatusCode, so codes outside that enum still fit.
    /// </summary>
    public int StatusCode { get; }
    /// <summary>
    /// Null means the response carried no Retry-After hint, and the caller picks its own backoff.
    /// </summary>
    public TimeSpan? RetryAfter { get; }
    public string ResponseBody { get; }
}

/// <summary>
/// Abstracts the model-serving backend. Implementations own their own serialization
/// model and credentials.
///
/// Dramenex.ProviderAdapters provides one or more ProviderModelAdapter instances that
/// route to whichever LLM provider is configured (including local-model providers).
/// </summary>
public interface IModelAdapter
{
    /// <summary>Assembled system prompt used by this adapter (for logging/checkpoints).</summary>
    string SystemPrompt { get; }

    /// <summary>Send a conversation and return the assistant's response.</summary>
    Task<AdapterResponse> ConverseAsync(
        IReadOnlyList<AdapterChatMessage> messages,
        AdapterGenerationOptions? options,
        CancellationToken cancellationToken);

    /// <summary>
    /// Stream assistant text deltas as they arrive. Adapters that do not
    /// natively support streaming should surface a single event with the full
    /// response text followed by a terminal event.
    /// </summary>
    IAsyncEnumerable<AdapterChatEvent> ConverseStreamAsync(
        IReadOnlyList<AdapterChatMessage> messages,
        AdapterGenerationOptions? options,
        CancellationToken cancellationToken);
}

/// <summary>
/// Arguments may be null as a whole, and each value may be null.
/// </summary>
public sealed record AdapterToolCall(
    string CallId,
    string FunctionName,
    IReadOnlyDictionary<string, object?>? Arguments);

/// <summary>
/// Adapter-level chat request. Deliberately minimal and host-shaped: Dramenex builds
/// one of these from an AgentCoderRequest + RuntimeState, and each provider
/// adapter's ConverseCoreAsync turns it into a provider payload.
/// </summary>
public sealed record AdapterChatRequest(
    string Model,
    IReadOnlyList<AdapterChatMessage> Messages,
    double? Temperature,
    int? MaxOutputTokens);

/// <summary>
/// Streaming event emitted by adapters during streaming chat. Callers own the
/// choice of which fields matter; delta is forwarded to the frontend, and the
/// final completed event carries the authoritative usage and finish-reason
/// counters for the turn.
/// </summary>
public sealed record AdapterChatEvent(
    string? Delta,
    bool Done,
    string? FinishReason,
    long? InputTokens,
    long? OutputTokens,
    string? Error);
