/*
 * Builds a preview of how an imported portable workflow package would resolve into a local draft
 * in one workspace. The package is parsed and must be a finite job graph. Each portable-node in
 * its graph is then matched against the package's declared interfaces and, by kind, against
 * installed extension tools or composite exports listed for the account. Resource placeholders are
 * built separately and checked against the request's mappings, and the request's extension and
 * composite choices are checked against the dependency nodes. The preview is marked ready only
 * when dependencies, choices and resources all pass and no stray selections remain.
 */
using System.Text;
using System.Text.Json;
using Dramenex.Contracts.Workflow;
using Dramenex.Cell.Db.Entities;
using Dramenex.ControlPlane;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Dramenex.Code.Server;

internal static partial class WorkflowVNextEndpoints
{
    /// <summary>
    /// Returns early, with empty dependency and resource lists and a not-ready flag, when the
    /// package fails to parse or is not a finite job. Otherwise diagnostics from the dependency,
    /// resource and selection checks gather into one list.
    /// </summary>
    private static async Task<WorkflowPackageResolutionPreview> ResolvePackageDraftAsync(
        ControlPlaneWorkflowVNextStore store,
        WorkflowPackageImport import,
        Guid accountId,
        Guid workspaceId,
        WorkflowPackageDraftRequest request,
        ExtensionControlInvoker invoker,
        IReadOnlyList<InstalledExtensionPackage> packages,
        CancellationToken cancellationToken)
    {
        var diagnostics = new List<WorkflowDiagnostic>();
        // When parsing fails, its diagnostics are returned unchanged as the preview's only
        // diagnostics.
        var packageResult = WorkflowPortablePackageContract.TryParse(import.Package, 262144);
        if (!packageResult.IsValid)
        {
            return new WorkflowPackageResolutionPreview(import.Id, import.PackageDigest, Array.Empty<WorkflowPackageDependencyResolution>(),
                Array.Empty<WorkflowPackageResourceOwner>(), false, packageResult.Diagnostics);
        }

        // Once IsValid holds, the code reads all three parsed parts through Value.
        var package = packageResult.Package!.Value;
        var graph = packageResult.Graph!.Value;
        var root = packageResult.RootDescriptor!.Value;
        // Both the graph text and the root descriptor must pass; the single diagnostic points at
        // the execution profile path.
        if (!WorkflowVNextStore.IsPackageJobGraph(graph.GetRawText()) ||
            !WorkflowVNextStore.IsPackageFiniteJobDescriptor(root))
        {
            var diagnostic = PackageError("workflow_package_context_unsupported", "Only finite job workflows with a finite composite root can resolve into a local draft.", "/definition/graph/executionProfile");
            return new WorkflowPackageResolutionPreview(import.Id, import.PackageDigest, Array.Empty<WorkflowPackageDependencyResolution>(),
                Array.Empty<WorkflowPackageResourceOwner>(), false, [diagnostic]);
        }

        var interfaces = package.GetProperty("interfaces").EnumerateArray().ToArray();
        // Identities are compared as ordinal strings from the same SerializeCanonical call, here
        // and for each node reference below. ToDictionary throws if two interfaces serialize to
        // the same key.
        var interfaceByIdentity = interfaces.ToDictionary(
            item => WorkflowPortablePackageContract.SerializeCanonical(item.GetProperty("identity")),
            StringComparer.Ordinal);
        // Only object nodes whose kind is "portable-node" count as dependencies; all other nodes
        // are skipped.
        var dependencies = graph.GetProperty("nodes").EnumerateArray()
            .Where(node => node.ValueKind == JsonValueKind.Object && node.TryGetProperty("kind", out var kind) && kind.GetString() == "portable-node")
            .ToArray();
        // Both lookups run once before the loop and are reused for every dependency.
        var extensionSelections = await ResolveExtensionToolSelections(packages, invoker, accountId, import.Id, cancellationToken);
        var compositeRows = await store.ListPackageExportAuthorityAsync(accountId, workspaceId, cancellationToken);
        var resolutions = new List<WorkflowPackageDependencyResolution>();
        // Turns false as soon as any dependency ends in a state other than "resolved".
        var resolved = true;

        foreach (var dependency in dependencies)
        {
            var nodeId = dependency.GetProperty("id").GetString()!;
            var reference = dependency.GetProperty("portableNode");
            var kind = reference.GetProperty("kind").GetString()!;
            var identity = reference.GetProperty("identity");
            var identityKey = WorkflowPortablePackageContract.SerializeCanonical(identity);
            // A reference outside the interface list becomes "unsupported" with no candidates, and
            // its diagnostic is carried on the resolution entry.
            if (!interfaceByIdentity.TryGetValue(identityKey, out var descriptor))
            {
                resolutions.Add(new WorkflowPackageDependencyResolution(nodeId, kind, "unsupported", identity.Clone(), Array.Empty<object>(), PackageError(
                    "portable_node_reference_unresolved",
                    "The dependency is outside the validated interface closure.",
                    $"/definition/graph/nodes/{nodeId}")));
                resolved = false;
                continue;
            }

            var descriptorJson = WorkflowPortablePackageContract.SerializeCanonical(descriptor);
            var candidates = new List<object>();
            // Stays "missing" unless a branch below sets it; the diagnostic stays null only for
            // resolved dependencies.
            var resolutionState = "missing";
            WorkflowDiagnostic? diagnostic = null;

            if (kind == "extension")
            {
                var matches = 0;
                var conflict = false;
                foreach (var selection in extensionSelections)
                {
                    // Tools that need confirmation, lack an object output schema or fail the
                    // portable schema check are never candidates and cannot cause a conflict.
                    if (selection.Tool.RequiresConfirmation ||
                        selection.Tool.OutputSchema is not { ValueKind: JsonValueKind.Object } output ||
                        !IsPortableExtensionSchema(selection.Tool.InputSchema, selection.Tool.OutputSchema.Value))
                    {
                        continue;
                    }

                    var expectedOutput = selection.Tool.OutputSchema.Value;
                    var candidate = CreateExtensionDescriptor(selection.Package, selection.Tool);
                    var candidateIdentity = candidate.GetProperty("identity");
                    // A tool with the same logical identity but a different full descriptor flags
                    // a conflict even when its exact identity differs and it is skipped just
                    // after.
                    if (SameLogicalIdentity(identity, candidateIdentity) &&
                        !string.Equals(WorkflowPortablePackageContract.SerializeCanonical(candidate), descriptorJson, StringComparison.Ordinal))
                        conflict = true;
                    if (!string.Equals(WorkflowPortablePackageContract.SerializeCanonical(candidateIdentity), identityKey, StringComparison.Ordinal))
                        continue;
                    candidates.Add(new WorkflowPackageExtensionCandidate(
                        "extension", selection.SelectionId, candidateIdentity.Clone(), selection.Package.PackageId,
                        selection.Package.Version, selection.Package.PackageDigest, selection.Tool.ContributionId,
                        selection.Tool.Title, selection.Tool.Description, selection.Tool.InputSchema.Clone(), expectedOutput.Clone()));
                    // An exact identity match is listed as a candidate either way, but only a full
                    // descriptor match counts toward resolution.
                    if (string.Equals(WorkflowPortablePackageContract.SerializeCanonical(candidate), descriptorJson, StringComparison.Ordinal))
                        matches++;
                    else
                        conflict = true;
                }

                // One match plus one conflict gives "resolved"; zero matches and one conflict give
                // "mismatch"; no match and no conflict give "missing".
                resolutionState = matches > 0 ? "resolved" : conflict ? "mismatch" : "missing";
                if (resolutionState != "resolved")
                {
                    var code = "workflow_package_extension_unavailable";
                    var message = resolutionState == "mismatch"
                        ? "The installed extension identity is present with a different interface or digest."
                        : "No currently authorized installed extension exactly matches this package pin.";
                    diagnostic = PackageError(code, message, $"/definition/graph/nodes/{nodeId}");
                }
            }
            else if (kind == "composite")
            {
                var sawExport = false;
                var sawRevoked = false;
                var sawResolved = false;
                // Exact matches and the later version comparison consider only this workspace's
                // rows.
                var exportRows = compositeRows.Where(item => item.WorkspaceId == workspaceId)
                    .ToArray();
                // Keeps rows whose parsed descriptor serializes exactly like the package's
                // descriptor. Grouping by VersionId keeps the first row per version, so duplicate
                // rows for one version yield a single candidate.
                foreach (var row in exportRows.Select(item => (Export: item, Descriptor: ParsePackageExportDescriptor(item))).Where(item => WorkflowPortablePackageContract.SerializeCanonical(item.Descriptor) == descriptorJson).GroupBy(item => item.Export.VersionId, StringComparer.Ordinal).Select(group => group.First()).ToArray())
                {
                    sawExport = true;
                    var export = row.Export;
                    var exportDescriptor = row.Descriptor;
                    var exportIdentity = exportDescriptor.GetProperty("identity");
                    // Instances are loaded only for active exports; any other state gets an empty
                    // list and cannot resolve.
                    IReadOnlyList<WorkflowPackageInstanceCandidate> instances = export.State == "active"
                        ? await store.ListPackageInstancesAsync(accountId, workspaceId, export.VersionId, cancellationToken)
                        : Array.Empty<WorkflowPackageInstanceCandidate>();
                    candidates.Add(new WorkflowPackageCompositeCandidate(
                        "composite", export.Id, exportIdentity.Clone(), exportDescriptor, export.VersionId, instances));
                    // An active export with no instances sets neither flag, which leads to
                    // "unavailable".
                    if (export.State == "revoked")
                        sawRevoked = true;
                    else if (instances.Count > 0)
                        sawResolved = true;
                }

                // This scans rows of other workspaces only, matching on identity alone; it
                // only decides the state when no exact descriptor matched in this workspace.
                var differentWorkspace = compositeRows.Any(item => item.WorkspaceId != workspaceId && WorkflowPortablePackageContract.SerializeCanonical(ParsePackageExportDescriptor(item).GetProperty("identity")) == identityKey);
                // Precedence, traced: a revoked export plus an active one with an instance gives
                // "resolved". A revoked export alone gives "revoked". With no exact export here, a
                // same-identity row in another workspace gives "different-workspace". Failing
                // that, a row here with the same identity version string gives "mismatch";
                // otherwise the state is "missing".
                resolutionState = sawResolved ? "resolved" : sawExport
                    ? sawRevoked ? "revoked" : "unavailable"
                    : differentWorkspace
                        ? "different-workspace"
                        : exportRows.Any(item => string.Equals(ParsePackageExportDescriptor(item).GetProperty("identity").GetProperty("version").GetString(), identity.GetProperty("version").GetString(), StringComparison.Ordinal)) ? "mismatch" : "missing";
                if (resolutionState != "resolved")
                {
                    // Only the different-workspace case gets its own code; every other failure
                    // shares the unavailable code.
                    var code = resolutionState == "different-workspace"
                        ? "workflow_package_composite_different_workspace"
                        : "workflow_package_composite_unavailable";
                    var message = resolutionState switch
                    {
                        "revoked" => "The exact composite export has been revoked.",
                        "unavailable" => "The exact immutable version has no active configured instance in this workspace.",
                        "different-workspace" => "An account-visible export matches this exact composite, but its published version belongs to another workspace and cannot be invoked here.",
                        "mismatch" => "A registered composite uses the same logical version with a different pinned identity or interface.",
                        _ => "No exact registered composite export is available in this workspace."
                    };
                    diagnostic = PackageError(
                        code,
                        message,
                        $"/definition/graph/nodes/{nodeId}");
                }
            }
            else
            {
                // Any reference kind other than extension or composite is unsupported.
                resolutionState = "unsupported";
                diagnostic = PackageError("portable_dependency_kind_unsupported", "Portable-node references are supported only for extension and composite interfaces.", $"/definition/graph/nodes/{nodeId}");
            }

            // Each dependency yields exactly one resolution entry, with its candidates and any
            // diagnostic.
            if (resolutionState != "resolved") resolved = false;
            if (diagnostic is not null) diagnostics.Add(diagnostic);
            resolutions.Add(new WorkflowPackageDependencyResolution(nodeId, kind, resolutionState, identity.Clone(), candidates, diagnostic));
        }

        // The request's mappings are passed in so placeholder status and choices reflect them.
        var resources = await BuildPackageResourcesAsync(store, package, accountId, workspaceId, request.ResourceMappings, cancellationToken);
        var resourcesResolved = true;
        // The mapping shape is checked only when the request supplies mappings.
        if (request.ResourceMappings is not null)
        {
            // If there is no "$root" group, the set is empty, so any root mapping then counts as
            // unexpected.
            var rootPlaceholderNames = resources.SingleOrDefault(group => group.Owner == "$root")
                ?.Placeholders.Select(item => item.Name).ToHashSet(StringComparer.Ordinal)
                ?? new HashSet<string>(StringComparer.Ordinal);
            // && binds tighter than ||. The check fails when any owner other than "$root" appears,
            // or when "$root" names a placeholder that was not declared.
            if (request.ResourceMappings.Keys.Any(owner => owner != "$root") ||
                request.ResourceMappings.TryGetValue("$root", out var rootMappings) &&
                rootMappings.Keys.Any(name => !rootPlaceholderNames.Contains(name)))
            {
                resourcesResolved = false;
                diagnostics.Add(PackageError("portable_resource_mapping_unexpected", "Resource mappings may only name declared root placeholders for this workflow graph.", "/resourceMappings"));
            }
        }

        foreach (var owner in resources)
            foreach (var placeholder in owner.Placeholders)
            {
                // A required placeholder that is not available keeps resources unresolved even if
                // it is mapped.
                if (placeholder.Required && placeholder.Status != "available") resourcesResolved = false;
                string? selected = null;
                if (request.ResourceMappings is not null &&
                    request.ResourceMappings.TryGetValue(owner.Owner, out var selections) &&
                    selections.TryGetValue(placeholder.Name, out var choiceId))
                    selected = choiceId;
                // A required placeholder needs a selection whose choice id and resource kind both
                // match one of its choices.
                if (placeholder.Required)
                {
                    if (selected is null ||
                        !placeholder.Choices.Any(choice => choice.ChoiceId == selected && choice.ResourceKind == placeholder.ResourceKind))
                        resourcesResolved = false;
                }
                // Any selection, optional ones too, must name a valid choice; an unmapped optional
                // placeholder passes.
                if (selected is not null &&
                    !placeholder.Choices.Any(choice => choice.ChoiceId == selected && choice.ResourceKind == placeholder.ResourceKind))
                    resourcesResolved = false;
            }
        // Expected node sets come from every resolution entry of that kind, including unresolved
        // ones.
        var expectedExtensionNodes = resolutions.Where(item => item.Kind == "extension")
            .Select(item => item.NodeId).ToHashSet(StringComparer.Ordinal);
        var expectedCompositeNodes = resolutions.Where(item => item.Kind == "composite")
            .Select(item => item.NodeId).ToHashSet(StringComparer.Ordinal);
        // Flags selection keys that name an unknown node or a node of the other kind.
        if (request.ExtensionSelections?.Keys.Any(node => !expectedExtensionNodes.Contains(node)) == true ||
            request.CompositeInstances?.Keys.Any(node => !expectedCompositeNodes.Contains(node)) == true)
        {
            diagnostics.Add(PackageError("workflow_package_dependency_selection_unexpected", "Selections may only name dependency nodes of the matching kind.", "/dependencies"));
        }

        // All is true when there are no dependencies. Any non-extension kind is looked up in
        // CompositeInstances, but such entries fail the state test first. Example: a resolved
        // extension with a selection plus a resolved composite with no instance entry gives false.
        var choicesComplete = resolutions.All(item => item.State == "resolved" &&
            (item.Kind == "extension"
                ? request.ExtensionSelections?.ContainsKey(item.NodeId) == true
                : request.CompositeInstances?.ContainsKey(item.NodeId) == true));
        // Reported only when every dependency resolved, so missing choices are not stacked on top
        // of dependency diagnostics.
        if (!choicesComplete && resolved)
            diagnostics.Add(PackageError("workflow_package_choices_required", "Choose one exact installed extension selection or configured composite instance for every dependency.", "/dependencies"));
        // Repeats the stray-selection test so that it also blocks the ready flag.
        var extraSelections = request.ExtensionSelections?.Keys.Any(node => !expectedExtensionNodes.Contains(node)) == true ||
                              request.CompositeInstances?.Keys.Any(node => !expectedCompositeNodes.Contains(node)) == true;
        // Resolutions and resources are returned even when the flag is false, so callers can show
        // every candidate and placeholder.
        return new WorkflowPackageResolutionPreview(import.Id, import.PackageDigest, resolutions, resources, resolved && choicesComplete && resourcesResolved && !extraSelections, diagnostics);
    }
}
