/*
 * Compaction contracts: one strategy edits a message list in place using an annotation store,
 * while the other returns a new list.
 */
using Microsoft.Extensions.AI;

namespace Dramenex.CodeAgent.Runtime.Compaction;

public enum GroupKind
{
    System = 0,
    User = 1,
    AssistantText = 2,
    ToolCall = 3,
}

public interface ICompactionStrategy
{
    ValueTask<bool> ApplyAsync(
        List<ChatMessage> messages,
        MessageAnnotationStore store,
        CancellationToken cancellationToken);
}

public interface IMessageListCompactionStrategy
{
    ValueTask<IReadOnlyList<ChatMessage>> CompactAsync(
        IReadOnlyList<ChatMessage> messages,
        CancellationToken cancellationToken);
}

public interface ITokenizer
{
    int CountTokens(string text);
}

/// <summary>
/// The callback gets the messages to summarize together with the prompt, and returns the summary
/// text.
/// </summary>
public delegate Task<string> SummarizationCallback(
    IReadOnlyList<ChatMessage> messagesToSummarize,
    string summarizationPrompt,
    CancellationToken cancellationToken);
