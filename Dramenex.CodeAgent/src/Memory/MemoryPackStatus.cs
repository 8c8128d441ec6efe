/*
 * Status of a whole memory pack: where its root is, how it was specified and whether it is
 * writable.
 */
namespace Dramenex.CodeAgent.Memory;

/// <summary>
/// Holds per-section statuses, item lists per kind (agents, workflows, teams, skills), the
/// environment file's status and pack-level unresolved references.
/// </summary>
public sealed record MemoryPackStatus(
    string Root,
    WorkspaceMemoryRootKind RootKind,
    string? RootRawValue,
    bool RootWritable,
    IReadOnlyList<MemorySectionStatus> Sections,
    IReadOnlyList<MemoryItemStatus> Agents,
    IReadOnlyList<MemoryItemStatus> Workflows,
    IReadOnlyList<MemoryItemStatus> Teams,
    IReadOnlyList<MemoryItemStatus> Skills,
    MemoryItemStatus EnvironmentFile,
    IReadOnlyList<string> UnresolvedReferences);
