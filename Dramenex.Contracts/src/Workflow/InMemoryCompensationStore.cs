/*
 * Holds compensation receipts keyed by run and node, plus an append-only audit list, all in
 * memory. Every element is cloned on the way in and on the way out, so callers get independent
 * copies. List and Audit filter by a string runId property.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

/// <summary>Copy-on-read durable receipts/audit fixture for adapter workflow runtimes.</summary>
public sealed class InMemoryCompensationStore {
    private readonly Dictionary<string, JsonElement> _receipts = new(StringComparer.Ordinal);
    private readonly List<JsonElement> _audit = [];

    public InMemoryCompensationStore(IEnumerable<JsonElement>? seed = null) {
        foreach (var item in seed ?? []) Put(item);
    }

    public JsonElement? Get(string runId, string nodeId) => _receipts.TryGetValue(runId + ":" + nodeId, out var item) ? item.Clone() : null;
    public IReadOnlyList<JsonElement> List(string runId) => _receipts.Values.Where(row => StringEquals(row, "runId", runId)).Select(item => item.Clone()).ToArray();
    public IReadOnlyList<JsonElement> Audit(string runId) => _audit.Where(row => StringEquals(row, "runId", runId)).Select(item => item.Clone()).ToArray();

    /// <summary>
    /// A missing runId or nodeId makes GetProperty throw. Putting the same pair again replaces the
    /// earlier receipt, so each run and node keeps one.
    /// </summary>
    public JsonElement Put(JsonElement receipt) {
        var runId = receipt.GetProperty("runId").GetString()!;
        var nodeId = receipt.GetProperty("nodeId").GetString()!;
        var clone = receipt.Clone();
        _receipts[runId + ":" + nodeId] = clone;
        return clone;
    }

    public void AppendAudit(JsonElement entry) => _audit.Add(entry.Clone());

    /// <summary>
    /// Rows that aren't objects, or that lack the named string property, fail the match instead of
    /// throwing.
    /// </summary>
    private static bool StringEquals(JsonElement row, string name, string expected) =>
        row.ValueKind == JsonValueKind.Object &&
        row.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String &&
        value.GetString() == expected;
}
