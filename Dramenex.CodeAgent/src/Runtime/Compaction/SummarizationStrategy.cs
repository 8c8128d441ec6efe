using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dramenex.CodeAgent.Runtime.Compaction;

/// <summary>
/// Collapses an older span into a single assistant summary message — production port of MAF's
/// <c>SummarizationCompactionStrategy</c>. Older included groups (minus system + optionally the first) are handed
/// to the injected <see cref="SummarizationCallback"/>. The result is inserted as a plain assistant message that
/// *replaces* the originals via the typed annotations (ADR-0006 §14 — no hidden Microsoft flags). The summarised
/// messages are excluded with reason "summarized", ready for the summary's <c>SummaryOfMessageIds/GroupIds</c>.
/// </summary>
/// <remarks>
/// Why a callback: Dramenex owns the LLM client (<see cref="ICodeAgentLlmClient"/>) — the strategy stays free of an
/// <see cref="Microsoft.Extensions.AI"/> chat-client and we keep one model, one client, one pipeline. The default
/// prompt asks the model to preserve facts, decisions, warnings, and user preferences (so the summary doesn't drift).
/// </remarks>
public sealed class SummarizationStrategy : ICompactionStrategy
{
    private readonly ILogger<SummarizationStrategy> _logger;

    public const string DefaultPrompt =
        """
        **Summarize the conversation so an assistant can seamlessly continue it.
        Be thorough but concise — up to ~12 sentences, or a short structured list.**

        Always capture:
        - The user's original goal/request and any restated or refined objectives
        - Key decisions, constraints, and preferences the user expressed
        - Files, components, commands, or systems touched and what changed
        - The current state: what is done, what is in progress, what is verified
        - Open questions, blockers, and the next intended step
        - Any details included in an earlier summary (carry them forward)

        Never:
        - Offer critique, correction, interpretation, or speculation
        - Highlight errors, misunderstandings, or judgments of accuracy
        - Comment on events or ideas not present in the conversation
        - Omit details included in an earlier summary
        """;

    public SummarizationStrategy(
        SummarizationCallback summarize,
        int targetCount = 4,
        int? threshold = 2,
        string? prompt = null,
        ILogger<SummarizationStrategy>? logger = null,
        bool preserveFirst = true)
    {
        if (targetCount <= 0) throw new ArgumentOutOfRangeException(nameof(targetCount), targetCount, "must be greater than 0.");
        // A null threshold is treated as 0, and targetCount must be at least 1.
        if (threshold is < 0) throw new ArgumentOutOfRangeException(nameof(threshold), threshold, "must be greater than or equal to 0 when provided.");

        Summarize = summarize ?? throw new ArgumentNullException(nameof(summarize));
        TargetCount = targetCount;
        Threshold = threshold ?? 0;
        Prompt = prompt ?? DefaultPrompt;
        PreserveFirst = preserveFirst;
        _logger = logger ?? NullLogger<SummarizationStrategy>.Instance;
    }

    public SummarizationCallback Summarize { get; }
    public int TargetCount { get; }
    public int Threshold { get; }
    public string Prompt { get; }
    public bool PreserveFirst { get; }

    public async ValueTask<bool> ApplyAsync(
        List<Microsoft.Extensions.AI.ChatMessage> messages,
        MessageAnnotationStore store,
        CancellationToken cancellationToken)
    {
        var orderedIds = MessageGrouping.OrderedGroupIdsFromAnnotations(messages, store);
        var groupsById = MessageGrouping.GroupMessagesById(messages, store);
        var kindsById = MessageGrouping.GroupKindMap(messages, store);
        var startsById = MessageGrouping.GroupStartIndices(messages, store);

        // Walk the included *conversation* groups (skip system groups — never summarised).
        var included = new List<(string GroupId, List<Microsoft.Extensions.AI.ChatMessage> Messages)>();
        int includedMsgCount = 0;
        foreach (var groupId in MessageGrouping.IncludedGroupIds(messages, store, orderedIds))
        {
            if (!kindsById.TryGetValue(groupId, out var kind) || kind == GroupKind.System) continue;
            if (!groupsById.TryGetValue(groupId, out var grp)) continue;
            // Only messages with an annotation that is not excluded count. A group whose messages
            // are all excluded is skipped.
            var msgsInIncluded = grp.Where(m => { var a = store.Get(m); return a is not null && !a.Excluded; }).ToList();
            if (msgsInIncluded.Count == 0) continue;
            included.Add((groupId, msgsInIncluded));
            includedMsgCount += msgsInIncluded.Count;
        }

        // Threshold adds slack above TargetCount. With the defaults of 4 and 2, nothing is
        // summarised until there are 7 included messages.
        if (includedMsgCount <= TargetCount + Threshold) return false;

        // Preserve the trailing TargetCount *messages* uncompacted; summarise everything older (minus optionally
        // the first group). The window walks from the newest group backwards until ≥ TargetCount messages are kept.
        var keep = new List<string>();
        int keptMessages = 0;
        for (int i = included.Count - 1; i >= 0; i--)
        {
            // Groups are kept whole, so the kept count can pass TargetCount. Newest groups of 3
            // and 2 messages keep 5 when TargetCount is 4.
            if (keptMessages >= TargetCount && keep.Count > 0) break;
            keep.Add(included[i].GroupId);
            keptMessages += included[i].Messages.Count;
        }

        var preserveSet = new HashSet<string>(keep, StringComparer.Ordinal);
        // The first group may already be in the kept window, and the set absorbs the duplicate.
        if (PreserveFirst && included.Count > 0) preserveSet.Add(included[0].GroupId);

        var toSummarize = new List<Microsoft.Extensions.AI.ChatMessage>();
        var groupsToSummarize = new List<string>();
        foreach (var (gid, msgs) in included)
        {
            if (preserveSet.Contains(gid)) continue;
            groupsToSummarize.Add(gid);
            toSummarize.AddRange(msgs);
        }

        // This happens when the kept window plus the preserved first group cover every included
        // group.
        if (toSummarize.Count == 0) return false;

        string summary;
        try
        {
            // A null result is treated like empty text.
            summary = (await Summarize(toSummarize, Prompt, cancellationToken).ConfigureAwait(false))?.Trim() ?? string.Empty;
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, is logged and reported as no change, and the
            // messages are left untouched.
            _logger.LogWarning(ex, "Skipping summarisation compaction: summary generation failed.");
            return false;
        }

        if (string.IsNullOrEmpty(summary))
        {
            _logger.LogWarning("Skipping summarisation compaction: summariser returned no text.");
            return false;
        }

        // This uses the count from before the summary is inserted.
        var summaryId = $"summary_{messages.Count}";
        // Messages with no stored id are left out of SummaryOfMessageIds.
        var summaryOfMessageIds = toSummarize
            .Select(m => store.GetMessageId(m))
            .Where(id => !string.IsNullOrEmpty(id))
            .Select(id => id!)
            .ToList();

        // Link the originals to the summary and exclude them.
        foreach (var message in toSummarize)
        {
            // Originals stay in the list and only their annotations change, so they leave the
            // projection but remain in the conversation.
            var ann = store.Get(message);
            if (ann is not null) ann.SummarizedBySummaryId = summaryId;
            MessageGrouping.SetExcluded(store, message, excluded: true, reason: "summarized");
        }

        // Insert the summary where the first summarised group began — splice into `messages` *before* recomputing.
        var firstIndex = groupsToSummarize
            .Where(g => startsById.ContainsKey(g))
            .Select(g => startsById[g])
            .DefaultIfEmpty(0)
            .Min();

        var summaryMessage = new Microsoft.Extensions.AI.ChatMessage(Microsoft.Extensions.AI.ChatRole.Assistant, summary);
        // startsById holds positions from before the insert, so the lowest start puts the summary
        // just ahead of the earliest summarised message. If no start is known, it goes to index 0.
        messages.Insert(firstIndex, summaryMessage);
        store.EnsureMessageId(summaryMessage, firstIndex);
        // The summary gets its own group id and a non-system kind, so later passes group it apart
        // from the originals.
        store.Set(summaryMessage, new MessageGroupAnnotation
        {
            GroupId = $"group_{summaryId}",
            Kind = GroupKind.AssistantText,
            Index = -1,
            HasReasoning = false,
            SummaryOfMessageIds = summaryOfMessageIds,
            SummaryOfGroupIds = groupsToSummarize,
        });

        // Groups/projection/kinds are now stale — recompute from the insertion point.
        MessageGrouping.AnnotateMessageGroups(messages, store, firstIndex);
        return true;
    }
}
