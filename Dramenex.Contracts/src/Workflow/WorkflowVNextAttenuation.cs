/*
 * Checks workflow and subflow attenuation JSON for plaintext secrets, wildcard resource sets,
 * missing or malformed child principals, wildcard capabilities and parameters that are not scoped
 * references, and reads matching fields into ref and resource values. ValidateAttenuation routes a
 * document either to ValidateGraph, which scans a whole graph, its top-level attenuation and each
 * node, or to ValidateDeclaration for a single grant or declaration. Both append error diagnostics
 * to the caller's list instead of throwing. The handle pattern and LooksLikeSecret are shared by
 * validation, TryReadRef and ReadRefs. LiveStatus, ReasonForStatus, Allow and Deny turn grant
 * state into decision values.
 */
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Workflow;

public static class WorkflowVNextAttenuation
{
    public const string GrantKind = "subflow-attenuation-grant";
    public const string SnapshotKind = "attenuation-snapshot";
    public const string EventType = "dramenex.workflow.vnext.attenuation.updated";
    /// <summary>
    /// Any string that contains this canary anywhere is treated as a secret by LooksLikeSecret, in
    /// addition to the plaintext check in WorkflowVNextInputs.
    /// </summary>
    public const string SecretCanary = "sk_live_dramenex2515canaryNEVER";
    public const string GrantPrefix = "wgrant_";
    public const string HandlePrefix = "wref_";
    public const string PrincipalPrefix = "wprin_";

    public static readonly IReadOnlyList<string> RefKinds = ["secret-handle", "provider-account", "resource", "config"];
    public static readonly IReadOnlyList<string> Statuses = ["active", "revoked", "expired", "cancelled"];
    /// <summary>
    /// Resource kinds accepted by IsKnownKind: those listed in WorkflowVNextInputs.ResourceKinds
    /// plus "secret-handle" and "config", compared ordinally and case-sensitively.
    /// </summary>
    public static readonly IReadOnlySet<string> ResourceKinds = new HashSet<string>(WorkflowVNextInputs.ResourceKinds.Concat(["secret-handle", "config"]), StringComparer.Ordinal);
    /// <summary>
    /// Property names that would carry a copied value. In parameters, in a ref object or as a
    /// non-schema key in any scanned object, they cause rejection.
    /// </summary>
    public static readonly IReadOnlySet<string> ValueCopyKeys = new HashSet<string>(StringComparer.Ordinal) { "value", "plaintext", "raw", "secret", "token", "password", "credential" };
    /// <summary>
    /// A handle is one or more ASCII letters, digits, '.', '_', ':' or '-'. For example "wref_a1:b"
    /// matches, while "a/b" or "a b" do not.
    /// </summary>
    private static readonly Regex HandlePattern = new("^[A-Za-z0-9._:-]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Keys exempt from the key-name test in ContainsSecretValue. Their values are still scanned
    /// recursively, so a secret-looking string under "input" is still caught.
    /// </summary>
    private static readonly HashSet<string> SchemaFields = new(StringComparer.Ordinal)
    {
        "recordKind", "grantId", "id", "accountId", "parentRunId", "parentNodeId", "parentPrincipalId",
        "childPrincipalId", "childRunId", "parentGrantId", "kind", "handle", "handleId", "sourceId", "resourceKind", "resourceId",
        "providerAccountId", "configId", "name", "scope", "status", "expiresAt", "createdAt", "revokedAt", "cancelledAt",
        "refs", "allowedResources", "capabilities", "parameters", "returns", "configured", "principalId", "redaction", "immutable",
        "decision", "reason", "outcome", "attenuation", "graph", "input", "inputs", "logs", "nodes", "edges", "executionProfile",
        "trigger", "subWorkflow", "versionId", "instanceId", "type", "properties", "required", "default", "code", "now",
        "artifact", "handles", "message", "category", "retryable", "source", "error", "ok",
    };

    public static WorkflowVNextAttenuationStore CreateStore() => new();

    /// <summary>
    /// The third argument is fixed to true for every ref built here.
    /// </summary>
    public static AttenuationScopedRef ScopedRef(string kind, string handle) => new(kind, handle, true);

    public static IReadOnlyList<AgentPermission> AttenuateCapabilities(IEnumerable<AgentPermission> parent, IEnumerable<AgentPermission> child)
        => WorkflowVNextAgents.IntersectPermissions(parent, child);

    public static bool LooksLikeSecret(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        // Null, empty or whitespace input is never a secret, so callers can pass missing
        // properties straight in.
        return value.Contains(SecretCanary, StringComparison.Ordinal) || WorkflowVNextInputs.LooksLikePlaintextSecret(value);
    }

    public static bool IsWildcardResource(string? kind, string? id)
    {
        // Kind and id are tested separately, and either one being a wildcard is enough. For
        // example "github:*" ends with ":*", "repo.*" ends with ".*", and "ALL" matches "all"
        // ignoring case. Blank values are skipped, so (null, null) is not a wildcard.
        foreach (var raw in new[] { kind, id })
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var text = raw.Trim();
            if (text is "*" or "*.*" || string.Equals(text, "all", StringComparison.OrdinalIgnoreCase)) return true;
            if (text.EndsWith(".*", StringComparison.Ordinal) || text.StartsWith("*:", StringComparison.Ordinal) || text.EndsWith(":*", StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// "resource" and "provider-account" pass through RefKinds. A specific kind passes only if it
    /// appears in ResourceKinds.
    /// </summary>
    public static bool IsKnownKind(string? kind) => kind is not null && (RefKinds.Contains(kind) || ResourceKinds.Contains(kind));

    /// <summary>
    /// A generic "resource" kind is replaced by its resourceKind when one is set. For example
    /// ("resource", "bucket") gives "bucket", ("config", null) gives "config", and (null, null)
    /// falls back to "resource".
    /// </summary>
    public static string CanonicalKind(string? kind, string? resourceKind) => kind == "resource" ? resourceKind ?? "resource" : kind ?? resourceKind ?? "resource";

    /// <summary>
    /// Builds a key such as "config:cfg_1". Because CanonicalKind is used, a generic resource and
    /// its specific kind produce the same key.
    /// </summary>
    public static string RefKey(AttenuationRef item) => CanonicalKind(item.Kind, item.ResourceKind) + ":" + item.SourceId;

    public static string ResourceKey(AttenuationResource item) => CanonicalKind(item.Kind, item.ResourceKind) + ":" + item.Id;

    public static void ValidateAttenuation(JsonElement document, string path, List<WorkflowDiagnostic> diagnostics)
    {
        // Arrays, strings and other non-object values all fail here.
        if (document.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null || document.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_attenuation", "Attenuation grant or declaration must be an object.", path));
            return;
        }

        // A document counts as a graph if it has a nodes array or has an executionProfile or
        // trigger property of any value. Only non-graph documents are treated as one declaration.
        if ((document.TryGetProperty("nodes", out var nodes) && nodes.ValueKind == JsonValueKind.Array) || document.TryGetProperty("executionProfile", out _) || document.TryGetProperty("trigger", out _))
        {
            ValidateGraph(document, path, diagnostics);
            return;
        }

        var body = document;
        var p = path;
        // A wrapper object with an "attenuation" object is unwrapped, and diagnostics are reported
        // under the "/attenuation" path.
        if (document.TryGetProperty("attenuation", out var nested) && nested.ValueKind == JsonValueKind.Object)
        {
            body = nested;
            p = path + "/attenuation";
        }
        ValidateDeclaration(body, p, diagnostics);
    }

    public static void ValidateGraph(JsonElement graph, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (graph.ValueKind != JsonValueKind.Object) return;
        // The whole graph is scanned first, so a secret anywhere, including inside node
        // attenuations, yields one graph-level diagnostic in addition to the node-level ones
        // below.
        if (ContainsSecretValue(graph)) diagnostics.Add(Error("secret_in_graph", "Child graphs cannot contain plaintext secrets. Pass scoped references.", path));
        if (graph.TryGetProperty("attenuation", out var attProp) && attProp.ValueKind is not JsonValueKind.Undefined)
            ValidateDeclaration(attProp, path + "/attenuation", diagnostics);

        if (!graph.TryGetProperty("nodes", out var nodesProp) || nodesProp.ValueKind != JsonValueKind.Array) return;
        var index = 0;
        foreach (var node in nodesProp.EnumerateArray())
        {
            var p = $"{path}/nodes/{index}";
            // The index is advanced before the non-object skip, so diagnostic paths keep the
            // node's real array position.
            index++;
            if (node.ValueKind != JsonValueKind.Object) continue;

            // Either "input" or "inputs" can trigger this, but the diagnostic path always ends in
            // "/input".
            if ((node.TryGetProperty("input", out var inputProp) && ContainsSecretValue(inputProp))
                || (node.TryGetProperty("inputs", out var inputsProp) && ContainsSecretValue(inputsProp)))
                diagnostics.Add(Error("secret_in_input", "Subflow inputs cannot contain plaintext secrets. Pass scoped references.", p + "/input"));

            if (node.TryGetProperty("attenuation", out var nodeAtt) && nodeAtt.ValueKind is not JsonValueKind.Undefined)
            {
                ValidateDeclaration(nodeAtt, p + "/attenuation", diagnostics);
                // Only nodes whose kind is exactly "sub-workflow" get this extra principal check.
                if (StringProp(node, "kind") == "sub-workflow")
                {
                    if (string.IsNullOrWhiteSpace(StringProp(nodeAtt, "childPrincipalId") ?? StringProp(nodeAtt, "childPrincipal")))
                        diagnostics.Add(Error("missing_child_principal", "Subflow attenuation requires a child principal.", p + "/attenuation/childPrincipalId"));
                }
            }
        }
    }

    internal static void ValidateDeclaration(JsonElement body, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (body.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_attenuation", "Attenuation declaration must be an object.", path));
            return;
        }

        if (ContainsSecretValue(body)) diagnostics.Add(Error("secret_in_input", "Attenuation declarations cannot contain plaintext secrets.", path));

        // "childPrincipalId" takes precedence, and "childPrincipal" is only read when the first is
        // absent or not a string.
        var child = StringProp(body, "childPrincipalId") ?? StringProp(body, "childPrincipal");
        if (string.IsNullOrWhiteSpace(child))
            diagnostics.Add(Error("missing_child_principal", "Subflow attenuation requires a child principal.", path + "/childPrincipalId"));
        else if (!HandlePattern.IsMatch(child.Trim()) || LooksLikeSecret(child))
            diagnostics.Add(Error("missing_child_principal", "childPrincipalId must be an opaque principal handle, not a secret.", path + "/childPrincipalId"));

        foreach (var resource in ReadResources(body, "allowedResources"))
        {
            if (IsWildcardResource(resource.Kind, resource.Id))
            {
                diagnostics.Add(Error("wildcard_resource_set", "Allowed-resource sets must enumerate explicit handles. Wildcards fail closed.", path + "/allowedResources"));
                // Only the first wildcard entry is reported, so a declaration yields at most one
                // diagnostic from this loop.
                break;
            }
        }

        // "capabilities" is preferred over "permissions". When neither exists, a default
        // JsonElement is passed to ReadPermissions.
        var permsProp = body.TryGetProperty("capabilities", out var c)
            ? c
            : body.TryGetProperty("permissions", out var p) ? p : default;
        if (WorkflowVNextAgents.ReadPermissions(permsProp).Any(item => WorkflowVNextAgents.IsBroadPermission(item.Name) || item.Scope == "*"))
            diagnostics.Add(Error("wildcard_resource_set", "Attenuated capabilities cannot use wildcard permissions.", path + "/capabilities"));

        // An absent or null parameters property is allowed. Any other non-object value is rejected
        // as a whole.
        if (body.TryGetProperty("parameters", out var parameters) && parameters.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null)
        {
            if (parameters.ValueKind != JsonValueKind.Object)
                diagnostics.Add(Error("invalid_scoped_ref", "parameters must be an object of scoped references.", path + "/parameters"));
            else
            {
                foreach (var item in parameters.EnumerateObject())
                {
                    // A forbidden member name is reported as a secret copy, and in that case its
                    // value is not parsed as a ref. Each member yields at most one diagnostic.
                    if (ValueCopyKeys.Contains(item.Name) || WorkflowVNextOutcomes.IsForbiddenErrorField(item.Name))
                        diagnostics.Add(Error("secret_in_input", "Parameter names cannot copy secret values.", path + "/parameters/" + item.Name));
                    else if (TryReadRef(item.Value) is null)
                        diagnostics.Add(Error("invalid_scoped_ref", "Parameters must be scoped references, never secret values.", path + "/parameters/" + item.Name));
                }
            }
        }

        var status = StringProp(body, "status");
        // Status is optional, but when present it must match one of Statuses exactly and
        // case-sensitively.
        if (status is not null && !Statuses.Contains(status)) diagnostics.Add(Error("invalid_attenuation", "Unknown attenuation grant status.", path + "/status"));
    }

    internal static bool ContainsSecretValue(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.String:
                return LooksLikeSecret(value.GetString());
            case JsonValueKind.Array:
                foreach (var item in value.EnumerateArray()) if (ContainsSecretValue(item)) return true;
                return false;
            case JsonValueKind.Object:
                foreach (var item in value.EnumerateObject())
                {
                    // A key is flagged only if it is outside SchemaFields and it is a value-copy
                    // key, a forbidden error field or itself secret-looking. For example the key
                    // "token" is flagged.
                    if (!SchemaFields.Contains(item.Name)
                        && (ValueCopyKeys.Contains(item.Name) || WorkflowVNextOutcomes.IsForbiddenErrorField(item.Name) || LooksLikeSecret(item.Name)))
                        return true;
                    if (ContainsSecretValue(item.Value)) return true;
                }
                return false;
            default:
                return false;
        }
    }

    internal static AttenuationRef? TryReadRef(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.String)
        {
            var text = value.GetString();
            // A bare string becomes a "secret-handle" ref only if it is non-blank, matches the
            // handle pattern and is not secret-looking.
            return string.IsNullOrWhiteSpace(text) || !HandlePattern.IsMatch(text) || LooksLikeSecret(text)
                ? null
                : new AttenuationRef("secret-handle", text, null);
        }

        if (value.ValueKind != JsonValueKind.Object) return null;
        // Any value-copy or forbidden member name rejects the whole object before kind or source
        // are read.
        foreach (var item in value.EnumerateObject())
            if (ValueCopyKeys.Contains(item.Name) || WorkflowVNextOutcomes.IsForbiddenErrorField(item.Name)) return null;

        // Without an explicit kind, the kind is inferred in order from providerAccountId,
        // resourceId and configId. So {"providerAccountId":"acct_1"} yields "provider-account".
        var kind = StringProp(value, "kind") ?? (StringProp(value, "providerAccountId") is not null ? "provider-account" : StringProp(value, "resourceId") is not null ? "resource" : StringProp(value, "configId") is not null ? "config" : null);
        // Source ids are taken in this order. Because resourceId is read before providerAccountId,
        // an object with both uses the resourceId as its source.
        var source = StringProp(value, "sourceId")
            ?? StringProp(value, "handle")
            ?? StringProp(value, "handleId")
            ?? StringProp(value, "resourceId")
            ?? StringProp(value, "providerAccountId")
            ?? StringProp(value, "configId")
            ?? StringProp(value, "id");

        if (kind is null || source is null || !IsKnownKind(kind) || string.IsNullOrWhiteSpace(source) || !HandlePattern.IsMatch(source) || LooksLikeSecret(source))
            return null;

        // A "resource" ref with no resourceKind gets "resource" as its resourceKind. Other kinds
        // keep null.
        return new AttenuationRef(kind, source, StringProp(value, "resourceKind") ?? (kind == "resource" ? "resource" : null));
    }

    internal static IReadOnlyList<AttenuationRef> ReadRefs(IEnumerable<AttenuationRef> refs)
        => (refs ?? Array.Empty<AttenuationRef>()).Where(item => IsKnownKind(item.Kind) && HandlePattern.IsMatch(item.SourceId) && !LooksLikeSecret(item.SourceId)).ToArray();

    internal static IReadOnlyList<AttenuationResource> ReadResources(JsonElement document, string name)
    {
        // A missing or non-array property gives an empty list rather than a diagnostic.
        if (!document.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array) return Array.Empty<AttenuationResource>();
        var output = new List<AttenuationResource>();
        foreach (var row in value.EnumerateArray())
        {
            if (row.ValueKind == JsonValueKind.String)
            {
                var id = row.GetString() ?? "";
                // A string row gets the kind "*" when it is itself a wildcard, and "resource"
                // otherwise. Its id is kept as written, even when it is empty.
                output.Add(new AttenuationResource(IsWildcardResource(null, id) ? "*" : "resource", id, null));
            }
            else if (row.ValueKind == JsonValueKind.Object)
            {
                var kind = StringProp(row, "kind") ?? StringProp(row, "resourceKind") ?? "resource";
                var id = StringProp(row, "id") ?? StringProp(row, "resourceId") ?? StringProp(row, "handle") ?? StringProp(row, "sourceId");
                // Object rows without any id field are dropped, and rows that are neither strings
                // nor objects are ignored.
                if (id is not null) output.Add(new AttenuationResource(kind, id, StringProp(row, "resourceKind")));
            }
        }
        return output;
    }

    internal static IReadOnlyList<AttenuationResource> NormalizeResources(IEnumerable<AttenuationResource> resources)
        => (resources ?? Array.Empty<AttenuationResource>()).ToArray();

    internal static bool IsValidHandle(string? value) => !string.IsNullOrWhiteSpace(value) && HandlePattern.IsMatch(value);

    /// <summary>
    /// Every typed error is a non-retryable "authorization" error sourced from "runtime", carrying
    /// the given code.
    /// </summary>
    internal static JsonElement TypedError(string code) => WorkflowVNextAgents.SnapshotObject(writer =>
    {
        writer.WriteStartObject();
        writer.WriteString("category", "authorization");
        writer.WriteString("code", code);
        writer.WriteBoolean("retryable", false);
        writer.WriteString("source", "runtime");
        writer.WriteString("redaction", "none-required");
        writer.WriteEndObject();
    });

    internal static AttenuationDecision Deny(string reason) =>
        new(false, "denied", reason, "denied", null, null, null, null, null, TypedError(reason), null);

    /// <summary>
    /// Unlike Deny, no typed error is attached, and the caller supplies any grant, handle,
    /// parameters, returns, artifact or torn-down list.
    /// </summary>
    internal static AttenuationDecision Allow(
        string reason,
        AttenuationGrant? grant = null,
        AttenuationScopedRef? handle = null,
        IReadOnlyDictionary<string, AttenuationScopedRef>? parameters = null,
        JsonElement? returns = default,
        JsonElement? artifact = default,
        IReadOnlyList<string>? tornDown = null) =>
        new(true, "allowed", reason, "success", grant, handle, parameters, returns, artifact, null, tornDown);

    internal static WorkflowDiagnostic Error(string code, string message, string path) => new(code, message, "error", path);

    internal static string? StringProp(JsonElement document, string name) =>
        document.ValueKind == JsonValueKind.Object && document.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    internal static string LiveStatus(AttenuationGrant grant, long now)
    {
        // Terminal statuses win over the expiry check, so a revoked grant stays "revoked" even
        // after it has expired.
        if (grant.Status is "revoked" or "cancelled" or "expired") return grant.Status;
        // Expiry is strict. With ExpiresAt 100, now 100 is still live and now 101 is "expired".
        if (grant.ExpiresAt is { } exp && now > exp) return "expired";
        // A blank status counts as "active", and any other stored status is returned unchanged.
        return !string.IsNullOrWhiteSpace(grant.Status) ? grant.Status : "active";
    }

    /// <summary>
    /// Any status without a terminal mapping, such as "active", maps to "undelegated_handle".
    /// </summary>
    internal static string ReasonForStatus(string status) => status switch
    {
        "revoked" => "revoked_handle",
        "cancelled" => "cancelled_handle",
        "expired" => "expired_handle",
        _ => "undelegated_handle",
    };
}
