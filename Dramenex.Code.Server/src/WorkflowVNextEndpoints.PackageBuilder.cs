/*
 * Produces portable workflow packages from a stored definition and describes the local resources
 * their bindings need. CreatePackageAsync has two paths. When a source import is named, it hands
 * back that import's package unchanged once the graph and identity are checked. Otherwise it maps
 * each extension and sub-workflow node to an approved descriptor and collects the dependency
 * descriptors. It then freezes a root interface with a digest identity, validates the result
 * through WorkflowPortablePackageContract.TryCreate and checks that extension configuration
 * survived. BuildPackageResourcesAsync and BuildSourceResourcesAsync turn resource bindings into
 * owner-grouped placeholders whose choices come from the store.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Contracts.Workflow;
using Dramenex.Auth;
using Dramenex.Cell.Db.Entities;
using Microsoft.AspNetCore.Mvc;

namespace Dramenex.Code.Server;

internal static partial class WorkflowVNextEndpoints
{
    /// <summary>
    /// Returns a PackageBuildResult that holds either a package or null, together with the
    /// collected diagnostics. Any diagnostic with severity "error" forces a null package, but
    /// mapping problems are gathered across all nodes before stopping, so one call reports every
    /// one of them.
    /// </summary>
    private static async Task<PackageBuildResult> CreatePackageAsync(
        WorkflowVNextStore store,
        IInstalledPackageDirectory packages,
        IInstalledContributionInvoker invoker,
        string accountId,
        WorkflowPackageSourceData source,
        WorkflowPackageExportRequest request,
        string versionId,
        CancellationToken cancellationToken)
    {
        // Rejects native execution declarations before any store lookups; a non-null diagnostic
        // ends the build at once.
        var nativeDeclaration = NativeExecutionDeclarationDiagnostic(source.Definition.Graph, "/definition/graph");
        if (nativeDeclaration is not null) return new(null, [nativeDeclaration]);
        var sourceGraph = source.Definition.Graph;
        // The graph's raw JSON text must be classified as a finite job graph; any other execution
        // profile cannot be packaged.
        if (!WorkflowVNextStore.IsPackageJobGraph(sourceGraph.GetRawText()))
        {
            return new(null, [PackageError("workflow_package_context_unsupported",
                "Only finite job workflows can be projected as portable composite packages.",
                "/definition/graph/executionProfile")]);
        }
        // Identity-preserving path: instead of rebuilding, the applied import's own package is
        // returned. This happens only if the import targets this definition, the graph is
        // unchanged and the identity matches the request exactly.
        if (!string.IsNullOrWhiteSpace(request.SourceImportId))
        {
            var imported = await store.GetPackageImportAsync(
                accountId, source.WorkspaceId, request.SourceImportId, cancellationToken);
            // A missing import, one not in the "applied" state, and one applied to a different
            // definition all give the same mismatch error.
            if (imported is null || imported.Status != "applied" ||
                imported.DefinitionId != source.Definition.Id)
            {
                return new(null, [PackageError(
                    "workflow_package_source_import_mismatch",
                    "The source import must be applied to this exact definition before its identity can be preserved.",
                    "/sourceImportId")]);
            }
            var sourceSnapshot = await store.GetAppliedPackageImportGraphAsync(
                accountId, source.WorkspaceId, imported.Id, source.Definition.Id, cancellationToken);
            // Both graphs are reduced by CanonicalPackageSourceGraph before an ordinal comparison,
            // so only differences that survive canonicalisation count; a missing snapshot is
            // treated as changed.
            if (sourceSnapshot is null || !string.Equals(
                    CanonicalPackageSourceGraph(source.Definition.Graph),
                    CanonicalPackageSourceGraph(
                        JsonSerializer.Deserialize<JsonElement>(sourceSnapshot)),
                    StringComparison.Ordinal))
            {
                return new(null, [PackageError(
                    "workflow_package_source_graph_changed",
                    "The current source graph differs from the exact graph created by this import; the original package identity cannot be reused.",
                    "/sourceImportId")]);
            }
            var root = WorkflowPackagePortableRoot(imported.Package);
            // The stored package's root descriptor must itself describe a finite job, not just the
            // current graph.
            if (!WorkflowVNextStore.IsPackageFiniteJobDescriptor(root))
            {
                return new(null, [PackageError(
                    "workflow_package_context_unsupported",
                    "Only finite job composite packages can preserve source identity during export.",
                    "/package/interfaces")]);
            }
            var identity = root.GetProperty("identity");
            // All four fields must be equal. For example, a request for version "1.2.0" against an
            // import whose identity says "1.2.1" fails even when packageId, exportName and
            // interfaceVersion agree. The digest is not compared.
            if (identity.GetProperty("packageId").GetString() != request.PackageId ||
                identity.GetProperty("version").GetString() != request.Version ||
                identity.GetProperty("exportName").GetString() != request.ExportName ||
                identity.GetProperty("interfaceVersion").GetInt32() != request.InterfaceVersion)
            {
                return new(null, [PackageError(
                    "workflow_package_source_import_identity_mismatch",
                    "The requested identity must exactly match the applied source package.",
                    "/sourceImportId")]);
            }
            // Clone gives an element that does not depend on the import's underlying JSON
            // document.
            return new(imported.Package.Clone(), []);
        }
        // Fresh-build path: the export context supplies the definition, the root interface, the
        // candidate mapping choices and any early diagnostics.
        var context = await BuildPackageExportContextAsync(
            store, packages, invoker, accountId, source, cancellationToken);
        var diagnostics = context.Diagnostics.ToList();
        // Without a root interface nothing can be frozen, so only the context's diagnostics are
        // returned.
        if (context.RootInterface is not { } rootInterface)
            return new(null, diagnostics);

        // Approved mappings may only name extension and sub-workflow nodes.
        var mappings = new JsonObject();
        // Keyed by the canonical identity text, so descriptors with the same identity collapse
        // into one entry. A direct mapping overwrites an existing entry, while descriptors pulled
        // from composite children only fill gaps.
        var dependencyDescriptors = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // Holds only the identities mapped directly from this graph's nodes; these become the root
        // interface's dependencies list. TryAdd keeps the first copy when two nodes map to the
        // same identity.
        var rootDependencyIdentities = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        var exportGraph = context.Definition.Graph;
        // The node ids that require an approved mapping; each such node must carry a string id.
        var dependencyNodeIds = exportGraph.GetProperty("nodes").EnumerateArray()
            .Where(node => node.ValueKind == JsonValueKind.Object
                && node.TryGetProperty("kind", out var kind)
                && kind.GetString() is "workflow-extension-node" or "sub-workflow")
            .Select(node => node.GetProperty("id").GetString()!)
            .ToHashSet(StringComparer.Ordinal);
        // Unknown mapping keys only add an error; the loop below still runs so that per-node
        // problems are reported as well.
        if (request.ApprovedMappings?.Keys.Any(key => !dependencyNodeIds.Contains(key)) == true)
        {
            diagnostics.Add(PackageError(
                "portable_logical_mapping_unexpected",
                "Approved mappings may only name extension and sub-workflow nodes in this source graph.",
                "/approvedMappings"));
        }
        foreach (var node in exportGraph.GetProperty("nodes").EnumerateArray())
        {
            if (node.ValueKind == JsonValueKind.Object &&
                node.TryGetProperty("id", out var identity) &&
                node.TryGetProperty("kind", out var kind))
            {
                // A null id becomes "", so its diagnostic path ends in "/approvedMappings/".
                var nodeId = identity.GetString() ?? "";
                var localKind = kind.GetString();
                if (localKind is not ("workflow-extension-node" or "sub-workflow")) continue;
                // Every extension or sub-workflow node needs an entry; a null mappings dictionary
                // fails each such node individually.
                if (request.ApprovedMappings is null ||
                    !request.ApprovedMappings.TryGetValue(nodeId, out var choiceId))
                {
                    diagnostics.Add(PackageError(
                        "portable_logical_mapping_required",
                        "Choose an exact available descriptor for every local extension or sub-workflow node.",
                        "/approvedMappings/" + nodeId));
                    continue;
                }
                // The choice must match node, choice id and the "available" status together, and
                // at most one such choice is expected. A choice that has since become unavailable
                // counts as unresolved.
                var mapping = context.MappingChoices.SingleOrDefault(item =>
                    item.NodeId == nodeId && item.ChoiceId == choiceId && item.Status == "available");
                if (mapping is null)
                {
                    diagnostics.Add(PackageError(
                        "portable_logical_mapping_unresolved",
                        "The selected mapping is no longer an available host-derived choice.",
                        "/approvedMappings/" + nodeId));
                    continue;
                }
                var mappedIdentity = mapping.Descriptor.GetProperty("identity");
                // The mapping records approval and a detached copy of the descriptor's identity,
                // keyed by node id.
                mappings[nodeId] = new JsonObject
                {
                    ["approved"] = true,
                    ["identity"] = JsonNode.Parse(mappedIdentity.GetRawText()),
                };
                rootDependencyIdentities.TryAdd(
                    WorkflowPortablePackageContract.SerializeCanonical(mappedIdentity),
                    mappedIdentity.Clone());
                dependencyDescriptors[WorkflowPortablePackageContract.SerializeCanonical(mappedIdentity)] =
                    mapping.Descriptor;
                // For a sub-workflow mapping the choice id names a package export registration,
                // which must still be "active" for this account and workspace.
                if (mapping.LocalKind == "sub-workflow")
                {
                    var exports = await store.ListPackageExportAuthorityAsync(
                        accountId, source.WorkspaceId, cancellationToken);
                    var registration = exports.SingleOrDefault(item =>
                        item.Id == choiceId && item.State == "active");
                    if (registration is null)
                    {
                        diagnostics.Add(PackageError(
                            "workflow_package_export_unavailable",
                            "The selected composite registration has been revoked or removed.",
                            "/approvedMappings/" + nodeId));
                        continue;
                    }
                    // A composite dependency carries its own dependency closure.
                    using var child = JsonDocument.Parse(registration.PackageJson);
                    foreach (var item in child.RootElement.GetProperty("interfaces").EnumerateArray())
                    {
                        var clone = item.Clone();
                        // TryAdd leaves a descriptor already present under the same identity in
                        // place, including one mapped directly above.
                        dependencyDescriptors.TryAdd(
                            WorkflowPortablePackageContract.SerializeCanonical(
                                clone.GetProperty("identity")), clone);
                    }
                }
            }
        }

        var graphText = WorkflowPortablePackageContract.SerializeCanonical(exportGraph);
        // A stored content hash takes priority; otherwise the canonical graph text is hashed with
        // SHA-256 and written as lowercase hex, giving a digest of "sha256:" followed by 64 hex
        // characters.
        var contentHash = source.ContentHash ??
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(graphText))).ToLowerInvariant();
        var identityObject = new JsonObject
        {
            ["packageId"] = request.PackageId,
            ["version"] = request.Version,
            ["digest"] = "sha256:" + contentHash,
            ["exportName"] = request.ExportName,
            ["interfaceVersion"] = request.InterfaceVersion,
        };
        // A mutable copy of the context's root interface is stamped with the portable contract
        // name, contract version 1, the requested identity and the direct dependencies.
        var frozenInterface = JsonNode.Parse(context.RootInterface.Value.GetRawText())!.AsObject();
        frozenInterface["contract"] = "dramenex.workflow.portable-node-interface";
        frozenInterface["contractVersion"] = 1;
        frozenInterface["identity"] = identityObject;
        // Only direct dependency identities are listed here. Descriptors reached through composite
        // children appear only in the descriptor set passed to TryCreate.
        var dependencyDto = rootDependencyIdentities.Values.Select(item =>
            JsonNode.Parse(item.GetRawText())!).ToArray();
        frozenInterface["dependencies"] = new JsonArray(dependencyDto);
        var rootInterfaceElement = JsonSerializer.SerializeToElement(frozenInterface);
        // The graph is parsed into a separate node, so removing published extension bindings below
        // leaves exportGraph itself unchanged.
        var definition = new JsonObject
        {
            ["name"] = source.Definition.Name,
            ["graph"] = JsonNode.Parse(exportGraph.GetRawText())!,
        };
        if (source.Definition.Description is not null)
            definition["description"] = source.Definition.Description;
        // Local extension bindings are not exported with the portable body.
        if (definition["graph"] is JsonObject portableGraph) portableGraph.Remove("publishedExtensionBindings");
        // The definition is round-tripped through text because TryCreate takes JsonElement inputs.
        using var definitionDocument = JsonDocument.Parse(definition.ToJsonString());
        var mutableMappings = JsonSerializer.SerializeToElement(mappings);
        // Receives the definition, frozen interface, de-duplicated descriptors and node mappings,
        // plus the value 256 * 1024 (262,144), which TryParse also receives later in this file.
        var parseResult = WorkflowPortablePackageContract.TryCreate(
            definitionDocument.RootElement, rootInterfaceElement,
            dependencyDescriptors.Values.ToArray(), mutableMappings, 256 * 1024);
        diagnostics.AddRange(parseResult.Diagnostics);
        // Errors raised during the mapping loop stop the build here even when TryCreate itself
        // reports a valid package.
        if (!parseResult.IsValid || parseResult.Package is null ||
            diagnostics.Any(item => item.Severity == "error"))
        {
            return new(null, diagnostics);
        }

        // Extension node configuration must survive the portable projection unchanged.
        var packageNodes = parseResult.Package.Value
            .GetProperty("definition").GetProperty("graph")
            .GetProperty("nodes").EnumerateArray()
            .ToDictionary(node => node.GetProperty("id").GetString()!, StringComparer.Ordinal);
        // Only extension nodes that have a local configuration are checked. A projected node
        // without configuration, or one whose canonical configuration text differs, is an error
        // rather than a silent drop of input values.
        foreach (var node in exportGraph.GetProperty("nodes").EnumerateArray())
        {
            if (!node.TryGetProperty("kind", out var kind) ||
                kind.GetString() != "workflow-extension-node" ||
                !node.TryGetProperty("configuration", out var localConfig)) continue;
            var id = node.GetProperty("id").GetString()!;
            var packageNode = packageNodes[id];
            if (!packageNode.TryGetProperty("configuration", out var packageConfig) ||
                WorkflowPortablePackageContract.SerializeCanonical(localConfig) !=
                WorkflowPortablePackageContract.SerializeCanonical(packageConfig))
            {
                diagnostics.Add(PackageError(
                    "portable_extension_configuration_requires_binding",
                    "Configured host references require explicit portable resource bindings; export cannot silently remove input values.",
                    "/definition/graph/nodes/" + id + "/configuration"));
            }
        }

        // Final gate; warnings and other non-error diagnostics are returned alongside a successful
        // package.
        if (diagnostics.Any(item => item.Severity == "error"))
            return new(null, diagnostics);
        return new(parseResult.Package.Value, diagnostics);
    }
    /// <summary>
    /// Lists placeholders for every resource binding declared by the package's interfaces, grouped
    /// by owner. Only bindings owned by the root and of kind project, workspace or target can
    /// receive store choices. selectedMappings, keyed by owner and then binding name, can downgrade
    /// a placeholder whose selected choice is not offered.
    /// </summary>
    private static async Task<IReadOnlyList<WorkflowPackageResourceOwner>> BuildPackageResourcesAsync(
        WorkflowVNextStore store, JsonElement package, string accountId, string workspaceId,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>? selectedMappings, CancellationToken cancellationToken)
    {
        var interfaces = package.GetProperty("interfaces").EnumerateArray().ToArray();
        var parsed = WorkflowPortablePackageContract.TryParse(package, 256 * 1024);
        var root = parsed.RootDescriptor!.Value;
        var rootGraph = package.GetProperty("definition").GetProperty("graph");
        // Maps each canonical portableNode identity to the ids of every node carrying it, so one
        // dependency used by several nodes yields one owner group per node.
        var nodesByIdentity = rootGraph.GetProperty("nodes").EnumerateArray()
            .Where(node => node.ValueKind == JsonValueKind.Object && node.TryGetProperty("portableNode", out _))
            .GroupBy(node => WorkflowPortablePackageContract.SerializeCanonical(
                node.GetProperty("portableNode").GetProperty("identity")), StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Select(node => node.GetProperty("id").GetString()!).ToArray(), StringComparer.Ordinal);
        var rootKey = WorkflowPortablePackageContract.SerializeCanonical(root.GetProperty("identity"));
        List<WorkflowPackageResourceOwner> groups = [];
        foreach (var descriptor in interfaces)
        {
            var identityKey = WorkflowPortablePackageContract.SerializeCanonical(descriptor.GetProperty("identity"));
            // Owner resolution: the root descriptor's identity becomes "$root", a dependency used
            // by nodes becomes those node ids, and a dependency with no node becomes "interface:"
            // followed by its canonical identity.
            string[] owners = identityKey == rootKey ? ["$root"] :
                nodesByIdentity.TryGetValue(identityKey, out var nodes) ? nodes : ["interface:" + identityKey];
            JsonElement[] bindings = descriptor.TryGetProperty("resourceBindings", out var values) && values.ValueKind == JsonValueKind.Array
                ? values.EnumerateArray().ToArray() : [];
            foreach (var owner in owners)
            {
                List<WorkflowPackageResourcePlaceholder> placeholders = [];
                foreach (var binding in bindings)
                {
                    var name = binding.GetProperty("name").GetString()!;
                    var resourceKind = binding.GetProperty("resourceKind").GetString()!;
                    // A binding is required unless "required" is literally false; a missing
                    // property or any other value counts as required.
                    var required = !binding.TryGetProperty("required", out var requiredValue) || requiredValue.ValueKind != JsonValueKind.False;
                    var supportedOwner = owner == "$root";
                    var supportedKind = resourceKind is "project" or "workspace" or "target";
                    // The store is queried only for root-owned bindings of a supported kind; all
                    // other bindings get an empty choice list.
                    IReadOnlyList<WorkflowPackageResourceChoice> choices = supportedOwner && supportedKind
                        ? await store.ListPackageResourceChoicesAsync(accountId, resourceKind, cancellationToken)
                        : [];
                    // For example, a root "project" binding with two choices is "available", with
                    // none it is "unavailable", and a "project" binding owned by a node id is
                    // "unsupported".
                    var status = supportedOwner && supportedKind && choices.Count > 0 ? "available" :
                        supportedOwner && supportedKind ? "unavailable" : "unsupported";
                    string? selected = null;
                    if (selectedMappings?.TryGetValue(owner, out var bindingsForOwner) == true &&
                        bindingsForOwner.TryGetValue(name, out var selectedForBinding))
                    {
                        selected = selectedForBinding;
                    }
                    // A selection that matches no offered choice of the same kind demotes the
                    // status to "unavailable". Because unsupported owners have no choices, any
                    // selection for them also turns "unsupported" into "unavailable".
                    if (selected is not null && !choices.Any(item =>
                            item.ChoiceId == selected && item.ResourceKind == resourceKind))
                    {
                        status = "unavailable";
                    }
                    // Each status gives its own diagnostic; "available" gives none.
                    var diagnostic = status == "unsupported"
                        ? PackageError("portable_resource_owner_unsupported",
                            "Resource bindings nested in a dependency have no local resource authority adapter.", "/interfaces/resourceBindings/" + name)
                        : status == "unavailable"
                            ? PackageError("portable_resource_unavailable",
                                "No authorized local resource choice matches this placeholder.", "/interfaces/resourceBindings/" + name)
                            : null;
                    placeholders.Add(new(name, resourceKind, required, status, choices, diagnostic));
                }
                // Owners whose descriptors declare no bindings produce no group.
                if (placeholders.Count > 0) groups.Add(new(owner, placeholders));
            }
        }
        return groups;
    }

    /// <summary>
    /// Builds placeholders from a source definition's binding array, all owned by "$root" and with
    /// no selection step. Array entries that are not JSON objects are skipped.
    /// </summary>
    private static async Task<IReadOnlyList<WorkflowPackageResourceOwner>> BuildSourceResourcesAsync(
        WorkflowVNextStore store, JsonArray resourceBindings, string accountId, string workspaceId,
        CancellationToken cancellationToken)
    {
        List<WorkflowPackageResourcePlaceholder> placeholders = [];
        foreach (var binding in resourceBindings.OfType<JsonObject>())
        {
            // A missing name or kind becomes "". An empty kind is not one of the supported kinds,
            // so that binding is reported as unsupported.
            var name = binding["name"]?.GetValue<string>() ?? "";
            var resourceKind = binding["resourceKind"]?.GetValue<string>() ?? "";
            // Absent "required" defaults to true, the same as in the package path.
            var required = binding["required"]?.GetValue<bool>() ?? true;
            var supported = resourceKind is "project" or "workspace" or "target";
            IReadOnlyList<WorkflowPackageResourceChoice> choices = supported
                ? await store.ListPackageResourceChoicesAsync(accountId, resourceKind, cancellationToken) : [];
            var status = supported && choices.Count > 0 ? "available" :
                supported ? "unavailable" : "unsupported";
            var diagnostic = status == "unsupported"
                ? PackageError("portable_resource_kind_unsupported", "No local authority adapter supports this resource kind.", "/resourceBindings/" + name)
                : status == "unavailable"
                    ? PackageError("portable_resource_unavailable", "No authorized local resource choices are available for this binding.", "/resourceBindings/" + name)
                    : null;
            placeholders.Add(new(name, resourceKind, required, status, choices, diagnostic));
        }
        // No placeholders gives an empty list rather than an empty "$root" group.
        return placeholders.Count == 0 ? [] :
            [new WorkflowPackageResourceOwner("$root", placeholders)];
    }
}
