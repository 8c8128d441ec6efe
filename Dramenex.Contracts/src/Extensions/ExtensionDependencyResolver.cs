using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

/// <summary>
/// Resolves the dependency graph an extension package brings with it. The graph is an object of
/// packages, each <c>{ "version": "x.y.z", "requires": { id: range }, "optional": { id: range } }</c>.
/// A required package that is absent or whose version falls outside the range blocks the install,
/// as does a cycle; an optional one that cannot be met is reported and skipped. Ranges are an exact
/// version, <c>^x.y.z</c>, <c>~x.y.z</c>, <c>&gt;=x.y.z</c> or <c>*</c>. The activation order
/// starts each package after everything it requires.
/// </summary>
public static class ExtensionDependencyResolver
{
    public static ExtensionDependencyResolution Resolve(JsonElement graph)
    {
        if (graph.ValueKind != JsonValueKind.Object)
            return Blocked("invalid_dependencies", "", "Dependencies must be an object.");
        var versions = new Dictionary<string, Version>(StringComparer.Ordinal);
        var edges = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var optionalUnsatisfied = new JsonArray();
        foreach (var package in graph.EnumerateObject())
        {
            if (package.Value.ValueKind != JsonValueKind.Object || !package.Value.TryGetProperty("version", out var raw)
                || ParseVersion(raw.ValueKind == JsonValueKind.String ? raw.GetString() : null) is not { } version)
                return Blocked("invalid_version", "/" + package.Name + "/version", $"Package '{package.Name}' needs a semver version.");
            versions[package.Name] = version;
            edges[package.Name] = [];
        }
        foreach (var package in graph.EnumerateObject())
        {
            foreach (var (kind, required) in new[] { ("requires", true), ("optional", false) })
            {
                if (!package.Value.TryGetProperty(kind, out var wants) || wants.ValueKind != JsonValueKind.Object) continue;
                foreach (var want in wants.EnumerateObject())
                {
                    var pointer = $"/{package.Name}/{kind}/{want.Name}";
                    var range = want.Value.ValueKind == JsonValueKind.String ? want.Value.GetString() ?? "" : "";
                    string? problem = !versions.TryGetValue(want.Name, out var found) ? "missing_dependency"
                        : Satisfies(found, range) is not { } satisfied ? "invalid_range"
                        : satisfied ? null : "package_conflict";
                    if (problem is null)
                    {
                        edges[package.Name].Add(want.Name);
                        continue;
                    }
                    if (required || problem == "invalid_range")
                        return Blocked(problem, pointer, problem switch
                        {
                            "missing_dependency" => $"'{package.Name}' requires '{want.Name}', which is not in the graph.",
                            "invalid_range" => $"'{range}' is not a version range.",
                            _ => $"'{package.Name}' requires '{want.Name}' {range}; the graph holds {found}.",
                        });
                    optionalUnsatisfied.Add(new JsonObject { ["packageId"] = package.Name, ["dependency"] = want.Name, ["range"] = range, ["code"] = problem });
                }
            }
        }

        // Depth-first topological order; a package met again while it is being visited closes a cycle.
        var order = new List<string>();
        var state = new Dictionary<string, int>(StringComparer.Ordinal);
        string? cycle = null;
        bool Visit(string id)
        {
            if (state.GetValueOrDefault(id) == 2) return true;
            if (state.GetValueOrDefault(id) == 1) { cycle = id; return false; }
            state[id] = 1;
            foreach (var next in edges[id]) if (!Visit(next)) return false;
            state[id] = 2;
            order.Add(id);
            return true;
        }
        foreach (var id in edges.Keys.Order(StringComparer.Ordinal))
            if (!Visit(id)) return Blocked("dependency_cycle", "/" + cycle, $"Package '{cycle}' depends on itself through its requirements.");

        var graphNode = new JsonObject();
        foreach (var (id, to) in edges) graphNode[id] = new JsonArray(to.Select(item => (JsonNode?)item).ToArray());
        var lockNode = new JsonObject();
        foreach (var id in order) lockNode[id] = versions[id].ToString(3);
        return new ExtensionDependencyResolution(true, "resolved",
            Activation: El(new JsonArray(order.Select(item => (JsonNode?)item).ToArray())),
            Graph: El(graphNode), Lock: El(lockNode), OptionalUnsatisfied: El(optionalUnsatisfied));
    }

    /// <summary>Whether the version is in the range, or null when the range can't be read.</summary>
    public static bool? Satisfies(Version version, string range)
    {
        range = range.Trim();
        if (range is "*" or "") return true;
        var (op, rest) = range.StartsWith(">=", StringComparison.Ordinal) ? (">=", range[2..])
            : range[0] is '^' or '~' or '=' ? (range[..1], range[1..]) : ("=", range);
        if (ParseVersion(rest.Trim()) is not { } floor) return null;
        return op switch
        {
            ">=" => version >= floor,
            "^" => version >= floor && version.Major == floor.Major && (floor.Major > 0 || version.Minor == floor.Minor),
            "~" => version >= floor && version.Major == floor.Major && version.Minor == floor.Minor,
            _ => version == floor,
        };
    }

    private static Version? ParseVersion(string? value)
    {
        var core = value?.Split('-', '+')[0];
        return core is not null && core.Split('.').Length == 3 && Version.TryParse(core, out var version) ? version : null;
    }

    private static ExtensionDependencyResolution Blocked(string code, string pointer, string message)
        => new(false, "blocked", code, "/dependencies" + pointer, message,
            Blocker: El(new JsonObject { ["code"] = code, ["pointer"] = "/dependencies" + pointer }));

    private static JsonElement El(JsonNode node) => JsonSerializer.SerializeToElement(node);
}
