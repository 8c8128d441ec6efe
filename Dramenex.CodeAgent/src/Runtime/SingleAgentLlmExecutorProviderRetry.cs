/*
 * Trims a request's messages to the active model's budget, writes the result back into the
 * caller's list, and folds it into the last committed state through the reducer. A detail event
 * and a log line follow only when fitting changed the messages.
 */
using Dramenex.Wire.Messages;
using Microsoft.Agents.AI.Workflows;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Dramenex.CodeAgent.Runtime;

public sealed partial class SingleAgentLlmExecutor
{
    private async ValueTask FitRequestToProviderBudgetAsync(
        List<ChatMessage> messages,
        IReadOnlyList<ChatMessage>? optionalProtectedMessages,
        ChatOptions chatOptions,
        CodeAgentTurn turn,
        string? turnStartUserMessageFingerprint,
        IWorkflowContext context,
        CancellationToken cancellationToken)
    {
        var toolCount = chatOptions.Tools?.Count ?? 0;
        // The budget callback ignores its first argument and asks for the budget of options
        // limited to the first toolCount tools; the full catalog size is passed separately.
        var fit = await RequestBudgetFitter.FitAsync(
            messages, optionalProtectedMessages, toolCount,
            (_, toolCount) => ResolveRequestBudgetAsync(
                chatOptions.ModelId!, BuildChatOptionsWithFirstTools(chatOptions, toolCount), cancellationToken),
            toolCatalogSize: chatOptions.Tools?.Count,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        _lastRequestBudget = fit.Budget;
        // The caller's list is refilled in place, so the list passed in as messages holds the
        // fitted result.
        messages.Clear();
        messages.AddRange(fit.Messages);

        // The latest message matching the turn-start fingerprint becomes the reducer's protected
        // start id.
        var protectedStartId = SingleAgentChatHelpers.LatestTextMessageIdWithFingerprint(
            messages, turnStartUserMessageFingerprint);
        var (updatedState, _) = SingleAgentChatReducer.AppendAndCompact(
            _lastCommittedState,
            messages,
            maxResponsePropertyBytes: _options.MaxToolCallArgumentBytes,
            toolResultCompactionLimit: _options.ToolResultCompactionLimit,
            protectedStartMessageId: protectedStartId,
            adaptationReason: fit.Changed ? "unknown_budget" : null);
        // _lastCommittedState is replaced only when the reducer returned a new instance.
        if (!ReferenceEquals(updatedState, _lastCommittedState))
        {
            _lastCommittedState = updatedState;
        }

        // An unchanged fit still updates state above but emits no event.
        if (!fit.Changed) return;

        await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(CodeAgentServiceEvent.Detail(
            "Reduced older tool output to match this model's context window.",
            "context.budget_fit",
            "Context budget fit")), cancellationToken).ConfigureAwait(false);
        _logger?.LogInformation(
            "codeAgent budget-fitted history: messages={Messages} tools={Tools} estTokens={EstTokens} model={Model}.",
            messages.Count,
            toolCount,
            SingleAgentChatHelpers.EstimateHistoryTokens(messages),
            chatOptions.ModelId);
    }
}
