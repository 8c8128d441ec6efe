/*
 * Checks a workflow JSON document against version 1 of the contract and collects every problem it
 * finds instead of stopping at the first one. Validate checks the top-level fields, then the
 * trigger, nodes and edges. Each helper adds to one shared diagnostics list, tagging entries with
 * slash-separated paths such as "/nodes/2/kind". WorkflowGraph.Validate receives the same list
 * last. The document is valid only if no entry has severity "error". ValidateText parses raw text
 * first and reports a parse failure as a single invalid_json diagnostic.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Severity is a plain string, and Validate treats only "error" as failing. Path is null for
/// diagnostics that have no location, such as invalid_json.
/// </summary>
public sealed record WorkflowDiagnostic(string Code, string Message, string Severity, string? Path = null);
/// <summary>
/// Document is set only by Success, so a failed result never carries the parsed document.
/// </summary>
public sealed record WorkflowValidationResult(bool Valid, IReadOnlyList<WorkflowDiagnostic> Diagnostics, JsonElement? Document = null)
{
    public static WorkflowValidationResult Failure(params WorkflowDiagnostic[] diagnostics) => new(false, diagnostics);
    /// <summary>
    /// A null warnings list becomes an empty array, so Diagnostics is never null on a success.
    /// </summary>
    public static WorkflowValidationResult Success(JsonElement document, IReadOnlyList<WorkflowDiagnostic>? warnings = null) => new(true, warnings ?? Array.Empty<WorkflowDiagnostic>(), document);
}

public static class WorkflowContract
{
    /// <summary>
    /// RequireInt accepts only this exact value for schemaVersion. Any other number, a string or a
    /// missing field each give invalid_schema_version.
    /// </summary>
    public const int SchemaVersion = 1;
    public const string SchemaId = "https://dramenex.dev/schemas/workflow-v1.json";
    /// <summary>
    /// Ordinal comparison makes kind matching case-sensitive, so "Manual" is reported as unknown.
    /// </summary>
    public static readonly IReadOnlySet<string> TriggerKinds = new HashSet<string>(StringComparer.Ordinal) { "manual", "schedule", "event" };
    public static readonly IReadOnlySet<string> NodeKinds = new HashSet<string>(StringComparer.Ordinal) { "agent", "gate", "sub-workflow", "filter", "map", "variable", "initialize", "mcp-action", "dramenex-action", "emit-event", "custom-code" };
    public static readonly IReadOnlySet<string> FilterOps = WorkflowOperators.FilterOps;
    public static readonly IReadOnlySet<string> MapKinds = new HashSet<string>(StringComparer.Ordinal) { "identity", "property", "constant", "expression", "code", "first", "foreach", "collect", "aggregate" };
    public static readonly IReadOnlySet<string> ValueTypes = WorkflowValues.ValueTypes;
    public static readonly IReadOnlySet<string> Cardinalities = WorkflowValues.Cardinalities;
    /// <summary>
    /// The first character must be a letter or digit; later ones may also be underscore, dot or
    /// hyphen. "flow.v2-a" matches, while "_flow" and "-flow" do not. The 80-character limit is
    /// checked separately in Validate.
    /// </summary>
    private static readonly Regex SlugPattern = new("^[A-Za-z0-9][A-Za-z0-9_.-]*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static WorkflowValidationResult Validate(JsonElement document)
    {
        // A non-object root returns at once, because none of the property lookups below can run on
        // it.
        if (document.ValueKind != JsonValueKind.Object) return WorkflowValidationResult.Failure(Error("not_object", "Workflow document must be an object."));
        var diagnostics = new List<WorkflowDiagnostic>();
        RequireInt(document, "schemaVersion", SchemaVersion, diagnostics);
        var slug = RequireString(document, "slug", diagnostics);
        if (slug is not null && (slug.Length > 80 || !SlugPattern.IsMatch(slug))) diagnostics.Add(Error("invalid_slug", "slug must match ^[A-Za-z0-9][A-Za-z0-9_.-]*$ and be at most 80 characters.", "/slug"));
        var name = RequireString(document, "name", diagnostics);
        if (name is not null && name.Length > 200) diagnostics.Add(Error("invalid_name", "name must be at most 200 characters.", "/name"));
        // A missing or non-object trigger gets one diagnostic and skips every trigger check.
        if (!document.TryGetProperty("trigger", out var trigger) || trigger.ValueKind != JsonValueKind.Object) diagnostics.Add(Error("missing_trigger", "A workflow must declare exactly one trigger.", "/trigger"));
        else ValidateTrigger(trigger, diagnostics);
        // An empty nodes array fails the same way as a missing one, and per-node checks are then
        // skipped.
        if (!document.TryGetProperty("nodes", out var nodes) || nodes.ValueKind != JsonValueKind.Array || nodes.GetArrayLength() < 1) diagnostics.Add(Error("missing_nodes", "A workflow must declare at least one node.", "/nodes"));
        else ValidateNodes(nodes, diagnostics);
        // Edges are optional, and a non-array value is ignored without a diagnostic. If nodes was
        // not found, its element is default, and ValidateEdges checks its kind before using it.
        if (document.TryGetProperty("edges", out var edges) && edges.ValueKind == JsonValueKind.Array) ValidateEdges(edges, nodes, diagnostics);
        // Runs even after earlier errors and appends to the same list.
        WorkflowGraph.Validate(document, diagnostics);
        // On success the whole list is passed on, so any non-error entries come back as warnings.
        return diagnostics.Exists(item => item.Severity == "error") ? new(false, diagnostics) : WorkflowValidationResult.Success(document, diagnostics);
    }

    public static WorkflowValidationResult ValidateText(string json)
    {
        // Clone copies the root so it stays usable after the using block disposes the
        // JsonDocument.
        try { using var document = JsonDocument.Parse(json); return Validate(document.RootElement.Clone()); }
        catch (JsonException ex) { return WorkflowValidationResult.Failure(Error("invalid_json", ex.Message)); }
    }

    private static void ValidateTrigger(JsonElement trigger, List<WorkflowDiagnostic> diagnostics)
    {
        // An explicit path is given because the field sits under /trigger, not at the root.
        var kind = RequireString(trigger, "kind", diagnostics, "/trigger/kind");
        if (kind is null) return;
        // An unknown kind stops here, so its source, filter, map and output are not checked.
        if (!TriggerKinds.Contains(kind)) { diagnostics.Add(Error("unknown_trigger_kind", $"Unknown trigger kind '{kind}'.", "/trigger/kind")); return; }
        // Cron and timezone are only required to be non-blank strings, and their contents are not
        // parsed. The early return means filter, map and output are checked only for event
        // triggers.
        if (kind == "schedule") { RequireString(trigger, "cron", diagnostics, "/trigger/cron"); RequireString(trigger, "timezone", diagnostics, "/trigger/timezone"); return; }
        if (kind != "event") return;
        if (!trigger.TryGetProperty("source", out var source) || source.ValueKind != JsonValueKind.Object) { diagnostics.Add(Error("missing_event_source", "Event triggers require a source.", "/trigger/source")); }
        else { var sourceKind = RequireString(source, "kind", diagnostics, "/trigger/source/kind"); RequireString(source, "id", diagnostics, "/trigger/source/id"); if (sourceKind is not (null or "mcp" or "platform" or "custom" or "extension")) diagnostics.Add(Error("unknown_event_source_kind", $"Unknown event source kind '{sourceKind}'.", "/trigger/source/kind")); else if (sourceKind == "extension") { RequireString(source, "eventType", diagnostics, "/trigger/source/eventType"); if (!source.TryGetProperty("schemaVersion", out var version) || version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out var schemaVersion) || schemaVersion < 1) diagnostics.Add(Error("invalid_event_schema_version", "Extension event sources require a positive schema version.", "/trigger/source/schemaVersion")); } }
        // Filter is optional, and a non-object value is silently ignored. Only its op is checked
        // against the allowed set.
        if (trigger.TryGetProperty("filter", out var filter) && filter.ValueKind == JsonValueKind.Object) { var op = RequireString(filter, "op", diagnostics, "/trigger/filter/op"); if (op is not null && !FilterOps.Contains(op)) diagnostics.Add(Error("unknown_filter_op", $"Unknown filter op '{op}'.", "/trigger/filter/op")); }
        if (trigger.TryGetProperty("map", out var map) && map.ValueKind == JsonValueKind.Object) { var mapKind = RequireString(map, "kind", diagnostics, "/trigger/map/kind"); if (mapKind is not null && !MapKinds.Contains(mapKind)) diagnostics.Add(Error("unknown_map_kind", $"Unknown map kind '{mapKind}'.", "/trigger/map/kind")); }
        // Output uses the same typed-value rules as anywhere else ValidateTypedValue is called.
        if (trigger.TryGetProperty("output", out var output) && output.ValueKind == JsonValueKind.Object) ValidateTypedValue(output, "/trigger/output", diagnostics);
    }

    private static void ValidateNodes(JsonElement nodes, List<WorkflowDiagnostic> diagnostics)
    {
        // The first node with a given id claims it, and every later one is reported at its own
        // index.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var index = 0;
        foreach (var node in nodes.EnumerateArray())
        {
            // index is advanced on every branch, including both continue paths, so each path
            // matches the node's position in the array.
            var path = $"/nodes/{index}"; if (node.ValueKind != JsonValueKind.Object) { diagnostics.Add(Error("invalid_node", "Each node must be an object.", path)); index++; continue; }
            var id = RequireString(node, "id", diagnostics, $"{path}/id"); if (id is not null && !ids.Add(id)) diagnostics.Add(Error("duplicate_node_id", $"Duplicate node id '{id}'.", $"{path}/id"));
            // Without a kind there is nothing to check the shape against, so the node is skipped.
            var kind = RequireString(node, "kind", diagnostics, $"{path}/kind"); if (kind is null) { index++; continue; }
            if (!NodeKinds.Contains(kind)) diagnostics.Add(Error("unknown_node_kind", $"Unknown node kind '{kind}'.", $"{path}/kind")); else ValidateNodeShape(node, kind, path, diagnostics); index++;
        }
    }

    /// <summary>
    /// Kinds with no case here, such as "gate", need no extra field. Unlike the trigger, filter and
    /// map objects on nodes are only checked for presence, not for a valid op or kind.
    /// </summary>
    private static void ValidateNodeShape(JsonElement node, string kind, string path, List<WorkflowDiagnostic> diagnostics)
    {
        switch (kind)
        {
            case "agent": RequireString(node, "agent", diagnostics, $"{path}/agent"); break;
            case "sub-workflow": RequireString(node, "subWorkflow", diagnostics, $"{path}/subWorkflow"); break;
            case "variable": RequireString(node, "variable", diagnostics, $"{path}/variable"); break;
            case "emit-event": RequireString(node, "eventType", diagnostics, $"{path}/eventType"); break;
            case "custom-code": RequireString(node, "code", diagnostics, $"{path}/code"); break;
            case "mcp-action": RequireString(node, "tool", diagnostics, $"{path}/tool"); break;
            case "dramenex-action": RequireString(node, "action", diagnostics, $"{path}/action"); break;
            case "filter": if (!node.TryGetProperty("filter", out var filter) || filter.ValueKind != JsonValueKind.Object) diagnostics.Add(Error("missing_filter", "Filter nodes require a filter object.", $"{path}/filter")); break;
            case "map": if (!node.TryGetProperty("map", out var map) || map.ValueKind != JsonValueKind.Object) diagnostics.Add(Error("missing_map", "Map nodes require a map object.", $"{path}/map")); break;
            case "initialize": if (!node.TryGetProperty("stateSchema", out var schema) || schema.ValueKind != JsonValueKind.Object) diagnostics.Add(Error("missing_state_schema", "Initialize nodes require a stateSchema object.", $"{path}/stateSchema")); break;
        }
    }

    private static void ValidateEdges(JsonElement edges, JsonElement nodes, List<WorkflowDiagnostic> diagnostics)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // Ids are collected again from the raw nodes, including nodes that failed other checks.
        // This means an edge to a node with a bad kind still resolves.
        if (nodes.ValueKind == JsonValueKind.Array) foreach (var node in nodes.EnumerateArray()) if (node.ValueKind == JsonValueKind.Object && node.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String) ids.Add(id.GetString()!);
        var index = 0;
        // When no node has a string id, ids is empty and endpoints are not matched.
        // Unknown-endpoint diagnostics point at the edge itself, not at its from or to field.
        foreach (var edge in edges.EnumerateArray()) { var path = $"/edges/{index}"; if (edge.ValueKind != JsonValueKind.Object) { diagnostics.Add(Error("invalid_edge", "Each edge must be an object.", path)); index++; continue; } var from = RequireString(edge, "from", diagnostics, $"{path}/from"); var to = RequireString(edge, "to", diagnostics, $"{path}/to"); if (from is not null && ids.Count > 0 && !ids.Contains(from)) diagnostics.Add(Error("unknown_edge_from", $"Edge from '{from}' does not match a node.", path)); if (to is not null && ids.Count > 0 && !ids.Contains(to)) diagnostics.Add(Error("unknown_edge_to", $"Edge to '{to}' does not match a node.", path)); index++; }
    }

    private static void ValidateTypedValue(JsonElement value, string path, List<WorkflowDiagnostic> diagnostics)
    {
        // Both fields are required, and either one missing gives its own missing_ diagnostic.
        var type = RequireString(value, "valueType", diagnostics, $"{path}/valueType"); var cardinality = RequireString(value, "cardinality", diagnostics, $"{path}/cardinality");
        if (type is not null && !ValueTypes.Contains(type)) diagnostics.Add(Error("unknown_value_type", $"Unknown value type '{type}'.", $"{path}/valueType"));
        if (cardinality is not null && !Cardinalities.Contains(cardinality)) diagnostics.Add(Error("unknown_cardinality", $"Unknown cardinality '{cardinality}'.", $"{path}/cardinality"));
    }

    /// <summary>
    /// The code is invalid_schema_version whatever the field name is.
    /// </summary>
    private static void RequireInt(JsonElement document, string name, int expected, List<WorkflowDiagnostic> diagnostics) { if (!document.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var actual) || actual != expected) diagnostics.Add(Error("invalid_schema_version", $"{name} must be {expected}.", $"/{name}")); }
    /// <summary>
    /// A missing field, a non-string value, an empty string and an all-whitespace string are all
    /// reported the same way. For example, a blank slug gives code "missing_slug" at "/slug". A
    /// returned value keeps any surrounding whitespace.
    /// </summary>
    private static string? RequireString(JsonElement document, string name, List<WorkflowDiagnostic> diagnostics, string? path = null)
    {
        if (!document.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
        {
            diagnostics.Add(Error($"missing_{name}", $"{name} is required.", path ?? $"/{name}")); return null;
        }
        return value.GetString();
    }
    /// <summary>
    /// Every diagnostic created in this class has severity "error", so any of them fails
    /// validation.
    /// </summary>
    private static WorkflowDiagnostic Error(string code, string message, string? path = null) => new(code, message, "error", path);
}
