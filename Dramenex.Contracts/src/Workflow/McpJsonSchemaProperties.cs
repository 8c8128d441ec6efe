/*
 * Collects dotted property paths from a JSON Schema by a depth-first walk over properties, items,
 * local $ref pointers and anyOf/oneOf/allOf branches. Enumerate starts the walk at the schema
 * root. Walk calls ResolvePointer to jump to a $ref target inside the same document and continues
 * from there. The walk shares one path list and one set of pointers on the current chain, and
 * stops adding once the list reaches maxCount. Enumerate then removes duplicates, sorts ordinally
 * and trims to maxCount.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

/// Infers candidate mcp_tool args/input_paths keys from an MCP tool's inputSchema (properties +
/// $refs + common composition shapes).
public static class McpJsonSchemaProperties
{
    private static void Walk(
        JsonElement root,
        JsonElement node,
        string prefix,
        int depth,
        int maxDepth,
        int maxCount,
        List<string> paths,
        HashSet<string> refChain)
    {
        // The root is depth 0, so without composition branches paths reach at most maxDepth + 1
        // segments.
        if (paths.Count >= maxCount || depth > maxDepth)
        {
            return;
        }

        if (node.ValueKind == JsonValueKind.Object && node.TryGetProperty("$ref", out var refEl) &&
            refEl.ValueKind == JsonValueKind.String)
        {
            var pointer = refEl.GetString() ?? "";
            // A pointer already on the current chain means a cycle, so the walk stops there.
            // Removing it in finally lets sibling branches follow the same $ref again.
            if (string.IsNullOrWhiteSpace(pointer) || !refChain.Add(pointer))
            {
                return;
            }

            try
            {
                var target = ResolvePointer(root, pointer);
                if (target is { } resolved)
                {
                    // The target is walked at the same prefix and depth, so a $ref adds nothing of
                    // its own to the paths.
                    Walk(root, resolved, prefix, depth, maxDepth, maxCount, paths, refChain);
                }
            }
            finally
            {
                refChain.Remove(pointer);
            }
            return;
        }

        if (node.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        if (node.TryGetProperty("properties", out var props) && props.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in props.EnumerateObject())
            {
                if (paths.Count >= maxCount)
                {
                    return;
                }

                var path = string.IsNullOrEmpty(prefix) ? prop.Name : prefix + "." + prop.Name;
                if (string.IsNullOrWhiteSpace(path))
                {
                    continue;
                }

                // Adding before recursing puts a parent ahead of its children, for example a
                // before a.b.
                paths.Add(path);
                Walk(root, prop.Value, path, depth + 1, maxDepth, maxCount, paths, refChain);
            }
        }

        // items keeps the prefix and depth, so element properties appear as if they were on the
        // array itself. An items array is ignored, because Walk only handles objects.
        if (node.TryGetProperty("items", out var items))
        {
            Walk(root, items, prefix, depth, maxDepth, maxCount, paths, refChain);
        }

        foreach (var key in new[] { "anyOf", "oneOf", "allOf" })
        {
            if (!node.TryGetProperty(key, out var branches) || branches.ValueKind != JsonValueKind.Array)
            {
                continue;
            }

            foreach (var branch in branches.EnumerateArray())
            {
                // Branches keep the prefix but count one more depth level.
                Walk(root, branch, prefix, depth + 1, maxDepth, maxCount, paths, refChain);
            }
        }
    }

    public static IReadOnlyList<string> Enumerate(JsonElement schema, int maxDepth = 4, int maxCount = 40)
    {
        var paths = new List<string>();
        Walk(schema, schema, "", 0, maxDepth, maxCount, paths, []);
        return paths.Distinct(StringComparer.Ordinal).OrderBy(path => path, StringComparer.Ordinal).Take(maxCount).ToArray();
    }

    private static JsonElement? ResolvePointer(JsonElement root, string pointer)
    {
        if (pointer is "#" or "")
        {
            return root;
        }

        if (!pointer.StartsWith("#/", StringComparison.Ordinal))
        {
            return null;
        }

        JsonElement current = root;
        // Only pointers into this document are followed. ~1 is replaced before ~0, as JSON Pointer
        // requires, so #/$defs/a~1b reaches the key a/b.
        foreach (var segment in pointer[2..].Split('/'))
        {
            var token = segment.Replace("~1", "/", StringComparison.Ordinal)
                .Replace("~0", "~", StringComparison.Ordinal);
            if (current.ValueKind == JsonValueKind.Object && current.TryGetProperty(token, out var next))
            {
                current = next;
                continue;
            }

            if (current.ValueKind == JsonValueKind.Array && int.TryParse(token, out var index) &&
                index >= 0 && index < current.GetArrayLength())
            {
                current = current[index];
                continue;
            }

            // A segment that names no key and no in-range index leaves the whole pointer
            // unresolved, and Walk then skips that $ref.
            return null;
        }

        return current;
    }
}
