/*
 * Stores compaction metadata and message ids alongside chat messages instead of on them. Both
 * tables are keyed by message reference and hold their keys weakly, so an entry disappears once
 * its message is no longer referenced elsewhere.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.AI;

namespace Dramenex.CodeAgent.Runtime.Compaction;

public sealed class MessageAnnotationStore
{
    private readonly ConditionalWeakTable<ChatMessage, MessageGroupAnnotation> _annotations = new();
    private readonly ConditionalWeakTable<ChatMessage, MessageIdHolder> _ids = new();

    private sealed record MessageIdHolder(string Id);

    public MessageGroupAnnotation? Get(ChatMessage message)
    {
        return _annotations.TryGetValue(message, out var annotation) ? annotation : null;
    }

    public void Set(ChatMessage message, MessageGroupAnnotation annotation)
    {
        // ConditionalWeakTable.Add throws on an existing key, so the old annotation is removed
        // first and the new one replaces it outright.
        _annotations.Remove(message);
        _annotations.Add(message, annotation);
    }

    public string? GetMessageId(ChatMessage message)
    {
        return _ids.TryGetValue(message, out var holder) ? holder.Id : null;
    }

    /// <summary>
    /// The first call fixes the id, and later calls return it whatever fallbackIndex they pass. An
    /// id therefore records the position where the message was first seen.
    /// </summary>
    public string EnsureMessageId(ChatMessage message, int fallbackIndex)
    {
        if (_ids.TryGetValue(message, out var holder))
            return holder.Id;

        var id = $"msg_{fallbackIndex}";
        _ids.Add(message, new MessageIdHolder(id));
        return id;
    }
}
