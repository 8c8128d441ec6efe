namespace Dramenex.CodeAgent.Runtime.Compaction;

/// <summary>
/// Runs a list of compaction strategies sequentially (each re-annotates before/after so subsequent strategies act on
/// the projection), short-circuiting once the included token count fits <see cref="TokenBudget"/>. Mirrors MAF's
/// TokenBudgetComposedStrategy with the same conservative fallback: non-system groups first, then system groups.
///
/// The strategy composes against an <see cref="ITokenizer"/> abstraction —
/// the LLM client supplies one matched to the provider (TiktokenTokenizer for OpenAI-compatible, a
/// character-estimate fallback for Claude). The mitigation for the cross-provider divergence is the existing
/// per-iteration <c>EnforceContextBudgetAsync</c> reactive 400-overflow compaction in the loop body — when the
/// caller's tokenizer is off, the response still recovers via that path.
/// </summary>
public sealed class TokenBudgetComposedStrategy : ICompactionStrategy
{
    public TokenBudgetComposedStrategy(
        int tokenBudget,
        ITokenizer tokenizer,
        IReadOnlyList<ICompactionStrategy> strategies,
        bool earlyStop = true)
    {
        TokenBudget = tokenBudget;
        Tokenizer = tokenizer ?? throw new ArgumentNullException(nameof(tokenizer));
        Strategies = strategies ?? throw new ArgumentNullException(nameof(strategies));
        EarlyStop = earlyStop;
    }

    public int TokenBudget { get; }
    public ITokenizer Tokenizer { get; }
    public IReadOnlyList<ICompactionStrategy> Strategies { get; }
    public bool EarlyStop { get; }

    public async ValueTask<bool> ApplyAsync(List<Microsoft.Extensions.AI.ChatMessage> messages, MessageAnnotationStore store, CancellationToken cancellationToken)
    {
        // Strategies and the token count read group and count annotations from the store, so those
        // annotations must be current before anything is measured.
        MessageGrouping.AnnotateMessageGroups(messages, store);
        MessageGrouping.AnnotateTokenCounts(messages, store, Tokenizer);

        // If the messages are already within budget, no strategy runs and nothing changes.
        if (MessageGrouping.IncludedTokenCount(messages, store) <= TokenBudget) return false;

        bool changed = false;

        foreach (var strategy in Strategies)
        {
            // Cancellation is checked only between strategies.
            cancellationToken.ThrowIfCancellationRequested();
            changed |= await strategy.ApplyAsync(messages, store, cancellationToken).ConfigureAwait(false);

            // Recompute so subsequent strategies (and the final fallback check) use fresh token counts.
            MessageGrouping.AnnotateMessageGroups(messages, store);
            MessageGrouping.AnnotateTokenCounts(messages, store, Tokenizer);

            // With EarlyStop off, every strategy runs even after the budget is met.
            if (EarlyStop && MessageGrouping.IncludedTokenCount(messages, store) <= TokenBudget) return changed;
        }

        // This check also covers an empty Strategies list.
        if (MessageGrouping.IncludedTokenCount(messages, store) <= TokenBudget) return changed;

        // Conservative fallback: exclude non-system groups, oldest first, until the budget fits.
        var orderedFallbackGroupIds = MessageGrouping.OrderedGroupIdsFromAnnotations(messages, store);
        var fallbackGroupsById = MessageGrouping.GroupMessagesById(messages, store);
        var fallbackKindsById = MessageGrouping.GroupKindMap(messages, store);

        // Whole groups are excluded in annotation order, oldest first, and the budget is checked
        // after each one.
        foreach (var groupId in orderedFallbackGroupIds)
        {
            if (fallbackKindsById.TryGetValue(groupId, out var kind) && kind == GroupKind.System) continue;
            if (!fallbackGroupsById.TryGetValue(groupId, out var group)) continue;

            foreach (var message in group)
                changed |= MessageGrouping.SetExcluded(store, message, excluded: true, reason: "token_budget_fallback");

            if (MessageGrouping.IncludedTokenCount(messages, store) <= TokenBudget) break;
        }

        if (MessageGrouping.IncludedTokenCount(messages, store) <= TokenBudget) return changed;

        // Last resort: exclude system groups too until the budget fits.
        foreach (var groupId in orderedFallbackGroupIds)
        {
            // Groups with no known kind are skipped here because the first pass already excluded
            // them.
            if (!fallbackKindsById.TryGetValue(groupId, out var kind) || kind != GroupKind.System) continue;
            if (!fallbackGroupsById.TryGetValue(groupId, out var group)) continue;

            foreach (var message in group)
                changed |= MessageGrouping.SetExcluded(store, message, excluded: true, reason: "token_budget_fallback_strict");

            if (MessageGrouping.IncludedTokenCount(messages, store) <= TokenBudget) break;
        }

        return changed;
    }
}
