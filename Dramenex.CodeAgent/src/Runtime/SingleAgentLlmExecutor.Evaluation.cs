using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Agents.AI.Workflows;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// The /goal and /loop verdicts (small JSON-only model calls over the recent conversation), the
/// request-budget failure and the provider failover test of <see cref="SingleAgentLlmExecutor"/>.
/// </summary>
public sealed partial class SingleAgentLlmExecutor
{
    /// <summary>Characters of assistant text and of recent conversation a verdict call sees.</summary>
    private const int GoalEvaluationContextLimit = 12_000;

    private sealed record GoalEvaluation(
        bool Complete,
        string Reason,
        string? ContinueInstruction,
        string Model,
        int PromptTokens,
        int CompletionTokens,
        int TotalTokens);

    private sealed record GoalEvaluationResult(GoalEvaluation Evaluation, GoalEvaluatorFailure Failure)
    {
        public bool Succeeded => Failure == GoalEvaluatorFailure.None;
    }

    /// <summary>
    /// A failover is worth trying for a provider usage limit or a transient transport error, never
    /// for the caller's own cancellation.
    /// </summary>
    public static bool IsProviderFailoverCandidate(Exception exception, CancellationToken cancellationToken)
    {
        // Cancellation never triggers a failover, even when a usage limit is wrapped inside the
        // exception.
        if (cancellationToken.IsCancellationRequested || exception is OperationCanceledException)
            return false;
        return ProviderUsageLimitException.Find(exception) is not null || IsTransientLlmError(exception);
    }

    private async ValueTask<GoalEvaluationResult> EvaluateGoalAsync(
        string goal,
        string assistantText,
        IReadOnlyList<ChatMessage> history,
        string activeModel,
        string? activeIntegrationAccountId,
        CancellationToken cancellationToken)
    {
        var messages = new List<ChatMessage>
        {
            new(ChatRole.System, """
                You are Dramenex's /goal evaluator. Decide whether the active goal is complete given the latest assistant response and the conversation.
                Return only strict JSON in this shape:
                {"complete":true|false,"reason":"short reason","continue_instruction":"what to do next when not complete"}
                """),
            new(ChatRole.User,
                $"""
                Active goal: {goal}

                Latest assistant response:
                {RedactAndTruncate(assistantText, GoalEvaluationContextLimit)}

                Recent conversation:
                {RecentConversationText(history, GoalEvaluationContextLimit)}
                """)
        };
        ChatResponse response;
        try
        {
            // Low reasoning effort and a 512-token output cap keep the verdict call small.
            var additionalProperties = new AdditionalPropertiesDictionary { ["reasoning_effort"] = "low" };
            if (!string.IsNullOrWhiteSpace(activeIntegrationAccountId))
                additionalProperties["dramenex.integration_account_id"] = activeIntegrationAccountId.Trim();
            response = await _chatClient.GetResponseAsync(messages, new ChatOptions
            {
                ModelId = activeModel,
                MaxOutputTokens = 512,
                AdditionalProperties = additionalProperties
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates. Any other failure yields a Transport failure with zero
            // usage instead of failing the turn.
            throw;
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Dramenex /goal evaluator request failed.");
            return new GoalEvaluationResult(EmptyGoalEvaluation(activeModel), GoalEvaluatorFailure.Transport);
        }

        var model = string.IsNullOrWhiteSpace(response.ModelId) ? activeModel : response.ModelId;
        var (prompt, completion, total) = UsageCounts(response.Usage);
        // "complete" must be a JSON boolean; a string "true" counts as invalid. Usage is still
        // reported for an invalid reply.
        if (TryParseJsonObject(response.Text) is not { } root
            || !root.TryGetProperty("complete", out var complete)
            || complete.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return new GoalEvaluationResult(EmptyGoalEvaluation(model) with { PromptTokens = prompt, CompletionTokens = completion, TotalTokens = total }, GoalEvaluatorFailure.InvalidResult);

        return new GoalEvaluationResult(
            new GoalEvaluation(
                complete.GetBoolean(),
                StringProperty(root, "reason") ?? string.Empty,
                StringProperty(root, "continue_instruction"),
                model,
                prompt,
                completion,
                total),
            GoalEvaluatorFailure.None);
    }

    private static GoalEvaluation EmptyGoalEvaluation(string model) => new(false, string.Empty, null, model, 0, 0, 0);

    /// <summary>Null when the verifier's reply has no boolean "confirmed" field.</summary>
    private static LoopDoneEvaluation? ParseLoopDoneEvaluation(string text, string model, UsageDetails? usage)
    {
        if (TryParseJsonObject(text) is not { } root
            || !root.TryGetProperty("confirmed", out var confirmed)
            || confirmed.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            return null;
        var (prompt, completion, total) = UsageCounts(usage);
        return new LoopDoneEvaluation(confirmed.GetBoolean(), StringProperty(root, "reason") ?? string.Empty, model, prompt, completion, total);
    }

    /// <summary>The first {...} span of the reply, so a fenced or prefixed JSON answer still reads.</summary>
    private static JsonElement? TryParseJsonObject(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        // Example: a fenced reply parses from its first brace to its last one. Two separate
        // objects span both, fail to parse, and give null.
        var start = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        if (start < 0 || end <= start)
            return null;
        try
        {
            using var document = JsonDocument.Parse(text[start..(end + 1)]);
            // Cloned because the document is disposed on return.
            return document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.Clone() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? StringProperty(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static (int Prompt, int Completion, int Total) UsageCounts(UsageDetails? usage)
        => ((int)Math.Min(int.MaxValue, usage?.InputTokenCount ?? 0),
            (int)Math.Min(int.MaxValue, usage?.OutputTokenCount ?? 0),
            (int)Math.Min(int.MaxValue, usage?.TotalTokenCount ?? 0));

    /// <summary>API keys and bearer tokens are masked before text goes to a verdict call.</summary>
    private static string RedactAndTruncate(string? text, int limit)
    {
        // API keys are masked first, then bearer tokens. The cut comes after redaction, so the
        // limit counts the redacted text. Example: limit 12,000 on 12,001 characters keeps 12,000
        // characters plus "…".
        var redacted = BearerTokenPattern.Replace(ApiKeyPattern.Replace(text ?? string.Empty, "[redacted]"), "[redacted]");
        return redacted.Length <= limit ? redacted : redacted[..limit] + "…";
    }

    /// <summary>The newest user and assistant texts, oldest first, within the limit.</summary>
    private static string RecentConversationText(IReadOnlyList<ChatMessage> history, int limit)
    {
        var lines = new List<string>();
        var used = 0;
        // Walks from newest to oldest and then reverses, so the output reads oldest first.
        for (var i = history.Count - 1; i >= 0; i--)
        {
            var message = history[i];
            if (message.Role != ChatRole.User && message.Role != ChatRole.Assistant)
                continue;
            var text = message.Text;
            if (string.IsNullOrWhiteSpace(text))
                continue;
            var line = $"{message.Role.Value}: {text.Trim()}";
            // Stops at the first message that does not fit, so older and shorter ones are dropped
            // even if they would fit.
            if (used + line.Length > limit)
                break;
            lines.Add(line);
            used += line.Length;
        }

        lines.Reverse();
        // Redaction can change the length, so the joined text is cut to the limit once more.
        return RedactAndTruncate(string.Join("\n\n", lines), limit);
    }

    /// <summary>Reports the budget failure as a warning and fails the step.</summary>
    private ValueTask FailRequestBudgetAsync(IWorkflowContext context, string message, CancellationToken cancellationToken)
        => SetContextTooLargeAsync(context, message, cancellationToken);

    /// <summary>The provider named in the request options, else the one guessed from the model id.</summary>
    private static string ResolveUsageProviderId(string model, ChatOptions options)
        => options.AdditionalProperties?.TryGetValue("dramenex.provider_id", out var provider) == true && provider is string { Length: > 0 } id
            ? id
            : ProviderIdFromModel(options.ModelId ?? model);
}

/// <summary>Usage of side calls (verdicts, summaries) that are not the turn's main model call.</summary>
internal static class AuxiliaryUsageAccounting
{
    public static CodeAgentUsageEvent CreateEvent(ChatResponse response, string requestedModel, IReadOnlyList<ChatMessage> history, string agentId = "root")
    {
        var usage = response.Usage;
        return new CodeAgentUsageEvent(
            string.IsNullOrWhiteSpace(response.ModelId) ? requestedModel : response.ModelId,
            (int)Math.Min(int.MaxValue, usage?.InputTokenCount ?? 0),
            (int)Math.Min(int.MaxValue, usage?.OutputTokenCount ?? 0),
            (int)Math.Min(int.MaxValue, usage?.TotalTokenCount ?? 0),
            HistoryMessageCount: history.Count,
            HistoryEstimatedTokens: SingleAgentChatHelpers.EstimateHistoryTokens(history))
        { AgentId = agentId };
    }

    public static long SaturatingAdd(long total, long add)
        => add > 0 && total > long.MaxValue - add ? long.MaxValue : total + add;

    /// <summary>Telemetry only: a failing sink is logged, never thrown.</summary>
    public static async ValueTask EmitBestEffortAsync(
        CodeAgentUsageEvent usage,
        Func<CodeAgentRuntimeEvent, CancellationToken, ValueTask>? sink,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        if (sink is null)
            return;
        try
        {
            await sink(usage, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation is not caught here and still propagates.
            logger.LogDebug(exception, "Auxiliary usage event was not delivered.");
        }
    }
}
