namespace Dramenex.CodeAgent;

/// <summary>
/// Describes a complete or explicitly partial source-file inventory under one scope.
/// </summary>
public sealed record ProjectIntelligenceSourceInventory(
    IReadOnlyList<string> Paths,
    int EntriesExamined,
    int ExcludedEntries,
    bool Complete,
    IReadOnlyList<string> Gaps);
