/*
 * Result of one chat completion: reply text, requested tool calls, why generation stopped, and
 * optional usage, reasoning text and model name.
 */
namespace Dramenex.CodeAgent.Cli;

internal sealed record ChatCompletionResult(
    string Content,
    IReadOnlyList<ChatToolCall> ToolCalls,
    FinishReason FinishReason,
    ChatCompletionUsage? Usage = null,
    string? ReasoningContent = null,
    string? Model = null)
{
    /// <summary>
    /// The parameterless form gives empty content, no tool calls and a Stop finish reason.
    /// </summary>
    public ChatCompletionResult() : this(string.Empty, [], FinishReason.Stop) { }
}

internal enum FinishReason
{
    Stop,
    ToolCalls,
    Length,
    ContentFilter,
    Unknown,
}
