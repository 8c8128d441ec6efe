/*
 * Builds the default compaction strategy and works out how many tokens of conversation a model may
 * keep. Create puts an ordered list of strategies into a token-budgeted composite.
 * ModelContextBudget and ContextWindowBudget derive a token budget, and they use a known context
 * window in preference to a guess from the model name.
 */
namespace Dramenex.CodeAgent.Runtime.Compaction;

public static class DefaultCompactionPipeline
{
    /// <summary>
    /// Create uses this budget when it gets none, and ModelContextBudget applies it as a floor
    /// under name-based estimates.
    /// </summary>
    public const int DefaultTokenBudget = 80_000;
    /// <summary>
    /// Sets the upper clamp for ContextWindowBudget and also serves as the estimate for names
    /// starting with gpt-4.1.
    /// </summary>
    public const int MaximumTokenBudget = 400_000;
    /// <summary>
    /// Sets the share of the context window kept for input when no output size is known.
    /// </summary>
    public const int ContextWindowUtilizationPercent = 85;

    public static ICompactionStrategy Create(ITokenizer tokenizer, int? tokenBudget = null)
    {
        // Passes no summarize callback, so the stack starts with tool-result collapsing.
        return Create(tokenizer, tokenBudget, summarize: null);
    }

    /// <summary>
    /// The default strategy stack: summarization of older spans when a summarize callback is
    /// available, then collapsing of older tool results, then a sliding window as the backstop,
    /// all composed under a token budget.
    /// </summary>
    public static ICompactionStrategy Create(ITokenizer tokenizer, int? tokenBudget, SummarizationCallback? summarize)
    {
        List<ICompactionStrategy> strategies = [];

        // Summarization is added only when a callback exists, and it then sits first in the list
        // the composite receives.
        if (summarize is not null)
            strategies.Add(new SummarizationStrategy(summarize, 8, 2, null, null, true));

        strategies.Add(new ToolResultCompactionStrategy(keepLastToolCallGroups: 1));
        strategies.Add(new SlidingWindowStrategy(keepLastGroups: 20, preserveSystem: true, preserveFirstNonSystem: true));

        // A null budget falls back to DefaultTokenBudget.
        return new TokenBudgetComposedStrategy(tokenBudget ?? DefaultTokenBudget, tokenizer, strategies, earlyStop: true);
    }

    public static int ModelContextBudget(string? model, int? contextWindow = null, int? maxOutputTokens = null)
    {
        // A positive window takes precedence over the model name; a zero, negative or null window
        // falls through to the name-based estimate.
        if (contextWindow is > 0)
            return ContextWindowBudget(contextWindow.Value, maxOutputTokens);

        // A null model becomes an empty string, which matches no prefix and gets the final
        // fallback.
        var normalized = model?.Trim().ToLowerInvariant() ?? string.Empty;

        // Prefixes are tested in order, so "gpt-4.1" must stay ahead of the broader "gpt-4"; any
        // name that matches nothing gets 108_000.
        var estimated = normalized.StartsWith("claude", StringComparison.Ordinal) ? 170_000
            : normalized.StartsWith("gpt-5", StringComparison.Ordinal) ? 230_000
            : normalized.StartsWith("gpt-4.1", StringComparison.Ordinal) ? MaximumTokenBudget
            : normalized.StartsWith("gpt-4", StringComparison.Ordinal) ? 108_000
            : normalized.StartsWith("o1", StringComparison.Ordinal) ? 108_000
            : normalized.StartsWith("o3", StringComparison.Ordinal) ? 108_000
            : normalized.StartsWith("o4", StringComparison.Ordinal) ? 108_000
            : 108_000;

        // Raises any estimate below DefaultTokenBudget up to it; the context-window path above is
        // not subject to this floor.
        return Math.Max(DefaultTokenBudget, estimated);
    }

    public static int ContextWindowBudget(int contextWindow, int? maxOutputTokens = null)
    {
        // Throws for a zero or negative window.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(contextWindow);

        long safeInput;
        if (maxOutputTokens is > 0)
        {
            // The arithmetic is done in long to avoid int overflow. Example: window 200_000 with
            // 32_000 output gives margin max(2048, 20_000) = 20_000, reserve min(32_000, 100_000)
            // = 32_000, and input 200_000 - 20_000 - 32_000 = 148_000.
            var safetyMargin = Math.Max(2048L, contextWindow * 10L / 100);
            // The reserve is capped at half the window, so a large output limit cannot take all of
            // it.
            var outputReserve = Math.Min(maxOutputTokens.Value, Math.Max(1L, contextWindow / 2L));
            safeInput = contextWindow - safetyMargin - outputReserve;
        }
        else
        {
            // Example: 200_000 * 85 / 100 = 170_000.
            safeInput = (long)contextWindow * ContextWindowUtilizationPercent / 100L;
        }

        // Small windows can go negative. Window 4_000 with output 8_000 gives 4_000 - 2_048 -
        // 2_000 = -48, which is clamped to 1; large results are capped at MaximumTokenBudget.
        return (int)Math.Clamp(safeInput, 1L, MaximumTokenBudget);
    }
}
