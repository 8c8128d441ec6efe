using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.CodeAgent.Cli;

/// <summary>
/// Body of an OpenAI-compatible <c>POST chat/completions</c>. Members go out in snake_case
/// (CliProxyClient.ChatJson); null members are left out.
/// </summary>
internal sealed record ChatCompletionRequest
{
    public string Model { get; init; } = string.Empty;
    public IReadOnlyList<ChatMessage> Messages { get; init; } = [];
    public IReadOnlyList<ChatToolSpec>? Tools { get; init; }
    public string? ToolChoice { get; init; }
    public int? MaxTokens { get; init; }
    public int? MaxCompletionTokens { get; init; }
    public string? ReasoningEffort { get; init; }
    /// <summary>OpenAI's response_format: a json_schema or json_object descriptor.</summary>
    public object? ResponseFormat { get; init; }
    /// <summary>Provider options such as Ollama's num_ctx / num_predict.</summary>
    public ChatCompletionProviderOptions? Options { get; init; }
    public string? KeepAlive { get; init; }
    public bool? Stream { get; init; }
    public ChatStreamOptions? StreamOptions { get; init; }
}

internal sealed record ChatStreamOptions(bool IncludeUsage);

internal sealed record ChatCompletionProviderOptions
{
    public int? NumCtx { get; init; }
    public int? NumPredict { get; init; }
}

/// <summary>One chat message; Content is a string or a list of <see cref="ChatContentPart"/>.</summary>
internal sealed record ChatMessage
{
    public string Role { get; init; } = "user";
    public object? Content { get; init; }
    public string? ToolCallId { get; init; }
    public IReadOnlyList<ChatToolCallSpec>? ToolCalls { get; init; }
}

internal sealed record ChatContentPart
{
    public string Type { get; init; } = "text";
    public string? Text { get; init; }
    public ChatImageUrl? ImageUrl { get; init; }
}

internal sealed record ChatImageUrl(string Url);

internal sealed record ChatToolCallSpec(string Id, string Type, ChatToolCallFunction Function);

internal sealed record ChatToolCallFunction(string Name, string Arguments);

internal sealed record ChatToolSpec(string Type, ChatToolFunctionSpec Function);

internal sealed record ChatToolFunctionSpec(string Name, string Description, JsonElement Parameters);

/// <summary>A tool call the model asked for; ArgumentsJson is the raw JSON arguments text.</summary>
internal sealed record ChatToolCall(string Id, string Name, string ArgumentsJson);

internal sealed record ChatCompletionUsage(
    int PromptTokens,
    int CompletionTokens,
    int TotalTokens,
    int? ReasoningTokens = null,
    int? CachedPromptTokens = null);

/// <summary>Typed events of a streamed chat completion.</summary>
internal abstract record ChatStreamEvent;

internal sealed record ChatStreamTextDelta(string Text) : ChatStreamEvent;

internal sealed record ChatStreamReasoningDelta(string Text) : ChatStreamEvent;

internal sealed record ChatToolCallStart(int Index, string Id, string Name) : ChatStreamEvent;

internal sealed record ChatToolCallArgsDelta(string Id, string ArgumentsDelta) : ChatStreamEvent;

internal sealed record ChatFinish(FinishReason Reason) : ChatStreamEvent;

internal sealed record ChatUsage(ChatCompletionUsage Usage) : ChatStreamEvent;

internal sealed record ChatStreamFinal(ChatCompletionResult Result) : ChatStreamEvent;
