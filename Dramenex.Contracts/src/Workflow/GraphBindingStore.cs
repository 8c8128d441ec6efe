/*
 * Holds a graph's in-memory binding state: its id, a settable published flag, and bound nodes
 * keyed by node id.
 */
namespace Dramenex.Contracts.Workflow;

internal sealed class GraphState
{
    public required string GraphId { get; init; }
    public bool Published { get; set; }
    /// <summary>
    /// Ordinal comparison makes node-id keys case-sensitive and culture-independent.
    /// </summary>
    public Dictionary<string, BoundNode> Nodes { get; } = new(StringComparer.Ordinal);
}

internal sealed class BoundNode
{
    public required string NodeId { get; init; }
    public required string BindingId { get; init; }
    public required string PackageId { get; init; }
    public required string ContributionId { get; init; }
    public required string PinnedDigest { get; init; }
    public required string PinnedVersion { get; init; }
}
