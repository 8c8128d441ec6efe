/*
 * Runs the request-path compaction pipeline and falls back to the default pipeline when it throws.
 * Compactor reaches it through the message-list interface, so CompactAsync does the work and the
 * annotation-based ApplyAsync reports no change. On any exception except cancellation, the
 * fallback runs through a fresh Compactor on a copy of the messages, and only the first failure is
 * logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Agents.AI.Compaction;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Dramenex.CodeAgent.Runtime.Compaction;

internal sealed class MafCompactionStrategy :
    ICompactionStrategy,
    IMessageListCompactionStrategy
{
    private readonly CompactionStrategy _strategy;
    private readonly ICompactionStrategy _legacyFallback;
    private readonly ITokenizer _tokenizer;
    private readonly ILogger _logger;
    /// <summary>
    /// Only suppresses repeated warnings. Every call still tries the pipeline first.
    /// </summary>
    private bool _degraded;

    public MafCompactionStrategy(
        CompactionStrategy strategy,
        ICompactionStrategy legacyFallback,
        ITokenizer tokenizer,
        ILogger logger)
    {
        _strategy = strategy;
        _legacyFallback = legacyFallback;
        _tokenizer = tokenizer;
        _logger = logger;
    }

    /// <summary>
    /// Returns false and leaves the list and store untouched.
    /// </summary>
    public ValueTask<bool> ApplyAsync(
        List<ChatMessage> messages,
        MessageAnnotationStore store,
        CancellationToken cancellationToken)
    {
        return ValueTask.FromResult(false);
    }

    public async ValueTask<IReadOnlyList<ChatMessage>> CompactAsync(
        IReadOnlyList<ChatMessage> messages,
        CancellationToken cancellationToken)
    {
        try
        {
            var projected = await CompactionProvider.CompactAsync(
                    _strategy,
                    messages,
                    _logger,
                    cancellationToken)
                .ConfigureAwait(false);
            return projected as IReadOnlyList<ChatMessage> ?? projected.ToList();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            if (!_degraded)
            {
                _degraded = true;
                _logger.LogWarning(
                    ex,
                    "MAF compaction faulted; falling back to the legacy pipeline for the rest of this process.");
            }

            // A new Compactor gives the fallback an empty annotation store, and it works on a copy
            // of the caller's read-only list.
            var compactor = new Compactor(_legacyFallback, _tokenizer);
            var projected = await compactor
                .ApplyAsync(new List<ChatMessage>(messages), cancellationToken)
                .ConfigureAwait(false);
            return projected.Projected;
        }
    }
}
