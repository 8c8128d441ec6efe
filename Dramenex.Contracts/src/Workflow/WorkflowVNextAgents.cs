/*
 * Validates workflow graph nodes of kind "agent" and "sub-workflow" and runs them. Validation adds
 * WorkflowDiagnostic errors to a caller-supplied list. ValidateGraph walks the nodes array and
 * sends each supported node to ValidateNode, which picks the agent or sub-workflow checks. Agent
 * nodes whose "agent" value is provider-completion or workflow-agent get the stricter LLM rules,
 * and their providerAccountInput selector is checked against the graph's instanceInputSchema.
 * Execute sends a node to a WorkflowVNextAgentStore. The remaining helpers parse and intersect
 * permissions, build causation chains, copy binding values out of a trigger document, and shape
 * error results.
 */
using System.Buffers;
using System.Collections;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.IO;

namespace Dramenex.Contracts.Workflow;

public static class WorkflowVNextAgents
{
    /// <summary>
    /// The same string is used as a node kind and as the property name that holds the agent mode,
    /// so StringProp(node, AgentNodeKind) reads the "agent" field.
    /// </summary>
    public const string AgentNodeKind = "agent";
    public const string SubWorkflowNodeKind = "sub-workflow";
    /// <summary>
    /// Upper bound on a sub-workflow node's maxDepth, enforced during validation.
    /// </summary>
    public const int MaxInvocationDepth = 8;
    public const int MaxInvocationsPerMinute = 32;
    /// <summary>
    /// Used by ResolveTimeoutMs when timeoutMs is absent or not an Int32. Validation limits
    /// explicit values to 1 through MaxTimeoutMs.
    /// </summary>
    public const int DefaultTimeoutMs = 30_000;
    public const int MaxTimeoutMs = 300_000;
    public const string DefaultCompletion = "sync";
    public const string ProviderCompletionAgent = "provider-completion";
    public const string WorkflowAgent = "workflow-agent";
    /// <summary>
    /// The agent defaults and maxima below are used in two ways. The Resolve* helpers return the
    /// default values, and ValidateLlmNode enforces the maxima.
    /// </summary>
    public const int DefaultAgentMaxIterations = 10;
    public const int MaxAgentIterations = 32;
    public const int DefaultAgentMaxToolCalls = 10;
    public const int MaxAgentToolCalls = 32;
    public const int DefaultMaxOutputTokens = 2048;
    /// <summary>
    /// Also used by BuildProviderInput as a character limit on single string values taken from the
    /// trigger.
    /// </summary>
    public const int MaxOutputTokens = 8_192;
    public const long MaxAgentTokens = 1_000_000;
    public const decimal MaxAgentCostUsd = 1_000m;
    public const int MaxAgentTools = 32;
    public const int MaxAgentToolScopes = 32;
    public const int MaxAgentToolScopeLength = 512;
    /// <summary>
    /// Selectors look like "$.instance.&lt;field&gt;". TryGetProviderAccountInputField strips this
    /// prefix to get the field name.
    /// </summary>
    private const string ProviderAccountInputPrefix = "$.instance.";
    /// <summary>
    /// Compared ordinally, so "Sync" is not a valid completion mode.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlySet<string> CompletionModes = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal) { "sync", "async" };
    public static readonly System.Collections.Generic.IReadOnlySet<string> SpawnResourceKinds = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal) { "project", "workspace", "target", "provider-account" };
    /// <summary>
    /// Matched case-insensitively after trimming. For example, " ALL " counts as broad.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlySet<string> BroadProfiles = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase) { "*", "all", "client", "legacy-client", "code", "app.legacy-client", "broad-client" };

    /// <summary>
    /// Accepts one or more ASCII letters, digits, '.', '_', ':' or '-'. It rejects empty strings,
    /// whitespace, '/', '$' and '*'.
    /// </summary>
    private static readonly Regex Handle = new("^[A-Za-z0-9._:-]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches scopes shaped as "&lt;anything&gt;@&lt;64 lowercase hex chars&gt;#&lt;handle&gt;".
    /// Such scopes need a capability.invoke tool, and every other scope needs mcp.invoke.
    /// </summary>
    private static readonly Regex CapabilityToolScope = new("^.+@[0-9a-f]{64}#[A-Za-z0-9._:-]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static bool IsSupportedNodeKind(string kind) => kind == AgentNodeKind || kind == SubWorkflowNodeKind;
    public static WorkflowVNextAgentStore CreateStore() => new();

    /// <summary>
    /// A missing or unsupported kind returns a non-executable failure with configuration category,
    /// and the kind is reported as "unknown" when absent. With no store argument, a new store is
    /// created for this call only.
    /// </summary>
    public static AgentExecutionResult Execute(JsonElement node, AgentExecuteRequest request, WorkflowVNextAgentStore? store = null)
    {
        var kind = StringProp(node, "kind");
        if (!IsSupportedNodeKind(kind)) return Fail(kind ?? "unknown", "failed", "node_not_executable", executable: false, errorCode: "node_not_executable", category: "configuration");
        var safeStore = store ?? CreateStore();
        return kind == AgentNodeKind ? safeStore.SpawnAgent(node, request) : safeStore.InvokeSubWorkflow(node, request);
    }

    /// <summary>
    /// Returns silently when graph is not an object or has no "nodes" array. The index counts every
    /// item, including skipped ones, so diagnostic paths match array positions. When
    /// instanceInputSchema is absent, the default (Undefined) element is passed on, and any
    /// providerAccountInput selector then fails the schema check.
    /// </summary>
    public static void ValidateGraph(JsonElement graph, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (graph.ValueKind != JsonValueKind.Object || !graph.TryGetProperty("nodes", out var nodes) || nodes.ValueKind != JsonValueKind.Array) return;
        var instanceSchema = graph.TryGetProperty("instanceInputSchema", out var schema) ? schema : default;
        var index = 0;
        foreach (var item in nodes.EnumerateArray())
        {
            var itemPath = $"{path}/nodes/{index}";
            index++;
            if (item.ValueKind != JsonValueKind.Object || !IsSupportedNodeKind(StringProp(item, "kind"))) continue;
            ValidateNode(item, itemPath, diagnostics);
            if (IsProviderCompletion(item) || IsWorkflowAgent(item)) ValidateProviderAccountInputSchema(item, itemPath, instanceSchema, diagnostics);
        }
    }

    /// <summary>
    /// Any other kind adds no diagnostics. The node must be a JSON object, since StringProp calls
    /// TryGetProperty.
    /// </summary>
    public static void ValidateNode(JsonElement node, string path, List<WorkflowDiagnostic> diagnostics)
    {
        var kind = StringProp(node, "kind");
        if (kind == AgentNodeKind) ValidateAgentNode(node, path, diagnostics);
        else if (kind == SubWorkflowNodeKind) ValidateSubWorkflowNode(node, path, diagnostics);
    }

    public static bool IsProviderCompletion(JsonElement node) => StringProp(node, "kind") == AgentNodeKind && StringProp(node, AgentNodeKind) == ProviderCompletionAgent;
    public static bool IsWorkflowAgent(JsonElement node) => StringProp(node, "kind") == AgentNodeKind && StringProp(node, AgentNodeKind) == WorkflowAgent;
    /// <summary>
    /// These resolvers do no range clamping. A node with maxIterations 100 resolves to 100, and
    /// only validation rejects values above the maxima. Missing, non-numeric or out-of-type values
    /// fall back to the default, or to null for tokens and cost.
    /// </summary>
    public static int ResolveMaxIterations(JsonElement node) => node.TryGetProperty("maxIterations", out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var iterations) ? iterations : DefaultAgentMaxIterations;
    public static int ResolveMaxToolCalls(JsonElement node) => node.TryGetProperty("maxToolCalls", out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var calls) ? calls : DefaultAgentMaxToolCalls;
    public static long? ResolveMaxTokens(JsonElement node) => node.TryGetProperty("maxTokens", out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var tokens) ? tokens : null;
    public static decimal? ResolveMaxCostUsd(JsonElement node) => node.TryGetProperty("maxCostUsd", out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var cost) ? cost : null;
    public static int ResolveMaxOutputTokens(JsonElement node) => node.TryGetProperty("maxOutputTokens", out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var outputTokens) ? outputTokens : DefaultMaxOutputTokens;

    /// <summary>
    /// Returns true as soon as one source is broad: the trimmed profile is in BroadProfiles, any
    /// permission name passes IsBroadPermission, or any resource kind is "*" or "all"
    /// (case-insensitive for "all"). Null arguments are skipped.
    /// </summary>
    public static bool IsBroadClientProfile(string? profile, IEnumerable<string>? permissions = null, IEnumerable<string>? resourceKinds = null)
    {
        if (!string.IsNullOrWhiteSpace(profile) && BroadProfiles.Contains(profile.Trim())) return true;
        if (permissions is not null) foreach (var permission in permissions) if (IsBroadPermission(permission)) return true;
        if (resourceKinds is not null && resourceKinds.ToArray().Any(static item => item == "*" || String.Equals(item, "all", StringComparison.OrdinalIgnoreCase))) return true;
        return false;
    }

    /// <summary>
    /// A non-blank sessionId, or a url, store, endpoint or client value that looks code-private,
    /// marks the node. An "agent" property given as an object is searched the same way, except that
    /// "client" is not checked there.
    /// </summary>
    public static bool IsCodePrivateStore(JsonElement node)
    {
        if (!String.IsNullOrWhiteSpace(StringProp(node, "sessionId"))) return true;
        foreach (var name in new[] { "url", "store", "endpoint", "client" })
            if (LooksLikeCodePrivate(StringProp(node, name))) return true;
        if (node.TryGetProperty("agent", out var agent) && agent.ValueKind == JsonValueKind.Object)
        {
            if (!String.IsNullOrWhiteSpace(StringProp(agent, "sessionId"))) return true;
            foreach (var name in new[] { "url", "store", "endpoint" })
                if (LooksLikeCodePrivate(StringProp(agent, name))) return true;
        }
        return false;
    }

    public static bool LooksLikeCodePrivate(string? value)
    {
        if (String.IsNullOrWhiteSpace(value)) return false;
        var normalized = value.Trim();
        return normalized.Contains("/v1/agent-sessions", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("agent.session", StringComparison.OrdinalIgnoreCase)
            || String.Equals(normalized, "agent-sessions", StringComparison.OrdinalIgnoreCase)
            || String.Equals(normalized, "code-private", StringComparison.OrdinalIgnoreCase)
            || String.Equals(normalized, "code.session", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the child permissions that some parent entry covers, in child order. For example,
    /// parent "repo.read" keeps child "repo.read:main", but parent "repo.read:main" drops child
    /// "repo.read:dev". Null inputs count as empty.
    /// </summary>
    public static IReadOnlyList<AgentPermission> IntersectPermissions(IEnumerable<AgentPermission> parent, IEnumerable<AgentPermission> child)
    {
        var parentSet = new HashSet<string>(StringComparer.Ordinal);
        foreach (var permission in parent ?? Array.Empty<AgentPermission>())
        {
            // A broad parent permission or a "*" parent scope empties the whole result instead of
            // granting everything. Each parent adds its "name:scope" key, and only an unscoped
            // parent adds its bare name, so only it grants a child any scope of that name.
            if (IsBroadPermission(permission.Name) || (!String.IsNullOrWhiteSpace(permission.Scope) && permission.Scope == "*")) return Array.Empty<AgentPermission>();
            parentSet.Add(PermissionKey(permission));
            if (String.IsNullOrWhiteSpace(permission.Scope)) parentSet.Add(permission.Name);
        }
        var result = new List<AgentPermission>();
        foreach (var permission in child ?? Array.Empty<AgentPermission>())
        {
            // A broad child name or "*" scope also empties the whole result, even if earlier
            // children were already kept.
            if (IsBroadPermission(permission.Name) || permission.Scope == "*") return Array.Empty<AgentPermission>();
            var key = PermissionKey(permission);
            if (parentSet.Contains(key) || parentSet.Contains(permission.Name)) result.Add(permission);
        }
        return result;
    }

    /// <summary>
    /// All-or-nothing form of IntersectPermissions. An empty child list is granted even when the
    /// parent is broad. Otherwise any broad or "*" parent denies. Each child must match a parent
    /// "name:scope" key, or a parent whose key is just the name, which happens only for unscoped
    /// parents.
    /// </summary>
    public static bool ChildPermissionsGranted(IReadOnlyList<AgentPermission> parent, IReadOnlyList<AgentPermission> child)
    {
        if (child.Count == 0) return true;
        if (parent.Any(item => IsBroadPermission(item.Name) || item.Scope == "*")) return false;
        var set = new HashSet<string>(parent.Select(PermissionKey), StringComparer.Ordinal);
        foreach (var permission in child)
            if (!set.Contains(PermissionKey(permission)) && !set.Contains(permission.Name)) return false;
        return true;
    }

    /// <summary>
    /// String items are split by ParsePermission. Object items take "name", falling back to "id",
    /// plus an optional "scope". Blank names and all other item kinds are skipped. Null or
    /// non-array input gives an empty list.
    /// </summary>
    public static IReadOnlyList<AgentPermission> ReadPermissions(JsonElement? value)
    {
        if (value is null || value.Value.ValueKind != JsonValueKind.Array) return Array.Empty<AgentPermission>();
        var result = new List<AgentPermission>();
        foreach (var item in value.Value.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String && !String.IsNullOrWhiteSpace(item.GetString())) result.Add(ParsePermission(item.GetString()!));
            else if (item.ValueKind == JsonValueKind.Object)
            {
                var name = StringProp(item, "name") ?? StringProp(item, "id");
                if (!String.IsNullOrWhiteSpace(name)) result.Add(new AgentPermission(name, StringProp(item, "scope")));
            }
        }
        return result;
    }

    /// <summary>
    /// The writer is disposed in its own block before the stream is read, so its buffered output is
    /// flushed first. The root is cloned so the element stays valid after the JsonDocument is
    /// disposed.
    /// </summary>
    public static JsonElement SnapshotObject(Action<Utf8JsonWriter> write)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream)) write(writer);
        using var document = JsonDocument.Parse(stream.ToArray());
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Builds an error object with a fixed shape, for example
    /// {"category":"authorization","code":"x","retryable":false,"source":"node","redaction":"none-required"}.
    /// </summary>
    public static JsonElement TypedError(string category, string code, string outcome, bool retryable = false, string source = "node") =>
        SnapshotObject(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("category", category);
            writer.WriteString("code", code);
            writer.WriteBoolean("retryable", retryable);
            writer.WriteString("source", source);
            writer.WriteString("redaction", "none-required");
            writer.WriteEndObject();
        });

    /// <summary>
    /// Copies the current path and appends identity only if it is not blank and not already
    /// present, while depth always grows by one. Example: depth 2 with path [a,b] and identity "c"
    /// gives depth 3 and [a,b,c]. Identity "a" gives depth 3 with [a,b] unchanged. Parent run and
    /// node ids are replaced only when supplied.
    /// </summary>
    public static AgentCausation NextCausation(AgentCausation? current, string identity, string? parentRunId = null, string? parentNodeId = null)
    {
        var path = current?.Path is { Count: > 0 } values ? values.ToList() : new List<string>();
        if (!String.IsNullOrWhiteSpace(identity) && !path.Contains(identity, StringComparer.Ordinal)) path.Add(identity);
        return new AgentCausation(
            ParentRunId: parentRunId ?? current?.ParentRunId,
            ParentNodeId: parentNodeId ?? current?.ParentNodeId,
            ParentVersionId: current?.ParentVersionId,
            ParentInstanceId: current?.ParentInstanceId,
            Depth: (current?.Depth ?? 0) + 1,
            Path: path,
            CorrelationId: current?.CorrelationId);
    }

    public static int ResolveTimeoutMs(JsonElement node) =>
        node.TryGetProperty("timeoutMs", out var timeout) && timeout.ValueKind == JsonValueKind.Number && timeout.TryGetInt32(out var value)
            ? value
            : DefaultTimeoutMs;

    /// <summary>
    /// Unknown or non-string completion values fall back to "sync" rather than failing.
    /// ValidateAgentNode reports them separately.
    /// </summary>
    public static string ResolveCompletion(JsonElement node)
    {
        var value = StringProp(node, "completion");
        return value is not null && CompletionModes.Contains(value) ? value : DefaultCompletion;
    }

    /// <summary>
    /// Secret and binding checks run for every agent node. The LLM modes then branch off and
    /// return, so the code-private, completion, timeout, resource-handle and broad-profile checks
    /// below apply only to other agent modes.
    /// </summary>
    private static void ValidateAgentNode(JsonElement node, string path, List<WorkflowDiagnostic> diagnostics)
    {
        RejectSecrets(node, path, diagnostics);
        ValidateProviderInputBindings(node, path, diagnostics);
        ValidateInputBindings(node, path, diagnostics);
        var agentMode = StringProp(node, AgentNodeKind);
        if (agentMode == ProviderCompletionAgent || agentMode == WorkflowAgent) { ValidateLlmNode(node, path, diagnostics, agentMode); return; }
        // This reports at /sessionId even when the match came from url, store, endpoint or an
        // object-valued "agent" property.
        if (IsCodePrivateStore(node)) diagnostics.Add(Error("code_private_store", "Agent nodes cannot spawn through Code-private session stores or /v1/agent-sessions.", path + "/sessionId"));

        var completion = StringProp(node, "completion");
        if (completion is not null && !CompletionModes.Contains(completion)) diagnostics.Add(Error("unknown_agent_completion", "completion must be sync or async.", path + "/completion"));

        if (node.TryGetProperty("timeoutMs", out var timeout) && (timeout.ValueKind != JsonValueKind.Number || !timeout.TryGetInt32(out var timeoutValue) || timeoutValue < 1 || timeoutValue > MaxTimeoutMs)) diagnostics.Add(Error("invalid_agent_timeout", $"timeoutMs must be between 1 and {MaxTimeoutMs}.", path + "/timeoutMs"));

        // Each pair maps a property name to its resource kind. Aliases such as targetId, machine
        // and target are each validated when present as strings.
        foreach (var resource in new[] { ("projectId", "project"), ("project", "project"), ("workspaceId", "workspace"), ("workspace", "workspace"), ("targetId", "target"), ("machine", "target"), ("target", "target"), ("providerAccountId", "provider-account"), ("providerAccount", "provider-account") })
        {
            var value = StringProp(node, resource.Item1);
            if (value is not null) ValidateResourceHandle(value, resource.Item2, path + "/" + resource.Item1, diagnostics);
        }

        var permissions = ReadPermissions(node.TryGetProperty("permissions", out var permissionsElement) ? permissionsElement : default);
        // Only permission names are passed, so a "*" scope alone does not trigger this error here.
        if (IsBroadClientProfile(StringProp(node, "profile"), permissions.Select(item => item.Name))) diagnostics.Add(Error("broad_client_profile", "Agent spawn cannot use a broad client profile or wildcard permissions.", path + "/permissions"));
    }

    /// <summary>
    /// hasAccount checks only whether the property exists, while account is null unless it is a
    /// string. A providerAccountId of 5 therefore reports missing_provider_account, not a handle
    /// error.
    /// </summary>
    private static void ValidateLlmNode(JsonElement node, string path, List<WorkflowDiagnostic> diagnostics, string agentMode)
    {
        var hasAccount = node.TryGetProperty("providerAccountId", out _);
        var hasInput = node.TryGetProperty("providerAccountInput", out var input);
        var account = StringProp(node, "providerAccountId");
        if (hasAccount && hasInput) diagnostics.Add(Error("conflicting_provider_account_selector", "Set either providerAccountId or providerAccountInput, not both.", path + "/providerAccountInput"));
        // Format check only. The match against instanceInputSchema happens in
        // ValidateProviderAccountInputSchema, which only ValidateGraph calls.
        if (hasInput && !TryGetProviderAccountInputField(input, out _)) diagnostics.Add(Error("invalid_provider_account_input", "providerAccountInput must select exactly one declared provider-account field using $.instance.<field>.", path + "/providerAccountInput"));
        foreach (var required in new[] { ("model", "missing_provider_model", "LLM nodes require a model selected from the provider account."), ("prompt", "missing_provider_prompt", "LLM nodes require a prompt.") })
            if (String.IsNullOrWhiteSpace(StringProp(node, required.Item1))) diagnostics.Add(Error(required.Item2, required.Item3, path + "/" + required.Item1));
        if (!hasAccount && !hasInput) diagnostics.Add(Error("missing_provider_account", "LLM nodes require an authorized provider account selector.", path + "/providerAccountId"));
        else if (hasAccount && String.IsNullOrWhiteSpace(account)) diagnostics.Add(Error("missing_provider_account", "LLM nodes require an authorized provider account id.", path + "/providerAccountId"));
        else if (hasAccount && account is { Length: > 0 }) ValidateResourceHandle(account!, "provider-account", path + "/providerAccountId", diagnostics);
        var llmPrompt = StringProp(node, "prompt");
        // The limit counts UTF-16 characters of the prompt string.
        if (llmPrompt is { Length: > 64_000 }) diagnostics.Add(Error("provider_prompt_too_large", "LLM prompt exceeds the supported limit.", path + "/prompt"));
        var completion = StringProp(node, "completion");
        if (completion is not null && !CompletionModes.Contains(completion)) diagnostics.Add(Error("unknown_agent_completion", "completion must be sync or async.", path + "/completion"));
        var llmCompletion = StringProp(node, "completion");
        // LLM nodes accept only "sync". "async" gets this error alone, and an unknown value gets
        // both this and unknown_agent_completion.
        if (llmCompletion is not null && llmCompletion != DefaultCompletion)
            diagnostics.Add(Error("llm_completion_must_be_sync", "LLM nodes run synchronously within their graph attempt.", path + "/completion"));
        if (node.TryGetProperty("timeoutMs", out var timeout) && (timeout.ValueKind != JsonValueKind.Number || !timeout.TryGetInt32(out var timeoutValue) || timeoutValue < 1 || timeoutValue > MaxTimeoutMs)) diagnostics.Add(Error("invalid_agent_timeout", $"timeoutMs must be between 1 and {MaxTimeoutMs}.", path + "/timeoutMs"));
        if (node.TryGetProperty("maxOutputTokens", out var outputTokens) && (outputTokens.ValueKind != JsonValueKind.Number || !outputTokens.TryGetInt32(out var outputTokenValue) || outputTokenValue < 1 || outputTokenValue > MaxOutputTokens)) diagnostics.Add(Error("invalid_max_output_tokens", $"maxOutputTokens must be between 1 and {MaxOutputTokens} tokens.", path + "/maxOutputTokens"));
        if (node.TryGetProperty("maxTokens", out var totalTokens) && (totalTokens.ValueKind != JsonValueKind.Number || !totalTokens.TryGetInt64(out var totalValue) || totalValue < 1 || totalValue > MaxAgentTokens)) diagnostics.Add(Error("invalid_max_tokens", $"maxTokens must be between 1 and {MaxAgentTokens} tokens.", path + "/maxTokens"));
        if (node.TryGetProperty("maxCostUsd", out var maxCost) && (maxCost.ValueKind != JsonValueKind.Number || !maxCost.TryGetDecimal(out var maxCostValue) || maxCostValue <= 0m || maxCostValue > MaxAgentCostUsd)) diagnostics.Add(Error("invalid_max_cost_usd", $"maxCostUsd must be greater than 0 and at most {MaxAgentCostUsd} USD.", path + "/maxCostUsd"));
        if (node.TryGetProperty("responseSchema", out var responseSchema))
        {
            if (responseSchema.ValueKind != JsonValueKind.Object) diagnostics.Add(Error("invalid_response_schema", "responseSchema must be a bounded JSON Schema object.", path + "/responseSchema"));
            else
            {
                // The schema is wrapped as {"outputSchema": ...} so it can be checked by the
                // graph-level input validator. The resulting diagnostics are re-pathed under
                // /responseSchema, with the inner path's leading slashes removed.
                using var envelope = JsonDocument.Parse("{\"outputSchema\":" + responseSchema.GetRawText() + "}");
                var schemaDiagnostics = new List<WorkflowDiagnostic>();
                WorkflowVNextInputs.ValidateGraph(envelope.RootElement, path, schemaDiagnostics);
                foreach (var diagnostic in schemaDiagnostics) diagnostics.Add(diagnostic with { Path = path + "/responseSchema" + diagnostic.Path?.TrimStart('/') });
            }
        }
        // provider-completion rejects every scope, tool and loop field and stops here. The
        // iteration, tool and scope rules below apply only to workflow-agent.
        if (agentMode == ProviderCompletionAgent)
        {
            foreach (var name in new[] { "projectId", "project", "workspaceId", "workspace", "targetId", "target", "machine", "machineId", "sessionId" })
                if (node.TryGetProperty(name, out _)) diagnostics.Add(Error("unsupported_provider_scope", "provider-completion uses the authorized provider account only and cannot select a project, workspace, machine, target, or session.", path + "/" + name));
            if (node.TryGetProperty("tools", out _)) diagnostics.Add(Error("provider_completion_tools_not_supported", "provider-completion makes one provider call and cannot invoke tools.", path + "/tools"));
            if (node.TryGetProperty("toolScopes", out _)) diagnostics.Add(Error("provider_completion_tool_scopes_not_supported", "toolScopes applies only to workflow-agent.", path + "/toolScopes"));
            if (node.TryGetProperty("maxIterations", out _)) diagnostics.Add(Error("provider_completion_iterations_not_supported", "maxIterations applies only to workflow-agent.", path + "/maxIterations"));
            if (node.TryGetProperty("maxToolCalls", out _)) diagnostics.Add(Error("provider_completion_tool_budget_not_supported", "maxToolCalls applies only to workflow-agent.", path + "/maxToolCalls"));
            return;
        }
        if (node.TryGetProperty("maxIterations", out var iterations) && (iterations.ValueKind != JsonValueKind.Number || !iterations.TryGetInt32(out var iterationValue) || iterationValue < 1 || iterationValue > MaxAgentIterations)) diagnostics.Add(Error("invalid_max_iterations", $"maxIterations must be between 1 and {MaxAgentIterations} provider rounds.", path + "/maxIterations"));
        if (node.TryGetProperty("maxToolCalls", out var calls) && (calls.ValueKind != JsonValueKind.Number || !calls.TryGetInt32(out var callValue) || callValue < 1 || callValue > MaxAgentToolCalls)) diagnostics.Add(Error("invalid_max_tool_calls", $"maxToolCalls must be between 1 and {MaxAgentToolCalls} authorized tool invocations.", path + "/maxToolCalls"));
        // An absent, non-array or oversized tools value is reported once and ends validation, so
        // toolScopes are not checked. An empty array is accepted.
        if (!node.TryGetProperty("tools", out var tools) || tools.ValueKind != JsonValueKind.Array || tools.GetArrayLength() > MaxAgentTools)
        {
            diagnostics.Add(Error("invalid_agent_tool_allowlist", $"workflow-agent requires an explicit tools array with 0 to {MaxAgentTools} authorized operation names.", path + "/tools"));
            return;
        }
        var toolNames = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        // Stops at the first bad entry, so there is at most one diagnostic. A duplicate is caught
        // because Add returns false for a name already seen.
        foreach (var tool in tools.EnumerateArray()) if (tool.ValueKind != JsonValueKind.String || String.IsNullOrWhiteSpace(tool.GetString()) || !Handle.IsMatch(tool.GetString()!) || !toolNames.Add(tool.GetString()!)) { diagnostics.Add(Error("invalid_agent_tool_allowlist", "Tool names must be unique enumerated operation handles.", path + "/tools")); break; }
        var hasCapabilityTool = toolNames.Contains("mcp.invoke") || toolNames.Contains("capability.invoke");
        // Without toolScopes, only nodes that declare mcp.invoke or capability.invoke get an
        // error.
        if (!node.TryGetProperty("toolScopes", out var scopes)) { if (hasCapabilityTool) diagnostics.Add(Error("invalid_agent_tool_scopes", "mcp.invoke and capability.invoke require exact toolScopes.", path + "/toolScopes")); return; }
        if (scopes.ValueKind != JsonValueKind.Array || scopes.GetArrayLength() is < 1 or > MaxAgentToolScopes) { diagnostics.Add(Error("invalid_agent_tool_scopes", $"toolScopes must contain 1 to {MaxAgentToolScopes} exact tool IDs.", path + "/toolScopes")); return; }
        // This reports the missing capability tool but does not return, so the first scope also
        // fails the per-scope match below.
        if (!hasCapabilityTool) diagnostics.Add(Error("invalid_agent_tool_scopes", "toolScopes can be used only with mcp.invoke or capability.invoke.", path + "/toolScopes"));
        var scopeNames = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        foreach (var scope in scopes.EnumerateArray())
        {
            var value = scope.ValueKind == JsonValueKind.String ? scope.GetString() : null;
            // Any bad scope (blank, over 512 chars, control characters, '*', "all", a secret-like
            // value or a duplicate) reports once and stops the loop.
            if (String.IsNullOrWhiteSpace(value) || value.Length > MaxAgentToolScopeLength || value.Any(Char.IsControl) || value.Contains('*') || String.Equals(value, "all", StringComparison.OrdinalIgnoreCase) || WorkflowVNextInputs.LooksLikePlaintextSecret(value) || !scopeNames.Add(value)) { diagnostics.Add(Error("invalid_agent_tool_scopes", "toolScopes must be unique, bounded exact IDs without wildcard or secret values.", path + "/toolScopes")); return; }
            var capability = CapabilityToolScope.IsMatch(value);
            if ((capability && !toolNames.Contains("capability.invoke")) || (!capability && !toolNames.Contains("mcp.invoke"))) { diagnostics.Add(Error("invalid_agent_tool_scopes", "Each toolScope must match a declared mcp.invoke or capability.invoke tool.", path + "/toolScopes")); return; }
        }
    }

    /// <summary>
    /// Runs only when the selector is well formed, so a malformed selector is reported once by
    /// ValidateLlmNode and not again here.
    /// </summary>
    private static void ValidateProviderAccountInputSchema(JsonElement node, string path, JsonElement instanceInputSchema, List<WorkflowDiagnostic> diagnostics)
    {
        if (!node.TryGetProperty("providerAccountInput", out var selector) || !TryGetProviderAccountInputField(selector, out var fieldName)) return;
        var properties = instanceInputSchema.ValueKind == JsonValueKind.Object && instanceInputSchema.TryGetProperty("properties", out var value) && value.ValueKind == JsonValueKind.Object ? value : default;
        // The field must exist under properties, be marked provider-account by
        // x-dramenex.valueKind or x-ui.widget, and appear in the schema's required array.
        if (properties.ValueKind != JsonValueKind.Object || !properties.TryGetProperty(fieldName, out var field) || !IsProviderAccountInputField(field) || !IsRequiredInstanceInput(instanceInputSchema, fieldName))
            diagnostics.Add(Error("invalid_provider_account_input", "providerAccountInput must select a required instanceInputSchema field typed as provider-account.", path + "/providerAccountInput"));
    }

    /// <summary>
    /// Example: "$.instance.account" gives field "account". "$.instance.a.b" fails because of the
    /// dot, and "$.instance." fails because the field is empty. Field names are limited to 128
    /// characters.
    /// </summary>
    public static bool TryGetProviderAccountInputField(JsonElement value, out string field)
    {
        field = string.Empty;
        if (value.ValueKind != JsonValueKind.String) return false;
        var selector = value.GetString();
        if (selector is null || !selector.StartsWith(ProviderAccountInputPrefix, StringComparison.Ordinal)) return false;
        field = selector[ProviderAccountInputPrefix.Length..];
        return field.Length is > 0 and <= 128 && !field.Contains('.') && Handle.IsMatch(field);
    }

    /// <summary>
    /// Either marker is enough: x-dramenex.valueKind or x-ui.widget equal to "provider-account",
    /// compared ordinally.
    /// </summary>
    private static bool IsProviderAccountInputField(JsonElement fieldSchema)
    {
        if (fieldSchema.ValueKind != JsonValueKind.Object) return false;
        var extension = fieldSchema.TryGetProperty("x-dramenex", out var value) && value.ValueKind == JsonValueKind.Object && value.TryGetProperty("valueKind", out var kind) && kind.ValueKind == JsonValueKind.String ? kind.GetString() : null;
        var ui = fieldSchema.TryGetProperty("x-ui", out var uiValue) && uiValue.ValueKind == JsonValueKind.Object && uiValue.TryGetProperty("widget", out var widget) && widget.ValueKind == JsonValueKind.String ? widget.GetString() : null;
        return extension == "provider-account" || ui == "provider-account";
    }

    /// <summary>
    /// Ordinal match against the string entries of the schema's top-level "required" array.
    /// Non-string entries are ignored.
    /// </summary>
    private static bool IsRequiredInstanceInput(JsonElement schema, string field) =>
        schema.ValueKind == JsonValueKind.Object && schema.TryGetProperty("required", out var required) && required.ValueKind == JsonValueKind.Array && required.EnumerateArray().Any(item => item.ValueKind == JsonValueKind.String && String.Equals(item.GetString(), field, StringComparison.Ordinal));

    /// <summary>
    /// Every binding name must be a handle with a string value. After the 32nd binding, each extra
    /// one gets its own diagnostic. Expressions must start with "$." and have 1 to 16 handle
    /// segments. "$.a.b" passes. "$." fails because its single empty segment does not match Handle,
    /// and "a.b" fails with zero segments.
    /// </summary>
    private static void ValidateProviderInputBindings(JsonElement node, string path, List<WorkflowDiagnostic> diagnostics) { if (!node.TryGetProperty("providerInputBindings", out var bindings)) return; if (bindings.ValueKind != JsonValueKind.Object) { diagnostics.Add(Error("invalid_provider_input_bindings", "providerInputBindings must map output names to simple $.field.path expressions.", path + "/providerInputBindings")); return; } var count = 0; foreach (var binding in bindings.EnumerateObject()) { count++; if (count > 32 || !Handle.IsMatch(binding.Name) || binding.Value.ValueKind is not JsonValueKind.String) { diagnostics.Add(Error("invalid_provider_input_binding", "Provider input bindings allow at most 32 named fields.", path + "/providerInputBindings/" + binding.Name)); continue; } var expression = binding.Value.GetString() ?? String.Empty; var segments = expression.StartsWith("$.", StringComparison.Ordinal) ? expression[2..].Split('.') : Array.Empty<string>(); if (segments.Length is < 1 or > 16 || segments.Any(segment => !Handle.IsMatch(segment))) diagnostics.Add(Error("invalid_provider_input_binding", "Provider input bindings must use a simple $.field.path expression.", path + "/providerInputBindings/" + binding.Name)); } }

    private static void ValidateInputBindings(JsonElement node, string path, List<WorkflowDiagnostic> diagnostics)
    {
        // When both maps are present, only the conflict is reported and inputBindings is not
        // checked further. providerInputBindings has already been checked by the caller.
        if (node.TryGetProperty("inputBindings", out _) && node.TryGetProperty("providerInputBindings", out _)) { diagnostics.Add(Error("conflicting_input_bindings", "Use either inputBindings or providerInputBindings, not both.", path + "/inputBindings")); return; }
        if (!node.TryGetProperty("inputBindings", out var bindings)) return;
        if (bindings.ValueKind != JsonValueKind.Object) { diagnostics.Add(Error("invalid_input_bindings", "inputBindings must map named inputs to typed input, trigger, instance, variable, or prior-node JSON paths.", path + "/inputBindings")); return; }
        var count = 0;
        foreach (var binding in bindings.EnumerateObject())
        {
            count++;
            if (count > 32 || !Handle.IsMatch(binding.Name) || binding.Value.ValueKind is not JsonValueKind.String) { diagnostics.Add(Error("invalid_input_binding", "inputBindings allow at most 32 named JSON paths.", path + "/inputBindings/" + binding.Name)); continue; }
            var expression = binding.Value.GetString() ?? String.Empty;
            // An expression without the "$." prefix yields no segments and so always fails the
            // length test below.
            var segments = expression.StartsWith("$.", StringComparison.Ordinal) ? expression[2..].Split('.') : Array.Empty<string>();
            var runtime = segments.Length >= 1 && segments[0] == "trigger";
            var typed = segments.Length >= 2 && segments[0] == "input";
            // "$.nodes.n1.output" and deeper paths count as prior-node references. "$.nodes.n1"
            // alone matches no root.
            var legacy = segments.Length >= 3 && segments[0] == "nodes" && segments[2] == "output";
            var instance = segments.Length >= 2 && segments[0] == "instance";
            var variable = segments.Length >= 2 && segments[0] == "vars";
            // At least two segments are required, so "$.trigger" alone fails even though runtime
            // matches. At most 20 segments are allowed.
            if (segments.Length < 2 || segments.Length > 20 || segments.Any(segment => !Handle.IsMatch(segment)) || (!typed && !runtime && !legacy && !instance && !variable)) diagnostics.Add(Error("invalid_input_binding", "Input paths must select $.input, $.trigger, $.instance, $.vars, or $.nodes.<id>.output fields.", path + "/inputBindings/" + binding.Name));
        }
    }

    /// <summary>
    /// Resolves each providerInputBindings path against the trigger and writes the value under the
    /// binding name. Bindings that are not strings, lack the "$." prefix or point to missing paths
    /// are skipped without error. The caller owns and must dispose the returned JsonDocument.
    /// </summary>
    public static JsonDocument BuildProviderInput(JsonElement node, JsonElement trigger)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            if (node.TryGetProperty("providerInputBindings", out var bindings) && bindings.ValueKind == JsonValueKind.Object)
                foreach (var binding in bindings.EnumerateObject())
                {
                    if (binding.Value.ValueKind != JsonValueKind.String) continue;
                    var expression = binding.Value.GetString() ?? String.Empty;
                    if (!expression.StartsWith("$.", StringComparison.Ordinal)) continue;
                    var value = trigger;
                    var found = true;
                    // The walk stops when the current value is not an object or the next segment
                    // is missing. For example, "$.order.id" reads trigger.order.id.
                    foreach (var name in expression[2..].Split('.')) if (value.ValueKind != JsonValueKind.Object || !value.TryGetProperty(name, out value)) { found = false; break; }
                    if (!found || value.ValueKind is JsonValueKind.Undefined) continue;
                    // A single string over 8,192 characters, or any secret-like content at any
                    // depth, aborts the whole build with an exception rather than being skipped.
                    if (value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > MaxOutputTokens }) throw new InvalidOperationException("provider_input_field_too_large");
                    if (ContainsSensitiveContent(value)) throw new InvalidOperationException("provider_input_sensitive_value");
                    writer.WritePropertyName(binding.Name);
                    value.WriteTo(writer);
                }
            writer.WriteEndObject();
        }
        // The limit applies to the UTF-8 bytes of the whole object, after all bindings are
        // written.
        if (stream.Length > 32_000) { stream.Dispose(); throw new InvalidOperationException("provider_input_too_large"); }
        return JsonDocument.Parse(stream.ToArray());
    }

    /// <summary>
    /// Searches nested objects and arrays. In objects, property names are checked for secrets and
    /// forbidden error fields, and string values are checked for secrets.
    /// </summary>
    private static bool ContainsSensitiveContent(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => WorkflowVNextInputs.LooksLikePlaintextSecret(value.GetString()),
        JsonValueKind.Object => value.EnumerateObject().Any(property => WorkflowVNextInputs.LooksLikePlaintextSecret(property.Name) || WorkflowVNextOutcomes.IsForbiddenErrorField(property.Name) || ContainsSensitiveContent(property.Value)),
        JsonValueKind.Array => value.EnumerateArray().Any(ContainsSensitiveContent),
        _ => false
    };

    private static void ValidateSubWorkflowNode(JsonElement node, string path, List<WorkflowDiagnostic> diagnostics)
    {
        RejectSecrets(node, path, diagnostics);
        // Takes the first of subWorkflow, versionId and instanceId that is a string. A blank
        // subWorkflow is still chosen and so reports missing_subWorkflow even if versionId is set.
        var target = StringProp(node, "subWorkflow") ?? StringProp(node, "versionId") ?? StringProp(node, "instanceId");
        if (String.IsNullOrWhiteSpace(target)) diagnostics.Add(Error("missing_subWorkflow", "sub-workflow nodes require subWorkflow, versionId, or instanceId.", path + "/subWorkflow"));
        else if (WorkflowVNextInputs.LooksLikePlaintextSecret(target) || !Handle.IsMatch(target)) diagnostics.Add(Error("invalid_subworkflow_target", "subWorkflow must be an opaque version, instance, or slug handle.", path + "/subWorkflow"));

        if (node.TryGetProperty("timeoutMs", out var timeout) && (timeout.ValueKind != JsonValueKind.Number || !timeout.TryGetInt32(out var value) || value < 1 || value > MaxTimeoutMs))
            diagnostics.Add(Error("invalid_agent_timeout", $"timeoutMs must be between 1 and {MaxTimeoutMs}.", path + "/timeoutMs"));
        if (node.TryGetProperty("maxDepth", out var depth) && (depth.ValueKind != JsonValueKind.Number || !depth.TryGetInt32(out var depthValue) || depthValue < 1 || depthValue > MaxInvocationDepth))
            diagnostics.Add(Error("invalid_subworkflow_depth", $"maxDepth must be between 1 and {MaxInvocationDepth}.", path + "/maxDepth"));

        var permissions = ReadPermissions(node.TryGetProperty("permissions", out var permissionsValue) ? permissionsValue : default);
        // Only permission names are tested here. Scopes are not examined.
        if (permissions.Any(item => IsBroadPermission(item.Name))) diagnostics.Add(Error("broad_client_profile", "Sub-workflow invocation cannot use wildcard permissions.", path + "/permissions"));
    }

    private static void ValidateResourceHandle(string value, string kind, string path, List<WorkflowDiagnostic> diagnostics)
    {
        // A secret-like value is reported as a secret and not checked as a handle. The handle
        // check trims the value first, so " p1 " passes.
        if (WorkflowVNextInputs.LooksLikePlaintextSecret(value)) { diagnostics.Add(Error("secret_in_agent", kind + " must be an enumerated handle, not a secret.", path)); return; }
        if (!Handle.IsMatch(value.Trim())) diagnostics.Add(Error("invalid_enumerated_resource", kind + " must be an enumerated resource handle.", path));
    }

    /// <summary>
    /// Checks the prompt, agent, subWorkflow and message strings, then only the top-level property
    /// names and string values of "input". Nested input objects are not searched here.
    /// </summary>
    private static void RejectSecrets(JsonElement node, string path, List<WorkflowDiagnostic> diagnostics)
    {
        foreach (var name in new[] { "prompt", AgentNodeKind, "subWorkflow", "message" })
            if (WorkflowVNextInputs.LooksLikePlaintextSecret(StringProp(node, name))) diagnostics.Add(Error("secret_in_agent", "Agent/sub-workflow fields cannot contain plaintext secrets.", path + "/" + name));
        if (node.TryGetProperty("input", out var input) && input.ValueKind == JsonValueKind.Object)
            foreach (var property in input.EnumerateObject())
                if (WorkflowVNextOutcomes.IsForbiddenErrorField(property.Name) || WorkflowVNextInputs.LooksLikePlaintextSecret(property.Name) || (property.Value.ValueKind == JsonValueKind.String && WorkflowVNextInputs.LooksLikePlaintextSecret(property.Value.GetString()))) diagnostics.Add(Error("secret_in_agent", "Agent/sub-workflow input cannot contain plaintext secrets.", path + "/input/" + property.Name));
    }

    /// <summary>
    /// Returns null for a missing or non-string property. The element must be an object, because
    /// JsonElement.TryGetProperty throws for other value kinds.
    /// </summary>
    public static string? StringProp(JsonElement document, string name) => document.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    public static AgentPermission ParsePermission(string raw)
    {
        // Splits at the first colon and trims both parts. "repo.read: main" gives ("repo.read",
        // "main") and "a:b:c" gives ("a", "b:c"). Without a colon, the raw string is the name and
        // is not trimmed.
        var parts = raw.Split(':', 2, StringSplitOptions.TrimEntries);
        return parts.Length == 2 ? new AgentPermission(parts[0], parts[1]) : new AgentPermission(raw, null);
    }

    /// <summary>
    /// Example: ("repo.read", "main") gives "repo.read:main", and a blank scope gives just
    /// "repo.read". This is the form compared by the permission intersection methods.
    /// </summary>
    public static string PermissionKey(AgentPermission permission) => String.IsNullOrWhiteSpace(permission.Scope) ? permission.Name : permission.Name + ":" + permission.Scope;

    public static bool IsBroadPermission(string? name)
    {
        if (String.IsNullOrWhiteSpace(name)) return false;
        var trimmed = name.Trim();
        if (trimmed == "*" || trimmed == "*.*" || trimmed == "all") return true;
        // Any name ending in ".*" is broad, for example "files.*". Names starting with
        // "agent.session" or "sessions." are broad regardless of case.
        if (trimmed.EndsWith(".*", StringComparison.Ordinal)) return true;
        if (trimmed.StartsWith("agent.session", StringComparison.OrdinalIgnoreCase)) return true;
        if (trimmed.StartsWith("sessions.", StringComparison.OrdinalIgnoreCase)) return true;
        return LooksLikeCodePrivate(trimmed);
    }

    /// <summary>
    /// The error category comes from the outcome when it is outcome-unknown, timed-out (mapped to
    /// "timeout") or cancelled, and otherwise from the category argument. The error code defaults
    /// to the reason, and retryable is copied into the typed error.
    /// </summary>
    public static AgentExecutionResult Fail(string kind, string outcome, string reason, bool executable = true, string? errorCode = null, string category = "authorization", string completion = DefaultCompletion, bool retryable = false, string? handleId = null, JsonElement? inputSnapshot = null, JsonElement? authoritySnapshot = null) =>
        new(executable, kind, outcome, outcome == "denied" ? "denied" : outcome, completion, reason, handleId, null, null, null, null, null, TypedError(outcome == "outcome-unknown" ? "outcome-unknown" : outcome == "timed-out" ? "timeout" : outcome == "cancelled" ? "cancelled" : category, errorCode ?? reason, outcome, retryable), inputSnapshot, authoritySnapshot, null, null);

    /// <summary>
    /// Every diagnostic made here has severity "error".
    /// </summary>
    internal static WorkflowDiagnostic Error(string code, string message, string path) => new(code, message, "error", path);
}
