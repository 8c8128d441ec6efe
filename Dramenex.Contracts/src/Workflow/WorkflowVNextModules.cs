/*
 * Validates, digests and compares the module nodes that let a workflow graph call a published
 * module version pinned by a sha256 digest. The validators append WorkflowDiagnostic errors to a
 * list the caller supplies instead of throwing, so one pass can report every problem.
 * ValidateGraph walks the nodes array and hands each module-kind node to ValidateNode, and
 * ValidatePublishedGraph adds a self-call check for a version being published. ComputeDigest
 * hashes a canonical JSON form with sorted keys, and NormalizeDigest brings user-supplied digests
 * into the same lowercase prefixed form before they are matched or compared. CompatibilityBreaks
 * compares a locked version with a candidate, and execution itself is passed to a
 * WorkflowVNextModuleStore.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Workflow;

public static class WorkflowVNextModules
{
    /// <summary>
    /// Serves both as the node "kind" value and as the name of the property that holds the module
    /// object on such a node.
    /// </summary>
    public const string NodeKind = "module";
    public const string RecursionForbid = "forbid";
    public const string RecursionBounded = "bounded";
    public const string PinLocked = "locked";
    public const string PinLatest = "latest";
    public const string DefaultRecursion = RecursionForbid;
    /// <summary>
    /// Also used to build the upper bound shown in the maxDepth error message: 1 + 7 gives 8, which
    /// matches the range check in ValidateNode.
    /// </summary>
    public const int DefaultMaxDepth = 1;
    public const string DigestPrefix = "sha256:";
    public const string KeepLocked = "keep-locked";
    public const string RejectUpgrade = "reject";

    /// <summary>
    /// Ordinal comparers make membership case-sensitive, so "Forbid" or "LOCKED" is reported as
    /// unknown.
    /// </summary>
    public static readonly IReadOnlySet<string> RecursionPolicies =
        new HashSet<string>(new[] { RecursionForbid, RecursionBounded }, StringComparer.Ordinal);
    public static readonly IReadOnlySet<string> PinPolicies =
        new HashSet<string>(new[] { PinLocked, PinLatest }, StringComparer.Ordinal);
    public static readonly IReadOnlySet<string> VariableTypes =
        new HashSet<string>(new[] { "string", "number", "boolean", "object", "array" }, StringComparer.Ordinal);
    public static readonly IReadOnlySet<string> PackageVisibilities =
        new HashSet<string>(new[] { "account", "workspace" }, StringComparer.Ordinal);

    /// <summary>
    /// Allows only letters, digits, dot, underscore, colon and hyphen, so handles with spaces,
    /// slashes or other punctuation are rejected.
    /// </summary>
    private static readonly Regex Handle = new(@"^[A-Za-z0-9._:-]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts lowercase hex only, so digests must pass through NormalizeDigest before being
    /// matched here.
    /// </summary>
    private static readonly Regex Digest = new(@"^sha256:[a-f0-9]{64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex BindingName = new(@"^[A-Za-z][A-Za-z0-9_]*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Three numeric parts without leading zeros and no pre-release suffix: "1.2.3" matches, while
    /// "1.02.0" and "1.2.3-beta" do not.
    /// </summary>
    private static readonly Regex SemVer = new(@"^(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static bool IsNodeKind(string? kind) =>
        string.Equals(kind, NodeKind, StringComparison.Ordinal);

    public static WorkflowVNextModuleStore CreateStore(WorkflowVNextAgentStore? agents = null) => new(agents);

    /// <summary>
    /// When no store is given, a new one is created for this single call, so each such call gets
    /// its own store.
    /// </summary>
    public static ModuleExecutionResult Execute(JsonElement node, ModuleExecuteRequest request, WorkflowVNextModuleStore? store = null) =>
        (store ?? CreateStore()).Invoke(node, request);

    /// <summary>
    /// A non-object graph or a missing nodes array returns without any diagnostic, and non-module
    /// nodes are skipped.
    /// </summary>
    public static void ValidateGraph(JsonElement graph, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (graph.ValueKind != JsonValueKind.Object) return;
        if (!graph.TryGetProperty("nodes", out var nodes) || nodes.ValueKind != JsonValueKind.Array) return;
        var index = 0;
        foreach (var node in nodes.EnumerateArray())
        {
            // The index counts every array item, including skipped ones, so the path always
            // matches the node's position; the third item is reported as /nodes/2.
            var nodePath = $"{path}/nodes/{index++}";
            if (node.ValueKind == JsonValueKind.Object && IsNodeKind(StringProp(node, "kind")))
                ValidateNode(node, nodePath, diagnostics);
        }
    }

    public static void ValidateNode(JsonElement node, string path, List<WorkflowDiagnostic> diagnostics)
    {
        // Runs before the shape checks, so secrets in the node's own string fields are reported
        // even when the module object is missing.
        RejectSecrets(node, path, diagnostics);

        if (WorkflowVNextAgents.IsCodePrivateStore(node) || LooksLikeCodePrivateModule(node))
            diagnostics.Add(Error("code_private_store", "Module nodes cannot import Code-private stores or /v1/agent-sessions.", path + "/module"));

        // A missing or null module ends validation of this node, because every later check reads
        // properties of the module object.
        if (!node.TryGetProperty(NodeKind, out var module) || module.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            diagnostics.Add(Error("missing_module", "module nodes require a module object.", path + "/module"));
            return;
        }
        if (module.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_module", "module must be an object.", path + "/module"));
            return;
        }

        // Each handle is checked on its own, so a node can collect up to three handle errors in
        // one pass.
        ValidateHandle(StringProp(module, "packageId"), "packageId", path + "/module/packageId", diagnostics);
        ValidateHandle(StringProp(module, "moduleId"), "moduleId", path + "/module/moduleId", diagnostics);
        ValidateHandle(StringProp(module, "versionId"), "versionId", path + "/module/versionId", diagnostics);

        // Normalized before matching: "SHA256:" followed by 64 uppercase hex digits, or 64 bare
        // hex digits, both pass the lowercase pattern.
        var digest = StringProp(module, "lockedDigest");
        if (string.IsNullOrWhiteSpace(digest))
            diagnostics.Add(Error("missing_locked_digest", "Published module references must lock sha256 digest so parents stay reproducible.", path + "/module/lockedDigest"));
        else if (!Digest.IsMatch(NormalizeDigest(digest)))
            diagnostics.Add(Error("invalid_module_digest", "lockedDigest must be sha256:<64 hex>.", path + "/module/lockedDigest"));

        // An absent recursion value is allowed; only a present value outside forbid and bounded is
        // reported.
        var recursion = StringProp(module, "recursion");
        if (recursion is not null && !RecursionPolicies.Contains(recursion))
            diagnostics.Add(Error("unknown_module_recursion", "module.recursion must be forbid or bounded.", path + "/module/recursion"));
        // Must be a JSON integer from 1 to 8: the string "3", the number 2.5 (TryGetInt32 fails)
        // and 9 are all reported.
        if (module.TryGetProperty("maxDepth", out var depth) && (depth.ValueKind != JsonValueKind.Number || !depth.TryGetInt32(out var maxDepth) || maxDepth is < 1 or > 8))
            diagnostics.Add(Error("invalid_module_depth", $"maxDepth must be between 1 and {WorkflowVNextModules.DefaultMaxDepth + 7}.", path + "/module/maxDepth"));

        if (module.TryGetProperty("localVariables", out var locals) && locals.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
            diagnostics.Add(Error("module_locals_on_caller", "Local variables are declared on the immutable module version, not the caller node.", path + "/module/localVariables"));

        // A module-level pinPolicy takes precedence over one on the node itself; the diagnostic
        // points under /module even when the value came from the node.
        var pinPolicy = StringProp(module, "pinPolicy") ?? StringProp(node, "pinPolicy");
        if (pinPolicy is not null && !PinPolicies.Contains(pinPolicy))
            diagnostics.Add(Error("unknown_module_pin", "pinPolicy must be locked or latest.", path + "/module/pinPolicy"));

        // When capabilities is absent, a default JsonElement (ValueKind Undefined) is passed on.
        var capabilities = module.TryGetProperty("capabilities", out var caps) ? caps : default;
        // One permission that is broad, or has the scope "*", is enough to report the whole list.
        if (WorkflowVNextAgents.ReadPermissions(capabilities).Any(item => WorkflowVNextAgents.IsBroadPermission(item.Name) || item.Scope == "*"))
            diagnostics.Add(Error("broad_client_profile", "Module invocation cannot use wildcard capabilities.", path + "/module/capabilities"));

        // "input" and "inputs" are each checked when they are objects; other value kinds are
        // skipped without a diagnostic.
        if (module.TryGetProperty("input", out var inputValue) && inputValue.ValueKind == JsonValueKind.Object)
            RejectPlaintextObject(inputValue, path + "/module/input", diagnostics);
        if (module.TryGetProperty("inputs", out var inputs) && inputs.ValueKind == JsonValueKind.Object)
            RejectPlaintextObject(inputs, path + "/module/inputs", diagnostics);
    }

    /// <summary>
    /// Applies the same handle and digest rules as ValidateNode, but to top-level envelope fields;
    /// the digest comes from "digest" and falls back to "lockedDigest", and errors are always
    /// reported at /digest.
    /// </summary>
    public static void ValidateImportEnvelope(JsonElement envelope, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (envelope.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_import", "Module import envelope must be an object.", path));
            return;
        }
        ValidateHandle(StringProp(envelope, "packageId"), "packageId", path + "/packageId", diagnostics);
        ValidateHandle(StringProp(envelope, "moduleId"), "moduleId", path + "/moduleId", diagnostics);
        ValidateHandle(StringProp(envelope, "versionId"), "versionId", path + "/versionId", diagnostics);
        var digest = StringProp(envelope, "digest") ?? StringProp(envelope, "lockedDigest");
        if (string.IsNullOrWhiteSpace(digest))
            diagnostics.Add(Error("missing_locked_digest", "Import requires the locked sha256 digest.", path + "/digest"));
        else if (!Digest.IsMatch(NormalizeDigest(digest)))
            diagnostics.Add(Error("invalid_module_digest", "Import digest must be sha256:<64 hex>.", path + "/digest"));
        foreach (var name in new[] { "url", "store", "endpoint" })
            if (WorkflowVNextAgents.LooksLikeCodePrivate(StringProp(envelope, name)))
                diagnostics.Add(Error("code_private_store", "Module packages cannot import Code-private endpoints.", path + "/" + name));
    }

    /// <summary>
    /// Yields one lock per module node that has a moduleId, a versionId and a digest; packageId may
    /// end up as "". The digest is normalized here but not checked against the sha256 pattern.
    /// </summary>
    public static IReadOnlyList<ModuleLock> LocksFromGraph(JsonElement graph)
    {
        var locks = new List<ModuleLock>();
        foreach (var node in ModuleNodes(graph))
        {
            if (!node.TryGetProperty(NodeKind, out var module) || module.ValueKind != JsonValueKind.Object) continue;
            var package = StringProp(module, "packageId") ?? "";
            var moduleId = StringProp(module, "moduleId") ?? "";
            var version = StringProp(module, "versionId") ?? "";
            var digest = NormalizeDigest(StringProp(module, "lockedDigest"));
            if (!string.IsNullOrWhiteSpace(moduleId) && !string.IsNullOrWhiteSpace(version) && !string.IsNullOrWhiteSpace(digest))
                locks.Add(new ModuleLock(package, moduleId, version, digest));
        }
        return locks;
    }

    /// <summary>
    /// A lazy iterator that yields module nodes in array order; the graph is read again each time
    /// the sequence is enumerated.
    /// </summary>
    public static IEnumerable<JsonElement> ModuleNodes(JsonElement graph)
    {
        if (graph.ValueKind != JsonValueKind.Object) yield break;
        if (!graph.TryGetProperty("nodes", out var nodes) || nodes.ValueKind != JsonValueKind.Array) yield break;
        foreach (var node in nodes.EnumerateArray())
            if (node.ValueKind == JsonValueKind.Object && IsNodeKind(StringProp(node, "kind")))
                yield return node;
    }

    /// <summary>
    /// Writes the properties in a fixed order and sorts keys inside the graph and schemas, locals
    /// by name and capabilities by permission key. Reordering object keys or list entries therefore
    /// leaves the digest unchanged, while reordering array items inside the graph changes it.
    /// </summary>
    public static string ComputeDigest(
        string packageId,
        string moduleId,
        int versionNumber,
        string semVer,
        JsonElement graph,
        JsonElement inputSchema,
        JsonElement outputSchema,
        IReadOnlyList<ModuleLocalVariable> locals,
        IReadOnlyList<AgentPermission> capabilities,
        string recursion,
        int maxDepth)
    {
        var canonical = Canonical(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("packageId", packageId);
            writer.WriteString("moduleId", moduleId);
            writer.WriteNumber("versionNumber", versionNumber);
            writer.WriteString("semver", semVer);
            writer.WriteString("recursion", recursion);
            writer.WriteNumber("maxDepth", maxDepth);
            writer.WritePropertyName("graph");
            WriteCanonical(writer, graph);
            writer.WritePropertyName("inputSchema");
            WriteCanonical(writer, inputSchema);
            writer.WritePropertyName("outputSchema");
            WriteCanonical(writer, outputSchema);
            writer.WritePropertyName("localVariables");
            writer.WriteStartArray();
            foreach (var local in locals.OrderBy(item => item.Name, StringComparer.Ordinal))
            {
                writer.WriteStartObject();
                writer.WriteString("name", local.Name);
                writer.WriteString("valueType", local.ValueType);
                // A local with no default omits the "default" key, whereas a default holding JSON
                // null writes null, so the two give different digests.
                if (local.DefaultValue is not null)
                {
                    writer.WritePropertyName("default");
                    WriteCanonical(writer, local.DefaultValue.Value);
                }
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WritePropertyName("capabilities");
            writer.WriteStartArray();
            foreach (var permission in capabilities.OrderBy(WorkflowVNextAgents.PermissionKey, StringComparer.Ordinal))
            {
                writer.WriteStartObject();
                writer.WriteString("name", permission.Name);
                // A null scope is left out rather than written as null, which keeps a name-only
                // permission distinct from one with an explicit scope.
                if (permission.Scope is not null) writer.WriteString("scope", permission.Scope);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        });
        // Hashes the UTF-8 bytes of the compact canonical text; the result is "sha256:" plus 64
        // lowercase hex digits, which matches the Digest pattern.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(canonical));
        return DigestPrefix + Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Empty or whitespace input gives "". "SHA256:AbC" becomes "sha256:abc", since only the case
    /// is changed and the length is not checked. Exactly 64 bare hex digits get the prefix added,
    /// and anything else is returned trimmed but otherwise unchanged, so it later fails the
    /// pattern.
    /// </summary>
    public static string NormalizeDigest(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var trimmed = value.Trim();
        if (trimmed.StartsWith(DigestPrefix, StringComparison.OrdinalIgnoreCase))
            return DigestPrefix + trimmed[DigestPrefix.Length..].ToLowerInvariant();
        if (trimmed.Length == 64 && trimmed.All(Uri.IsHexDigit))
            return DigestPrefix + trimmed.ToLowerInvariant();
        return trimmed;
    }

    /// <summary>
    /// Each check may add a break code, and duplicates are removed at the end, so every category
    /// appears at most once; an empty result means the candidate can replace the locked version.
    /// </summary>
    public static IReadOnlyList<string> CompatibilityBreaks(ModuleVersionRecord locked, ModuleVersionRecord candidate)
    {
        var breaks = new List<string>();
        // Only a higher candidate major adds incompatible_major: locked "1.4.0" to candidate
        // "2.0.0" breaks, while "2.0.0" to "1.5.0" adds nothing here.
        if (Major(candidate.SemVer) != Major(locked.SemVer) || Major(candidate.SemVer) > Major(locked.SemVer))
            if (Major(candidate.SemVer) > Major(locked.SemVer)) breaks.Add("incompatible_major");
        if (!string.Equals(locked.SemVer, candidate.SemVer, StringComparison.Ordinal) && Major(candidate.SemVer) > Major(locked.SemVer) && !breaks.Contains("incompatible_major"))
            breaks.Add("incompatible_major");

        // A required input name that is new in the candidate is a break; dropping a required input
        // is not.
        foreach (var required in RequiredNames(candidate.InputSchema).Except(RequiredNames(locked.InputSchema), StringComparer.Ordinal))
            breaks.Add("incompatible_required_input");

        // Every locked output property must still exist in the candidate with the same type; added
        // outputs are allowed. A property with no string type counts as "object".
        foreach (var (name, type) in PropertyTypes(locked.OutputSchema))
        {
            if (!PropertyTypes(candidate.OutputSchema).TryGetValue(name, out var next)) breaks.Add("incompatible_output");
            else if (!string.Equals(type, next, StringComparison.Ordinal)) breaks.Add("incompatible_output");
        }

        // A candidate capability passes when its permission key, or its bare name, is among the
        // locked permission keys; any other capability is a break, while dropped capabilities are
        // not.
        var lockedCapabilities = new HashSet<string>(locked.Capabilities.Select(WorkflowVNextAgents.PermissionKey), StringComparer.Ordinal);
        foreach (var capability in candidate.Capabilities)
            if (!lockedCapabilities.Contains(WorkflowVNextAgents.PermissionKey(capability)) && !lockedCapabilities.Contains(capability.Name)) breaks.Add("incompatible_capabilities");

        // The recursion policy must match exactly, including null on both sides.
        if (!string.Equals(locked.RecursionPolicy, candidate.RecursionPolicy, StringComparison.Ordinal))
            breaks.Add("incompatible_recursion");
        // Lowering maxDepth is a break; raising it is allowed.
        if (candidate.MaxDepth < locked.MaxDepth) breaks.Add("incompatible_depth");
        // Distinct keeps the first occurrence of each code, so the checks' order is kept.
        return breaks.Distinct(StringComparer.Ordinal).ToArray();
    }

    public static ModuleDebugView DebugView(
        AgentCausation causation,
        ModuleVersionRecord version,
        string childRunId,
        JsonElement? input,
        JsonElement? output,
        JsonElement? locals)
    {
        var path = causation.Path;
        // A non-empty causation path is shown joined with " > "; at the top level the label is
        // moduleId@versionId#first eight digest hex digits.
        var display = path.Count == 0 ? $"{version.ModuleId}@{version.Id}#{ShortDigest(version.Digest)}" : string.Join(" > ", path);
        return new ModuleDebugView(
            causation.CorrelationId ?? "",
            display,
            causation.Depth,
            path,
            causation.ParentRunId,
            causation.ParentNodeId,
            childRunId,
            version.PackageId,
            version.ModuleId,
            version.Id,
            version.Digest,
            input,
            output,
            locals);
    }

    /// <summary>
    /// Same short form as the top-level DebugView label, but it begins with the version's Slug
    /// instead of its ModuleId.
    /// </summary>
    public static string ProvenanceLabel(ModuleVersionRecord version) =>
        $"{version.Slug}@{version.Id}#{ShortDigest(version.Digest)}";

    /// <summary>
    /// Normalizes the digest, drops the "sha256:" prefix and keeps the first 8 characters; a
    /// shorter value is returned whole, and empty input gives "".
    /// </summary>
    public static string ShortDigest(string? digest)
    {
        var value = NormalizeDigest(digest);
        if (value.StartsWith(DigestPrefix, StringComparison.Ordinal)) value = value[DigestPrefix.Length..];
        return value.Length > 8 ? value[..8] : value;
    }

    /// <summary>
    /// Builds an object keyed by local name in list order (not sorted), holding each default value
    /// or null when there is none.
    /// </summary>
    public static JsonElement SnapshotLocals(IReadOnlyList<ModuleLocalVariable> locals) =>
        JsonWrite(writer =>
        {
            writer.WriteStartObject();
            foreach (var local in locals)
            {
                writer.WritePropertyName(local.Name);
                if (local.DefaultValue is { } value) value.WriteTo(writer);
                else writer.WriteNullValue();
            }
            writer.WriteEndObject();
        });

    /// <summary>
    /// Builds a failure result with every payload field null and a typed error scoped to "node",
    /// carrying the given category and retry flag; by default it is a non-retryable validation
    /// denial.
    /// </summary>
    public static ModuleExecutionResult Fail(string reason, string outcome = "denied", string category = "validation", bool executable = true, bool retryable = false) => new(
        executable,
        NodeKind,
        outcome,
        outcome == "denied" ? "denied" : outcome,
        reason,
        null,
        null,
        null,
        null,
        WorkflowVNextAgents.TypedError(category, reason, outcome, retryable, "node"),
        null,
        null,
        null,
        null);

    /// <summary>
    /// Returns null for non-object documents, missing properties and non-string values, so numbers
    /// and booleans are never turned into text.
    /// </summary>
    public static string? StringProp(JsonElement document, string name) =>
        document.ValueKind == JsonValueKind.Object && document.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Every diagnostic built in this class has the severity "error".
    /// </summary>
    internal static WorkflowDiagnostic Error(string code, string message, string path) =>
        new(code, message, "error", path);

    /// <summary>
    /// Runs input validation, then module-node validation, then compares each module node's
    /// moduleId with the version's own moduleId. Only a direct self-call is caught in this method,
    /// and it is reported once per such node, always at /nodes.
    /// </summary>
    internal static void ValidatePublishedGraph(JsonElement graph, string path, string moduleId, string recursion, List<WorkflowDiagnostic> diagnostics)
    {
        if (graph.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_module_graph", "A module version requires an object graph.", path));
            return;
        }
        WorkflowVNextInputs.ValidateGraph(graph, path, diagnostics);
        ValidateGraph(graph, path, diagnostics);
        foreach (var node in ModuleNodes(graph))
        {
            var refId = node.TryGetProperty(NodeKind, out var module) && module.ValueKind == JsonValueKind.Object ? StringProp(module, "moduleId") : null;
            if (string.Equals(refId, moduleId, StringComparison.Ordinal) && recursion != RecursionBounded)
                diagnostics.Add(Error("module_cycle", "Modules cannot recurse unless recursion policy is bounded.", path + "/nodes"));
        }
    }

    /// <summary>
    /// An invalid name and a duplicate name exclude each other, because invalid names never enter
    /// the set. The type and secret checks run whatever the name, and paths use the raw name, so an
    /// empty name yields a path ending in "/".
    /// </summary>
    internal static void ValidateLocals(IReadOnlyList<ModuleLocalVariable> locals, string path, List<WorkflowDiagnostic> diagnostics)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var local in locals)
        {
            if (string.IsNullOrWhiteSpace(local.Name) || !BindingName.IsMatch(local.Name))
                diagnostics.Add(Error("invalid_module_local", "Local variable names must be identifiers.", path + "/" + local.Name));
            else if (!names.Add(local.Name))
                diagnostics.Add(Error("duplicate_module_local", $"Duplicate local variable '{local.Name}'.", path + "/" + local.Name));
            if (!VariableTypes.Contains(local.ValueType))
                diagnostics.Add(Error("invalid_module_local_type", "Local variable type must be string, number, boolean, object, or array.", path + "/" + local.Name));
            if (local.DefaultValue is { } value && value.ValueKind == JsonValueKind.String && WorkflowVNextInputs.LooksLikePlaintextSecret(value.GetString()))
                diagnostics.Add(Error("secret_in_input", "Local variable defaults cannot contain plaintext secrets.", path + "/" + local.Name));
        }
    }

    /// <summary>
    /// Clones a matching object so it outlives the graph's document. For runInputSchema it then
    /// tries the migrated manual-input schema, and otherwise it returns {"type":"object"}.
    /// </summary>
    internal static JsonElement SchemaFromGraph(JsonElement graph, string name)
    {
        if (graph.ValueKind == JsonValueKind.Object && graph.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object)
            return value.Clone();
        if (name == "runInputSchema")
        {
            var migrated = WorkflowVNextInputs.MigrateManualInputSchema(graph);
            if (migrated is { ValueKind: JsonValueKind.Object })
                return migrated.Value.Clone();
        }
        return JsonWrite(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("type", "object");
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// An unusable semver falls back to major-only numbering with a floor of 1: (null, 0) gives
    /// "1.0.0", and ("v2", 3) gives "3.0.0".
    /// </summary>
    internal static string ResolveSemVer(string? semVer, int versionNumber)
    {
        if (string.IsNullOrWhiteSpace(semVer) || !SemVer.IsMatch(semVer))
            return $"{Math.Max(versionNumber, 1)}.0.0";
        return semVer;
    }

    /// <summary>
    /// The missing code is built from the field name, for example "missing_packageId".
    /// </summary>
    private static void ValidateHandle(string? value, string name, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            diagnostics.Add(Error("missing_" + name, "module." + name + " is required.", path));
            return;
        }
        if (WorkflowVNextInputs.LooksLikePlaintextSecret(value) || !Handle.IsMatch(value))
            diagnostics.Add(Error("invalid_module_handle", name + " must be an opaque handle, not a secret.", path));
    }

    /// <summary>
    /// Checks only the string fields module, packageId and prompt on the node itself, not on the
    /// nested module object.
    /// </summary>
    private static void RejectSecrets(JsonElement node, string path, List<WorkflowDiagnostic> diagnostics)
    {
        foreach (var name in new[] { NodeKind, "packageId", "prompt" })
            if (WorkflowVNextInputs.LooksLikePlaintextSecret(StringProp(node, name)))
                diagnostics.Add(Error("secret_in_input", "Module fields cannot contain plaintext secrets.", path + "/" + name));
    }

    /// <summary>
    /// Flags a property whose name is a forbidden error field, whose name looks like a secret, or
    /// whose string value looks like a secret. Only the top level is scanned, so nested objects are
    /// not inspected.
    /// </summary>
    private static void RejectPlaintextObject(JsonElement value, string path, List<WorkflowDiagnostic> diagnostics)
    {
        foreach (var property in value.EnumerateObject())
        {
            if (WorkflowVNextOutcomes.IsForbiddenErrorField(property.Name) || WorkflowVNextInputs.LooksLikePlaintextSecret(property.Name)
                || (property.Value.ValueKind == JsonValueKind.String && WorkflowVNextInputs.LooksLikePlaintextSecret(property.Value.GetString())))
                diagnostics.Add(Error("secret_in_input", "Module input cannot contain plaintext secrets.", path + "/" + property.Name));
        }
    }

    /// <summary>
    /// True when any of url, store, endpoint or package on the module object looks code-private; a
    /// missing or non-object module gives false.
    /// </summary>
    private static bool LooksLikeCodePrivateModule(JsonElement node)
    {
        if (!node.TryGetProperty(NodeKind, out var module) || module.ValueKind != JsonValueKind.Object) return false;
        foreach (var name in new[] { "url", "store", "endpoint", "package" })
            if (WorkflowVNextAgents.LooksLikeCodePrivate(StringProp(module, name))) return true;
        return false;
    }

    /// <summary>
    /// Non-string and empty entries in "required" are ignored, and a schema with no required array
    /// gives an empty set.
    /// </summary>
    private static HashSet<string> RequiredNames(JsonElement schema)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        if (schema.ValueKind != JsonValueKind.Object || !schema.TryGetProperty("required", out var required) || required.ValueKind != JsonValueKind.Array) return names;
        foreach (var item in required.EnumerateArray())
            if (item.ValueKind == JsonValueKind.String && item.GetString() is { Length: > 0 } name) names.Add(name);
        return names;
    }

    /// <summary>
    /// A property whose "type" is missing or not a string is recorded as "object", so
    /// {"type":["string","null"]} becomes "object".
    /// </summary>
    private static Dictionary<string, string> PropertyTypes(JsonElement schema)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (schema.ValueKind != JsonValueKind.Object || !schema.TryGetProperty("properties", out var properties) || properties.ValueKind != JsonValueKind.Object) return result;
        foreach (var property in properties.EnumerateObject())
        {
            var type = property.Value.ValueKind == JsonValueKind.Object && property.Value.TryGetProperty("type", out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? "object"
                : "object";
            result[property.Name] = type;
        }
        return result;
    }

    /// <summary>
    /// Parses the part before the first dot: "10.2.3" gives 10, and a non-numeric part such as
    /// "abc" gives 0.
    /// </summary>
    private static int Major(string semVer)
    {
        var parts = semVer.Split('.');
        return parts.Length == 0 || !int.TryParse(parts[0], out var major) ? 0 : major;
    }

    /// <summary>
    /// The writer is disposed in the inner using before the stream is read, which flushes its
    /// buffered bytes; reading first could return incomplete JSON. Default options give compact,
    /// unindented output.
    /// </summary>
    private static string Canonical(Action<Utf8JsonWriter> write)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions()))
            write(writer);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>
    /// Writes, parses and clones, so the returned element stays usable after the parsed document is
    /// disposed.
    /// </summary>
    private static JsonElement JsonWrite(Action<Utf8JsonWriter> write)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions()))
            write(writer);
        using var parsed = JsonDocument.Parse(stream.ToArray());
        return parsed.RootElement.Clone();
    }

    /// <summary>
    /// Object keys are sorted ordinally at every level, while array order is kept. Undefined is
    /// written as null, so a default JsonElement schema hashes the same as an explicit null.
    /// Numbers and strings are copied as written.
    /// </summary>
    private static void WriteCanonical(Utf8JsonWriter writer, JsonElement el)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in el.EnumerateObject().OrderBy(item => item.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    WriteCanonical(writer, property.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in el.EnumerateArray())
                    WriteCanonical(writer, item);
                writer.WriteEndArray();
                break;
            default:
                if (el.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) writer.WriteNullValue();
                else el.WriteTo(writer);
                break;
        }
    }
}
