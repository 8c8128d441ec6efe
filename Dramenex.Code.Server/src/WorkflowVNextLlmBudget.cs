/*
 * Enforces per-agent limits on provider rounds, tool calls, tokens and dollar cost for an LLM
 * node. Callers reserve each round with ReserveProviderRound before the provider request, then
 * pass the returned estimate to RecordResponse, and call ReserveToolCall before each tool
 * invocation. Reserving checks a conservative byte-count prompt estimate plus the full
 * maxOutputTokens against what remains. Recording replaces the estimates with provider-reported
 * usage and checks again before committing. Every budget stop is also stored in the fatal-failure
 * holder, so a later reservation by any budget sharing that holder rethrows the first stop.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.AI;

namespace Dramenex.Code.Server;

internal sealed class WorkflowVNextLlmBudget(
    int maxIterations,
    int maxToolCalls,
    long? maxTokens,
    decimal? maxCostUsd,
    int maxOutputTokens,
    WorkflowVNextModelPricing? pricing,
    WorkflowVNextAgentFatalFailure fatalFailure,
    JsonElement? responseSchema = null)
{
    /// <summary>
    /// Computed once because the schema never changes; its UTF-8 byte count is added to every
    /// prompt estimate.
    /// </summary>
    private readonly long responseSchemaByteEstimate = responseSchema.HasValue
        ? Encoding.UTF8.GetByteCount(responseSchema.Value.GetRawText())
        : 0;
    private int iterations;
    private int toolCalls;
    private long promptTokens;
    private long completionTokens;
    private long totalTokens;
    private decimal costUsd;
    private bool usageEstimated;
    private bool hasRecordedUsage;

    /// <summary>
    /// These return null until a round has been reserved, which tells "no provider call yet" apart
    /// from zero usage.
    /// </summary>
    public long? PromptTokens => iterations == 0 ? null : promptTokens;
    public long? CompletionTokens => iterations == 0 ? null : completionTokens;
    public long? TotalTokens => iterations == 0 ? null : totalTokens;
    public bool UsageEstimated => usageEstimated;
    /// <summary>
    /// Also null without pricing, because EstimateCost then contributes 0.
    /// </summary>
    public decimal? CostUsd => iterations == 0 || pricing is null ? null : costUsd;
    public int ProviderRounds => iterations;
    public int ToolCalls => toolCalls;
    /// <summary>True when any provider response successfully committed usage.</summary>
    public bool HasRecordedUsage => hasRecordedUsage;

    public (long PromptEstimate, long CompletionReserve) ReserveProviderRound(
        IReadOnlyList<ChatMessage> request,
        ChatOptions? options)
    {
        // Rethrows a stop already hit by any budget sharing the holder, so one exceeded limit
        // halts every further round.
        fatalFailure.ThrowIfPresent();
        if (iterations >= maxIterations)
            throw Stop("agent_iteration_budget_exceeded");

        var promptEstimate = EstimateRequestTokens(request, options);
        // Written as subtractions from the remaining allowance so the sums cannot overflow; e.g.
        // limit 1000, used 600 and a prompt estimate of 300 leave 100, so a maxOutputTokens of 200
        // stops the round.
        if (maxTokens is { } tokenLimit
            && ((totalTokens > tokenLimit)
                || promptEstimate > tokenLimit - totalTokens
                || maxOutputTokens > tokenLimit - totalTokens - promptEstimate))
            throw Stop("agent_token_budget_exceeded");

        // Cost is checked against the worst case: the estimated prompt plus the full output
        // reservation.
        if (maxCostUsd is { } costLimit
            && EstimateCost(promptEstimate, maxOutputTokens) > costLimit - costUsd)
            throw Stop("agent_cost_budget_exceeded");

        // The round is counted only after every check passes, so a rejected reservation consumes
        // nothing.
        iterations++;
        return (promptEstimate, maxOutputTokens);
    }

    public void RecordResponse(ChatResponse response, (long PromptEstimate, long CompletionReserve) estimate)
    {
        var usage = response.Usage;
        var actualPrompt = usage?.InputTokenCount;
        var actualCompletion = usage?.OutputTokenCount;
        var actualTotal = usage?.TotalTokenCount;
        // Rejects negative counts and a total smaller than its parts; this is a provider fault,
        // not a budget stop, so it is not stored in the fatal holder.
        if (actualPrompt is < 0 or > long.MaxValue
            || actualCompletion is < 0 or > long.MaxValue
            || actualTotal is < 0 or > long.MaxValue
            || (actualTotal is { } observedTotal
                && ((actualPrompt is { } reportedPrompt && observedTotal < reportedPrompt)
                    || (actualCompletion is { } reportedCompletion && observedTotal < reportedCompletion)
                    || (actualPrompt is { } prompt2 && actualCompletion is { } completion2 && observedTotal < prompt2 + completion2))))
            throw new WorkflowVNextLlmNodeException("provider_usage_invalid", "provider");

        // When a token or cost limit applies, exact input and output counts are required, because
        // enforcement does not rely on estimates.
        if ((maxTokens is not null || maxCostUsd is not null)
            && (actualPrompt is null || actualCompletion is null))
            throw Stop("budget_usage_unavailable");
        if (maxCostUsd is not null && pricing is null) throw Stop("budget_usage_unavailable");

        // Without limits, missing counts fall back to the reservation, and usageEstimated flags
        // the totals.
        var prompt = actualPrompt ?? estimate.PromptEstimate;
        var completion = actualCompletion ?? estimate.CompletionReserve;
        var fallbackTotal = checked(prompt + completion);
        // The larger value keeps extra tokens the provider counted; e.g. a reported 150 with
        // prompt 100 and completion 30 gives 150, not 130.
        var total = Math.Max(actualTotal ?? 0, fallbackTotal);
        // Tokens beyond prompt plus completion cannot be priced from input and output rates, so a
        // cost limit cannot be enforced.
        if (maxCostUsd is not null && total > fallbackTotal) throw Stop("budget_usage_unavailable");
        // The provider returned more output than the reservation allowed for.
        if (completion > maxOutputTokens)
            throw new WorkflowVNextLlmNodeException("provider_usage_invalid", "provider");

        // Cost is discrete money. Ceiling a fractional cent can reject an
        // in-limit response, so retain exact decimal precision here.
        var responseCost = EstimateCost(prompt, completion);

        // Rechecks with actual totals, so a round that overruns its reservation stops here before
        // anything is committed.
        if (maxTokens is { } tokenLimit && (totalTokens > tokenLimit || total > tokenLimit - totalTokens))
            throw Stop("agent_token_budget_exceeded");
        if (maxCostUsd is { } maximumCost && responseCost > maximumCost - costUsd)
            throw Stop("agent_cost_budget_exceeded");

        promptTokens = checked(promptTokens + prompt);
        completionTokens = checked(completionTokens + completion);
        totalTokens = checked(totalTokens + total);
        // Decimal addition throws OverflowException, which is reported as a cost stop.
        try { costUsd += responseCost; }
        catch (OverflowException) { throw Stop("agent_cost_budget_exceeded"); }
        // Once any round used estimated or unexplained tokens, the flag stays set.
        usageEstimated |= actualPrompt is null || actualCompletion is null || actualTotal is null || total > fallbackTotal;
        hasRecordedUsage = true;
    }

    public void ReserveToolCall()
    {
        fatalFailure.ThrowIfPresent();
        if (toolCalls >= maxToolCalls)
            throw Stop("agent_tool_call_budget_exceeded");
        // No estimate is reserved for the tool itself; the call is refused only once tokens or
        // cost have already reached the limit.
        if (maxTokens is { } tokenLimit && totalTokens >= tokenLimit)
            throw Stop("agent_token_budget_exceeded");
        if (maxCostUsd is { } costLimit && costUsd >= costLimit)
            throw Stop("agent_cost_budget_exceeded");
        toolCalls++;
    }

    /// <summary>
    /// Stores the stop in the shared holder before returning it for the caller to throw; only the
    /// first stop is kept.
    /// </summary>
    private WorkflowVNextLlmNodeException Stop(string code)
    {
        var failure = new WorkflowVNextLlmNodeException(code, "budget");
        fatalFailure.Set(failure);
        return failure;
    }

    private long EstimateRequestTokens(IReadOnlyList<ChatMessage> request, ChatOptions? options)
    {
        // Conservative UTF-8 instruction estimate, including serialized schema and tools.
        var estimate = checked(64L + responseSchemaByteEstimate);
        if (!string.IsNullOrEmpty(options?.Instructions))
            estimate = checked(estimate + Encoding.UTF8.GetByteCount(options.Instructions));
        foreach (var message in request)
            foreach (var content in message.Contents)
            {
                // Each content item is measured by its ToString text, whatever its type.
                var serialized = content.ToString();
                if (!string.IsNullOrEmpty(serialized))
                    estimate = checked(estimate + Encoding.UTF8.GetByteCount(serialized));
            }
        var format = options?.ResponseFormat;
        if (format is not null)
            estimate = checked(estimate + Encoding.UTF8.GetByteCount(format.ToString() ?? string.Empty));
        if (options?.Tools is { } tools)
            foreach (var declaration in tools.OfType<AIFunctionDeclaration>())
            {
                estimate = checked(estimate + Encoding.UTF8.GetByteCount(declaration.Name));
                if (!string.IsNullOrEmpty(declaration.Description))
                    estimate = checked(estimate + Encoding.UTF8.GetByteCount(declaration.Description));
                estimate = checked(estimate + Encoding.UTF8.GetByteCount(declaration.JsonSchema.GetRawText()));
            }
        return Math.Max(1, estimate);
    }

    private decimal EstimateCost(long inputTokens, long outputTokens)
    {
        if (pricing is null)
        {
            if (maxCostUsd is not null) throw Stop("budget_usage_unavailable");
            return 0m;
        }
        try
        {
            // Prices are per million tokens; e.g. 2000 input tokens at 3 and 500 output tokens at
            // 15 cost (6000 + 7500) / 1,000,000 = 0.0135.
            return ((decimal)inputTokens * pricing.InputPerMillion + (decimal)outputTokens * pricing.OutputPerMillion) / 1_000_000m;
        }
        catch (OverflowException)
        {
            // An overflowing cost is beyond any limit, so it is treated as a cost stop.
            throw Stop("agent_cost_budget_exceeded");
        }
    }
}
