/*
 * Wraps a SummarizationStrategy with a zero threshold, so applying it always summarizes older
 * messages rather than waiting for a size limit. Only the most recent messages, six by default,
 * are kept verbatim. ApplyAsync passes its arguments straight to the inner strategy and returns
 * its result.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Dramenex.CodeAgent.Runtime.Compaction;

public sealed class ForcedSummaryCompactionStrategy : ICompactionStrategy
{
    public const int DefaultRecentMessageTarget = 6;

    private readonly SummarizationStrategy _inner;

    public ForcedSummaryCompactionStrategy(
        SummarizationCallback summarize,
        int recentMessageTarget = DefaultRecentMessageTarget,
        ILogger<SummarizationStrategy>? logger = null)
    {
        _inner = new SummarizationStrategy(
            summarize,
            recentMessageTarget,
            // A zero threshold summarizes whenever more than the recent tail is present.
            threshold: 0,
            logger: logger);
    }

    public ValueTask<bool> ApplyAsync(
        List<ChatMessage> messages,
        MessageAnnotationStore store,
        CancellationToken cancellationToken)
        => _inner.ApplyAsync(messages, store, cancellationToken);
}
