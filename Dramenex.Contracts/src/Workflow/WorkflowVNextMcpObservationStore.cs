/*
 * Holds checkpoints and delivered keys in memory with ordinal key matching; Put stores what
 * PersistCheckpoint returns, and Get hands back a clone.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// In-memory store of persisted checkpoints and delivered keys.
/// </summary>
public sealed class WorkflowVNextMcpObservationStore
{
    private readonly Dictionary<string, JsonElement> checkpoints = new(StringComparer.Ordinal);
    private readonly HashSet<string> deliveries = new(StringComparer.Ordinal);

    public JsonElement? Get(string key) =>
        checkpoints.TryGetValue(key, out var checkpoint) ? checkpoint.Clone() : null;

    public JsonElement Put(string key, JsonElement checkpoint)
    {
        var persisted = WorkflowVNextMcpSources.PersistCheckpoint(checkpoint);
        // Cloning lets the stored entry outlive the document behind the returned value.
        checkpoints[key] = persisted.Clone();
        return persisted;
    }

    public bool WasDelivered(string key) => deliveries.Contains(key);

    public void Remember(string key)
    {
        // Blank keys are never recorded, so WasDelivered stays false for them.
        if (!string.IsNullOrWhiteSpace(key)) deliveries.Add(key);
    }
}
