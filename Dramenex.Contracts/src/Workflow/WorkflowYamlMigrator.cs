/*
 * Converts a legacy workflow JSON tree into a schemaVersion 1 workflow object, deep-cloning every
 * value it takes so the caller's tree is never modified. Migrate writes the header fields, then
 * hands the trigger, nodes, edges, inputs and outputs to helpers that each read the same legacy
 * root. The trigger and node helpers share one extensions object, into which they put unrecognized
 * fields and flags recording defaults and rewrites. Migrate then sweeps unknown top-level keys
 * into it and attaches it only when it is non-empty. FirstString is the common reader, and a field
 * counts as present only if it holds a non-blank string.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Workflow;

public static class WorkflowYamlMigrator
{
    /// <summary>
    /// Stamped into extensions.migratedFrom whenever the output carries an extensions object.
    /// </summary>
    public const string MigrationId = "workflow-legacy-v1";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A non-object source is treated as an empty object. For an empty object the result is slug
    /// and name set to slugHint or "workflow", a manual trigger, empty nodes, edges, inputs and
    /// outputs. Extensions then holds legacyMissingTrigger plus migratedFrom.
    /// </summary>
    public static JsonObject Migrate(JsonNode source, string? slugHint = null)
    {
        var root = source as JsonObject ?? new JsonObject();
        // The existing extensions object is cloned before keys are added to it. A non-object value
        // under "extensions" is replaced by an empty object, and because "extensions" is a
        // canonical key it is not kept anywhere.
        var extensions = (root["extensions"] as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject();

        var migrated = new JsonObject
        {
            ["schemaVersion"] = 1,
            ["slug"] = FirstString(root, "slug") ?? slugHint ?? "workflow",
            ["name"] = FirstString(root, "name") ?? slugHint ?? "workflow"
        };

        CopyIfPresent(root, migrated, "description");
        // The trigger and node helpers write into extensions before the top-level sweep below. A
        // legacy root key with the same name as a generated entry, such as legacyMissingTrigger,
        // therefore overwrites that entry.
        migrated["trigger"] = MigrateTrigger(root, extensions);
        migrated["nodes"] = MigrateNodes(root, extensions);
        // Explicit edges are copied as they are; otherwise the steps are chained in order.
        migrated["edges"] = MigrateEdges(root);
        migrated["inputs"] = MigrateNamedMap(root["inputs"]);
        migrated["outputs"] = MigrateNamedMap(root["outputs"]);

        if (root["variables"] is JsonObject variables)
        {
            migrated["variables"] = variables.DeepClone();
        }

        if (root["stateSchema"] is JsonObject stateSchema)
        {
            migrated["stateSchema"] = stateSchema.DeepClone();
        }

        if (root["policies"] is JsonObject policies)
        {
            migrated["policies"] = policies.DeepClone();
        }

        // Keys that are not in IsCanonicalKey are kept in extensions under their own name. "steps"
        // is canonical, so a legacy steps array never lands here.
        foreach (var unknown in root.ToArray())
        {
            if (IsCanonicalKey(unknown.Key)) continue;
            extensions[unknown.Key] = unknown.Value?.DeepClone();
        }

        // With no prior extensions, no unknown keys and no flags raised, the output has no
        // extensions property at all.
        if (extensions.Count > 0)
        {
            extensions["migratedFrom"] = MigrationId;
            migrated["extensions"] = extensions;
        }

        return migrated;
    }

    public static JsonObject MigrateJson(string json, string? slugHint = null)
    {
        // Malformed text makes JsonNode.Parse throw. The literal text "null" parses to null, which
        // Migrate treats as an empty object and turns into a default workflow.
        return Migrate(JsonNode.Parse(json)!, slugHint);
    }

    public static string ToCanonicalJson(JsonObject document)
    {
        return document.ToJsonString(JsonOptions);
    }

    /// <summary>
    /// The kind comes from "kind", then "type", and otherwise defaults to manual; "sub" is an alias
    /// for event. Any other kind, for example "webhook", falls to the final branch and becomes
    /// manual. Since "type" is trigger-canonical, the original value is not kept in extensions.
    /// </summary>
    private static JsonObject MigrateTrigger(JsonObject root, JsonObject extensions)
    {
        if (root["trigger"] is not JsonObject legacy)
        {
            extensions["legacyMissingTrigger"] = true;
            return new JsonObject { ["kind"] = "manual" };
        }

        var type = FirstString(legacy, "kind") ?? FirstString(legacy, "type") ?? "manual";
        if (type == "sub") type = "event";
        var trigger = new JsonObject { ["kind"] = type };

        if (type == "schedule")
        {
            // A missing or blank cron becomes a daily 09:00 expression and the timezone becomes
            // UTC.
            trigger["cron"] = FirstString(legacy, "cron") ?? "0 9 * * *";
            trigger["timezone"] = FirstString(legacy, "timezone") ?? "UTC";
            string? misfire = FirstString(legacy, "misfire"); if (misfire is not null) trigger["misfire"] = misfire;
            string? overlap = FirstString(legacy, "overlap"); if (overlap is not null) trigger["overlap"] = overlap;
            // Only a scalar "enabled" is copied, with its JSON type intact. An object or array
            // under that key is dropped.
            if (legacy["enabled"] is JsonValue enabled) trigger["enabled"] = enabled.DeepClone();
            CopyIfPresent(legacy, trigger, "startAt");
            CopyIfPresent(legacy, trigger, "endAt");
            CopyIfPresent(legacy, trigger, "coalesce");
        }
        else if (type == "event")
        {
            var nested = Nested(legacy, "source");
            // Two source shapes are accepted: a nested "source" object, or flat fields. In the
            // flat form, {"mcp":"srv","event":"issues"} gives kind mcp, id srv and collection
            // issues. Its changeKind is item_added because "issues" is not a known change kind. A
            // string "source" is not nested, so it is read as the id.
            var source = nested is not null ? EventSource(FirstString(nested, "kind") ?? "platform", FirstString(nested, "id") ?? "unknown", FirstString(nested, "collection"), FirstString(nested, "changeKind"), FirstString(nested, "observation")) : EventSource(FirstString(legacy, "sourceKind") ?? (string.IsNullOrWhiteSpace(FirstString(legacy, "mcp")) ? "platform" : "mcp"), FirstString(legacy, "mcp") ?? FirstString(legacy, "source") ?? FirstString(legacy, "server") ?? "unknown", FirstString(legacy, "collection") ?? FirstString(legacy, "event"), FirstString(legacy, "on") ?? FirstString(legacy, "event"), FirstString(legacy, "observation"));
            if (nested is not null && string.Equals(FirstString(nested, "kind"), "extension", StringComparison.Ordinal)) { CopyIfPresent(nested, source, "eventType"); CopyIfPresent(nested, source, "schemaVersion"); }
            trigger["source"] = source;
            // The op is taken from flat filterOp, or from filter.op. A legacy "first" op is
            // recorded as a flag and downgraded to "eq".
            var op = FirstString(legacy, "filterOp") ?? FirstString(Nested(legacy, "filter"), "op");
            if (op == "first") { extensions["legacyFilterFirst"] = true; op = "eq"; }
            // A filter is emitted only when an op exists; field, value and code may be written as
            // JSON nulls.
            if (!string.IsNullOrWhiteSpace(op)) trigger["filter"] = new JsonObject { ["op"] = op, ["field"] = FirstString(legacy, "filterField") ?? FirstString(Nested(legacy, "filter"), "field"), ["value"] = FirstString(legacy, "filterValue") ?? FirstString(Nested(legacy, "filter"), "value"), ["code"] = FirstString(legacy, "filterCode") ?? FirstString(Nested(legacy, "filter"), "code") };
            // The map value is cloned as raw JSON rather than read as a string, so numbers and
            // objects survive.
            var mapKind = FirstString(legacy, "mapKind") ?? FirstString(Nested(legacy, "map"), "kind"); if (!string.IsNullOrWhiteSpace(mapKind)) trigger["map"] = new JsonObject { ["kind"] = mapKind, ["property"] = FirstString(legacy, "mapProperty") ?? FirstString(Nested(legacy, "map"), "property"), ["value"] = legacy["mapValue"]?.DeepClone() ?? Nested(legacy, "map")?["value"]?.DeepClone(), ["valueType"] = FirstString(legacy, "mapType") ?? FirstString(Nested(legacy, "map"), "valueType"), ["code"] = FirstString(legacy, "mapCode") ?? FirstString(Nested(legacy, "map"), "code") };
            // The cardinality is "list" only when result is exactly "list", and otherwise "item".
            // valueType reads only flat mapType, defaulting to json, and both values pass through
            // the WorkflowValues normalizers.
            var result = FirstString(legacy, "result") ?? "item"; trigger["output"] = new JsonObject { ["valueType"] = WorkflowValues.NormalizeValueType(FirstString(legacy, "mapType") ?? "json"), ["cardinality"] = WorkflowValues.NormalizeCardinality(result == "list" ? "list" : "item") };
        }
        else
        {
            trigger["kind"] = "manual";
            if (legacy["inputSchema"] is JsonObject inputSchema)
            {
                trigger["inputSchema"] = inputSchema.DeepClone();
            }
        }

        // Trigger fields outside the trigger-canonical list are kept as "trigger.<key>" in
        // extensions.
        foreach (var unknown in legacy.ToArray())
        {
            if (IsTriggerCanonical(unknown.Key)) continue;
            extensions["trigger." + unknown.Key] = unknown.Value?.DeepClone();
        }

        return trigger;
    }

    private static JsonArray MigrateNodes(JsonObject root, JsonObject extensions)
    {
        var output = new JsonArray();
        // "nodes" wins over "steps". If "nodes" exists but is not an array, "steps" is used
        // instead.
        var steps = root["nodes"] as JsonArray ?? root["steps"] as JsonArray;
        if (steps is null)
        {
            return output;
        }

        foreach (var item in steps)
        {
            // Non-object entries are skipped without any record.
            if (item is JsonObject step)
            {
                output.Add(MigrateNode(step, extensions));
            }
        }

        return output;
    }

    private static JsonObject MigrateNode(JsonObject step, JsonObject extensions)
    {
        // The inferred kind also passes through NormalizeNodeKind, which leaves already-canonical
        // names unchanged.
        var kind = NormalizeNodeKind(FirstString(step, "kind") ?? InferKind(step));
        var node = new JsonObject
        {
            ["id"] = FirstString(step, "id") ?? "node",
            ["kind"] = kind
        };

        CopyIfPresent(step, node, "label");
        CopyIfPresent(step, node, "when");
        CopyIfPresent(step, node, "prompt");
        // The rewrite runs on the copied values, so the legacy step itself is left untouched.
        RewriteLegacyTemplates(node, "when", extensions);
        RewriteLegacyTemplates(node, "prompt", extensions);

        // Kinds not listed here keep only id, kind, label, when and prompt; their other fields go
        // to extensions through the sweep below.
        switch (kind)
        {
            case "agent":
                node["agent"] = FirstString(step, "agent") ?? FirstString(step, "agentSlug") ?? "agent";
                CopyIfPresent(step, node, "project");
                CopyIfPresent(step, node, "projectId");
                CopyIfPresent(step, node, "workspace");
                CopyIfPresent(step, node, "workspaceId");
                CopyIfPresent(step, node, "machine");
                CopyIfPresent(step, node, "targetId");
                CopyIfPresent(step, node, "target");
                CopyIfPresent(step, node, "providerAccountId");
                CopyIfPresent(step, node, "providerAccount");
                CopyIfPresent(step, node, "provider");
                CopyIfPresent(step, node, "model");
                CopyIfPresent(step, node, "providerInputBindings");
                CopyIfPresent(step, node, "completion");
                CopyIfPresent(step, node, "timeoutMs");
                CopyIfPresent(step, node, "input");
                CopyIfPresent(step, node, "permissions");
                break;
            case "gate":
                // This replaces any label copied above, falling back to gateLabel and then
                // "Approve?".
                node["label"] = FirstString(step, "label") ?? FirstString(step, "gateLabel") ?? "Approve?";
                break;
            case "sub-workflow":
                node["subWorkflow"] = FirstString(step, "subWorkflow") ?? FirstString(step, "sub") ?? "child";
                break;
            case "variable":
                node["variable"] = FirstString(step, "variable") ?? FirstString(step, "set") ?? "item";
                break;
            case "emit-event":
                node["eventType"] = FirstString(step, "eventType") ?? FirstString(step, "emitName") ?? "workflow.item";
                CopyIfPresent(step, node, "payload");
                CopyIfPresent(step, node, "schemaVersion");
                break;
            case "custom-code":
                node["code"] = FirstString(step, "code") ?? FirstString(step, "mapCode") ?? "return items;";
                RewriteLegacyTemplates(node, "code", extensions);
                break;
            case "mcp-action":
                node["tool"] = FirstString(step, "tool") ?? FirstString(step, "mcpTool") ?? "unknown";
                break;
            case "dramenex-action":
                node["action"] = FirstString(step, "action") ?? InferDramenexAction(step);
                CopyIfPresent(step, node, "project");
                CopyIfPresent(step, node, "projectId");
                CopyIfPresent(step, node, "machine");
                CopyIfPresent(step, node, "targetId");
                CopyIfPresent(step, node, "command");
                CopyIfPresent(step, node, "argv");
                CopyIfPresent(step, node, "cwd");
                CopyIfPresent(step, node, "path");
                CopyIfPresent(step, node, "key");
                CopyIfPresent(step, node, "message");
                CopyIfPresent(step, node, "payload");
                CopyIfPresent(step, node, "schemaVersion");
                break;
            case "initialize":
                // A legacy save_db step normalizes to initialize and may carry its schema under
                // "schema".
                node["stateSchema"] = (step["stateSchema"] as JsonObject)?.DeepClone() as JsonObject
                    ?? (step["schema"] as JsonObject)?.DeepClone() as JsonObject
                    ?? new JsonObject();
                break;
            case "filter":
                node["filter"] = (step["filter"] as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject
                {
                    ["op"] = FirstString(step, "filterOp") ?? "eq",
                    ["field"] = FirstString(step, "filterField"),
                    ["value"] = FirstString(step, "filterValue")
                };
                break;
            case "map":
                node["map"] = (step["map"] as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject
                {
                    ["kind"] = FirstString(step, "mapKind") ?? "property",
                    ["property"] = FirstString(step, "mapProperty")
                };
                break;
        }

        foreach (var unknown in step.ToArray())
        {
            // Fields the node already received or that are node-canonical are skipped. For
            // example, {"id":"a","set":"x"} infers the variable kind with variable "x", and "set"
            // is preserved as extensions["node.a.set"].
            if (IsNodeCanonical(unknown.Key) || node.ContainsKey(unknown.Key)) continue;
            extensions["node." + (FirstString(step, "id") ?? "node") + "." + unknown.Key] = unknown.Value?.DeepClone();
        }

        return node;
    }

    private static JsonArray MigrateEdges(JsonObject root)
    {
        if (root["edges"] is JsonArray existing)
        {
            // Explicit edges are cloned without any check against the migrated node ids.
            return (JsonArray)existing.DeepClone();
        }

        var steps = root["nodes"] as JsonArray ?? root["steps"] as JsonArray;
        var edges = new JsonArray();
        if (steps is null)
        {
            return edges;
        }

        string? previous = null;
        foreach (var item in steps)
        {
            if (item is not JsonObject step)
            {
                continue;
            }

            var id = FirstString(step, "id");
            // Steps without a string id are left out of the chain. Steps a, one without an id, and
            // c therefore give the single edge a→c.
            if (id is null)
            {
                continue;
            }

            if (previous is not null)
            {
                edges.Add(new JsonObject { ["from"] = previous, ["to"] = id });
            }

            previous = id;
        }

        return edges;
    }

    private static JsonObject MigrateNamedMap(JsonNode? source)
    {
        var target = new JsonObject();
        if (source is JsonObject obj)
        {
            // In the object form, each entry is copied under its key.
            foreach (var item in obj)
            {
                target[item.Key] = item.Value?.DeepClone();
            }

            return target;
        }

        if (source is JsonArray array)
        {
            foreach (var item in array)
            {
                if (item is not JsonObject entry)
                {
                    continue;
                }

                // In the array form, each entry is keyed by its "name", and the whole entry is
                // cloned, including that name. A later duplicate name overwrites an earlier one,
                // and entries without a name are dropped.
                var name = FirstString(entry, "name");
                if (name is not null)
                {
                    target[name] = entry.DeepClone();
                }
            }
        }

        return target;
    }

    /// <summary>
    /// Unknown kinds pass through unchanged; they then match no case in MigrateNode's switch and
    /// get no kind-specific fields.
    /// </summary>
    private static string NormalizeNodeKind(string kind)
    {
        return kind switch
        {
            "sub" or "sub_workflow" or "subWorkflow" => "sub-workflow",
            "save_db" => "initialize",
            "command" or "spawn_session" or "notify" or "filesystem" => "dramenex-action",
            "emit" => "emit-event",
            "code" => "custom-code",
            _ => kind
        };
    }

    /// <summary>
    /// The checks run in priority order and the first match wins. "gate" must be a JSON boolean
    /// true, so the string "true" does not count. A step matching nothing defaults to agent.
    /// </summary>
    private static string InferKind(JsonObject step)
    {
        if (step["gate"] is JsonValue gate && gate.TryGetValue<bool>(out var isGate) && isGate) return "gate";
        if (!string.IsNullOrWhiteSpace(FirstString(step, "subWorkflow"))) return "sub-workflow";
        if (!string.IsNullOrWhiteSpace(FirstString(step, "variable")) || !string.IsNullOrWhiteSpace(FirstString(step, "set"))) return "variable";
        if (!string.IsNullOrWhiteSpace(FirstString(step, "emitName"))) return "emit-event";
        if (!string.IsNullOrWhiteSpace(FirstString(step, "code"))) return "custom-code";
        if (!string.IsNullOrWhiteSpace(FirstString(step, "tool"))) return "mcp-action";
        if (step.ContainsKey("initialize") || step.ContainsKey("save_db")) return "initialize";
        if (step.ContainsKey("spawn_session") || step.ContainsKey("command") || step.ContainsKey("notify") || step.ContainsKey("filesystem"))
        {
            return "dramenex-action";
        }

        return "agent";
    }

    private static string InferDramenexAction(JsonObject step)
    {
        // These flag keys only need to be present, even with a null value. "command" counts only
        // as a non-blank string.
        if (step.ContainsKey("spawn_session")) return "spawn-session";
        if (step.ContainsKey("notify")) return "notify";
        if (step.ContainsKey("filesystem")) return "files";
        if (!string.IsNullOrWhiteSpace(FirstString(step, "command"))) return "run-command";
        // This fallback reads the raw, unnormalized kind, so {"kind":"notify"} without a notify
        // key yields "notify".
        return FirstString(step, "action") ?? FirstString(step, "kind") ?? "run-command";
    }

    private static JsonObject EventSource(string kind, string id, string? collection, string? changeKind, string? observation)
    {
        // A blank observation becomes "unsupported", and a blank collection is left out.
        var source = new JsonObject
        {
            ["kind"] = kind,
            ["id"] = id,
            ["changeKind"] = NormalizeChangeKind(changeKind),
            ["observation"] = string.IsNullOrWhiteSpace(observation) ? "unsupported" : observation
        };
        if (!string.IsNullOrWhiteSpace(collection))
        {
            source["collection"] = collection;
        }

        return source;
    }

    private static string NormalizeChangeKind(string? value)
    {
        // Anything unrecognized, including null, maps to item_added.
        return value switch
        {
            "item_updated" or "updated" => "item_updated",
            "item_removed" or "removed" => "item_removed",
            "collection_changed" or "changed" => "collection_changed",
            _ => "item_added"
        };
    }

    private static bool IsCanonicalKey(string key)
    {
        // Keys in this list are not copied into extensions by Migrate's top-level sweep.
        return key is "schemaVersion" or "slug" or "name" or "description" or "stateSchema" or "owner" or "nodes" or "steps" or "edges" or "trigger" or "outputs" or "inputs" or "variables" or "policies" or "extensions";
    }

    private static bool IsTriggerCanonical(string key)
    {
        // The flat and nested legacy trigger fields read by MigrateTrigger are excluded from
        // "trigger." extension entries.
        return key is "kind" or "type" or "cron" or "timezone" or "coalesce" or "filterOp" or "mapValue" or "misfire" or "overlap" or "enabled" or "startAt" or "mapKind" or "mapType" or "mapCode" or "endAt" or "event" or "source" or "server" or "filter" or "result" or "output" or "sourceKind" or "collection" or "filterCode" or "mcp" or "map" or "on" or "filterField" or "filterValue" or "mapProperty" or "inputSchema" or "observation";
    }

    private static bool IsNodeCanonical(string key)
    {
        // A step key in this list, or one already on the node, is not copied into extensions.
        return key is "id" or "kind" or "when" or "code" or "tool" or "argv" or "path" or "label" or "agent" or "model" or "prompt" or "action" or "filter" or "subWorkflow" or "stateSchema" or "workspaceId" or "variable" or "targetId" or "provider" or "eventType" or "projectId" or "workspace" or "timeoutMs" or "map" or "cwd" or "key" or "project" or "machine" or "command" or "message" or "payload" or "providerAccountId" or "providerAccount" or "providerInputBindings" or "completion" or "schemaVersion";
    }

    private static void RewriteLegacyTemplates(JsonObject node, string name, JsonObject extensions)
    {
        // Only non-blank string values are rewritten; a missing key, non-string value or blank
        // text returns without changes.
        if (node[name] is not JsonValue value || !value.TryGetValue<string>(out var text) || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        if (!WorkflowValues.LooksLikeLegacyTemplate(text))
        {
            return;
        }

        // "$$" in the replacement produces a literal dollar sign. For example, "Hi {{ inputs.name
        // }}" becomes "Hi $trigger.name".
        var rewritten = Regex.Replace(text, @"\{\{\s*inputs\.([A-Za-z0-9_]+)\s*\}\}", "$$trigger.$1");
        rewritten = Regex.Replace(
            rewritten,
            @"\{\{\s*steps\.([A-Za-z0-9_]+)\.output\s*\}\}",
            "$$nodes.$1");
        rewritten = Regex.Replace(rewritten, @"\{\{\s*vars\.([A-Za-z0-9_]+)\s*\}\}", "$$vars.$1");
        // The flag is raised only when at least one pattern actually changed the text.
        if (!string.Equals(rewritten, text, StringComparison.Ordinal))
        {
            node[name] = rewritten;
            extensions["legacyTemplatesRewritten"] = true;
        }
    }

    private static JsonObject? Nested(JsonObject root, string name)
    {
        // Returns null when the key is missing or holds a non-object such as a string or array.
        return root[name] as JsonObject;
    }

    private static void CopyIfPresent(JsonObject source, JsonObject target, string name)
    {
        // The indexer yields null both for a missing key and for an explicit JSON null, so neither
        // is copied.
        if (source[name] is { } value)
        {
            target[name] = value.DeepClone();
        }
    }

    private static string? FirstString(JsonObject? source, string name)
    {
        // A null source is allowed. Numbers, booleans and blank strings count as absent, and the
        // text is returned untrimmed.
        return source?[name] is JsonValue value && value.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text)
            ? text
            : null;
    }
}
