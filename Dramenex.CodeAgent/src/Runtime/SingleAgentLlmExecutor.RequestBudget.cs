/*
 * Shrinks an outgoing chat request until the provider's measured token budget accepts it, and
 * records token usage from auxiliary model calls. FitRequestToProviderBudgetAsync first measures
 * the full request. If that does not fit, it trims tools to a protected minimum, drops optional
 * context messages, drops the oldest removable history groups, and then adds tools back by binary
 * search, checking each step with a probe against the budget provider. The caller's modelInput
 * list and chatOptions.Tools are rewritten in place only after the probes settle, and a detail
 * event and a log line are emitted when anything was cut. EmitAuxiliaryUsageAsync adds an
 * auxiliary response's tokens to the per-turn total in _turnAuxiliaryTokenTotal and emits a usage
 * event.
 */
using Microsoft.Agents.AI.Workflows;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;

namespace Dramenex.CodeAgent.Runtime;

public sealed partial class SingleAgentLlmExecutor : StatefulExecutor<SingleAgentChatState>
{
    /// <summary>
    /// Mutates modelInput and chatOptions.Tools in place. optionalContextMessages are matched by
    /// reference, so they must be the same instances that appear in modelInput.
    /// turnStartUserMessageFingerprint is passed to BuildRemovableRequestHistoryGroups to decide
    /// which history may be cut. A null result from any probe before the final one makes the method
    /// return, leaving whatever has been written so far.
    /// </summary>
    private async ValueTask FitRequestToProviderBudgetAsync(
        IWorkflowContext context,
        List<ChatMessage> modelInput,
        IReadOnlyList<ChatMessage> optionalContextMessages,
        ChatMessage turn,
        string? turnStartUserMessageFingerprint,
        ChatOptions chatOptions,
        CancellationToken cancellationToken)
    {
        // Budget fitting only happens when the chat client exposes an IChatRequestBudgetProvider
        // that can measure these options; otherwise the request is sent unchanged.
        if (_chatClient.GetService(typeof(IChatRequestBudgetProvider)) is not IChatRequestBudgetProvider budgetProvider ||
            !await budgetProvider.CanMeasureRequestAsync(chatOptions, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        // Works on a copy, so chatOptions.Tools stays untouched until a fit is chosen.
        List<AITool> candidateTools = chatOptions.Tools?.ToList() ?? [];
        // A required tool that the options do not already list is looked up in the session's tool
        // provider and added, so the forced call stays possible.
        string? requiredToolName = (chatOptions.ToolMode as RequiredChatToolMode)?.RequiredFunctionName;
        if (!string.IsNullOrWhiteSpace(requiredToolName) &&
            !candidateTools.Any(tool => string.Equals(GetDeclaredToolName(tool), requiredToolName, StringComparison.Ordinal)))
        {
            ToolDefinition? requiredDefinition = _toolProvider.GetTools()
                .FirstOrDefault(definition => string.Equals(definition.Name, requiredToolName, StringComparison.Ordinal));
            if (requiredDefinition is null)
            {
                await FailRequestBudgetAsync(
                    context,
                    $"The required tool '{requiredToolName}' is not available in this session.",
                    cancellationToken).ConfigureAwait(false);
            }

            candidateTools.Add(CreateToolDeclaration(requiredDefinition));
        }

        // Protected tools are ordered first and fall inside the minimum tool count. They are the
        // required tool, plus the listed tools found in SelectedWorkToolNames when project
        // intelligence work is selected.
        HashSet<string> protectedToolNames = HasSelectedProjectIntelligenceWork()
            ? candidateTools
                .Select(GetDeclaredToolName)
                .Where(name => name != null && SelectedWorkToolNames.Contains(name))
                .Select(name => name!)
                .ToHashSet(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);
        if (!string.IsNullOrWhiteSpace(requiredToolName))
        {
            protectedToolNames.Add(requiredToolName);
        }

        // OrderBy is stable, so protected tools move to the front while the rest keep the priority
        // from OrderToolsForRequestBudget; every trim later keeps a prefix of this list.
        IReadOnlyList<AITool> orderedTools = OrderToolsForRequestBudget(candidateTools, requiredToolName, turn.Text)
            .OrderBy(tool => protectedToolNames.Contains(GetDeclaredToolName(tool) ?? string.Empty) ? 0 : 1)
            .ToArray();
        // A forced tool call with no tools at all cannot succeed, so it is reported before any
        // measurement.
        if ((chatOptions.ToolMode is RequiredChatToolMode || ChatToolChoice.RequiresToolCall(chatOptions)) &&
            orderedTools.Count == 0)
        {
            await FailRequestBudgetAsync(
                context,
                "This request requires a tool call, but no tools are available for the selected model.",
                cancellationToken).ConfigureAwait(false);
        }

        // requestMessages is a working copy; modelInput is only replaced once fitting is done.
        List<ChatMessage> requestMessages = modelInput.ToList();
        int originalToolCount = candidateTools.Count;
        int selectedToolCount = originalToolCount;
        int removedOptionalContext = 0;
        int removedTurns = 0;
        int budgetProbeCount = 0;

        // Each probe increments budgetProbeCount and measures the messages with the first
        // toolCount ordered tools on a cloned options object, so chatOptions is not touched. Zero
        // tools is sent as null rather than an empty list.
        async ValueTask<ChatRequestBudget?> MeasureAsync(
            IEnumerable<ChatMessage> messages,
            int toolCount,
            bool initialProbe,
            bool finalProbe)
        {
            budgetProbeCount++;
            ChatOptions probeOptions = chatOptions.Clone();
            probeOptions.Tools = toolCount == 0 ? null : orderedTools.Take(toolCount).ToList();
            return await budgetProvider.GetRequestBudgetAsync([.. messages], probeOptions, cancellationToken).ConfigureAwait(false);
        }

        ChatRequestBudget? initialBudget = await MeasureAsync(requestMessages, orderedTools.Count, true, false).ConfigureAwait(false);
        if (initialBudget is null)
        {
            return;
        }

        // When the untrimmed request fits, only the tool list is written back, including any added
        // required tool, and the messages are left as they were.
        if (RequestFits(initialBudget.Value))
        {
            chatOptions.Tools = candidateTools.Count == 0 ? null : candidateTools;
            return;
        }

        // The tool floor is the length of the protected prefix, but at least one tool whenever any
        // exist. For example, [required, a, b] with only the first protected gives 1, and with
        // none protected it still gives 1.
        int minimumToolCount = orderedTools.Count == 0
            ? 0
            : Math.Max(1, orderedTools.TakeWhile(tool => protectedToolNames.Contains(GetDeclaredToolName(tool) ?? string.Empty)).Count());
        ChatRequestBudget? fittedBudget = await MeasureAsync(requestMessages, minimumToolCount, false, false).ConfigureAwait(false);
        if (fittedBudget is null)
        {
            return;
        }

        // Optional context is dropped all at once, and only when the request still overflows at
        // the minimum tool count.
        if (!RequestFits(fittedBudget.Value) && optionalContextMessages.Count > 0)
        {
            HashSet<ChatMessage> optionalMessages = new(optionalContextMessages, ReferenceEqualityComparer.Instance);
            removedOptionalContext = requestMessages.RemoveAll(optionalMessages.Contains);
            fittedBudget = await MeasureAsync(requestMessages, minimumToolCount, false, false).ConfigureAwait(false);
            if (fittedBudget is null)
            {
                return;
            }
        }

        if (!RequestFits(fittedBudget.Value))
        {
            // Groups are removed as a leading count n of the returned list. Removing all of them
            // is measured first, because if even that overflows there is nothing to search.
            var removableGroups = BuildRemovableRequestHistoryGroups(requestMessages, turnStartUserMessageFingerprint);
            if (removableGroups.Count > 0)
            {
                List<ChatMessage> withoutAllGroups = MessagesAfterRemovingGroups(requestMessages, removableGroups, removableGroups.Count);
                ChatRequestBudget? withoutAllBudget = await MeasureAsync(withoutAllGroups, minimumToolCount, false, false).ConfigureAwait(false);
                if (withoutAllBudget is null)
                {
                    return;
                }

                if (RequestFits(withoutAllBudget.Value))
                {
                    // Binary search for the fewest groups to remove. high always fits, since it
                    // starts at the full count already shown to fit, and low only moves past
                    // counts that overflow. With 5 groups where 3 fits and 2 does not: middle 2
                    // fails so low=3, middle 4 fits so high=4, middle 3 fits so high=3, and the
                    // loop ends at 3.
                    int low = 0;
                    int high = removableGroups.Count;
                    ChatRequestBudget bestBudget = withoutAllBudget.Value;
                    while (low < high)
                    {
                        int middle = low + (high - low) / 2;
                        List<ChatMessage> candidateMessages = MessagesAfterRemovingGroups(requestMessages, removableGroups, middle);
                        ChatRequestBudget? candidateBudget = await MeasureAsync(candidateMessages, minimumToolCount, false, false).ConfigureAwait(false);
                        if (candidateBudget is null)
                        {
                            return;
                        }

                        if (RequestFits(candidateBudget.Value))
                        {
                            high = middle;
                            // high only moves to fitting counts, so the last fitting probe is
                            // always the one for the final count, or the all-removed budget when
                            // no probe fit.
                            bestBudget = candidateBudget.Value;
                        }
                        else
                        {
                            low = middle + 1;
                        }
                    }

                    removedTurns = low;
                    requestMessages = MessagesAfterRemovingGroups(requestMessages, removableGroups, low);
                    fittedBudget = bestBudget;
                }
                else
                {
                    // If even removing every group overflows, all of them are removed anyway, so
                    // the message set is as small as it can get before the overflow is reported
                    // below.
                    requestMessages = withoutAllGroups;
                    removedTurns = removableGroups.Count;
                    fittedBudget = withoutAllBudget;
                }
            }
        }

        if (!RequestFits(fittedBudget.Value))
        {
            ChatRequestBudget overBudget = fittedBudget.Value;
            // The input limit is the window minus the output reserve minus the safety margin,
            // clamped at zero; for example, 128,000 − 16,000 − 2,000 leaves 110,000.
            int inputLimit = Math.Max(0, overBudget.ContextWindowTokens - overBudget.MaxOutputTokens - overBudget.SafetyMarginTokens);
            await FailRequestBudgetAsync(
                context,
                $"This request needs {overBudget.InputTokens:N0} input tokens, but the selected model can accept {inputLimit:N0} after its output reserve. Shorten the instructions or choose a model with a larger context window.",
                cancellationToken).ConfigureAwait(false);
        }

        // Tools are grown back toward the full list with the messages now fixed. The minimum count
        // is treated as fitting, so the search finds the largest fitting prefix in [minimum, all].
        int lowToolCount = minimumToolCount;
        int highToolCount = orderedTools.Count;
        while (lowToolCount < highToolCount)
        {
            // The middle rounds up so that setting lowToolCount = middle always makes progress.
            // With minimum 1 and 4 tools: middle 3 fits so low=3, middle 4 fails so high=3, giving
            // 3 tools.
            int middle = lowToolCount + (highToolCount - lowToolCount + 1) / 2;
            ChatRequestBudget? candidateBudget = await MeasureAsync(requestMessages, middle, false, false).ConfigureAwait(false);
            if (candidateBudget is null)
            {
                return;
            }

            if (RequestFits(candidateBudget.Value))
            {
                lowToolCount = middle;
            }
            else
            {
                highToolCount = middle - 1;
            }
        }

        selectedToolCount = lowToolCount;
        // The caller's list is updated in place, so whoever holds modelInput sees the fitted
        // messages.
        modelInput.Clear();
        modelInput.AddRange(requestMessages);
        chatOptions.Tools = selectedToolCount == 0 ? null : orderedTools.Take(selectedToolCount).ToList();
        // Re-measures exactly what will be sent, using the written-back messages and tool prefix.
        ChatRequestBudget? finalBudget = await MeasureAsync(modelInput, selectedToolCount, false, true).ConfigureAwait(false);
        if (finalBudget is null)
        {
            await FailRequestBudgetAsync(
                context,
                "The selected provider could not confirm the final request context budget. Retry with a supported model or shorten the request.",
                cancellationToken).ConfigureAwait(false);
        }

        if (!RequestFits(finalBudget.Value))
        {
            ChatRequestBudget overBudget = finalBudget.Value;
            int inputLimit = Math.Max(0, overBudget.ContextWindowTokens - overBudget.MaxOutputTokens - overBudget.SafetyMarginTokens);
            await FailRequestBudgetAsync(
                context,
                $"The final request needs {overBudget.InputTokens:N0} input tokens, but the selected model can accept {inputLimit:N0} after its output reserve. Shorten the instructions or choose a model with a larger context window.",
                cancellationToken).ConfigureAwait(false);
        }

        ChatRequestBudget confirmedBudget = finalBudget.Value;
        // A detail event and a log line are produced only when tools, optional context or turns
        // were cut. The logged input limit uses the same formula as the failure messages.
        if (selectedToolCount < originalToolCount || removedOptionalContext > 0 || removedTurns > 0)
        {
            List<string> reductions = new(3);
            if (selectedToolCount < originalToolCount)
            {
                reductions.Add($"tools {selectedToolCount}/{originalToolCount}");
            }

            if (removedTurns > 0)
            {
                reductions.Add($"older conversation turns {removedTurns}");
            }

            if (removedOptionalContext > 0)
            {
                reductions.Add($"optional context blocks {removedOptionalContext}");
            }

            string detail = "The selected model has a limited context window; this request was fitted by keeping required instructions and the latest user turn, then reducing " +
                            string.Join(", ", reductions) + ".";
            await context.AddEventAsync(
                new CodeAgentRuntimeEventEnvelope(CodeAgentServiceEvent.Detail(detail, "context.request-budget", "Request fitted to model context")),
                cancellationToken).ConfigureAwait(false);
            _logger.LogInformation(
                "singleAgent request fitted to provider context: inputTokens={InputTokens} inputLimit={InputLimit} tools={Tools}/{OriginalTools} removedTurns={RemovedTurns} optionalContext={OptionalContext} probes={Probes}.",
                confirmedBudget.InputTokens,
                confirmedBudget.ContextWindowTokens - confirmedBudget.MaxOutputTokens - confirmedBudget.SafetyMarginTokens,
                selectedToolCount,
                originalToolCount,
                removedTurns,
                removedOptionalContext,
                budgetProbeCount);
        }
    }

    /// <summary>
    /// Tags the usage with a provider id resolved from the given options, or from a minimal options
    /// object holding only the requested model when none are passed. The history and the scope
    /// "root" go to CreateEvent.
    /// </summary>
    private async ValueTask EmitAuxiliaryUsageAsync(
        ChatResponse response,
        string requestedModel,
        IReadOnlyList<ChatMessage> history,
        ChatOptions? options,
        CancellationToken cancellationToken)
    {
        CodeAgentUsageEvent usage = AuxiliaryUsageAccounting.CreateEvent(response, requestedModel, history, "root") with
        {
            ProviderId = ResolveUsageProviderId(
                requestedModel,
                options ?? new ChatOptions { ModelId = requestedModel })
        };
        // Responses that report no tokens are neither counted nor emitted.
        if (usage.TotalTokens <= 0)
        {
            return;
        }

        // The per-turn total is updated before the event goes out through _emitRuntimeEvent.
        _turnAuxiliaryTokenTotal = AuxiliaryUsageAccounting.SaturatingAdd(
            _turnAuxiliaryTokenTotal,
            usage.TotalTokens);
        await AuxiliaryUsageAccounting
            .EmitBestEffortAsync(usage, _emitRuntimeEvent, _logger, cancellationToken)
            .ConfigureAwait(false);
    }
}
