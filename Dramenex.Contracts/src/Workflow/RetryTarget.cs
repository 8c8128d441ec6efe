/*
 * Pairs a single target node id with a read-only list of ids.
 */
namespace Dramenex.Contracts.Workflow;

public sealed record RetryTarget(string TargetNodeId, IReadOnlyList<string> TargetNodeIds);
