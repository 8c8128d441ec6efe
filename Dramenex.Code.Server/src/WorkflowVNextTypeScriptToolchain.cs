/*
 * Compiles or type-checks one workflow node's TypeScript code by running an external Node tool
 * inside a scratch work directory, and checks runtime context values against schemas derived from
 * the graph. InvokeAsync takes one of two compilation permits without waiting, builds and
 * validates the context schemas, sends the request to the tool process, and in compile mode reads
 * back the produced component file. CompileAsync turns a failed reply into validation diagnostics
 * and otherwise checks the component's SHA-256 digest against the digest the tool reported. The
 * permit is returned when the call ends, unless CompilationSlotRetention was told the process may
 * still be running; then it is returned only when that process scope is disposed.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Contracts.Workflow;
using Dramenex.NativeProcessIsolation;

namespace Dramenex.Code.Server;

internal sealed class WorkflowVNextTypeScriptToolchain : IWorkflowVNextTypeScriptCompiler
{
    private readonly WorkflowVNextTypeScriptRuntimeOptions _options;
    private readonly WorkflowVNextCodeArtifactStore _artifacts;
    /// <summary>
    /// Two permits; WaitAsync(0) makes a third concurrent call fail at once with
    /// typescript_compiler_busy instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _compilationSlots = new(2, 2);
    public WorkflowVNextTypeScriptToolchain(WorkflowVNextTypeScriptRuntimeOptions options, WorkflowVNextCodeArtifactStore artifacts) { _options = options; _artifacts = artifacts; }
    internal bool Available => _options.Available;

    public async Task<WorkflowVNextTypeScriptCompiledComponent> CompileAsync(JsonObject graph, JsonObject node, CancellationToken cancellationToken)
    {
        var (reply, bytes) = await InvokeAsync(graph, node, "compile", cancellationToken);
        if (reply["ok"]?.GetValue<bool>() != true)
        {
            // At most 100 diagnostics are kept, each pointed at /nodes/{id}/code, with generic
            // code and message text when the tool omits them; if none remain, one generic
            // diagnostic at /nodes is thrown instead.
            var reported = reply["diagnostics"] is JsonArray diagnostics
                ? diagnostics.OfType<JsonObject>().Take(100).Select(item => new WorkflowDiagnostic(item["code"]?.ToString() ?? "typescript_compile_failed", item["message"]?.GetValue<string>() ?? "TypeScript could not be compiled.", "error", $"/nodes/{node["id"]}/code")).ToArray()
                : null;
            throw new WorkflowVNextValidationException(reported is { Length: > 0 }
                ? reported
                : [new WorkflowDiagnostic("typescript_compile_failed", "TypeScript could not be compiled.", "error", "/nodes")]);
        }
        var component = bytes ?? throw new InvalidOperationException("typescript_component_missing");
        // Lowercase hex SHA-256 of the bytes actually read, which must equal the tool's
        // componentDigest exactly.
        var digest = Convert.ToHexString(SHA256.HashData(component)).ToLowerInvariant();
        if (reply["componentDigest"]?.GetValue<string>() != digest) throw new InvalidOperationException("typescript_component_digest_mismatch");
        return new(component, RequiredString(reply, "artifactDigest"), RequiredString(reply, "contextDigest"), RequiredString(reply, "toolchainDigest"));
    }
    internal async Task<JsonObject> CheckAsync(JsonObject graph, JsonObject node, CancellationToken cancellationToken) => (await InvokeAsync(graph, node, "check", cancellationToken)).Reply;
    private async Task<(JsonObject Reply, byte[]? Bytes)> InvokeAsync(JsonObject graph, JsonObject node, string mode, CancellationToken cancellationToken)
    {
        if (!_options.Available) throw new WorkflowVNextValidationException([new("workflow_typescript_runtime_unavailable", "This server does not have the Workflow TypeScript toolchain installed.", "error", "/nodes")]);
        if (!await _compilationSlots.WaitAsync(0, cancellationToken)) throw new InvalidOperationException("typescript_compiler_busy");
        // Stays null until the work directory exists, so the finally block knows whether to
        // release the permit directly or through the retention object.
        CompilationSlotRetention? permitRetention = null;
        try
        {
            var schemas = Schemas(graph, node);
            ValidateSchemas(schemas);
            using var work = _artifacts.CreateWorkDirectory();
            // From here on the permit is released through this object, so a process reported as
            // unconfirmed keeps both the slot and the work directory.
            permitRetention = new(_compilationSlots, work);
            var output = Path.Combine(work.Path, "component.wasm");
            var request = new JsonObject { ["source"] = node["code"]?.DeepClone(), ["schemas"] = schemas, ["mode"] = mode, ["outputPath"] = output };
            // Check mode gets 30 seconds and compile mode 120 seconds; the Node heap is capped at
            // 512 MB by the flag.
            var reply = await WorkflowVNextTypeScriptProcess.RunAsync(_options.NodePath, ["--max-old-space-size=512", _options.ToolScriptPath], work.Path, request, TimeSpan.FromSeconds(mode == "check" ? 30 : 120), 2147483648, _options.InspectorPath, cancellationToken, work, permitRetention);
            if (mode != "compile" || reply["ok"]?.GetValue<bool>() != true) return (reply, null);
            // An output path that is a reparse point, such as a symlink, is rejected rather than
            // opened.
            if ((File.GetAttributes(output) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("typescript_component_invalid");
            await using var file = File.OpenRead(output);
            // The read is capped at 32 MiB, and an empty file is rejected on the next line.
            var component = await WorkflowVNextTypeScriptProcess.ReadBoundedAsync(file, 32 * 1024 * 1024, cancellationToken);
            if (component.Length == 0) throw new InvalidOperationException("typescript_component_invalid");
            return (reply, component);
        }
        finally
        {
            if (permitRetention is null) _compilationSlots.Release();
            else permitRetention.ReleaseIfNotRetained();
        }
    }
    /// <summary>
    /// Each node with a string id and an object outputSchema becomes steps[id] = {type: object,
    /// properties: {output: schema}}, and variable nodes are also keyed by their variable name; a
    /// later duplicate overwrites an earlier one. The trigger schema comes from
    /// trigger.payloadSchema, else runInputSchema, else the migrated manual input schema.
    /// </summary>
    internal static JsonObject Schemas(JsonObject graph, JsonObject node)
    {
        var variables = new JsonObject();
        var steps = new JsonObject();
        if (graph["nodes"] is JsonArray nodes) foreach (var item in nodes.OfType<JsonObject>())
            if (item["id"]?.GetValue<string>() is { } id && item["outputSchema"] is JsonObject output)
            {
                steps[id] = new JsonObject { ["type"] = "object", ["properties"] = new JsonObject { ["output"] = output.DeepClone() } };
                if (item["kind"]?.GetValue<string>() == "variable" && item["variable"]?.GetValue<string>() is { } variable) variables[variable] = output.DeepClone();
            }
        var result = new JsonObject { ["variableSchemas"] = variables, ["stepSchemas"] = steps };
        if (node["inputSchema"] is { } inputSchema) result["inputSchema"] = inputSchema.DeepClone();
        if (graph["trigger"] is JsonObject trigger && trigger["payloadSchema"] is JsonObject triggerSchema) result["triggerSchema"] = triggerSchema.DeepClone();
        else if (graph["runInputSchema"] is JsonObject runSchema) result["triggerSchema"] = runSchema.DeepClone();
        else using (var migrationDocument = JsonDocument.Parse(graph.ToJsonString()))
        {
            if (WorkflowVNextInputs.MigrateManualInputSchema(migrationDocument.RootElement) is { } migratedTriggerSchema)
                result["triggerSchema"] = JsonNode.Parse(migratedTriggerSchema.GetRawText());
        }
        return result;
    }
    private static void ValidateSchemas(JsonObject schemas)
    {
        foreach (var (key, value) in schemas)
        {
            // Each entry of the two map keys is validated as its own schema; any other key is
            // validated as a single schema. The cast relies on Schemas always storing JsonObjects
            // under those keys.
            IEnumerable<JsonNode?> schemaValues = key is "variableSchemas" or "stepSchemas" ? ((JsonObject)value!).Select(item => item.Value) : [value];
            foreach (var schemaValue in schemaValues)
            {
                // A null schema is passed as the JSON literal null, leaving IsValidSchema to
                // decide.
                using var schema = JsonDocument.Parse(schemaValue?.ToJsonString() ?? "null");
                if (!WorkflowVNextTypeScriptSchemas.IsValidSchema(schema.RootElement)) throw new WorkflowVNextValidationException([new("typescript_context_schema_invalid", "TypeScript context schemas must use the supported bounded JSON Schema subset.", "error", "/nodes")]);
            }
        }
    }
    /// <summary>
    /// Input and trigger values are matched whenever their schema exists, with a missing value
    /// matched as null. For vars and steps only keys present in both the schemas and the context
    /// are checked, so absent or extra context entries pass.
    /// </summary>
    internal static void ValidateContext(JsonObject graph, JsonObject node, JsonObject context)
    {
        var schemas = Schemas(graph, node);
        ValidateSchemas(schemas);
        foreach (var (schemaKey, valueKey) in new[] { ("inputSchema", "input"), ("triggerSchema", "trigger") })
            if (schemas[schemaKey] is { } schema) DemandMatch(schema, context[valueKey]);
        foreach (var (schemaKey, valueKey) in new[] { ("variableSchemas", "vars"), ("stepSchemas", "steps") })
            if (schemas[schemaKey] is JsonObject schemas2 && context[valueKey] is JsonObject values)
                foreach (var (key, schema) in schemas2) if (values.TryGetPropertyValue(key, out var value)) DemandMatch(schema!, value);
    }
    private static void DemandMatch(JsonNode schema, JsonNode? value)
    {
        // Both sides are turned back into JsonDocuments because the matcher works on JsonElements.
        using var schemaJson = JsonDocument.Parse(schema.ToJsonString());
        using var valueJson = JsonDocument.Parse(value?.ToJsonString() ?? "null");
        if (!WorkflowVNextTypeScriptSchemas.Matches(schemaJson.RootElement, valueJson.RootElement)) throw new InvalidOperationException("typescript_context_schema_mismatch");
    }
    /// <summary>
    /// A missing or null field throws typescript_compiler_reply_invalid.
    /// </summary>
    private static string RequiredString(JsonObject value, string name) => value[name]?.GetValue<string>() ?? throw new InvalidOperationException("typescript_compiler_reply_invalid");

    /// <summary>
    /// Holds the compilation permit while the tool process may still be running, so the slot and
    /// work directory outlive InvokeAsync.
    /// </summary>
    internal sealed class CompilationSlotRetention : IWorkflowVNextTypeScriptProcessRetentionOwner
    {
        private readonly SemaphoreSlim _slots;
        private readonly WorkflowVNextCodeArtifactStore.WorkDirectory _work;
        private INativeBoundedStdioProcess? _process;
        /// <summary>
        /// Set to 1 while an unconfirmed process holds the scope.
        /// </summary>
        private int _retained;
        /// <summary>
        /// Guards the single Release, because releasing SemaphoreSlim past its maximum count of 2
        /// throws.
        /// </summary>
        private int _permitReleased;

        public CompilationSlotRetention(SemaphoreSlim slots, WorkflowVNextCodeArtifactStore.WorkDirectory work)
        {
            _slots = slots;
            _work = work;
        }

        public void RetainForUnconfirmedProcess(INativeBoundedStdioProcess process)
        {
            // The first process recorded wins; repeated calls with the same process are allowed,
            // while a different process throws.
            var owner = Interlocked.CompareExchange(ref _process, process, null);
            if (owner is not null && !ReferenceEquals(owner, process)) throw new InvalidOperationException("typescript_compilation_scope_identity_changed");
            Interlocked.Exchange(ref _retained, 1);
            _work.RetainForUnconfirmedProcess();
        }

        public void OnConfirmedProcessScopeDisposed(INativeBoundedStdioProcess process)
        {
            // Calls for another process, or a second call after _retained was cleared, return
            // without releasing anything.
            if (!ReferenceEquals(Volatile.Read(ref _process), process) || Interlocked.Exchange(ref _retained, 0) == 0) return;
            try { _work.ReleaseAfterProcessScopeEmpty(); }
            finally { ReleasePermitOnce(); }
        }

        /// <summary>
        /// Called from InvokeAsync's finally; while retained, the disposal callback releases the
        /// permit instead.
        /// </summary>
        internal void ReleaseIfNotRetained() { if (Volatile.Read(ref _retained) == 0) ReleasePermitOnce(); }
        private void ReleasePermitOnce()
        {
            if (Interlocked.Exchange(ref _permitReleased, 1) == 0) _slots.Release();
        }
    }
}
