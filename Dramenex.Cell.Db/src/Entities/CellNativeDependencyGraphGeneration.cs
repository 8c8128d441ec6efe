namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of native_dependency_graph_generations.</summary>
public sealed class CellNativeDependencyGraphGeneration
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string ApplicationId { get; set; } = string.Empty;
    public string GraphDigest { get; set; } = string.Empty;
    /// <summary>
    /// ConsumesImportsEvaluated is an int, not a bool, so it can hold values other than zero and
    /// one.
    /// </summary>
    public int ConsumesImportsEvaluated { get; set; }
    public long CreatedAt { get; set; }

    public CellAccount? Account { get; set; }
    public ICollection<CellNativeDependencyGraphNode> Nodes { get; set; } = [];
    /// <summary>
    /// GraphRevision is an int that starts at zero; Nodes starts as an empty collection.
    /// </summary>
    public int GraphRevision { get; set; }
}
