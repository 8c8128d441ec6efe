namespace Dramenex.Analytics.Db;

/// <summary>
/// Classifies a raw model identifier into a coarse provider family. Deliberately lossy: it only
/// drives rate selection, so an unrecognised model becomes <c>other</c> (never priced rather than
/// mispriced).
/// </summary>
public static class ProviderClassifier
{
	/// <summary>model string -> <c>anthropic</c> | <c>openai</c> | <c>gemini</c> | <c>ollama</c> | <c>other</c>.</summary>
	public static string Classify(string model)
	{
		// A null model is treated as empty. Lower-casing makes every keyword test below
		// case-insensitive.
		var m = (model ?? string.Empty).ToLowerInvariant();
		if (m.Length == 0) return "other";

		// The first match wins, so the order sets the family when a name contains keywords from
		// several families. Anthropic is checked first, then gemini, openai and ollama.
		if (m.Contains("claude") || m.Contains("anthropic")) return "anthropic";
		if (m.Contains("gemini") || m.Contains("google")) return "gemini";
		if (m.Contains("gpt") || m.Contains("codex") || m.StartsWith("o1") || m.StartsWith("o3")
			|| m.StartsWith("o4") || m.StartsWith("openai")) return "openai";
		if (m.Contains("llama") || m.Contains("qwen") || m.Contains("mistral")
			|| m.Contains("deepseek") || m.Contains("ollama")) return "ollama";

		return "other";
	}
}

/// <summary>
/// Per-million-token prices for one model — mirrors <c>Dramenex.Analytics.ModelPricing</c> without
/// depending on the Core library. <see cref="CacheReadPerMTok"/> / <see cref="CacheWritePerMTok"/>
/// are null when the provider has no such charge.
/// </summary>
public readonly record struct AnalyticsRates(
	double InputPerMTok,
	double OutputPerMTok,
	double? CacheReadPerMTok,
	double? CacheWritePerMTok);

/// <summary>
/// Cost of one model call in integer micro-USD (1e-6 USD) given its token split and prices.
/// Matches <c>CostCalculator.Compute</c>: dark-reasoning completion tokens are NOT double-counted
/// because <paramref name="completionTokens"/> is the reported completion count. Uncached prompt
/// tokens = prompt − cache-read. Returns <c>null</c> (unpriced) when
/// a cache price is missing but the matching tokens were reported.
/// </summary>
public static class AnalyticsPrice
{
	/// <summary>Prices a call; <c>null</c> means the cost is unknown (do not aggregate as zero cost).</summary>
	public static long? Micros(
		AnalyticsRates rates, long promptTokens, long completionTokens, long? cacheReadTokens, long? cacheWriteTokens)
	{
		// Negative counts are clamped to zero so they can never lower the cost.
		var prompt = Math.Max(0, promptTokens);
		var completion = Math.Max(0, completionTokens);
		var cr = Math.Max(0, cacheReadTokens ?? 0);
		var cw = Math.Max(0, cacheWriteTokens ?? 0);

		// Unreported cache tokens leave the cost unknown unless the price makes them irrelevant:
		// a cache-read price equal to the input price, or a cache-write price of zero.
		var needRead = !cacheReadTokens.HasValue && rates.CacheReadPerMTok != rates.InputPerMTok;
		// A null price compares unequal to any number here. Unreported tokens with no matching
		// price therefore also make the cost unknown.
		var needWrite = !cacheWriteTokens.HasValue && rates.CacheWritePerMTok != 0.0;
		if (needRead || needWrite) return null;

		// More cache-read tokens than prompt tokens would make the uncached count negative, so the
		// cost is treated as unknown.
		if (cr > prompt || (cr > 0 && rates.CacheReadPerMTok == null)
			|| (cw > 0 && rates.CacheWritePerMTok == null)) return null;

		var uncached = prompt - cr;
		var usd = uncached / 1_000_000.0 * rates.InputPerMTok
			+ cr / 1_000_000.0 * (rates.CacheReadPerMTok ?? 0)
			+ cw / 1_000_000.0 * (rates.CacheWritePerMTok ?? 0)
			+ completion / 1_000_000.0 * rates.OutputPerMTok;

		// Math.Round rounds midpoints to even. For example, 1,000 uncached prompt tokens at 3.0
		// per MTok cost 0.003 USD, which is 3000 micros.
		return (long)Math.Round(usd * 1_000_000.0);
	}
}

/// <summary>One (provider, model) slice of a session's usage — the summary's rollup unit.</summary>
public sealed record UsageBucket(
	string Provider,
	string Model,
	long ModelCalls,
	long PromptTokens,
	long CompletionTokens,
	long TotalTokens,
	long? ReasoningTokens,
	long? CacheReadTokens,
	long CostMicros,
	long KnownCostCalls,
	long UnknownCostCalls);

/// <summary>One tool's call/error/duration aggregate.</summary>
public sealed record ToolBucket(string ToolName, long CallCount, long ErrorCount, long TotalDurationMs);

/// <summary>One project's per-day spend (heatmap payload / calendar tile).</summary>
public sealed record HeatDay(string ProjectId, string Day, long TotalTokens, long CostMicros,
	long KnownCostCalls, long UnknownCostCalls);
