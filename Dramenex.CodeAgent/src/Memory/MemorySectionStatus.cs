/*
 * Status of one memory section, including whether it is required, its state, size and unresolved
 * references.
 */
namespace Dramenex.CodeAgent.Memory;

public sealed record MemorySectionStatus(
    string Slug,
    string Title,
    bool Required,
    MemoryItemState State,
    long Bytes,
    DateTimeOffset? LastModified,
    IReadOnlyList<string> UnresolvedReferences);
