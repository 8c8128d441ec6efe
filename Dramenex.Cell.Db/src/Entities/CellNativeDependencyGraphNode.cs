namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of native_dependency_graph_nodes.</summary>
public sealed class CellNativeDependencyGraphNode
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string GenerationId { get; set; } = string.Empty;
    public string PackageId { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    /// <summary>
    /// Version, Rid and ArtifactDigest are required for every node.
    /// </summary>
    public string Rid { get; set; } = string.Empty;
    public string ArtifactDigest { get; set; } = string.Empty;
    /// <summary>
    /// Required starts false on a new instance.
    /// </summary>
    public bool Required { get; set; }
    public string ServiceAbi { get; set; } = string.Empty;
    public string CapabilitiesJson { get; set; } = string.Empty;

    public CellNativeDependencyGraphGeneration? Generation { get; set; }
}
