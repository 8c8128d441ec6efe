/*
 * Helpers for the workflow action executor that turn graph nodes into action payloads, work out
 * the scope and account permission an operation needs, and check paths, selected resources and MCP
 * tool schemas. Node JSON goes through BuildActionRequest or BuildNodeInput, which merge the
 * resolved input with node fields and flattened config, then overwrite declared input bindings
 * from that input. RequiredScope picks the resource a grant must cover, ScopedCaller demands the
 * matching account permission, and DemandSelectedResources rejects nodes naming another workspace
 * or target. MCP schemas carry one if/then branch per tool, and FilterMcpDescriptor reads those
 * branches back to narrow the schema to permitted tools.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Dramenex.Analytics.Db;
using Dramenex.Auth;
using Dramenex.Contracts.Workflow;
using Dramenex.Daemon;
using Dramenex.LiteRt;
using Dramenex.Roaming;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class WorkflowVNextSdkActionExecutor : IWorkflowVNextSdkActionExecutor
{
    private static string? RequiredScope(string operation, JsonElement node, WorkflowVNextSdkExecutionAuthority authority)
    {
        // The target falls back from "targetId" to "target" to the workspace's execution
        // environment, so a node with neither is scoped to its own environment.
        var targetId = OptionalString(node, "targetId") ?? OptionalString(node, "target") ??
            authority.Workspace.ExecutionEnvironmentId;
        return operation switch
        {
            "filesystem.read" or "filesystem.list" or "filesystem.write" or
            "filesystem.create" or "filesystem.delete" => authority.Workspace.Id,
            "target.command" => targetId,
            "session.spawn" => authority.Workspace.ProjectId,
            "session.run" => authority.Workspace.ProjectId,
            "project.intelligence" => authority.Workspace.ProjectId,
            "notification.send" => authority.WorkflowId,
            "mcp.invoke" => OptionalString(node, "tool"),
            CapabilityInvokeOperation => ToolScopeFromNode(node),
            "http.request" => OptionalString(node, "url") is { } url && Uri.TryCreate(url, UriKind.Absolute, out var uri)
                ? uri.IdnHost
                : null,
            _ => null
        };
    }
    private static bool IsExactHttpHostScope(string scope)
    {
        if (!Uri.TryCreate("https://" + scope + "/", UriKind.Absolute, out var uri) ||
            uri.HostNameType != UriHostNameType.Dns ||
            !string.Equals(uri.IdnHost, scope, StringComparison.OrdinalIgnoreCase))
            return false;
        // The host must also pass the same validation as a real GET request node; any diagnostic
        // rejects it.
        var diagnostics = new List<WorkflowDiagnostic>();
        WorkflowVNextHttp.ValidateNode(
            JsonSerializer.SerializeToElement(new { method = "GET", url = uri.ToString() }), "/host", diagnostics);
        return diagnostics.Count == 0;
    }
    /// <summary>
    /// Builds the action request. Input properties go in first, then node properties, with the
    /// children of "config" lifted to top level. Later writes win, so for input {"path":"a"} and
    /// config {"path":"b"} the request carries "b". Declared bindings are applied last and override
    /// both.
    /// </summary>
    private static JsonElement BuildActionRequest(JsonElement node, JsonElement input, string operation)
    {
        var payload = new System.Text.Json.Nodes.JsonObject();
        // Input that is not an object (array, string, null) contributes nothing here.
        if (input.ValueKind == JsonValueKind.Object)
            foreach (var property in input.EnumerateObject())
                payload[property.Name] = System.Text.Json.Nodes.JsonNode.Parse(property.Value.GetRawText());
        foreach (var property in node.EnumerateObject())
        {
            // Structural node keys are never copied into the request.
            if (property.Name is "id" or "kind" or "inputBindings" or "permissions" or "requires") continue;
            if (property.Name == "config" && property.Value.ValueKind == JsonValueKind.Object)
            {
                foreach (var configProperty in property.Value.EnumerateObject())
                    payload[configProperty.Name] = System.Text.Json.Nodes.JsonNode.Parse(configProperty.Value.GetRawText());
                continue;
            }
            // The node's own "input" field is skipped; input comes only from the resolved
            // argument.
            if (property.Name == "input") continue;
            payload[property.Name] = System.Text.Json.Nodes.JsonNode.Parse(property.Value.GetRawText());
        }
        ApplyDeclaredGraphInputBindings(node, operation, input, payload);
        return JsonSerializer.SerializeToElement(payload);
    }
    /// <summary>
    /// Same merge as BuildActionRequest but over a JsonNode input. Non-object input is wrapped
    /// first, so input 5 becomes {"input":5} before node fields are added.
    /// </summary>
    private static System.Text.Json.Nodes.JsonObject BuildNodeInput(
        JsonElement node, System.Text.Json.Nodes.JsonNode? input, string operation)
    {
        var payload = input as System.Text.Json.Nodes.JsonObject ??
            new System.Text.Json.Nodes.JsonObject { ["input"] = input?.DeepClone() };
        // Cloning keeps later writes out of the caller's input object, which payload may be.
        var result = (System.Text.Json.Nodes.JsonObject)payload.DeepClone();
        foreach (var property in node.EnumerateObject())
        {
            if (property.Name is "id" or "kind" or "inputBindings" or "permissions" or "requires") continue;
            if (property.Name == "config" && property.Value.ValueKind == JsonValueKind.Object)
            {
                foreach (var configProperty in property.Value.EnumerateObject())
                    result[configProperty.Name] = System.Text.Json.Nodes.JsonNode.Parse(configProperty.Value.GetRawText());
                continue;
            }
            if (property.Name != "input")
                result[property.Name] = System.Text.Json.Nodes.JsonNode.Parse(property.Value.GetRawText());
        }
        // Bindings are read from the original input, not the wrapped payload, so a null or scalar
        // input makes any declared binding fail as missing.
        using var resolved = JsonDocument.Parse(input?.ToJsonString() ?? "null");
        ApplyDeclaredGraphInputBindings(node, operation, resolved.RootElement, result);
        return result;
    }
    /// <summary>
    /// Runs only when the node is neither "agent" nor "mcp-tool", its resolved operation equals the
    /// requested one, and it declares "inputBindings". Each binding copies the input value stored
    /// under the binding's own name; for {"path":"x"} with input {"path":"src/a"}, result "path"
    /// becomes "src/a".
    /// </summary>
    private static void ApplyDeclaredGraphInputBindings(
        JsonElement node, string operation, JsonElement resolvedInput,
        System.Text.Json.Nodes.JsonObject result)
    {
        var kind = WorkflowVNextAgents.StringProp(node, "kind");
        if (kind is "agent" or "mcp-tool" ||
            !string.Equals(ResolveOperation(node), operation, StringComparison.Ordinal) ||
            !node.TryGetProperty("inputBindings", out var bindings)) return;
        // A present but non-object bindings value is a hard failure rather than being ignored.
        if (bindings.ValueKind != JsonValueKind.Object)
            throw Failure("invalid_input_bindings", "failed");
        foreach (var binding in bindings.EnumerateObject())
        {
            // Each binding needs a non-blank name and a non-blank string value, though only the
            // name is used to look up the input.
            if (string.IsNullOrWhiteSpace(binding.Name) || binding.Value.ValueKind != JsonValueKind.String ||
                string.IsNullOrWhiteSpace(binding.Value.GetString()))
                throw Failure("invalid_input_binding", "failed");
            if (resolvedInput.ValueKind != JsonValueKind.Object ||
                !resolvedInput.TryGetProperty(binding.Name, out var instantiated))
                throw Failure("input_binding_value_missing", "failed");
            result[binding.Name] = System.Text.Json.Nodes.JsonNode.Parse(instantiated.GetRawText());
        }
    }
    /// <summary>
    /// Maps a node kind to its canonical operation name. "sdk-action" uses its own "operation"
    /// field, or "" if absent. {"kind":"filesystem","operation":"read"} gives "filesystem.read",
    /// and a missing operation gives "filesystem.". Unknown kinds give "".
    /// </summary>
    private static string? ResolveOperation(JsonElement node)
    {
        var kind = WorkflowVNextAgents.StringProp(node, "kind");
        if (kind == "sdk-action")
            return WorkflowVNextAgents.StringProp(node, "operation") ?? "";
        return kind switch
        {
            "mcp-tool" => "mcp.invoke",
            "filesystem" => "filesystem." + WorkflowVNextAgents.StringProp(node, "operation"),
            "target-command" or "command" => "target.command",
            "notify" => "notification.send",
            "http-request" => "http.request",
            _ => ""
        };
    }
    /// <summary>
    /// Combines run id, node id, attempt number and the fixed "effect" tag, so each attempt of a
    /// node is keyed separately.
    /// </summary>
    private static string OperationKey(WorkflowVNextMafNodeInvocation invocation)
        => WorkflowVNextReceipts.OperationKey(invocation.RunId, invocation.NodeId, invocation.AttemptNumber, "effect");
    /// <summary>
    /// Missing, non-string or empty values fail with the field name plus "_required", e.g.
    /// "path_required". Whitespace-only strings pass, because only length is checked.
    /// </summary>
    private static string RequiredString(JsonElement source, string field, string label)
    {
        var value = OptionalString(source, field);
        return value is { Length: > 0 } ? value : throw Failure(field + "_required", "failed");
    }
    /// <summary>
    /// Returns null when the source is not an object, the field is absent or the value is not a
    /// string; an empty string is returned as is.
    /// </summary>
    private static string? OptionalString(JsonElement source, string field)
        => source.ValueKind == JsonValueKind.Object && source.TryGetProperty(field, out var value)
            && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    /// <summary>
    /// The first field holding a string wins, even an empty one, and later fields are not
    /// consulted.
    /// </summary>
    private static string? OptionalString(JsonElement node, params string[] fields)
    {
        foreach (var field in fields)
        {
            var value = OptionalString(node, field);
            if (value is not null) return value;
        }
        return null;
    }
    /// <summary>
    /// Rejects blank, rooted or NUL-containing paths and any "." or ".." segment, splitting on both
    /// slash styles. "a/../b" and "src/./a" fail, while "src//a" passes because empty segments are
    /// dropped.
    /// </summary>
    private static void DemandWorkspaceRelativePath(string? path, bool allowCurrentDirectory = false)
    {
        if (allowCurrentDirectory && path == ".") return;
        if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path) ||
            path.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries).Any(segment => segment is "." or "..") ||
            path.Contains('\0'))
            throw Failure("path_forbidden", "denied");
    }

    /// <summary>
    /// Only listing may use "." to mean the workspace root.
    /// </summary>
    internal static void DemandFileActionPath(string? path, string operation)
        => DemandWorkspaceRelativePath(path, operation == "filesystem.list");
    /// <summary>
    /// Turns a finished durable command into a result object. Non-success states throw with the
    /// snapshot's error code, or its state when there is none.
    /// </summary>
    private async Task<JsonElement> CommandOutputAsync(DurableExecutionSnapshot snapshot, CancellationToken cancellationToken)
    {
        if (snapshot.State != "succeeded")
            throw Failure(snapshot.ErrorCode ?? snapshot.State,
                snapshot.State switch
                {
                    "timed_out" => "timed-out",
                    "cancelled" => "cancelled",
                    "transport_lost" => "outcome-unknown",
                    _ => "failed"
                });
        var output = await durableExecutions.ReadOutputAsync(snapshot.AccountId, snapshot.Id,
            cancellationToken: cancellationToken).ConfigureAwait(false);
        // Chunks are concatenated in their stored order per stream; chunks on any other stream
        // name are dropped.
        var stdout = string.Concat(output.Chunks.Where(chunk => chunk.Stream == "stdout").Select(chunk => chunk.Text));
        var stderr = string.Concat(output.Chunks.Where(chunk => chunk.Stream == "stderr").Select(chunk => chunk.Text));
        // "truncated" is true if either the snapshot or the output read reports truncation.
        return JsonSerializer.SerializeToElement(new
        {
            commandId = snapshot.Id, state = snapshot.State, exitCode = snapshot.ExitCode,
            stdout, stderr, truncated = snapshot.OutputTruncated || output.Truncated
        });
    }
    /// <summary>
    /// The code, exception message and details are mapped by MapLegacyError, and its Error, the
    /// outcome and the inner exception form the thrown exception.
    /// </summary>
    private static WorkflowVNextSdkActionException Failure(
        string code, string outcome, Exception? exception = null, JsonElement? details = null)
        => new(
            WorkflowVNextOutcomes.MapLegacyError(code, exception?.Message, details, outcome: outcome).Error, outcome, exception);
    /// <summary>
    /// Recursively flags secrets. Strings go to LooksLikeSecret, arrays match if any element does,
    /// and objects match on a sensitive property name or value. Numbers, booleans and null are
    /// never flagged.
    /// </summary>
    private static bool ContainsSecretValue(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.String)
            return WorkflowVNextReceipts.LooksLikeSecret(value.GetString());
        if (value.ValueKind == JsonValueKind.Array)
            return value.EnumerateArray().Any(ContainsSecretValue);
        if (value.ValueKind != JsonValueKind.Object) return false;
        foreach (var property in value.EnumerateObject())
        {
            // Dashes and underscores are removed and the name lowercased before matching, so
            // "X-Api-Key" becomes "xapikey" and matches "apikey".
            var normalized = property.Name.Replace("-", "", StringComparison.Ordinal)
                .Replace("_", "", StringComparison.Ordinal).ToLowerInvariant();
            if (new[] { "secret", "token", "password", "authorization", "cookie", "credential", "apikey", "privatekey" }
                    .Any(fragment => normalized.Contains(fragment, StringComparison.Ordinal)) ||
                WorkflowVNextOutcomes.IsForbiddenErrorField(property.Name) ||
                ContainsSecretValue(property.Value)) return true;
        }
        return false;
    }
    /// <summary>
    /// Blank text means no permissions document (null). Malformed JSON is denied rather than
    /// treated as empty. The caller owns and must dispose the returned document.
    /// </summary>
    private static JsonDocument? ParseOptional(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonDocument.Parse(json); }
        catch (JsonException) { throw Failure("workflow_permissions_invalid", "denied"); }
    }
    /// <summary>
    /// Maps the operation to an account permission and demands it for the workflow's principal.
    /// Operations missing from the switch, such as "http.request" or "project.intelligence", are
    /// denied outright.
    /// </summary>
    private AuthorizedAccountContext ScopedCaller(WorkflowVNextSdkExecutionAuthority authority, string operation)
    {
        var scope = operation switch
        {
            "filesystem.read" or "filesystem.list" => "machine.files.read",
            "filesystem.write" or "filesystem.create" or "filesystem.delete" => "machine.files.write",
            "target.command" => "machine.terminal.use",
            "notification.send" => "notifications.manage",
            "session.spawn" => "sessions.execute",
            "session.run" => "sessions.execute",
            "mcp.invoke" => "integrations.read",
            _ => null
        };
        var caller = WorkflowAuthContext.Create(authority.AccountId, authority.PrincipalId);
        if (scope is null) throw Failure("workflow_action_not_granted", "denied");
        try { caller.Demand(scope); }
        catch (AccountAuthorizationException exception) { throw Failure(exception.Code, "denied", exception); }
        return caller;
    }
    /// <summary>
    /// A node may leave workspace and target unnamed; naming one that differs, by ordinal
    /// comparison, from the authority's workspace or execution environment is denied.
    /// </summary>
    private static void DemandSelectedResources(
        JsonElement node, WorkflowVNextSdkExecutionAuthority authority)
    {
        var workspace = OptionalString(node, "workspaceId", "workspace");
        if (workspace is not null && workspace != authority.Workspace.Id) throw Failure("workflow_action_resource_mismatch", "denied");
        var target = OptionalString(node, "targetId", "target", "machine");
        if (target is not null && target != authority.Workspace.ExecutionEnvironmentId) throw Failure("workflow_action_resource_mismatch", "denied");
    }
    /// <summary>
    /// The schema is cloned so the descriptor does not depend on the lifetime of its source
    /// JsonDocument.
    /// </summary>
    private static WorkflowVNextSdkOperationDescriptor Descriptor(
        string name, string description, JsonElement schema,
        IReadOnlyList<string> capabilities, IReadOnlyList<WorkflowVNextSdkResourceRequirement> resources)
        => new(name, description, schema.Clone(), capabilities, resources);
    /// <summary>
    /// Builds a strict object schema with one named property, plus a string "content" property only
    /// when "content" is among the required fields. For example, Schema("path", p, "path",
    /// "content") gives both properties, both required, and no others allowed.
    /// </summary>
    private static JsonElement Schema(string required, object property, params string[] requiredFields)
    {
        var properties = new Dictionary<string, object?> { [required] = property };
        if (requiredFields.Contains("content", StringComparer.Ordinal)) properties["content"] = new { type = "string" };
        return JsonSerializer.SerializeToElement(new
        {
            type = "object",
            properties,
            required = requiredFields,
            additionalProperties = false
        });
    }
    /// <summary>
    /// Builds the MCP invocation schema. Blank names are skipped, and duplicates keep the first
    /// tool by ordinal name. Each tool adds an allOf branch that applies its argument schema when
    /// "tool" equals its name.
    /// </summary>
    private static JsonElement McpSchema(IReadOnlyList<InstalledMcpTool> tools)
    {
        var exactTools = tools.Where(tool => !string.IsNullOrWhiteSpace(tool.Name))
            .GroupBy(tool => tool.Name, StringComparer.Ordinal).Select(group => group.First()).ToArray();
        var names = exactTools.Select(tool => tool.Name).Where(name => !string.IsNullOrWhiteSpace(name)).ToArray();
        var branches = new System.Text.Json.Nodes.JsonArray();
        foreach (var tool in exactTools)
        {
            // A tool's input schema is used only when it is an object of at most 49,152 UTF-8
            // bytes; otherwise arguments just need to be an object.
            var arguments = tool.InputSchema is { ValueKind: JsonValueKind.Object } inputSchema && Encoding.UTF8.GetByteCount(inputSchema.GetRawText()) <= 49_152
                ? System.Text.Json.Nodes.JsonNode.Parse(inputSchema.GetRawText())!
                : new System.Text.Json.Nodes.JsonObject { ["type"] = "object" };
            branches.Add(new System.Text.Json.Nodes.JsonObject
            {
                ["if"] = new System.Text.Json.Nodes.JsonObject { ["properties"] = new System.Text.Json.Nodes.JsonObject { ["tool"] = new System.Text.Json.Nodes.JsonObject { ["const"] = tool.Name } }, ["required"] = new System.Text.Json.Nodes.JsonArray("tool") },
                ["then"] = new System.Text.Json.Nodes.JsonObject { ["properties"] = new System.Text.Json.Nodes.JsonObject { ["arguments"] = arguments } }
            });
        }
        var schema = new System.Text.Json.Nodes.JsonObject
        {
            ["type"] = "object",
            ["required"] = new System.Text.Json.Nodes.JsonArray("tool", "arguments"),
            ["properties"] = new System.Text.Json.Nodes.JsonObject
            {
                ["tool"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "string", ["enum"] = JsonSerializer.SerializeToNode(names.ToArray()) },
                ["arguments"] = new System.Text.Json.Nodes.JsonObject { ["type"] = "object" }
            },
            ["additionalProperties"] = false,
            ["allOf"] = branches
        };
        return JsonSerializer.SerializeToElement(schema);
    }
    /// <summary>
    /// Narrows an MCP descriptor to the tools the grant and the node allowlist both permit,
    /// returning null if the schema has no tool enum or nothing survives. Argument schemas are
    /// recovered from the existing branches, and tools without one fall back to a plain object
    /// schema.
    /// </summary>
    private WorkflowVNextSdkOperationDescriptor? FilterMcpDescriptor(
        WorkflowVNextSdkOperationDescriptor descriptor, WorkflowVNextSdkExecutionAuthority authority, JsonElement node)
    {
        if (!descriptor.InputSchema.TryGetProperty("properties", out var properties) ||
            !properties.TryGetProperty("tool", out var toolProperty) ||
            !toolProperty.TryGetProperty("enum", out var enumerated) || enumerated.ValueKind != JsonValueKind.Array) return null;
        var allowed = enumerated.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String)
            .Select(item => item.GetString()!).Where(tool => GrantAllows(authority, "mcp.invoke", tool) && IsMcpToolAllowlisted(node, tool)).ToArray();
        if (allowed.Length == 0) return null;
        var tools = allowed.Select(tool => new InstalledMcpTool(tool, null, TryReadMcpArgumentsSchema(descriptor.InputSchema, tool))).ToArray();
        return Descriptor(descriptor.Name, descriptor.Description, McpSchema(tools), descriptor.RequiredCapabilities, descriptor.RequiredResources);
    }

    /// <summary>
    /// Returns a clone of the first allOf branch's arguments schema whose if-condition names this
    /// tool by an ordinal-equal const, or null if none matches.
    /// </summary>
    private static JsonElement? TryReadMcpArgumentsSchema(JsonElement schema, string tool)
    {
        if (!schema.TryGetProperty("allOf", out var branches) || branches.ValueKind != JsonValueKind.Array)
            return null;
        foreach (var branch in branches.EnumerateArray())
        {
            if (branch.TryGetProperty("if", out var condition) &&
                condition.TryGetProperty("properties", out var properties) &&
                properties.TryGetProperty("tool", out var constantTool) &&
                constantTool.TryGetProperty("const", out var exact) &&
                exact.ValueKind == JsonValueKind.String && string.Equals(exact.GetString(), tool, StringComparison.Ordinal) &&
                branch.TryGetProperty("then", out var then) &&
                then.TryGetProperty("properties", out var thenProperties) &&
                thenProperties.TryGetProperty("arguments", out var arguments) &&
                arguments.ValueKind == JsonValueKind.Object)
                return arguments.Clone();
        }
        return null;
    }
}
