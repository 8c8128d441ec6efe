namespace Dramenex.ServiceCatalog;

/// <summary>
/// The native dependency graph a consumer manifest resolves to on this host's RID: whether it is
/// admitted, its nodes, digest and capability set (what consent must name), and the dependency
/// manifests it was built from. A refused plan carries the builder's code and message.
/// </summary>
public sealed record NativeDependencyGraphPlan(
    bool Admitted,
    string Rid,
    IReadOnlyList<NativeDependencyGraphNode> Nodes,
    string? GraphDigest,
    IReadOnlyList<string> CapabilitySet,
    IReadOnlyDictionary<string, ModuleManifest> DependencyManifests,
    string? Code = null,
    string? Message = null);
