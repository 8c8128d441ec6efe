/*
 * Runs the control nodes of a workflow run: state initialization, state reads and writes,
 * variables, filters and custom code. ExecuteAsync first confirms that the run exists, matches the
 * invocation's account and version, is still running and is still leased to this execution owner,
 * and only then dispatches on the node's kind. State nodes go through the store's owner-scoped
 * state namespace. Variable, state-write and custom-code values come from ResolveConfiguredValue,
 * which reads node config, the node's input, trigger input and earlier node results. Filters and
 * custom code run in the sandboxed TypeScript runtime, except TypeScript custom code, which runs
 * through the typed runtime only after the node matches the published graph.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Code.Server;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

/// <summary>
/// Executes the initialize, state, variable, filter and custom-code control nodes of a running workflow.
/// </summary>
internal sealed class WorkflowVNextControlNodeExecutor : IWorkflowVNextControlNodeExecutor
{
    /// <summary>
    /// Used when the node has no integer timeLimitMs; MaxCodeTimeoutMs is the upper clamp applied
    /// in ReadBoundedTimeout.
    /// </summary>
    const int DefaultCodeTimeoutMs = 1000;
    const int MaxCodeTimeoutMs = 10_000;

    /// <summary>
    /// Assigned once in the constructor; the store supplies run, lease, state and execution-source
    /// lookups for every node kind.
    /// </summary>
    WorkflowVNextStore store;
    SandboxedTypeScriptRuntime typescript;
    /// <summary>
    /// Optional, and needed only for custom-code nodes whose codeLanguage is typescript; when it is
    /// null that path throws workflow_typescript_runtime_unavailable.
    /// </summary>
    IWorkflowVNextTypeScriptRuntime? typeScriptRuntime;

    public WorkflowVNextControlNodeExecutor(
        WorkflowVNextStore store,
        SandboxedTypeScriptRuntime typescript,
        IWorkflowVNextTypeScriptRuntime? typeScriptRuntime = null)
    {
        this.store = store;
        this.typescript = typescript;
        this.typeScriptRuntime = typeScriptRuntime;
    }

    /// <summary>
    /// Keep this list in step with the switch in ExecuteAsync, which throws for any kind not listed
    /// here.
    /// </summary>
    internal static bool Supports(string nodeKind) => nodeKind is "initialize" or "state" or "variable" or "filter" or "custom-code";

    public async ValueTask<WorkflowVNextControlNodeResult> ExecuteAsync(
        WorkflowVNextMafNodeInvocation invocation,
        int attemptNumber,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(invocation);
        // Attempts are numbered from 1; the number is only validated here and is not passed on.
        if (attemptNumber < 1) throw new InvalidOperationException("node_attempt_invalid");
        var run = await store.GetRunAsync(invocation.AccountId, invocation.RunId, cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();
        // Any mismatch of account, version, run state or live owner is reported as a lost lease,
        // so no node work or state write happens for a run this owner no longer holds.
        if (run.Owner.AccountId != invocation.AccountId || run.VersionId != invocation.VersionId ||
            run.State != "running" ||
            !await store.IsLiveExecutionOwnerAsync(invocation.AccountId, invocation.RunId, invocation.ExecutionOwner, cancellationToken))
            throw new WorkflowVNextExecutionLeaseLostException();
        // A missing or non-string kind yields null and falls to the throwing default arm.
        var kind = StringProperty(invocation.Node, "kind");
        return kind switch
        {
            "initialize" => await InitializeAsync(invocation, run.InstanceId, cancellationToken),
            "state" => await ExecuteStateAsync(invocation, run.InstanceId, cancellationToken),
            "variable" => await ExecuteVariableAsync(invocation, cancellationToken),
            "filter" => await ExecuteFilterAsync(invocation, cancellationToken),
            "custom-code" => await ExecuteCustomCodeAsync(invocation, cancellationToken),
            _ => throw new InvalidOperationException("control_node_not_supported_by_vnext_executor")
        };
    }

    async ValueTask<WorkflowVNextControlNodeResult> InitializeAsync(
        WorkflowVNextMafNodeInvocation invocation,
        string instanceId,
        CancellationToken cancellationToken)
    {
        // InitializeAsync requires stateSchema to be a JSON object; a missing or non-object value
        // throws state_schema_invalid.
        var schemaValue = Property(invocation.Node, "stateSchema");
        if (schemaValue is not { ValueKind: JsonValueKind.Object })
            throw new InvalidOperationException("state_schema_invalid");
        // Parsed into a mutable JsonObject copy so that "version" can be removed without touching
        // the invocation's node element.
        var schema = JsonNode.Parse(schemaValue.Value.GetRawText())!.AsObject();
        // Must run before the removal below, because ReadSchemaVersion falls back to the schema's
        // own version field.
        var schemaVersion = ReadSchemaVersion(invocation.Node, schema);
        schema.Remove("version");
        var snapshot = await store.InitializeOwnedStateNamespaceAsync(
            invocation.AccountId,
            invocation.RunId,
            invocation.ExecutionOwner,
            instanceId,
            schemaVersion,
            schema,
            cancellationToken);
        // Reports the schema version from the snapshot the store returns, not the locally computed
        // one.
        return new WorkflowVNextControlNodeResult(new JsonObject
        {
            ["initialized"] = true,
            ["schemaVersion"] = snapshot.SchemaVersion
        });
    }

    async ValueTask<WorkflowVNextControlNodeResult> ExecuteStateAsync(
        WorkflowVNextMafNodeInvocation invocation,
        string instanceId,
        CancellationToken cancellationToken)
    {
        // A node with no string operation reads; "initialize" is delegated before key validation,
        // so it needs no key.
        var operation = StringProperty(invocation.Node, "operation") ?? "read";
        if (operation == "initialize") return await InitializeAsync(invocation, instanceId, cancellationToken);
        var key = StringProperty(invocation.Node, "key");
        // Keys must be non-blank and at most 128 characters.
        if (string.IsNullOrWhiteSpace(key) || key.Length > 128) throw new InvalidOperationException("state_key_invalid");
        // Reads return the stored text parsed as JSON, with a blank result becoming null; write
        // and update both store the resolved "input" value, and the final argument is true only
        // for update.
        return operation switch
        {
            "read" => new WorkflowVNextControlNodeResult(EnsureOutput(ParseJson(await store.GetOwnedStateItemAsync(
                invocation.AccountId, invocation.RunId, invocation.ExecutionOwner, instanceId, key, cancellationToken)))),
            "write" or "update" => new WorkflowVNextControlNodeResult(EnsureOutput(ParseJson(await store.PutOwnedStateItemAsync(
                invocation.AccountId, invocation.RunId, invocation.ExecutionOwner, instanceId, key,
                ResolveConfiguredValue(invocation.Node, "input", invocation.Input, invocation.TriggerInput, invocation.NodeResults), cancellationToken,
                operation == "update")))),
            _ => throw new InvalidOperationException("state_operation_unsupported")
        };
    }

    async ValueTask<WorkflowVNextControlNodeResult> ExecuteVariableAsync(
        WorkflowVNextMafNodeInvocation invocation,
        CancellationToken cancellationToken)
    {
        var variable = StringProperty(invocation.Node, "variable");
        // The name must be non-blank and match WorkflowValues.VariableName, the same test
        // ResolveVariablesAsync uses when collecting variables.
        if (string.IsNullOrWhiteSpace(variable) || !WorkflowValues.VariableName.IsMatch(variable))
            throw new InvalidOperationException("variable_name_invalid");
        var value = ResolveConfiguredValue(invocation.Node, "value", invocation.Input, invocation.TriggerInput, invocation.NodeResults);
        // The returned node value, not the global variable row, is the contract's downstream output.
        await DemandSourceGraphAsync(invocation, cancellationToken);
        // The graph returned by DemandSourceGraphAsync is discarded; the call only has to succeed,
        // so a missing source identity or a failed store lookup aborts before the value is
        // returned.
        return new WorkflowVNextControlNodeResult(EnsureOutput(value));
    }

    async ValueTask<WorkflowVNextControlNodeResult> ExecuteFilterAsync(
        WorkflowVNextMafNodeInvocation invocation,
        CancellationToken cancellationToken)
    {
        var filter = Property(invocation.Node, "filter");
        if (filter is not { ValueKind: JsonValueKind.Object }) throw new InvalidOperationException("filter_invalid");
        // Only custom filters need the variables, which requires loading the source graph; other
        // operators get an empty object.
        var variables = StringProperty(filter.Value, "op") == "custom"
            ? await ResolveVariablesAsync(invocation, cancellationToken)
            : new JsonObject();
        // For array input each element is tested on its own and the matches are deep-cloned into a
        // new array in their original order; for example, three items where only the second
        // matches yield a one-element array, and no branch is set.
        if (invocation.Input is JsonArray items)
        {
            var output = new JsonArray();
            foreach (var item in items)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (await EvaluateFilterAsync(filter.Value, ToElement(item), invocation, variables, cancellationToken))
                    output.Add(item?.DeepClone());
            }
            return new WorkflowVNextControlNodeResult(output);
        }
        // For non-array input a match returns a clone of the input on the success branch; a miss
        // returns {"value": null} on the failure branch, while the status stays "success" in both
        // cases.
        var matched = await EvaluateFilterAsync(filter.Value, ToElement(invocation.Input), invocation, variables, cancellationToken);
        return new WorkflowVNextControlNodeResult(matched ? invocation.Input?.DeepClone() : new JsonObject { ["value"] = null },
            "success", null, matched ? "success" : "failure");
    }

    async ValueTask<bool> EvaluateFilterAsync(
        JsonElement filter,
        JsonElement input,
        WorkflowVNextMafNodeInvocation invocation,
        JsonObject variables,
        CancellationToken cancellationToken)
    {
        // A filter without a string op defaults to "eq"; every op except custom is handled by
        // WorkflowOperators.EvaluateFilter.
        var op = StringProperty(filter, "op") ?? "eq";
        if (op != "custom") return WorkflowOperators.EvaluateFilter(filter, input);
        var code = StringProperty(filter, "code");
        if (string.IsNullOrWhiteSpace(code)) throw new InvalidOperationException("filter_code_missing");
        // The single tested value appears as item, as input and as a one-element items array;
        // trigger falls back to the node's whole input when there is no trigger input, and steps
        // falls back to an empty object.
        JsonObject sandboxInput = new()
        {
            ["item"] = JsonNode.Parse(input.GetRawText()),
            ["input"] = JsonNode.Parse(input.GetRawText()),
            ["items"] = new JsonArray(JsonNode.Parse(input.GetRawText())),
            ["trigger"] = invocation.TriggerInput?.DeepClone() ?? invocation.Input?.DeepClone(),
            ["vars"] = variables.DeepClone(),
            ["steps"] = invocation.NodeResults?.DeepClone() ?? new JsonObject()
        };
        // TypeScript filters receive the existing typed runtime contract and must return boolean.
        using var document = JsonDocument.Parse(sandboxInput.ToJsonString());
        // Runs the filter source in the sandbox with the node's bounded timeout.
        var result = await this.typescript.ExecuteAsync(new SandboxedTypeScript.Request(
            code,
            document.RootElement,
            false,
            ReadBoundedTimeout(invocation.Node),
            null,
            null), cancellationToken);
        // A sandbox failure becomes filter_ followed by the sandbox code, or filter_sandbox_failed
        // when no code is given.
        if (!result.Ok) throw new InvalidOperationException($"filter_{result.Code ?? "sandbox_failed"}");
        // The result must be a JSON true or false; numbers, strings or null are rejected rather
        // than treated as truthy.
        if (result.Value is not { ValueKind: JsonValueKind.True or JsonValueKind.False } predicate)
            throw new InvalidOperationException("filter_custom_result_invalid");
        return predicate.GetBoolean();
    }

    async ValueTask<WorkflowVNextControlNodeResult> ExecuteCustomCodeAsync(
        WorkflowVNextMafNodeInvocation invocation,
        CancellationToken cancellationToken)
    {
        var code = StringProperty(invocation.Node, "code");
        if (string.IsNullOrWhiteSpace(code)) throw new InvalidOperationException("custom_code_missing");
        var variables = await ResolveVariablesAsync(invocation, cancellationToken);
        var input = ResolveConfiguredValue(invocation.Node, "input", invocation.Input, invocation.TriggerInput, invocation.NodeResults);
        // Unlike a filter, the whole resolved input is passed: items is the input itself when it
        // is an array and a one-element array otherwise, and nodes carries a second copy of the
        // earlier node results.
        JsonObject sandboxInput = new()
        {
            ["item"] = input?.DeepClone(),
            ["input"] = input?.DeepClone(),
            ["items"] = input is JsonArray array ? array.DeepClone() : new JsonArray(input?.DeepClone()),
            ["trigger"] = invocation.TriggerInput?.DeepClone() ?? input?.DeepClone(),
            ["vars"] = variables,
            ["steps"] = invocation.NodeResults?.DeepClone() ?? new JsonObject(),
            ["nodes"] = invocation.NodeResults?.DeepClone() ?? new JsonObject()
        };
        // Parsed before branching, so it reflects the shared context including nodes, but only the
        // sandbox path below uses it.
        using var document = JsonDocument.Parse(sandboxInput.ToJsonString());
        var timeoutMs = ReadBoundedTimeout(invocation.Node);
        if (StringProperty(invocation.Node, "codeLanguage") == "typescript")
        {
            if (this.typeScriptRuntime is null) throw new InvalidOperationException("workflow_typescript_runtime_unavailable");
            // The source is identified by ExecutionSourceId, then VersionId, and the call throws
            // when both are null.
            var source = await store.ResolveOwnedExecutionSourceAsync(invocation.AccountId, invocation.RunId, invocation.ExecutionOwner,
                invocation.ExecutionSourceKind, invocation.ExecutionSourceId ?? invocation.VersionId ?? throw new InvalidOperationException("workflow_execution_source_identity_invalid"), cancellationToken);
            var graph = source.Graph;
            // SingleOrDefault throws if two published nodes share this id, so an ambiguous graph
            // cannot pick one at random.
            var publishedNode = graph["nodes"] is JsonArray nodes
                ? nodes.OfType<JsonObject>().SingleOrDefault(node => node["id"]?.GetValue<string>() == invocation.NodeId)
                : null;
            // The invocation's node must deep-equal the published node exactly; any edited field
            // fails with typescript_published_node_mismatch.
            if (publishedNode is null || !JsonNode.DeepEquals(publishedNode, JsonNode.Parse(invocation.Node.GetRawText())))
                throw new InvalidOperationException("typescript_published_node_mismatch");
            // A null RuntimeJson is parsed as the JSON literal null and handed to ResolveBinding.
            using var runtimeDocument = JsonDocument.Parse(source.RuntimeJson ?? "null");
            // The publication and source run are authoritative; never dispatch merely by mutable node id.
            var binding = WorkflowVNextTypeScriptPublication.ResolveBinding(runtimeDocument.RootElement, invocation.Node);
            // The typed runtime receives no nodes key, and its trigger has no fallback to the
            // input, so it is null when there is no trigger input.
            sandboxInput.Remove("nodes");
            sandboxInput["trigger"] = invocation.TriggerInput?.DeepClone();
            // Validate the same context that the isolate receives before the typed runtime runs.
            WorkflowVNextTypeScriptToolchain.ValidateContext(graph, publishedNode, sandboxInput);
            // Execution is addressed by the bound component digest, not by the code string on the
            // node.
            var runtimeOutput = await this.typeScriptRuntime.ExecuteAsync(
                invocation.AccountId,
                binding.ComponentDigest,
                sandboxInput,
                timeoutMs,
                cancellationToken);
            // The runtime's output is checked against the node's output schema before it is
            // returned.
            WorkflowVNextGraphExecution.ValidateNodeOutputSchema(invocation.Node, runtimeOutput);
            return new WorkflowVNextControlNodeResult(EnsureOutput(runtimeOutput));
        }
        // Non-TypeScript custom code sends the node's code string and the full context to the
        // sandbox.
        var result = await this.typescript.ExecuteAsync(new SandboxedTypeScript.Request(
            code,
            document.RootElement,
            false,
            timeoutMs,
            null,
            null), cancellationToken);
        // A successful run that returns no value is treated as a failure, and the error code is
        // prefixed with custom_code_.
        if (!result.Ok || result.Value is not { } value)
            throw new InvalidOperationException($"custom_code_{result.Code ?? "sandbox_failed"}");
        return new WorkflowVNextControlNodeResult(EnsureOutput(JsonNode.Parse(value.GetRawText())));
    }

    /// <summary>
    /// Maps each variable node's name to the "output" field of that node's recorded result, in
    /// graph order, so a later node with the same name overwrites an earlier one; nodes without a
    /// valid name or a recorded result are skipped.
    /// </summary>
    async Task<JsonObject> ResolveVariablesAsync(WorkflowVNextMafNodeInvocation invocation, CancellationToken cancellationToken)
    {
        var graph = await DemandSourceGraphAsync(invocation, cancellationToken);
        var result = new JsonObject();
        // The source graph is still loaded first, so a failed lookup throws even when the result
        // would be empty.
        if (!graph.TryGetProperty("nodes", out var nodes) || nodes.ValueKind != JsonValueKind.Array || invocation.NodeResults is null)
            return result;
        foreach (var node in nodes.EnumerateArray())
        {
            if (StringProperty(node, "kind") != "variable" || StringProperty(node, "id") is not { } id) continue;
            var name = StringProperty(node, "variable");
            if (name is null || !WorkflowValues.VariableName.IsMatch(name) || !invocation.NodeResults.TryGetPropertyValue(id, out var value) ||
                value is not JsonObject wrapper || !wrapper.TryGetPropertyValue("output", out var output))
                continue;
            result[name] = output?.DeepClone();
        }
        return result;
    }

    async Task<JsonElement> DemandSourceGraphAsync(WorkflowVNextMafNodeInvocation invocation, CancellationToken cancellationToken)
    {
        var source = await store.ResolveOwnedExecutionSourceAsync(invocation.AccountId, invocation.RunId,
            invocation.ExecutionOwner, invocation.ExecutionSourceKind,
            invocation.ExecutionSourceId ?? invocation.VersionId ?? throw new InvalidOperationException("workflow_execution_source_identity_invalid"),
            cancellationToken);
        // The root is cloned because the document is disposed when the method returns.
        using var document = JsonDocument.Parse(source.GraphJson);
        return document.RootElement.Clone();
    }

    /// <summary>
    /// An absent field yields a clone of the input; a non-string value is used as literal JSON; a
    /// string is read as a reference when it matches a known prefix and otherwise returned as a
    /// literal string.
    /// </summary>
    static JsonNode? ResolveConfiguredValue(JsonElement node, string field, JsonNode? input, JsonNode? trigger, JsonObject? nodeResults)
    {
        if (!node.TryGetProperty(field, out var configured)) return input?.DeepClone();
        if (configured.ValueKind != JsonValueKind.String) return JsonNode.Parse(configured.GetRawText());
        var text = configured.GetString() ?? string.Empty;
        if (text.StartsWith("input.", StringComparison.Ordinal)) return ReadConfiguredPath(input, text[6..]);
        if (text is "input" or "previous" or "previous.output" or "output") return input?.DeepClone();
        // "previous.output." must be tested before "previous."; otherwise
        // "previous.output.user.name" would look up output.user.name instead of user.name in the
        // input.
        if (text.StartsWith("previous.output.", StringComparison.Ordinal)) return ReadConfiguredPath(input, text[16..]);
        if (text.StartsWith("previous.", StringComparison.Ordinal)) return ReadConfiguredPath(input, text[9..]);
        if (text.StartsWith("trigger.", StringComparison.Ordinal))
        {
            if (trigger is not null) return ReadConfiguredPath(trigger, text[8..]);
            throw new InvalidOperationException("control_reference_missing");
        }
        if (text.StartsWith("nodes.", StringComparison.Ordinal))
        {
            if (nodeResults is not null) return ReadConfiguredPath(nodeResults, text[6..]);
            throw new InvalidOperationException("control_reference_missing");
        }
        // "$." references accept only trigger and nodes, whole or with a path; any other "$."
        // string throws control_reference_invalid instead of becoming a literal.
        if (text.StartsWith("$.", StringComparison.Ordinal))
        {
            var pathValue = text[2..];
            if (pathValue == "trigger") return trigger?.DeepClone() ?? throw new InvalidOperationException("control_reference_missing");
            if (pathValue == "nodes") return nodeResults?.DeepClone() ?? throw new InvalidOperationException("control_reference_missing");
            if (pathValue.StartsWith("trigger.", StringComparison.Ordinal))
                return trigger is not null ? ReadConfiguredPath(trigger, pathValue[8..]) : throw new InvalidOperationException("control_reference_missing");
            if (pathValue.StartsWith("nodes.", StringComparison.Ordinal))
                return nodeResults is not null ? ReadConfiguredPath(nodeResults, pathValue[6..]) : throw new InvalidOperationException("control_reference_missing");
            throw new InvalidOperationException("control_reference_invalid");
        }
        return JsonValue.Create(text);
    }

    /// <summary>
    /// A node-level schemaVersion takes precedence over the schema's own version; either must be a
    /// positive 32-bit integer, and 1 is used when both are absent.
    /// </summary>
    static int ReadSchemaVersion(JsonElement node, JsonObject schema)
    {
        if (node.TryGetProperty("schemaVersion", out var field))
            return field.TryGetInt32(out var declared) && declared > 0 ? declared : throw new InvalidOperationException("state_schema_version_invalid");
        if (schema.TryGetPropertyValue("version", out var value))
            return value is JsonValue schemaValue && schemaValue.TryGetValue<int>(out var version) && version > 0
                ? version
                : throw new InvalidOperationException("state_schema_version_invalid");
        return 1;
    }

    /// <summary>
    /// A path that cannot be followed throws control_reference_missing; a property that exists with
    /// a JSON null value returns null.
    /// </summary>
    static JsonNode? ReadConfiguredPath(JsonNode? source, string path)
    {
        if (!TryReadPath(source, path, out var value)) throw new InvalidOperationException("control_reference_missing");
        return value;
    }

    /// <summary>
    /// The same lookup as ReadConfiguredPath, failing with input_binding_value_missing instead.
    /// </summary>
    static JsonNode? ReadPath(JsonNode? source, string path)
        => TryReadPath(source, path, out var value) ? value : throw new InvalidOperationException("input_binding_value_missing");

    /// <summary>
    /// An empty path returns a clone of the whole source; more than 18 segments or a blank segment
    /// fails; only object properties are followed, so arrays cannot be indexed. For example, "a.b"
    /// on {"a":{"b":2}} returns 2, and "a.c" fails.
    /// </summary>
    static bool TryReadPath(JsonNode? source, string path, out JsonNode? result)
    {
        result = default;
        JsonNode? current = source;
        if (string.IsNullOrEmpty(path)) { result = source?.DeepClone(); return true; }
        var parts = path.Split('.');
        if (parts.Length > 18 || parts.Any(string.IsNullOrWhiteSpace)) return false;
        foreach (var part in parts)
        {
            if (current is not JsonObject obj || !obj.TryGetPropertyValue(part, out current)) return false;
        }
        result = current?.DeepClone();
        return true;
    }

    /// <summary>
    /// For example, 50000 becomes 10000, 0 becomes 1, and a missing or non-integer value gives
    /// 1000.
    /// </summary>
    static int ReadBoundedTimeout(JsonElement node)
        => node.TryGetProperty("timeLimitMs", out var value) && value.TryGetInt32(out var declared)
            ? Math.Clamp(declared, 1, MaxCodeTimeoutMs) : DefaultCodeTimeoutMs;

    /// <summary>
    /// Blank text is treated as no value and returns null rather than failing to parse.
    /// </summary>
    static JsonNode? ParseJson(string? value) => string.IsNullOrWhiteSpace(value) ? null : JsonNode.Parse(value);
    /// <summary>
    /// Returns its argument unchanged.
    /// </summary>
    static JsonNode? EnsureOutput(JsonNode? value) => value;
    /// <summary>
    /// A null node becomes a JSON null element, and the root is cloned so it outlives the disposed
    /// document.
    /// </summary>
    static JsonElement ToElement(JsonNode? value)
    {
        using var document = JsonDocument.Parse(value?.ToJsonString() ?? "null");
        return document.RootElement.Clone();
    }

    /// <summary>
    /// A non-object source or a missing property gives null.
    /// </summary>
    static JsonElement? Property(JsonElement source, string name)
        => source.ValueKind == JsonValueKind.Object && source.TryGetProperty(name, out var value) ? value : null;

    /// <summary>
    /// A string is returned only when the property exists and is a JSON string; any other kind
    /// gives null.
    /// </summary>
    static string? StringProperty(JsonElement source, string name)
        => source.ValueKind == JsonValueKind.Object &&
           source.TryGetProperty(name, out var value) &&
           value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
