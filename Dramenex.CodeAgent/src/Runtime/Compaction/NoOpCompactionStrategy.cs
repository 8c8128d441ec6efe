/*
 * Provides a compaction strategy that does nothing: ApplyAsync leaves the messages and store
 * untouched and returns false. Its private constructor makes Instance the only object.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.AI;

namespace Dramenex.CodeAgent.Runtime.Compaction;

public sealed class NoOpCompactionStrategy : ICompactionStrategy
{
    public static NoOpCompactionStrategy Instance { get; } = new();

    private NoOpCompactionStrategy()
    {
    }

    public ValueTask<bool> ApplyAsync(List<ChatMessage> messages, MessageAnnotationStore store, CancellationToken cancellationToken)
    {
        return ValueTask.FromResult(false);
    }
}
