/*
 * Replaces older tool-call groups with short summaries. Included groups of kind ToolCall are
 * gathered in annotation order, and the last KeepLastToolCallGroups of them are kept. Each earlier
 * group gets one assistant message that lists truncated tool results. The original messages stay
 * in the list but are marked excluded and linked to the summary's id. After each summary is
 * inserted, the group annotations and the lookup maps are rebuilt, because the insert shifts
 * positions. ApplyAsync reports whether anything changed.
 */
using System.Text.Json;
using Microsoft.Extensions.AI;

namespace Dramenex.CodeAgent.Runtime.Compaction;

/// <summary>
/// Summarizes tool calls with results from older turns (keeps the last N tool-call groups).
/// </summary>
public sealed class ToolResultCompactionStrategy : ICompactionStrategy
{
    /// <summary>
    /// Zero is allowed and means every tool-call group is summarized; negative values throw.
    /// </summary>
    public ToolResultCompactionStrategy(int keepLastToolCallGroups = 1)
    {
        if (keepLastToolCallGroups < 0)
            throw new ArgumentOutOfRangeException(nameof(keepLastToolCallGroups), keepLastToolCallGroups, "must be greater than or equal to 0.");

        KeepLastToolCallGroups = keepLastToolCallGroups;
    }

    public int KeepLastToolCallGroups { get; }

    public ValueTask<bool> ApplyAsync(
        List<ChatMessage> messages,
        MessageAnnotationStore store,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<string> orderedGroupIds = MessageGrouping.OrderedGroupIdsFromAnnotations(messages, store);
        IReadOnlyDictionary<string, List<ChatMessage>> groupsById = MessageGrouping.GroupMessagesById(messages, store);
        IReadOnlyDictionary<string, GroupKind> groupKinds = MessageGrouping.GroupKindMap(messages, store);

        List<string> toolGroupIds = [];
        // Filters the included group ids, in the order given by orderedGroupIds, down to ToolCall
        // groups. The tail of this list is what gets kept.
        foreach (string groupId in MessageGrouping.IncludedGroupIds(messages, store, orderedGroupIds))
        {
            if (groupKinds.TryGetValue(groupId, out GroupKind kind) && kind == GroupKind.ToolCall)
            {
                toolGroupIds.Add(groupId);
            }
        }

        // Nothing happens when there are no more tool groups than the number to keep, for example
        // one group with the default of 1.
        if (toolGroupIds.Count <= KeepLastToolCallGroups)
        {
            return new ValueTask<bool>(false);
        }

        HashSet<string> keptGroupIds = new(StringComparer.Ordinal);
        if (KeepLastToolCallGroups > 0)
        {
            // Keeps the tail. With 5 tool groups and KeepLastToolCallGroups 2, indices 3 and 4 are
            // kept and groups 0 to 2 are summarized.
            for (int index = toolGroupIds.Count - KeepLastToolCallGroups; index < toolGroupIds.Count; index++)
            {
                keptGroupIds.Add(toolGroupIds[index]);
            }
        }

        // Start positions are refreshed after every insert, since each summary shifts the messages
        // after it.
        IReadOnlyDictionary<string, int> groupStartIndex = MessageGrouping.GroupStartIndices(messages, store);
        bool modified = false;

        foreach (string groupId in toolGroupIds)
        {
            if (keptGroupIds.Contains(groupId))
                continue;

            if (!groupsById.TryGetValue(groupId, out List<ChatMessage>? groupMessages))
                continue;

            // Maps call ids to function names so each result can be labelled with its tool. A
            // repeated call id keeps the last name seen.
            Dictionary<string, string> callIdToName = new(StringComparer.Ordinal);
            foreach (ChatMessage message in groupMessages)
            {
                foreach (FunctionCallContent functionCall in message.Contents.OfType<FunctionCallContent>())
                {
                    if (!string.IsNullOrEmpty(functionCall.CallId) && !string.IsNullOrEmpty(functionCall.Name))
                    {
                        callIdToName[functionCall.CallId] = functionCall.Name!;
                    }
                }
            }

            List<string> resultSnippets = [];
            foreach (ChatMessage message in groupMessages)
            {
                if (message.Role != ChatRole.Tool)
                    continue;

                foreach (FunctionResultContent result in message.Contents.OfType<FunctionResultContent>())
                {
                    string resultText = SerializeResult(result.Result);
                    // Falls back to the message's author name when the result has no call id or
                    // its id matched no call. The name may end up empty.
                    string toolName = string.IsNullOrEmpty(result.CallId) || !callIdToName.TryGetValue(result.CallId, out string? mappedName)
                        ? message.AuthorName ?? string.Empty
                        : mappedName;

                    // Each result is cut to 200 characters plus an ellipsis, for example
                    // "read_file: " followed by that snippet. Without a name only the snippet
                    // remains, and Trim strips surrounding whitespace.
                    string prefix = string.IsNullOrEmpty(toolName)
                        ? Truncate(resultText, 200)
                        : toolName + ": " + Truncate(resultText, 200);
                    resultSnippets.Add(prefix.Trim());
                }
            }

            // A group with no tool results still gets a summary, reading "[Tool results: no
            // results]".
            string joined = resultSnippets.Count > 0 ? string.Join("; ", resultSnippets) : "no results";
            string summaryText = "[Tool results: " + joined + "]";
            string summaryId = "tool_summary_" + groupId;
            // Records the ids of the replaced messages, skipping any message with no id in the
            // store.
            List<string> summarizedMessageIds = groupMessages
                .Select(m => store.GetMessageId(m))
                .Where(id => !string.IsNullOrEmpty(id))
                .Select(id => id!)
                .ToList();

            foreach (ChatMessage message in groupMessages)
            {
                MessageGroupAnnotation? annotation = store.Get(message);
                if (annotation is not null)
                {
                    annotation.SummarizedBySummaryId = summaryId;
                }

                // SetExcluded comes before the OR so it runs for every message, even once modified
                // is already true.
                modified = MessageGrouping.SetExcluded(store, message, true, "tool_result_compaction") || modified;
            }

            // If the group has no known start index, the summary is inserted at the front.
            if (!groupStartIndex.TryGetValue(groupId, out int insertIndex))
                insertIndex = 0;

            ChatMessage summaryMessage = new(ChatRole.Assistant, summaryText);
            messages.Insert(insertIndex, summaryMessage);
            // The summary gets a message id and an AssistantText annotation with Index -1. The
            // annotation lists the message ids and the group id it replaces.
            store.EnsureMessageId(summaryMessage, insertIndex);
            store.Set(summaryMessage, new MessageGroupAnnotation
            {
                GroupId = "group_" + summaryId,
                Kind = GroupKind.AssistantText,
                Index = -1,
                HasReasoning = false,
                SummaryOfMessageIds = summarizedMessageIds,
                SummaryOfGroupIds = [groupId]
            });

            // Groups are re-annotated and both maps rebuilt, so the next group's start index and
            // messages match the shifted list.
            MessageGrouping.AnnotateMessageGroups(messages, store, insertIndex);
            groupStartIndex = MessageGrouping.GroupStartIndices(messages, store);
            groupsById = MessageGrouping.GroupMessagesById(messages, store);
            // Inserting a summary counts as a change even if no exclusion flag changed.
            modified = true;
        }

        return new ValueTask<bool>(modified);
    }

    private static string SerializeResult(object? result)
    {
        if (result is null)
            return string.Empty;

        if (result is string s)
            return s;

        if (result is JsonElement element)
        {
            return element.ValueKind == JsonValueKind.String
                ? element.GetString() ?? string.Empty
                : element.GetRawText();
        }

        // Matches MessageSerializer's result flattening, except that other objects are serialized
        // with default options.
        return JsonSerializer.Serialize(result);
    }

    /// <summary>
    /// Text of exactly max characters is returned unchanged; longer text keeps its first max
    /// characters plus "…".
    /// </summary>
    private static string Truncate(string text, int max)
        => text.Length <= max ? text : text.Substring(0, max) + "…";
}
