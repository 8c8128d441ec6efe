/*
 * Runs one compaction strategy over a message list and reports the message counts before and
 * after. With no strategy the input is returned unchanged. A whole-list strategy returns its own
 * projection. Any other strategy works through annotations: messages are grouped, token-counted
 * when a tokenizer is present, handed to the strategy, and the included messages are read back
 * from the store.
 */
using System.Collections.Generic;
using Microsoft.Extensions.AI;

namespace Dramenex.CodeAgent.Runtime.Compaction;

public sealed class Compactor
{
    /// <summary>
    /// One store lives for the Compactor's lifetime and is shared by every ApplyAsync call on this
    /// instance.
    /// </summary>
    public MessageAnnotationStore Annotations { get; } = new();
    public Compactor(ICompactionStrategy? strategy = null, ITokenizer? tokenizer = null)
    {
        Strategy = strategy;
        Tokenizer = tokenizer;
    }

    public ICompactionStrategy? Strategy { get; }

    public ITokenizer? Tokenizer { get; }

    public async System.Threading.Tasks.ValueTask<CompactorResult> ApplyAsync(
        List<ChatMessage> messages,
        System.Threading.CancellationToken cancellationToken = default)
    {
        var preCount = messages.Count;
        if (Strategy is null)
        {
            return new CompactorResult(
                messages,
                preCount,
                preCount,
                ExcludedCount: 0);
        }

        if (Strategy is IMessageListCompactionStrategy listStrategy)
        {
            var projected = await listStrategy
                .CompactAsync(messages, cancellationToken)
                .ConfigureAwait(false);
            // Clamped at zero because a list strategy may return more messages than it received,
            // for example by adding a summary.
            var excluded = System.Math.Max(0, preCount - projected.Count);
            return new CompactorResult(projected, preCount, projected.Count, excluded);
        }

        // Grouping must come before the strategy runs, because the strategy and IncludedMessages
        // both read these annotations.
        MessageGrouping.AnnotateMessageGroups(messages, Annotations);
        if (Tokenizer is not null)
        {
            MessageGrouping.AnnotateTokenCounts(messages, Annotations, Tokenizer);
        }

        await Strategy.ApplyAsync(messages, Annotations, cancellationToken)
            .ConfigureAwait(false);
        // The excluded count is taken from the annotations after the strategy has run, not from
        // anything the strategy returns.
        var included = MessageGrouping.IncludedMessages(messages, Annotations);
        var actualExcluded = messages.Count - included.Count;
        return new CompactorResult(
            included,
            preCount,
            included.Count,
            actualExcluded);
    }
}

public sealed record CompactorResult(
    IReadOnlyList<ChatMessage> Projected,
    int PreCount,
    int PostCount,
    int ExcludedCount);
