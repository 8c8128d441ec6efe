/*
 * Splits a chat history into groups that compaction must keep or drop as a unit, and records each
 * message's group in a MessageAnnotationStore. GroupMessages does the plain split.
 * AnnotateMessageGroups reuses existing annotations and regroups only from the first gap, stepping
 * back to a group boundary, and it can fill token counts by serializing messages. The query
 * helpers read groups, kinds and start positions back from the store, ExcludeGroupIds marks whole
 * groups excluded, and the Included helpers give the remaining history or its size.
 */
using Microsoft.Extensions.AI;

namespace Dramenex.CodeAgent.Runtime.Compaction;

/// <summary>
/// One atomic group of messages in the conversation. A group keeps coupled messages
/// (an assistant tool call with all of its tool results) together so that compaction never
/// separates them.
/// </summary>
public sealed record MessageSpan(string GroupId, GroupKind Kind, int StartIndex, int EndIndex, bool HasReasoning);

public static class MessageGrouping
{
    /// <summary>
    /// Groups a flat message list into atomic spans:
    ///   - a system prompt is its own span;
    ///   - an assistant message with function calls owns the contiguous tool-result messages that follow it;
    ///   - a user or assistant message is its own span.
    /// </summary>
    public static IReadOnlyList<MessageSpan> GroupMessages(IReadOnlyList<ChatMessage> messages, MessageAnnotationStore store)
    {
        // Ids are assigned by position in the given list. When AnnotateMessageGroups passes a
        // suffix, its messages already carry ids from the full list, so suffix positions are never
        // used as ids.
        EnsureMessageIds(messages, store);

        var spans = new List<MessageSpan>();
        var index = 0;
        var groupIndex = 0;

        // Each pass consumes one span and moves index past it, so the spans tile the list with no
        // gaps or overlaps.
        while (index < messages.Count)
        {
            var message = messages[index];
            switch (message.Role)
            {
                // ChatRole values are compared with == inside guards because they are not
                // constants that a pattern can match.
                case var role when role == ChatRole.System:
                    spans.Add(new MessageSpan(GroupIdFor(message, groupIndex, store), GroupKind.System, index, index, false));
                    index++;
                    groupIndex++;
                    break;

                case var role when role == ChatRole.User:
                    spans.Add(new MessageSpan(GroupIdFor(message, groupIndex, store), GroupKind.User, index, index, false));
                    index++;
                    groupIndex++;
                    break;

                case var role when role == ChatRole.Assistant:
                    // Example: [system, user, assistant with a call, tool, tool, assistant] yields
                    // spans System 0..0, User 1..1, ToolCall 2..4 and AssistantText 5..5. Every
                    // span here has HasReasoning false.
                    if (IsToolCallAssistant(message))
                    {
                        var toolEnd = index + 1;

                        // Only tool messages directly after the call are claimed; any other role
                        // ends the group.
                        while (toolEnd < messages.Count && messages[toolEnd].Role == ChatRole.Tool)
                            toolEnd++;

                        // EndIndex is the last tool result; if no tool result follows, it equals
                        // index.
                        spans.Add(new MessageSpan(GroupIdFor(message, groupIndex, store), GroupKind.ToolCall, index, toolEnd - 1, false));
                        index = toolEnd;
                        groupIndex++;
                    }
                    else
                    {
                        spans.Add(new MessageSpan(GroupIdFor(message, groupIndex, store), GroupKind.AssistantText, index, index, false));
                        index++;
                        groupIndex++;
                    }
                    break;

                // Tool messages with no preceding call assistant, such as at the start of a
                // suffix, are still grouped together as one ToolCall span headed by the first of
                // them.
                case var role when role == ChatRole.Tool:
                    var orphanToolEnd = index + 1;

                    while (orphanToolEnd < messages.Count && messages[orphanToolEnd].Role == ChatRole.Tool)
                        orphanToolEnd++;

                    spans.Add(new MessageSpan(GroupIdFor(message, groupIndex, store), GroupKind.ToolCall, index, orphanToolEnd - 1, false));
                    index = orphanToolEnd;
                    groupIndex++;
                    break;

                // Any other role is treated as plain assistant text.
                default:
                    spans.Add(new MessageSpan(GroupIdFor(message, groupIndex, store), GroupKind.AssistantText, index, index, false));
                    index++;
                    groupIndex++;
                    break;
            }
        }

        return spans;
    }

    /// <summary>
    /// Annotates every message with group-id/index/kind/has-reasoning metadata plus a serialized-size
    /// token count, incrementally: messages before <paramref name="fromIndex"/> keep their
    /// annotations. When the annotation store already covers the whole list, nothing is re-annotated.
    /// </summary>
    public static IReadOnlyList<string> AnnotateMessageGroups(IReadOnlyList<ChatMessage> messages, MessageAnnotationStore store, int? fromIndex = null,
        bool forceReannotate = false, ITokenizer? tokenizer = null)
    {
        if (messages.Count == 0)
            return [];

        // Ids are fixed here on the full list, so they reflect absolute positions before any
        // suffix is grouped.
        for (var i = 0; i < messages.Count; i++)
            store.EnsureMessageId(messages[i], i);

        int start;
        if (forceReannotate)
        {
            start = 0;
        }
        else if (fromIndex is { } fromIdx)
        {
            // An out-of-range fromIndex is clamped: with 10 messages, 50 becomes 9 and -3 becomes
            // 0.
            start = Math.Max(0, Math.Min(fromIdx, messages.Count - 1));
        }
        else
        {
            // Token gaps are looked for only when a tokenizer is given.
            var (firstMissingGroup, firstMissingTokens) = FirstAnnotationGaps(messages, store, includeTokens: tokenizer is not null);

            // When nothing is missing, the existing grouping is returned without regrouping.
            if (firstMissingGroup is null && firstMissingTokens is null)
                return OrderedGroupIdsFromAnnotations(messages, store);

            // Starts at the earlier of the two gaps; an absent gap counts as int.MaxValue.
            start = Math.Min(firstMissingGroup ?? int.MaxValue, firstMissingTokens ?? int.MaxValue);
        }

        // Stepping back keeps a group from being split. If a call assistant at 5 was grouped alone
        // and a tool result is appended at 6, start moves to 5 so both form one ToolCall group.
        start = ReannotationStart(messages, store, start);

        var nextGroupIndex = 0;

        // Group numbering continues from the group just before start; if that message has no
        // annotation, numbering restarts at 0.
        if (start > 0)
        {
            var prev = store.Get(messages[start - 1]);
            if (prev is not null)
                nextGroupIndex = prev.Index + 1;
        }

        var suffix = new List<ChatMessage>(messages.Count - start);

        for (var i = start; i < messages.Count; i++)
            suffix.Add(messages[i]);

        // Span indices are relative to suffix and are shifted by start below.
        var spans = GroupMessages(suffix, store);

        for (var si = 0; si < spans.Count; si++)
        {
            var span = spans[si];

            for (var i = span.StartIndex; i <= span.EndIndex; i++)
            {
                var realIndex = start + i;
                var message = messages[realIndex];
                var existing = store.Get(message);
                // Regrouping keeps token counts, exclusion and summary links, so re-annotating
                // never undoes compaction decisions. forceReannotate regroups every message but
                // does not recount tokens.
                var tokenCount = existing?.TokenCount;

                store.Set(message, new MessageGroupAnnotation
                {
                    GroupId = span.GroupId,
                    Kind = span.Kind,
                    Index = nextGroupIndex + si,
                    HasReasoning = span.HasReasoning,
                    TokenCount = tokenCount,
                    Excluded = existing?.Excluded ?? false,
                    ExcludeReason = existing?.ExcludeReason,
                    SummaryOfMessageIds = existing?.SummaryOfMessageIds,
                    SummaryOfGroupIds = existing?.SummaryOfGroupIds,
                    SummarizedBySummaryId = existing?.SummarizedBySummaryId,
                });

                // Counts are computed only for messages without one, from the serialized form
                // including the message id.
                if (tokenizer is not null && store.Get(message)!.TokenCount is null)
                {
                    var messageId = store.GetMessageId(message);
                    var json = MessageSerializer.Serialize(message, messageId);
                    store.Get(message)!.TokenCount = tokenizer.CountTokens(json);
                }
            }
        }

        return OrderedGroupIdsFromAnnotations(messages, store);
    }

    /// <summary>
    /// Fills in missing message token counts: when forceRetokenize is false and no fromIndex is given,
    /// tokenization resumes at the first untokenized message, so already-tokenized messages keep their counts.
    /// </summary>
    public static void AnnotateTokenCounts(IReadOnlyList<ChatMessage> messages, MessageAnnotationStore store, ITokenizer tokenizer,
        int? fromIndex = null, bool forceRetokenize = false)
    {
        if (messages.Count == 0)
            return;

        // Grouping is brought up to date first, without a tokenizer, so there is an annotation to
        // write each count into.
        AnnotateMessageGroups(messages, store, fromIndex, tokenizer: null);

        int start;
        if (forceRetokenize)
        {
            start = 0;
        }
        else if (fromIndex is { } fromIdx)
        {
            start = Math.Max(0, Math.Min(fromIdx, messages.Count - 1));
        }
        else
        {
            // If every message is already counted, there is nothing to do.
            var firstUntokenized = FirstUntokenizedIndex(messages, store);
            if (firstUntokenized is null)
                return;

            start = firstUntokenized.Value;
        }

        // From start onward, every message is recounted, including those that already had a count.
        for (var i = start; i < messages.Count; i++)
        {
            var message = messages[i];
            var annotation = store.Get(message);
            if (annotation is null)
                continue;

            var messageId = store.GetMessageId(message);
            var json = MessageSerializer.Serialize(message, messageId);
            annotation.TokenCount = tokenizer.CountTokens(json);
        }
    }

    public static int IncludedTokenCount(IReadOnlyList<ChatMessage> messages, MessageAnnotationStore store)
    {
        var total = 0;

        foreach (var message in messages)
        {
            var annotation = store.Get(message);
            // Excluded and unannotated messages are skipped; an annotated message with no count
            // adds 0.
            if (annotation is null || annotation.Excluded)
                continue;

            if (annotation.TokenCount is { } tokenCount)
                total += tokenCount;
        }

        return total;
    }

    public static int IncludedMessageCount(IReadOnlyList<ChatMessage> messages, MessageAnnotationStore store)
    {
        // Applies the same rule as IncludedTokenCount: a message counts only if it is annotated
        // and not excluded.
        var count = 0;

        foreach (var message in messages)
        {
            var annotation = store.Get(message);
            if (annotation is null || annotation.Excluded)
                continue;

            count++;
        }

        return count;
    }

    public static List<ChatMessage> IncludedMessages(IReadOnlyList<ChatMessage> messages, MessageAnnotationStore store)
    {
        var selected = new List<ChatMessage>(messages.Count);

        foreach (var message in messages)
        {
            var annotation = store.Get(message);
            // Unlike IncludedMessageCount, an unannotated message is kept here, so only explicitly
            // excluded messages are dropped.
            if (annotation is null || !annotation.Excluded)
                selected.Add(message);
        }

        return selected;
    }

    public static IReadOnlyList<string> OrderedGroupIdsFromAnnotations(IReadOnlyList<ChatMessage> messages, MessageAnnotationStore store)
    {
        var orderedIds = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var message in messages)
        {
            var annotation = store.Get(message);
            // Ids appear in order of first appearance; HashSet.Add returns false for later members
            // of a group already listed.
            if (annotation is null || !seen.Add(annotation.GroupId))
                continue;

            orderedIds.Add(annotation.GroupId);
        }

        return orderedIds;
    }

    public static IReadOnlyDictionary<string, List<ChatMessage>> GroupMessagesById(IReadOnlyList<ChatMessage> messages, MessageAnnotationStore store)
    {
        // Messages keep list order within each group; unannotated messages appear in no group.
        var map = new Dictionary<string, List<ChatMessage>>(StringComparer.Ordinal);

        foreach (var message in messages)
        {
            var annotation = store.Get(message);
            if (annotation is null)
                continue;

            if (!map.TryGetValue(annotation.GroupId, out var list))
            {
                list = [];
                map[annotation.GroupId] = list;
            }

            list.Add(message);
        }

        return map;
    }

    public static IReadOnlyDictionary<string, GroupKind> GroupKindMap(IReadOnlyList<ChatMessage> messages, MessageAnnotationStore store)
    {
        var map = new Dictionary<string, GroupKind>(StringComparer.Ordinal);

        foreach (var message in messages)
        {
            var annotation = store.Get(message);
            // The kind is taken from the first message seen for each group.
            if (annotation is null || map.ContainsKey(annotation.GroupId))
                continue;

            map[annotation.GroupId] = annotation.Kind;
        }

        return map;
    }

    public static IReadOnlyDictionary<string, int> GroupStartIndices(IReadOnlyList<ChatMessage> messages, MessageAnnotationStore store)
    {
        var map = new Dictionary<string, int>(StringComparer.Ordinal);

        for (var i = 0; i < messages.Count; i++)
        {
            var annotation = store.Get(messages[i]);
            if (annotation is null || map.ContainsKey(annotation.GroupId))
                continue;

            // Records the position of the group's first message.
            map[annotation.GroupId] = i;
        }

        return map;
    }

    public static IReadOnlyList<string> IncludedGroupIds(IReadOnlyList<ChatMessage> messages, MessageAnnotationStore store,
        IReadOnlyList<string> orderedGroupIds)
    {
        var byGroup = GroupMessagesById(messages, store);
        var included = new List<string>();

        foreach (var groupId in orderedGroupIds)
        {
            // A group counts as included while any of its messages is annotated and not excluded.
            // Ids absent from messages are dropped, and the output follows the order of
            // orderedGroupIds.
            if (byGroup.TryGetValue(groupId, out var groupMessages)
                && groupMessages.Any(m => store.Get(m) is { Excluded: false }))
            {
                included.Add(groupId);
            }
        }

        return included;
    }

    public static bool SetExcluded(MessageAnnotationStore store, ChatMessage message, bool excluded, string? reason)
    {
        var annotation = store.Get(message);
        if (annotation is null)
            return false;

        // Returns true only when the flag actually changes. A non-null reason is written even when
        // the flag stays the same, and an unannotated message returns false.
        var previous = annotation.Excluded;

        if (previous != excluded)
            annotation.Excluded = excluded;

        if (reason is not null)
            annotation.ExcludeReason = reason;

        return previous != excluded;
    }

    public static bool ExcludeGroupIds(IReadOnlyList<ChatMessage> messages, MessageAnnotationStore store, IReadOnlyCollection<string> groupIds, string reason)
    {
        var changed = false;

        foreach (var message in messages)
        {
            var annotation = store.Get(message);
            if (annotation is null || !groupIds.Contains(annotation.GroupId))
                continue;

            // Every member of a listed group is excluded; the result is true if any flag changed.
            changed |= SetExcluded(store, message, excluded: true, reason: reason);
        }

        return changed;
    }

    private static bool IsToolCallAssistant(ChatMessage message) =>
        message.Role == ChatRole.Assistant && message.Contents.OfType<FunctionCallContent>().Any();

    private static void EnsureMessageIds(IReadOnlyList<ChatMessage> messages, MessageAnnotationStore store)
    {
        for (var i = 0; i < messages.Count; i++)
            store.EnsureMessageId(messages[i], i);
    }

    private static string GroupIdFor(ChatMessage message, int groupIndex, MessageAnnotationStore store)
    {
        return "group_" + (store.GetMessageId(message) ?? $"index_{groupIndex}");
    }

    private static (int? MissingGroup, int? MissingTokens) FirstAnnotationGaps(IReadOnlyList<ChatMessage> messages, MessageAnnotationStore store,
        bool includeTokens)
    {
        int? missingGroup = null;
        int? missingTokens = null;

        for (var i = 0; i < messages.Count; i++)
        {
            var annotation = store.Get(messages[i]);

            var needGroup = missingGroup is null && annotation is null;
            // A missing annotation also counts as missing tokens. The loop stops at the first
            // index with either gap, so when both values are set they are equal.
            var needTokens = includeTokens && missingTokens is null && (annotation is null || annotation.TokenCount is null);

            if (needGroup)
                missingGroup = i;

            if (needTokens)
                missingTokens = i;

            if (needGroup || needTokens)
                break;
        }

        return (missingGroup, missingTokens);
    }

    private static int? FirstUntokenizedIndex(IReadOnlyList<ChatMessage> messages, MessageAnnotationStore store)
    {
        for (var i = 0; i < messages.Count; i++)
        {
            var annotation = store.Get(messages[i]);
            // Returns the first message that lacks either an annotation or a count.
            if (annotation is not null && annotation.TokenCount is not null)
                continue;

            return i;
        }

        return null;
    }

    /// <summary>
    /// Returns the first message index that must be re-annotated so that no group is split by the
    /// given boundary: steps back to the first message of the group just before it.
    /// </summary>
    private static int ReannotationStart(IReadOnlyList<ChatMessage> messages, MessageAnnotationStore store, int index)
    {
        // Example: with groups A=[0] and B=[1..3] and index 4, i starts at 3 in B and walks back
        // to 1, the start of B; an index of 0 or less gives 0.
        if (index <= 0)
            return 0;

        var i = index - 1;
        var lastAnnotation = store.Get(messages[i]);
        // If the message just before the boundary is unannotated, it becomes the start.
        if (lastAnnotation is null)
            return i;

        var lastGroupId = lastAnnotation.GroupId;

        while (i > 0)
        {
            var currAnnotation = store.Get(messages[i - 1]);

            // The walk stops at the first earlier message that belongs to another group or has no
            // annotation.
            if (currAnnotation is null || currAnnotation.GroupId != lastGroupId)
                break;

            i--;
        }

        return i;
    }
}
