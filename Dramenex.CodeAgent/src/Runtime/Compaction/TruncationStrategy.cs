/*
 * Excludes whole message groups, earliest in annotation order first, once the included size
 * exceeds MaxN. It stops as soon as the size is at or below CompactTo. The size is the included
 * token count when a tokenizer is supplied, and the included message count otherwise. System
 * groups are skipped while PreserveSystem is set. Excluded messages stay in the list and carry the
 * reason "truncation".
 */
using Microsoft.Extensions.AI;

namespace Dramenex.CodeAgent.Runtime.Compaction;

/// <summary>
/// Excludes the oldest included groups when the configured limit is exceeded.
/// </summary>
public sealed class TruncationStrategy : ICompactionStrategy
{
    /// <summary>
    /// compactTo must lie between 1 and maxN. For example, maxN 100 and compactTo 60 let the
    /// history grow to 100 before cutting it back to 60.
    /// </summary>
    public TruncationStrategy(int maxN, int compactTo, ITokenizer? tokenizer = null, bool preserveSystem = true)
    {
        if (maxN <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxN), "must be greater than 0.");

        if (compactTo <= 0)
            throw new ArgumentOutOfRangeException(nameof(compactTo), "must be greater than 0.");

        if (compactTo > maxN)
            throw new ArgumentOutOfRangeException(nameof(compactTo), "must be less than or equal to maxN.");

        MaxN = maxN;
        CompactTo = compactTo;
        Tokenizer = tokenizer;
        PreserveSystem = preserveSystem;
    }

    public int MaxN { get; }

    public int CompactTo { get; }

    public ITokenizer? Tokenizer { get; }

    public bool PreserveSystem { get; }

    public ValueTask<bool> ApplyAsync(
        List<ChatMessage> messages,
        MessageAnnotationStore store,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<string> orderedGroupIds = MessageGrouping.OrderedGroupIdsFromAnnotations(messages, store);
        // The tokenizer only selects token mode here; the counts themselves come from
        // MessageGrouping.
        bool useTokenMode = Tokenizer is not null;
        int current = useTokenMode
            ? MessageGrouping.IncludedTokenCount(messages, store)
            : MessageGrouping.IncludedMessageCount(messages, store);

        if (current <= MaxN)
        {
            return new ValueTask<bool>(false);
        }

        IReadOnlyDictionary<string, List<ChatMessage>> groupsById = MessageGrouping.GroupMessagesById(messages, store);
        IReadOnlyDictionary<string, GroupKind> groupKinds = MessageGrouping.GroupKindMap(messages, store);

        HashSet<string> protectedGroupIds = new(StringComparer.Ordinal);
        if (PreserveSystem)
        {
            foreach (string groupId in orderedGroupIds)
            {
                if (groupKinds.TryGetValue(groupId, out GroupKind kind) && kind == GroupKind.System)
                    protectedGroupIds.Add(groupId);
            }
        }

        bool modified = false;

        foreach (string groupId in orderedGroupIds)
        {
            // The check runs before each group, so a whole group is excluded even if that
            // overshoots. With current 110, compactTo 60 and groups of 30, two groups go, leaving
            // 50.
            if (current <= CompactTo)
                break;

            if (protectedGroupIds.Contains(groupId) || !groupsById.TryGetValue(groupId, out List<ChatMessage>? groupMessages))
                continue;

            foreach (ChatMessage message in groupMessages)
            {
                MessageGroupAnnotation? annotation = store.Get(message);
                // A message for which SetExcluded reports no change is skipped, so current only
                // drops for messages that actually leave the included set.
                if (!MessageGrouping.SetExcluded(store, message, true, "truncation"))
                    continue;

                modified = true;
                // Token mode subtracts the message's annotated TokenCount, or 0 when there is no
                // annotation or count; message mode subtracts 1. The annotation is read before the
                // exclusion.
                current -= useTokenMode ? annotation?.TokenCount ?? 0 : 1;
            }
        }

        return new ValueTask<bool>(modified);
    }
}
