namespace Dramenex.CodeAgent.Runtime.Compaction;

/// <summary>
/// Maintains a sliding window of the most recent groups, optionally preserving system messages and/or the first
/// non-system group. Older non-preserved groups are *excluded from the projection* — moved "out of view" but kept
/// in the conversation. Mirrors MAF's SlidingWindowCompactionStrategy (groups-only variant; the token-based
/// AgentResponse fallback is omitted because all our boundary messages are grouped).
/// </summary>
public sealed class SlidingWindowStrategy : ICompactionStrategy
{
    /// <summary>
    /// keepLastGroups must be at least 1, so the newest non-system group always stays in view.
    /// </summary>
    public SlidingWindowStrategy(int keepLastGroups, bool preserveSystem = true, bool preserveFirstNonSystem = true)
    {
        if (keepLastGroups <= 0) throw new ArgumentOutOfRangeException(nameof(keepLastGroups), keepLastGroups, "must be greater than 0.");
        KeepLastGroups = keepLastGroups;
        PreserveSystem = preserveSystem;
        PreserveFirstNonSystem = preserveFirstNonSystem;
    }

    public int KeepLastGroups { get; }
    public bool PreserveSystem { get; }
    public bool PreserveFirstNonSystem { get; }

    public ValueTask<bool> ApplyAsync(List<Microsoft.Extensions.AI.ChatMessage> messages, MessageAnnotationStore store, CancellationToken cancellationToken)
    {
        var orderedIds = MessageGrouping.OrderedGroupIdsFromAnnotations(messages, store);
        var groupsById = MessageGrouping.GroupMessagesById(messages, store);
        var kindsById = MessageGrouping.GroupKindMap(messages, store);
        var included = MessageGrouping.IncludedGroupIds(messages, store, orderedIds);

        // System groups are left out here so they never use up a slot of the window.
        var protectable = new List<string>();
        foreach (var groupId in included)
        {
            if (kindsById.TryGetValue(groupId, out var kind) && kind != GroupKind.System)
                protectable.Add(groupId);
        }

        var retainSet = new HashSet<string>(StringComparer.Ordinal);
        // E.g. ten protectable groups with KeepLastGroups = 3 give start = 7. With
        // PreserveFirstNonSystem, group 0 is retained too, so four stay. Fewer groups than the
        // window clamp start to 0 and retain all.
        int start = Math.Max(0, protectable.Count - KeepLastGroups);
        for (int i = start; i < protectable.Count; i++) retainSet.Add(protectable[i]);

        if (PreserveFirstNonSystem && protectable.Count > 0) retainSet.Add(protectable[0]);

        // With PreserveSystem off, system groups are not in retainSet, so the loop below excludes
        // them.
        if (PreserveSystem)
        {
            foreach (var groupId in orderedIds)
            {
                if (kindsById.TryGetValue(groupId, out var kind) && kind == GroupKind.System) retainSet.Add(groupId);
            }
        }

        bool changed = false;
        foreach (var groupId in included)
        {
            if (retainSet.Contains(groupId)) continue;
            if (!groupsById.TryGetValue(groupId, out var group)) continue;
            foreach (var message in group)
                changed |= MessageGrouping.SetExcluded(store, message, excluded: true, reason: "sliding_window");
        }

        return new ValueTask<bool>(changed);
    }
}
