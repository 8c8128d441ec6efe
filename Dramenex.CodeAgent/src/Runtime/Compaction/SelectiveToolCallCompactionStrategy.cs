namespace Dramenex.CodeAgent.Runtime.Compaction;

/// <summary>
/// Collapses intermediate tool-call groups (assistant tool-call + matching tool-results), keeping the latest
/// <see cref="KeepLastToolCallGroups"/> groups in full. Older tool-call groups are *excluded from the projection*
/// (not summarised) — the kept-last window still grants the model the full recent tool trace. Mirrors MAF's
/// SelectiveToolCallCompactionStrategy.
/// </summary>
public sealed class SelectiveToolCallCompactionStrategy : ICompactionStrategy
{
    /// <summary>
    /// Zero is allowed and means every included tool-call group is excluded once at least one
    /// exists.
    /// </summary>
    public SelectiveToolCallCompactionStrategy(int keepLastToolCallGroups = 1)
    {
        if (keepLastToolCallGroups < 0) throw new ArgumentOutOfRangeException(nameof(keepLastToolCallGroups), keepLastToolCallGroups, "must be greater than or equal to 0.");
        KeepLastToolCallGroups = keepLastToolCallGroups;
    }

    public int KeepLastToolCallGroups { get; }

    public ValueTask<bool> ApplyAsync(List<Microsoft.Extensions.AI.ChatMessage> messages, MessageAnnotationStore store, CancellationToken cancellationToken)
    {
        var orderedIds = MessageGrouping.OrderedGroupIdsFromAnnotations(messages, store);
        var groupsById = MessageGrouping.GroupMessagesById(messages, store);
        var kindsById = MessageGrouping.GroupKindMap(messages, store);

        // Collect the ordered list of *included* tool-call group ids.
        var toolCallGroupIds = new List<string>();
        foreach (var groupId in MessageGrouping.IncludedGroupIds(messages, store, orderedIds))
        {
            if (kindsById.TryGetValue(groupId, out var kind) && kind == GroupKind.ToolCall)
                toolCallGroupIds.Add(groupId);
        }

        // With the default of 1, a single tool-call group returns false, while two groups exclude
        // the older one.
        if (toolCallGroupIds.Count <= KeepLastToolCallGroups) return new ValueTask<bool>(false);

        var keepSet = new HashSet<string>(StringComparer.Ordinal);
        if (KeepLastToolCallGroups > 0)
        {
            // E.g. five tool-call groups with KeepLastToolCallGroups = 2 give start = 3, keeping
            // indices 3 and 4 and excluding 0 to 2.
            var start = toolCallGroupIds.Count - KeepLastToolCallGroups;
            for (int i = start; i < toolCallGroupIds.Count; i++) keepSet.Add(toolCallGroupIds[i]);
        }

        bool changed = false;
        foreach (var groupId in toolCallGroupIds)
        {
            if (keepSet.Contains(groupId)) continue;
            if (!groupsById.TryGetValue(groupId, out var group)) continue;
            foreach (var message in group)
                changed |= MessageGrouping.SetExcluded(store, message, excluded: true, reason: "tool_call_compaction");
        }

        return new ValueTask<bool>(changed);
    }
}
