/*
 * Status of one memory item: its slug, file, state, size, modification time and unresolved
 * references.
 */
namespace Dramenex.CodeAgent.Memory;

public sealed record MemoryItemStatus(
    string Slug,
    string FileName,
    MemoryItemState State,
    long Bytes,
    DateTimeOffset? LastModified,
    IReadOnlyList<string> UnresolvedReferences);
