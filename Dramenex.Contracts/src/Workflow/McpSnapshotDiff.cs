/*
 * Compares two uri-keyed snapshots. Keys only in current become item_added, keys in both whose raw
 * JSON differs become item_updated, and keys only in previous become item_removed. Additions and
 * updates come first, in the enumeration order of current, followed by removals in the order of
 * previous.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

/// Diffs two MCP resource snapshots (uri → item json) into item_added / item_updated /
/// item_removed items. Stateless: the previous snapshot is the caller's state.
public static class McpSnapshotDiff
{
    public static IReadOnlyList<McpObservedItem> Diff(
        IReadOnlyDictionary<string, JsonElement> previous,
        IReadOnlyDictionary<string, JsonElement> current)
    {
        var items = new List<McpObservedItem>();
        foreach (var (uri, value) in current)
        {
            if (!previous.TryGetValue(uri, out var before))
            {
                items.Add(new McpObservedItem(uri, "item_added", value, uri));
                continue;
            }

            // The comparison is on raw text, so a change in key order or whitespace alone reports
            // an update.
            if (!string.Equals(before.GetRawText(), value.GetRawText(), StringComparison.Ordinal))
            {
                items.Add(new McpObservedItem(uri, "item_updated", value, uri));
            }
        }

        foreach (var (uri, before) in previous)
        {
            if (!current.ContainsKey(uri))
            {
                // A removed item carries its last known value from previous.
                items.Add(new McpObservedItem(uri, "item_removed", before, uri));
            }
        }

        return items;
    }
}
