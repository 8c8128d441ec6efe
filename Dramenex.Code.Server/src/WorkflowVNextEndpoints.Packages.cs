using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.WebSockets;
using System.Net.Http;
using System.Net.Mime;
using System.Threading.Channels;
using System.Security.Cryptography;
using System.Text;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;
using Dramenex.Wire;
using Dramenex.Extensions.Abstractions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal static partial class WorkflowVNextEndpoints
{
    /// <summary>
    /// This is the body cap used only by the two package-export POST routes.
    /// </summary>
    private const int PackageRequestMaxBytes = 272 * 1024;
    /// <summary>
    /// Checks a staged import against the workspace: the package must parse as a portable finite
    /// job; each portable-node dependency is resolved to the workspace's active exports (composites)
    /// or installed tools (extensions) whose descriptor identity is exactly the one the package
    /// names; resource placeholders list their local choices. CanApply holds when every dependency
    /// resolves and no error diagnostic remains.
    /// </summary>
    private static async Task<WorkflowPackageResolutionPreview> BuildImportResolutionAsync(
        WorkflowVNextStore store,
        IInstalledPackageDirectory packages,
        IInstalledContributionInvoker invoker,
        string accountId,
        string workspaceId,
        WorkflowPackageImportRecord import,
        WorkflowPackageResolutionRequest request,
        CancellationToken cancellationToken)
    {
        var parsed = WorkflowPortablePackageContract.TryParse(import.Package, 262144);
        if (!parsed.IsValid)
            return new(import.Id, import.PackageDigest, [], [], false, parsed.Diagnostics);
        var package = parsed.Package!.Value;
        var graph = parsed.Graph!.Value;
        var native = NativeExecutionDeclarationDiagnostic(graph, "/definition/graph");
        if (native is not null) return new(import.Id, import.PackageDigest, [], [], false, [native]);
        if (!WorkflowVNextStore.IsPackageJobGraph(graph.GetRawText()) || !WorkflowVNextStore.IsPackageFiniteJobDescriptor(parsed.RootDescriptor!.Value))
            return new(import.Id, import.PackageDigest, [], [], false, [PackageError("workflow_package_context_unsupported",
                "Only finite job workflows with a finite composite root can be imported.", "/definition/graph/executionProfile")]);
        var diagnostics = new List<WorkflowDiagnostic>();
        var resolutions = new List<WorkflowPackageDependencyResolution>();
        var exports = await store.ListPackageExportAuthorityAsync(accountId, workspaceId, cancellationToken);
        var dependencies = graph.GetProperty("nodes").EnumerateArray()
            .Where(node => node.ValueKind == JsonValueKind.Object && node.TryGetProperty("portableNode", out _)).ToArray();
        var tools = dependencies.Length == 0 ? [] : await ResolveExtensionToolSelections(packages, invoker, accountId, import.DefinitionId ?? import.Id, cancellationToken);
        foreach (var node in dependencies)
        {
            var nodeId = node.GetProperty("id").GetString()!;
            var reference = node.GetProperty("portableNode");
            var kind = reference.TryGetProperty("kind", out var rawKind) ? rawKind.GetString() ?? "" : "";
            var identity = reference.GetProperty("identity");
            var key = WorkflowPortablePackageContract.SerializeCanonical(identity);
            IReadOnlyList<object> candidates = kind == "composite"
                ? exports.Where(row => row.State == "active" && WorkflowPortablePackageContract.SerializeCanonical(ParsePackageExportIdentity(row)) == key)
                    .Select(row => (object)new { choiceId = row.Id, definitionId = row.DefinitionId, versionId = row.VersionId }).ToArray()
                : tools.Where(item => WorkflowPortablePackageContract.SerializeCanonical(CreateExtensionDescriptor(item.Package, item.Tool).GetProperty("identity")) == key)
                    .Select(item => (object)new { choiceId = item.SelectionId, title = item.Tool.Title }).ToArray();
            var selected = kind == "composite" ? request.CompositeInstances?.GetValueOrDefault(nodeId) : request.ExtensionSelections?.GetValueOrDefault(nodeId);
            var diagnostic = candidates.Count == 0
                ? PackageError("portable_node_unavailable", "No exact local export or installed tool matches this dependency.", $"/definition/graph/nodes/{nodeId}")
                : candidates.Count > 1 && selected is null
                    ? PackageError("portable_node_selection_required", "Choose one of the exact local candidates for this dependency.", $"/definition/graph/nodes/{nodeId}")
                    : null;
            if (diagnostic is not null) diagnostics.Add(diagnostic);
            resolutions.Add(new(nodeId, kind, diagnostic is null ? "resolved" : candidates.Count == 0 ? "unavailable" : "requires_selection", identity.Clone(), candidates, diagnostic));
        }
        var resources = await BuildPackageResourcesAsync(store, package, accountId, workspaceId, request.ResourceMappings, cancellationToken);
        foreach (var placeholder in resources.SelectMany(owner => owner.Placeholders))
            if (placeholder.Required && placeholder.Diagnostic is not null) diagnostics.Add(placeholder.Diagnostic);
        return new(import.Id, import.PackageDigest, resolutions, resources, diagnostics.All(item => item.Severity != "error"), diagnostics);
    }

    /// <summary>
    /// Collects every "resource-placeholder" object anywhere in the graph, keyed by name. Only
    /// objects whose kind, name and resourceKind are all strings count.
    /// </summary>
    private static JsonArray ResourceBindingsFromGraph(JsonElement graph)
    {
        // Ordinal sorted keys make the output order the same for the same graph, whatever order
        // the placeholders appear in.
        var found = new SortedDictionary<string, string>(StringComparer.Ordinal);
        void Walk(JsonElement value)
        {
            if (value.ValueKind == JsonValueKind.Object)
            {
                if (value.TryGetProperty("kind", out var kind) &&
                    kind.ValueKind == JsonValueKind.String &&
                    kind.GetString() == "resource-placeholder" &&
                    value.TryGetProperty("name", out var name) &&
                    name.ValueKind == JsonValueKind.String &&
                    value.TryGetProperty("resourceKind", out var resourceKind) &&
                    resourceKind.ValueKind == JsonValueKind.String)
                {
                    // When a name repeats, the placeholder visited last sets the resourceKind.
                    found[name.GetString()!] = resourceKind.GetString()!;
                }

                // Recursion also continues into a matched placeholder, so placeholders nested
                // inside one are found too.
                foreach (var property in value.EnumerateObject()) Walk(property.Value);
            }
            else if (value.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in value.EnumerateArray()) Walk(item);
            }
        }

        Walk(graph);
        var array = new JsonArray();
        foreach (var item in found)
        {
            array.Add(new JsonObject
            {
                ["name"] = item.Key,
                ["resourceKind"] = item.Value,
                ["required"] = true
            });
        }

        return array;
    }

    /// <summary>
    /// A declared descriptor replaces a derived binding only when the names match and the
    /// resourceKind strings are equal ordinally. Declared names with no derived binding are
    /// dropped. The output length always equals the derived length.
    /// </summary>
    private static JsonArray WithDeclaredResourceBindings(
        JsonArray derived,
        IReadOnlyDictionary<string, JsonElement> declared)
    {
        // With nothing declared, the same derived array instance is returned rather than a copy.
        if (declared.Count == 0) return derived;
        var array = new JsonArray();
        foreach (var item in derived)
        {
            var name = item?["name"]?.GetValue<string>();
            var resourceKind = item?["resourceKind"]?.GetValue<string>();
            if (name is not null && declared.TryGetValue(name, out var descriptor) &&
                descriptor.TryGetProperty("resourceKind", out var declaredKind) &&
                declaredKind.ValueKind == JsonValueKind.String &&
                string.Equals(declaredKind.GetString(), resourceKind, StringComparison.Ordinal))
            {
                array.Add(JsonNode.Parse(descriptor.GetRawText()));
            }
            else
            {
                // A JsonNode can have only one parent, so each kept item is cloned into the new
                // array.
                array.Add(item?.DeepClone());
            }
        }

        return array;
    }

    /// <summary>
    /// A schema that is not an object, or has no object "properties", gives no ports.
    /// </summary>
    private static JsonArray PortsFromSchema(JsonElement schema)
    {
        var result = new JsonArray();
        if (schema.ValueKind != JsonValueKind.Object ||
            !schema.TryGetProperty("properties", out var properties) ||
            properties.ValueKind != JsonValueKind.Object)
        {
            return result;
        }

        // Non-string entries in "required" are ignored. A missing or non-array "required" makes
        // every port optional.
        var required = schema.TryGetProperty("required", out var explicitRequired) &&
            explicitRequired.ValueKind == JsonValueKind.Array
                ? explicitRequired.EnumerateArray()
                    .Where(item => item.ValueKind == JsonValueKind.String)
                    .Select(item => item.GetString()!)
                    .ToHashSet(StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in properties.EnumerateObject())
        {
            // "integer" and "number" both map to "number". A missing, non-string or unknown type
            // becomes "json".
            var valueType = property.Value.ValueKind == JsonValueKind.Object &&
                property.Value.TryGetProperty("type", out var type) &&
                type.ValueKind == JsonValueKind.String
                    ? type.GetString() switch
                    {
                        "null" => "null",
                        "boolean" => "boolean",
                        "integer" or "number" => "number",
                        "string" => "string",
                        "object" => "object",
                        "array" => "array",
                        _ => "json",
                    }
                    : "json";
            result.Add(new JsonObject
            {
                ["name"] = property.Name,
                ["valueType"] = valueType,
                ["cardinality"] = "item",
                ["required"] = required.Contains(property.Name),
                ["schema"] = JsonNode.Parse(property.Value.GetRawText())
            });
        }

        return result;
    }

    /// <summary>
    /// Every descriptor has empty resourceBindings and dependencies. An output schema that is not
    /// an object gives no outputs.
    /// </summary>
    private static JsonElement CreateExtensionDescriptor(
        InstalledPackage package,
        InstalledContributionTool tool)
    {
        // Runs first, so an unsupported digest throws before any descriptor is built.
        var digest = PortableDigest(package.PackageDigest);
        var identity = new JsonObject
        {
            ["packageId"] = package.PackageId,
            ["version"] = package.Version,
            ["digest"] = digest,
            ["exportName"] = tool.ContributionId,
            ["interfaceVersion"] = 1,
        };
        var descriptor = new JsonObject
        {
            ["contract"] = "dramenex.workflow.portable-node-interface",
            ["contractVersion"] = 1,
            ["identity"] = identity,
            ["kind"] = "extension",
            ["inputs"] = PortsFromSchema(tool.InputSchema),
            ["outputs"] = tool.OutputSchema is { ValueKind: JsonValueKind.Object } outputSchema
                ? PortsFromSchema(outputSchema)
                : new JsonArray(),
            ["resourceBindings"] = new JsonArray(),
            ["dependencies"] = new JsonArray(),
        };
        return JsonSerializer.SerializeToElement(descriptor);
    }

    /// <summary>
    /// Only InvalidOperationException from the validators means "not portable". Any other exception
    /// propagates.
    /// </summary>
    private static bool IsPortableExtensionSchema(JsonElement inputSchema, JsonElement outputSchema)
    {
        try
        {
            WorkflowVNextStore.ValidateWorkflowToolInputSchema(inputSchema);
            WorkflowVNextStore.ValidateWorkflowToolOutputSchema(outputSchema);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts two forms. A string with the "sha256:" prefix must be exactly 71 characters (7 for
    /// the prefix plus 64); its hex part is not re-checked. A bare 64-character lowercase hex
    /// string gets the prefix, so "ab12…" (64 chars) becomes "sha256:ab12…". Uppercase hex and any
    /// other shape throw a validation error.
    /// </summary>
    private static string PortableDigest(string digest)
    {
        if (digest.StartsWith("sha256:", StringComparison.Ordinal) && digest.Length == 71) return digest;
        if (digest.Length == 64 && digest.All(character =>
                character is >= '0' and <= '9' or >= 'a' and <= 'f'))
        {
            return $"sha256:{digest}";
        }

        throw new WorkflowVNextValidationException([
            PackageError(
                "portable_extension_digest_unsupported",
                "The host installation authority did not provide a portable SHA-256 package digest.",
                "/extension")
        ]);
    }

    private static JsonElement EmptySchema()
    {
        return JsonSerializer.SerializeToElement(new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject(),
            ["additionalProperties"] = false,
        });
    }

    /// <summary>
    /// Compares packageId, version, exportName and interfaceVersion only. Two identities that
    /// differ only in digest count as the same. A property missing on either side returns false.
    /// </summary>
    private static bool SameLogicalIdentity(JsonElement expected, JsonElement actual)
    {
        foreach (var property in new[] { "packageId", "version", "exportName", "interfaceVersion" })
        {
            if (!expected.TryGetProperty(property, out var left) ||
                !actual.TryGetProperty(property, out var right) ||
                !JsonElement.DeepEquals(left, right))
            {
                return false;
            }
        }

        return true;
    }

    private static JsonElement ParsePackageExportIdentity(CellWorkflowPackageExport export)
    {
        var descriptor = ParsePackageExportDescriptor(export);
        // Throws KeyNotFoundException when the descriptor has no "identity" property.
        return descriptor.GetProperty("identity").Clone();
    }

    private static JsonElement ParsePackageExportDescriptor(CellWorkflowPackageExport export)
    {
        // The document is disposed on return, so the root must be cloned to stay usable.
        using var document = JsonDocument.Parse(export.DescriptorJson);
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Every listed snapshot property except "configuration" and "secretSlots" must be present and of the right kind.
    /// Otherwise GetProperty or GetString throws. A repeated nodeId keeps the last snapshot.
    /// </summary>
    private static Dictionary<string, WorkflowExtensionNodeBindingRecord> PublishedExtensionSnapshots(JsonElement graph)
    {
        var result = new Dictionary<string, WorkflowExtensionNodeBindingRecord>(StringComparer.Ordinal);
        if (!graph.TryGetProperty("publishedExtensionBindings", out var snapshots) ||
            snapshots.ValueKind != JsonValueKind.Array)
        {
            return result;
        }

        foreach (var snapshot in snapshots.EnumerateArray())
        {
            var nodeId = snapshot.GetProperty("nodeId").GetString()!;
            result[nodeId] = new WorkflowExtensionNodeBindingRecord(
                snapshot.GetProperty("bindingId").GetString()!,
                snapshot.GetProperty("accountId").GetString()!,
                snapshot.GetProperty("projectId").GetString()!,
                snapshot.GetProperty("definitionId").GetString()!,
                nodeId,
                snapshot.GetProperty("packageId").GetString()!,
                snapshot.GetProperty("packageVersion").GetString()!,
                snapshot.GetProperty("packageDigest").GetString()!,
                snapshot.GetProperty("contributionId").GetString()!,
                snapshot.GetProperty("inputSchema").Clone(),
                snapshot.GetProperty("outputSchema").Clone(),
                snapshot.TryGetProperty("configuration", out var configuration)
                    ? configuration.Clone()
                    : EmptyObject(),
                snapshot.TryGetProperty("secretSlots", out var secretSlots)
                    ? secretSlots.Clone()
                    : EmptyObject(),
                "",
                0,
                "",
                []);
        }

        return result;
    }

    private static JsonElement EmptyObject()
    {
        return JsonSerializer.SerializeToElement(new JsonObject());
    }

    private static JsonElement WorkflowPackagePortableRoot(JsonElement package)
    {
        var result = WorkflowPortablePackageContract.TryParse(package, 262144);
        if (!result.IsValid || result.RootDescriptor is null)
            throw new WorkflowVNextValidationException(result.Diagnostics);
        return result.RootDescriptor.Value.Clone();
    }

    private static string CanonicalPackageSourceGraph(JsonElement graph)
    {
        // Parsing the raw text into a node rejects any graph that is not an object, including JSON
        // null, before canonical serialization.
        if (JsonNode.Parse(graph.GetRawText()) is not JsonObject node)
        {
            throw new WorkflowVNextValidationException([
                PackageError("workflow_package_source_graph_invalid", "The package source graph must be an object.", "/definition/graph"),
            ]);
        }

        return WorkflowPortablePackageContract.SerializeCanonical(
            JsonSerializer.SerializeToElement(node));
    }

    private static JsonElement RequiredObject(JsonElement parent, string property)
    {
        if (parent.ValueKind != JsonValueKind.Object ||
            !parent.TryGetProperty(property, out var result) ||
            result.ValueKind != JsonValueKind.Object)
        {
            // The same exception type is used for a missing property and for a value of the wrong
            // kind.
            throw new JsonException(property + " must be an object.");
        }

        // Cloned so the result stays valid after the parent's document is disposed.
        return result.Clone();
    }

    /// <summary>
    /// Reads the whole body into memory up to maxBytes. The default of 278528 is 16384 bytes above
    /// the 262144 passed to the package contract parser.
    /// </summary>
    private static async Task<JsonDocument> ReadPackageRequestAsync(
        HttpContext http,
        CancellationToken cancellationToken,
        int maxBytes = 278528)
    {
        // A declared Content-Length over the limit is rejected before any read. The loop below
        // still enforces the limit, because the header can be missing or chunked encoding used.
        if (http.Request.ContentLength is > 0 and var declared && declared > maxBytes)
            throw new JsonException("Request body exceeds the package API limit.");
        await using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        while (true)
        {
            var bytesRead = await http.Request.Body.ReadAsync(chunk, cancellationToken);
            if (bytesRead == 0) break;
            // Checked before writing, so the buffer never holds more than maxBytes. An oversized
            // body raises the same exception type as malformed JSON.
            if (buffer.Length + bytesRead > maxBytes)
                throw new JsonException("Request body exceeds the package API limit.");
            await buffer.WriteAsync(chunk.AsMemory(0, bytesRead), cancellationToken);
        }

        // MaxDepth 64 limits nesting, so a deeply nested body fails at parse time.
        return JsonDocument.Parse(buffer.ToArray(), new JsonDocumentOptions { MaxDepth = 64 });
    }

    private static WorkflowDiagnostic PackageError(string code, string message, string path)
    {
        return new WorkflowDiagnostic(code, message, "error", path);
    }

    private static WorkflowDiagnostic? NativeExecutionDeclarationDiagnostic(JsonElement graph, string path)
    {
        if (graph.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // The mere presence of "nativeExecution", with any value, makes the graph non-portable.
        // Only without it are the nodes scanned.
        var declarationPath = graph.TryGetProperty("nativeExecution", out _)
            ? path + "/nativeExecution"
            : FindUnsupportedNativeCommandPath(graph, path);
        if (declarationPath is null)
        {
            return null;
        }

        return PackageError(
            "workflow_native_execution_not_portable",
            "Native execution declarations, statically durable-v1 sdk-action target.command nodes, and sdk-action target.command nodes with dynamically bound execution profiles cannot be exported or imported until a portable placeholder-translation contract exists.",
            declarationPath);
    }

    private static string? FindUnsupportedNativeCommandPath(JsonElement graph, string path)
    {
        if (!graph.TryGetProperty("nodes", out var nodes) || nodes.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        // The index advances for every array element, skipped ones included, so the path names the
        // real array position.
        var index = 0;
        foreach (var node in nodes.EnumerateArray())
        {
            var nodePath = $"{path}/nodes/{index++}";
            if (node.ValueKind != JsonValueKind.Object ||
                !HasStringProperty(node, "kind", "sdk-action") ||
                !HasStringProperty(node, "operation", "target.command"))
            {
                continue;
            }

            // A target.command sdk-action node is rejected when any of these holds: an
            // executionProfile input binding exists, or "durable-v1" is set on the node, or
            // "durable-v1" is set on its config. Only the first such node is reported.
            if ((node.TryGetProperty("inputBindings", out var bindings) &&
                    bindings.ValueKind == JsonValueKind.Object &&
                    bindings.TryGetProperty("executionProfile", out _)) ||
                HasDurableProfile(node) ||
                (node.TryGetProperty("config", out var config) &&
                    config.ValueKind == JsonValueKind.Object &&
                    HasDurableProfile(config)))
            {
                return nodePath;
            }
        }

        return null;
    }

    private static bool HasDurableProfile(JsonElement source)
    {
        return source.TryGetProperty("executionProfile", out var profile) &&
            profile.ValueKind == JsonValueKind.String &&
            profile.GetString() == "durable-v1";
    }

    private static bool HasStringProperty(JsonElement source, string propertyName, string expected)
    {
        return source.TryGetProperty(propertyName, out var value) &&
            value.ValueKind == JsonValueKind.String &&
            string.Equals(value.GetString(), expected, StringComparison.Ordinal);
    }

    private static void DemandPortableNativeExecutionDeclaration(JsonElement package)
    {
        // A package with no object definition or no graph passes here. Other validation has to
        // reject it.
        if (package.ValueKind != JsonValueKind.Object ||
            !package.TryGetProperty("definition", out var definition) ||
            definition.ValueKind != JsonValueKind.Object ||
            !definition.TryGetProperty("graph", out var graph))
        {
            return;
        }

        var diagnostic = NativeExecutionDeclarationDiagnostic(graph, "/definition/graph");
        if (diagnostic is not null)
        {
            throw new WorkflowVNextValidationException([diagnostic]);
        }
    }

    /// <summary>
    /// Builds the export context for a draft or a published version. It makes the same
    /// exact-version and schema checks as the import path, but takes bindings from the source
    /// rather than from a request. It lists every export of each child version and describes the
    /// root as a finite "composite" owned by the bound instance.
    /// </summary>
    private static async Task<WorkflowPackageExportContext> BuildPackageExportContextAsync(
        WorkflowVNextStore store,
        IInstalledPackageDirectory packages,
        IInstalledContributionInvoker invoker,
        string accountId,
        WorkflowPackageSourceData source,
        CancellationToken cancellationToken)
    {
        var graph = source.Definition.Graph;
        var choices = new List<WorkflowPackageMappingChoice>();
        var diagnostics = new List<WorkflowDiagnostic>();
        var safeConfigurations = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        var graphDiagnostic = NativeExecutionDeclarationDiagnostic(graph, "/definition/graph");
        // The early returns carry no root ports and no choices, only the diagnostic.
        if (graphDiagnostic is not null)
            return new(source.Source, source.Definition, source.VersionId, null, [], [], [], [graphDiagnostic]);
        if (!WorkflowVNextStore.IsPackageJobGraph(graph.GetRawText()))
        {
            diagnostics.Add(PackageError(
                "workflow_package_context_unsupported",
                "Only finite job workflows can be projected as portable composite packages.",
                "/definition/graph/executionProfile"));
            return new(source.Source, source.Definition, source.VersionId, null, [], [], [], diagnostics);
        }
        var reprojection = await store.ReprojectImportedPackageResourcesAsync(
            accountId, source.WorkspaceId, source.Definition.Id, graph, cancellationToken);
        if (reprojection.Diagnostic is not null)
            return new(source.Source, source.Definition, source.VersionId, null, [], [], [],
                [reprojection.Diagnostic]);
        graph = reprojection.Graph;
        var selections = await ResolveExtensionToolSelections(packages, invoker, accountId, source.Definition.Id, cancellationToken);
        var exports = await store.ListPackageExportAuthorityAsync(accountId, source.WorkspaceId, cancellationToken);
        var subworkflows = await store.ListSubworkflowsAsync(accountId, source.Definition.Id, cancellationToken);
        // The snapshots are read from the reprojected graph here, before the portable copy drops
        // "publishedExtensionBindings". A published version is therefore checked against the
        // bindings recorded with it, not against current draft state.
        var versionBindings = PublishedExtensionSnapshots(graph);
        foreach (var node in graph.GetProperty("nodes").EnumerateArray())
        {
            if (node.ValueKind != JsonValueKind.Object || !node.TryGetProperty("id", out var rawId)) continue;
            var nodeId = rawId.GetString() ?? string.Empty;
            var kind = node.TryGetProperty("kind", out var rawKind) ? rawKind.GetString() : null;
            if (kind == "workflow-extension-node")
            {
                // Published versions use the snapshot taken from their own graph. Drafts ask the
                // store for the current binding. In both cases a missing binding becomes a
                // diagnostic, and the node gets no choice.
                var binding = source.Source == "published-version"
                    ? versionBindings.GetValueOrDefault(nodeId)
                    : await store.GetExtensionNodeBindingAsync(accountId, source.Definition.Id, nodeId, cancellationToken);
                if (binding is null)
                {
                    diagnostics.Add(PackageError(
                        "workflow_package_extension_binding_unavailable",
                        "This extension node no longer has an exact host binding.",
                        $"/definition/graph/nodes/{nodeId}"));
                    continue;
                }
                // This uses the same four-field exact match as the import path.
                var selected = selections.SingleOrDefault(item =>
                    item.Package.PackageId == binding.PackageId &&
                    item.Package.Version == binding.PackageVersion &&
                    item.Package.PackageDigest == binding.PackageDigest &&
                    item.Tool.ContributionId == binding.ContributionId);
                // The output schema here must also be a JSON object.
                if (selected is null || selected.Tool.RequiresConfirmation || selected.Tool.OutputSchema is not { } selectedOutputSchema
                    || selectedOutputSchema.ValueKind != JsonValueKind.Object)
                {
                    diagnostics.Add(PackageError(
                        "workflow_package_extension_selection_unavailable",
                        "The exact installed contribution is unavailable or requires confirmation.",
                        $"/definition/graph/nodes/{nodeId}"));
                    continue;
                }
                var inputSchema = selected.Tool.InputSchema;
                selectedOutputSchema = selected.Tool.OutputSchema!.Value;
                var outputSchema = selectedOutputSchema;
                if (!IsPortableExtensionSchema(inputSchema, outputSchema))
                {
                    diagnostics.Add(PackageError(
                        "workflow_package_extension_schema_unsupported",
                        "The exact installed contribution uses a schema that cannot be projected into the current portable interface contract.",
                        $"/definition/graph/nodes/{nodeId}"));
                    continue;
                }
                if (!string.Equals(
                        WorkflowPortablePackageContract.SerializeCanonical(binding.InputSchema),
                        WorkflowPortablePackageContract.SerializeCanonical(inputSchema), StringComparison.Ordinal) ||
                    !string.Equals(
                        WorkflowPortablePackageContract.SerializeCanonical(binding.OutputSchema),
                        WorkflowPortablePackageContract.SerializeCanonical(outputSchema), StringComparison.Ordinal))
                {
                    diagnostics.Add(PackageError(
                        "workflow_package_extension_schema_stale",
                        "The stored extension binding schema differs from the exact installed contribution schema.",
                        $"/definition/graph/nodes/{nodeId}"));
                    continue;
                }
                var incoming = node.TryGetProperty("inputBindings", out var rawInput) ? rawInput : EmptyObject();
                try
                {
                    var safeJson = WorkflowVNextStore.CanonicalizeSafeExtensionConfiguration(
                        inputSchema, binding.Configuration, incoming);
                    safeConfigurations[nodeId] = JsonSerializer.Deserialize<JsonElement>(safeJson);
                }
                catch (InvalidOperationException exception)
                {
                    diagnostics.Add(PackageError(
                        exception.Message,
                        "Stored extension configuration is no longer valid under the exact installed tool schema.",
                        $"/definition/graph/nodes/{nodeId}/configuration"));
                    continue;
                }
                var descriptor = CreateExtensionDescriptor(selected.Package, selected.Tool);
                choices.Add(new(nodeId, kind, selected.SelectionId, descriptor,
                    "available", selected.Tool.Title, null));
                continue;
            }
            if (kind != "sub-workflow") continue;
            var instanceId = node.TryGetProperty("instanceId", out var rawInstance) ? rawInstance.GetString() :
                node.TryGetProperty("subWorkflow", out var legacyInstance) ? legacyInstance.GetString() : null;
            var versionId = node.TryGetProperty("versionId", out var rawVersion) ? rawVersion.GetString() : null;
            var subworkflow = subworkflows.SingleOrDefault(item => item.InstanceId == instanceId && item.VersionId == versionId);
            if (subworkflow is null)
            {
                diagnostics.Add(PackageError(
                    "workflow_package_composite_instance_unavailable",
                    "The sub-workflow must be pinned to an active instance and immutable version in this workspace.",
                    $"/definition/graph/nodes/{nodeId}"));
                continue;
            }
            // All exports of the child version are offered, active and revoked alike. No request
            // narrows this set.
            var childExports = exports.Where(row =>
                row.DefinitionId == subworkflow.DefinitionId && row.VersionId == subworkflow.VersionId).ToArray();
            foreach (var export in childExports)
            {
                using var document = JsonDocument.Parse(export.DescriptorJson);
                var descriptor = document.RootElement.Clone();
                var status = export.State == "active" ? "available" : "revoked";
                var diagnostic = export.State == "active" ? null : PackageError(
                    "workflow_package_export_revoked", "This exact composite export has been revoked.",
                    $"/definition/graph/nodes/{nodeId}");
                choices.Add(new WorkflowPackageMappingChoice(
                    nodeId, kind, export.Id, descriptor, status, subworkflow.Name, diagnostic));
            }
            if (childExports.Length == 0) diagnostics.Add(PackageError(
                "workflow_package_composite_export_missing",
                "The configured child version has no exact registered portable export.",
                $"/definition/graph/nodes/{nodeId}"));
        }
        var input = source.RunInputSchema ?? EmptySchema();
        var output = source.OutputSchema ?? EmptySchema();
        var rootPorts = new JsonObject
        {
            ["kind"] = "composite",
            ["context"] = new JsonObject
            {
                ["kind"] = "job",
                ["lifetime"] = "finite",
                ["owner"] = "bound-instance"
            },
            ["inputs"] = PortsFromSchema(input),
            ["outputs"] = PortsFromSchema(output),
            ["resourceBindings"] = WithDeclaredResourceBindings(
                ResourceBindingsFromGraph(graph),
                reprojection.DeclaredBindings)
        };
        // Source resources are built from the merged resource binding array of the root ports.
        var resources = await BuildSourceResourcesAsync(store, rootPorts["resourceBindings"]!.AsArray(),
            accountId, source.WorkspaceId, cancellationToken);
        var sourceGraph = JsonNode.Parse(graph.GetRawText()) as JsonObject ??
            throw new WorkflowVNextValidationException([PackageError(
                "workflow_package_source_graph_invalid",
                "The package source graph must be an object.",
                "/definition/graph")]);
        sourceGraph.Remove("publishedExtensionBindings");
        if (sourceGraph["nodes"] is JsonArray sourceNodes)
            foreach (var sourceNode in sourceNodes.OfType<JsonObject>())
            {
                if (sourceNode["kind"]?.GetValue<string>() != "workflow-extension-node") continue;
                var nodeId = sourceNode["id"]?.GetValue<string>() ?? string.Empty;
                sourceNode.Remove("bindingId");
                sourceNode.Remove("secretSlots");
                sourceNode.Remove("configuration");
                if (safeConfigurations.TryGetValue(nodeId, out var configuration))
                    sourceNode["configuration"] = JsonNode.Parse(configuration.GetRawText());
            }
        var portableDefinition = new WorkflowPackageExportDefinition(
            source.Definition.Id,
            source.Definition.Name,
            source.Definition.Description,
            JsonSerializer.Deserialize<JsonElement>(WorkflowPortablePackageContract.SerializeCanonical(
                JsonSerializer.SerializeToElement(sourceGraph))));
        // Unlike the import path, resource-binding choices add no adapter declarations here, and
        // no sameSemanticBinding grouping is produced.
        var interfaces = new List<JsonElement>();
        var exportable = choices.Where(item => item.Status == "available");
        foreach (var choice in exportable)
        {
            interfaces.Add(choice.Descriptor);
            if (choice.LocalKind != "sub-workflow") continue;
            var exportId = choice.ChoiceId;
            var activeChild = exports.SingleOrDefault(item => item.Id == exportId && item.State == "active");
            if (activeChild is null) continue;
            using var package = JsonDocument.Parse(activeChild.PackageJson);
            foreach (var portableInterface in package.RootElement.GetProperty("interfaces").EnumerateArray())
                interfaces.Add(portableInterface.Clone());
        }
        var identityInterfaces = interfaces
            .GroupBy(item => WorkflowPortablePackageContract.SerializeCanonical(item.GetProperty("identity")),
                StringComparer.Ordinal)
            .Select(group => group.First())
            .ToArray();
        // Choices keep node order here and are not sorted.
        return new(
            source.Source,
            portableDefinition,
            source.VersionId,
            JsonSerializer.SerializeToElement(rootPorts),
            identityInterfaces,
            choices,
            resources,
            diagnostics);
    }
}
