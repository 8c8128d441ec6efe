/*
 * Builds the request-path compaction strategy from Microsoft.Agents.AI compaction stages behind
 * one token trigger. It derives a token budget from the model, wraps the summarization client so
 * summary requests are capped, stripped of tools and bracketed by optional hooks, and chains
 * summarization, tool-result compaction and a sliding window. The result is a
 * MafCompactionStrategy that also holds the default pipeline, built with the same budget, as a
 * fallback.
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

/// <summary>
/// Assembles MAF's request-path compaction algorithms, with the default pipeline as a fallback.
/// </summary>
public static class MafCompactionPipeline
{
    /// <summary>
    /// Upper limit on summary length, lowered further when the caller passes a smaller positive
    /// maxOutputTokens.
    /// </summary>
    private const int SummaryMaxOutputTokens = 1024;
    private const double HysteresisFraction = 0.85;
    /// <summary>
    /// Number of recent messages the summarization stage keeps verbatim.
    /// </summary>
    private const int RecentMessageTarget = 6;
    /// <summary>
    /// Number of recent messages the sliding-window stage keeps.
    /// </summary>
    private const int MessagesToKeepRecent = 12;

    /// <summary>
    /// Instruction sent to the summarizer; it asks for details from earlier summaries to be carried
    /// forward, so repeated compaction keeps earlier summaries' details.
    /// </summary>
    private const string SummarizationPrompt =
        "**Summarize the conversation so an assistant can seamlessly continue it.\r\n" +
        "Be thorough but concise — up to ~12 sentences, or a short structured list.**\r\n" +
        "\r\n" +
        "Always capture:\r\n" +
        "- The user's original goal/request and any restated or refined objectives\r\n" +
        "- Key decisions, constraints, and preferences the user expressed\r\n" +
        "- Files, components, commands, or systems touched and what changed\r\n" +
        "- The current state: what is done, what is in progress, what is verified\r\n" +
        "- Open questions, blockers, and the next intended step\r\n" +
        "- Any details included in an earlier summary (carry them forward)\r\n" +
        "\r\n" +
        "Never:\r\n" +
        "- Offer critique, correction, interpretation, or speculation\r\n" +
        "- Highlight errors, misunderstandings, or judgments of accuracy\r\n" +
        "- Comment on events or ideas not present in the conversation\r\n" +
        "- Omit details included in an earlier summary";

    public static ICompactionStrategy Create(
        string model,
        IChatClient summarizationClient,
        ITokenizer tokenizer,
        SummarizationCallback summarize,
        ILogger? logger = null,
        int? contextWindow = null,
        int? maxOutputTokens = null,
        Func<CancellationToken, ValueTask>? beforeSummary = null,
        Func<ChatResponse, IReadOnlyList<ChatMessage>, ChatOptions, CancellationToken, ValueTask>? summaryCompleted = null)
    {
        logger ??= Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        // The same budget drives the trigger, the target and the fallback pipeline, so both paths
        // fire at the same size.
        var budget = DefaultCompactionPipeline.ModelContextBudget(model, contextWindow, maxOutputTokens);
        // Bound every summarizer request independently of the model's whole-response limit.
        var maxSummaryOutput = maxOutputTokens is > 0
            ? Math.Min(SummaryMaxOutputTokens, maxOutputTokens.Value)
            : SummaryMaxOutputTokens;
        // For example, maxOutputTokens 512 gives a cap of 512, while null, 0 or 4000 gives 1024.
        var boundedSummarizer = new BoundedSummaryChatClient(
            summarizationClient,
            model,
            maxSummaryOutput,
            beforeSummary,
            summaryCompleted);
        // For example, a budget of 100000 fires above 100000 tokens and compacts down below 85000.
        var trigger = CompactionTriggers.TokensExceed(budget);
        // Hysteresis: once compaction fires, compact down to 85% rather than the trigger threshold,
        // so a stable-size context does not flutter across it turn over turn.
        var target = CompactionTriggers.TokensBelow((int)(budget * HysteresisFraction));

        // Summarization runs first and keeps the six most recent messages verbatim.
        var messageQualityPressure = new SummarizationCompactionStrategy(
            boundedSummarizer,
            trigger,
            RecentMessageTarget,
            SummarizationPrompt,
            target);

        // Stages run in this order and share one trigger and one target. Summarization comes
        // first, then tool-result compaction, with the sliding window last.
        var pipeline = new PipelineCompactionStrategy(
            new CompactionStrategy[]
            {
                messageQualityPressure,
                new Microsoft.Agents.AI.Compaction.ToolResultCompactionStrategy(trigger, 1, target),
                new SlidingWindowCompactionStrategy(trigger, MessagesToKeepRecent, target),
            });

        // Built with the same budget, and used only when the pipeline throws.
        var legacyFallback = DefaultCompactionPipeline.Create(
            tokenizer,
            budget,
            summarize);

        return new MafCompactionStrategy(
            pipeline,
            legacyFallback,
            tokenizer,
            logger);
    }

    /// <summary>
    /// Wraps the summarization client so every non-streaming summary request uses the given model,
    /// a capped output length and no tools, with the optional hooks before and after it.
    /// </summary>
    private sealed class BoundedSummaryChatClient(
        IChatClient inner,
        string model,
        int maxSummaryOutputTokens,
        Func<CancellationToken, ValueTask>? beforeSummary,
        Func<ChatResponse, IReadOnlyList<ChatMessage>, ChatOptions, CancellationToken, ValueTask>?
            summaryCompleted)
        : IChatClient
    {
        public async Task<ChatResponse> GetResponseAsync(
            IEnumerable<ChatMessage> messages,
            ChatOptions? options = null,
            CancellationToken cancellationToken = default)
        {
            // The messages are materialized once, so the inner client and summaryCompleted see the
            // same list.
            var request = messages as IReadOnlyList<ChatMessage> ?? messages.ToList();

            // A caller-supplied options object is changed in place, not copied.
            options = options is null ? new ChatOptions() : options;
            if (!string.IsNullOrWhiteSpace(model))
            {
                options.ModelId = model;
            }

            // The smaller limit wins: a request for 4000 with a cap of 1024 sends 1024, and a
            // request for 500 sends 500.
            options.MaxOutputTokens = options.MaxOutputTokens is { } requested
                ? Math.Min(requested, maxSummaryOutputTokens)
                : maxSummaryOutputTokens;
            options.Tools = null;

            if (beforeSummary is not null)
            {
                // The hook runs before the request, and an exception from it stops the summary
                // call.
                await beforeSummary(cancellationToken).ConfigureAwait(false);
            }

            var response = await inner
                .GetResponseAsync(request, options, cancellationToken)
                .ConfigureAwait(false);
            if (summaryCompleted is not null)
            {
                // The hook receives the options as actually sent, after the model, limit and tool
                // changes.
                await summaryCompleted(
                        response,
                        request,
                        options,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            return response;
        }

        /// <summary>
        /// Streaming requests go to the inner client unchanged, without the model override, output
        /// cap or hooks.
        /// </summary>
        public IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(
            IEnumerable<ChatMessage> messages,
            ChatOptions? options = null,
            CancellationToken cancellationToken = default)
        {
            return inner.GetStreamingResponseAsync(
                messages,
                options,
                cancellationToken);
        }

        public object? GetService(Type serviceType, object? serviceKey = null)
        {
            // Returns this wrapper when the type matches it, and otherwise asks the inner client.
            return serviceType.IsInstanceOfType(this)
                ? this
                : inner.GetService(serviceType, serviceKey);
        }

        /// <summary>
        /// The inner client is not disposed here.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
