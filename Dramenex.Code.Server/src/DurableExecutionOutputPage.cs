namespace Dramenex.Code.Server;

/// <summary>One page of a command execution's output; NextCursor is one past the last sequence returned.</summary>
internal sealed record DurableExecutionOutputPage(
    IReadOnlyList<DurableExecutionOutputChunk> Chunks,
    int NextCursor,
    bool Truncated,
    bool Terminal);

internal sealed record DurableExecutionOutputChunk(string Stream, int Sequence, string Text, bool Truncated);
