/*
 * Applies a staged workflow package import by binding each dependency node in the package graph to
 * a concrete local target. The handler authorizes the caller, reads a bounded JSON apply request,
 * reloads and re-validates the stored package, then walks its portable nodes. Extension nodes are
 * matched to an installed tool whose descriptor must canonically equal the package's declared
 * interface. Composite nodes are matched to exactly one configured instance of a matching export.
 * The resolved dependency map, slug, resource mappings and If-Match value go to the store, and the
 * new import ETag is returned in the response header.
 */
using Dramenex.Auth;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;
using Dramenex.Extensions.Abstractions;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Threading.RateLimiting;

namespace Dramenex.Code.Server;

internal static partial class WorkflowVNextEndpoints
{
    /// <summary>
    /// Returns NotFound when the import record is absent for this account and workspace. Bad input
    /// raises validation exceptions, while stale or mismatched selections raise conflict exceptions
    /// carrying the record's ETag.
    /// </summary>
    private static async Task<IResult> ImportPackageAsync(
        HttpContext http, string workspaceId, string importId, DeviceAuthService auth, [FromServices] WorkflowVNextStore store,
        [FromServices] IInstalledPackageDirectory packages, [FromServices] IInstalledContributionInvoker invoker, CancellationToken ct)
    {
        // The check is scoped to this workspace, and any failure returns before the request body
        // is read.
        var authorized = Authorize(http, auth, "workflows.manage", workspaceId, true);
        if (authorized.Failure is not null) return authorized.Failure;
        var ctx = authorized.Claims!;
        return await WriteAsync(http, async () =>
        {
        // The body is read with a 65536 limit. The document is disposed in the finally block, so
        // this happens on every exit path, including the NotFound return and thrown exceptions.
        var doc = await ReadPackageRequestAsync(http, ct, 65536);
        try
        {
            // A JSON null body deserializes to null and is rejected here.
            var request = doc.RootElement.Deserialize<WorkflowPackageApplyRequest>(JsonOptions)
                ?? throw new JsonException("An apply request is required.");
            var record = await store.GetPackageImportAsync(
                ctx.AccountId, workspaceId, importId, ct);
            if (record is null) return NotFound();
            // The stored package is parsed and validated again with a 262144 limit, and any
            // diagnostics abort the apply.
            var parsed = WorkflowPortablePackageContract.TryParse(
                record.Package, 262144);
            if (!parsed.IsValid)
                throw new WorkflowVNextValidationException(parsed.Diagnostics);
            var graph = parsed.Graph!.Value;
            // Only nodes of kind "portable-node" count as dependencies, and other graph nodes are
            // ignored here.
            var nodes = graph.GetProperty("nodes").EnumerateArray()
                .Where(n => n.GetProperty("kind").GetString() == "portable-node")
                .ToArray();
            var graphDependencyIds = nodes.Select(n => n.GetProperty("id").GetString()!)
                .ToHashSet(StringComparer.Ordinal);
            // Rejects selections that name unknown nodes. For example, a selection keyed "n9" when
            // the graph holds only "n1" fails with the /dependencies pointer. Nodes with no
            // selection are caught later, one node at a time.
            if ((request.ExtensionSelections?.Keys.Any(key => !graphDependencyIds.Contains(key)) is true)
                || (request.CompositeInstances?.Keys.Any(key => !graphDependencyIds.Contains(key)) is true))
                throw new WorkflowVNextValidationException([
                    PackageError("workflow_package_dependency_selection_unexpected",
                        "Selections may only name dependency nodes in this package.", "/dependencies")
                ]);
            // Interfaces are keyed by the canonical serialization of their identity, so a node's
            // identity finds its interface regardless of formatting. Two interfaces with the same
            // canonical identity would make ToDictionary throw.
            var parsedInterfaces = parsed.Package!.Value.GetProperty("interfaces").EnumerateArray()
                .ToDictionary(value => WorkflowPortablePackageContract.SerializeCanonical(value.GetProperty("identity")),
                    value => value, StringComparer.Ordinal);
            // Candidate tools and export authority are loaded once, before the loop, and every
            // node is checked against these lists.
            var extensions = await ResolveExtensionToolSelections(
                packages, invoker, ctx.AccountId, importId, ct);
            var composites = await store.ListPackageExportAuthorityAsync(
                ctx.AccountId, workspaceId, ct);
            // Keys are node ids, and Add throws if a node id repeats.
            var dependencies = new Dictionary<string, WorkflowPackageApplyDependency>(StringComparer.Ordinal);
            foreach (var node in nodes)
            {
                var id = node.GetProperty("id").GetString()!;
                var portable = node.GetProperty("portableNode");
                var kind = portable.GetProperty("kind").GetString()!;
                if (!parsedInterfaces.TryGetValue(WorkflowPortablePackageContract.SerializeCanonical(
                        portable.GetProperty("identity")), out var interfaceValue))
                    throw new WorkflowVNextValidationException([
                        PackageError("portable_node_reference_unresolved",
                            "The dependency identity is not in the validated interface closure.",
                            $"/definition/graph/nodes/{id}")
                    ]);
                // This canonical string is the exact comparison key for both the extension and the
                // composite branch.
                var interfaceCanonical = WorkflowPortablePackageContract.SerializeCanonical(interfaceValue);
                if (kind == "extension")
                {
                    if (request.ExtensionSelections is null
                        || !request.ExtensionSelections.TryGetValue(id, out var selectionId))
                        throw new WorkflowVNextValidationException([PackageError(
                            "workflow_package_extension_selection_required",
                            "Choose an installed extension contribution for every extension node.",
                            $"/extensionSelections/{id}")]);
                    // SingleOrDefault throws if more than one candidate shares the selection id.
                    var selection = extensions.SingleOrDefault(item => item.SelectionId == selectionId);
                    // A missing tool, one that requires confirmation, or non-object input or
                    // output schemas all count as a stale selection. The pattern also captures the
                    // output schema for later use.
                    if (selection is null || selection.Tool.RequiresConfirmation
                        || selection.Tool.InputSchema.ValueKind != JsonValueKind.Object
                        || selection.Tool.OutputSchema is not { ValueKind: JsonValueKind.Object } outputSchema)
                        throw new WorkflowVNextConflictException(
                            "workflow_package_extension_selection_stale", record.Etag);
                    WorkflowVNextStore.ValidateWorkflowToolInputSchema(selection.Tool.InputSchema);
                    WorkflowVNextStore.ValidateWorkflowToolOutputSchema(outputSchema);
                    var descriptor = CreateExtensionDescriptor(selection.Package, selection.Tool);
                    // The descriptor built from the installed package and tool must match the
                    // package's interface as an ordinal string, or the apply conflicts.
                    if (!string.Equals(WorkflowPortablePackageContract.SerializeCanonical(descriptor),
                            interfaceCanonical, StringComparison.Ordinal))
                        throw new WorkflowVNextConflictException(
                            "workflow_package_extension_interface_mismatch", record.Etag);
                    // The selection id is passed in both the first and fourth positions, and the
                    // trailing nulls leave the composite-only fields empty.
                    dependencies.Add(id, new WorkflowPackageApplyDependency(
                        selectionId, kind, interfaceCanonical,
                        selectionId,
                        selection.Package.PackageId,
                        selection.Package.Version,
                        selection.Package.PackageDigest,
                        selection.Tool.ContributionId,
                        selection.Tool.InputSchema,
                        outputSchema,
                        null, null, null));
                    continue;
                }
                // Every kind other than extension and composite is refused, because neither branch
                // can bind it.
                if (kind != "composite")
                    throw new WorkflowVNextValidationException([
                        PackageError("portable_dependency_kind_unsupported",
                            "Only exact installed extensions and registered composite exports have a local lowering path.",
                            $"/definition/graph/nodes/{id}")
                    ]);
                if (request.CompositeInstances is null
                    || !request.CompositeInstances.TryGetValue(id, out var instanceId))
                    throw new WorkflowVNextValidationException([
                        PackageError("workflow_package_composite_instance_required",
                            "Choose an exact configured instance for every composite node.",
                            $"/compositeInstances/{id}")]);
                var instances = new List<(CellWorkflowPackageExport Export,
                    WorkflowPackageInstanceCandidate Instance)>();
                // Only exports from this same workspace with account or workspace visibility are
                // considered, and their descriptor must equal the interface string exactly. The
                // store is then queried once per matching export.
                foreach (var export in composites.Where(item => item.WorkspaceId == workspaceId
                             && (item.Visibility == "account" || item.Visibility == "workspace")))
                {
                    if (!string.Equals(export.DescriptorJson, interfaceCanonical, StringComparison.Ordinal))
                        continue;
                    var found = await store.ListPackageInstancesAsync(
                        ctx.AccountId, workspaceId, export.VersionId, ct);
                    instances.AddRange(found.Where(item => item.InstanceId == instanceId)
                        .Select(item => (export, item)));
                }
                // Duplicate pairs of export and instance are collapsed, then exactly one pair must
                // remain. The same instance id under two different exports gives two pairs, and no
                // match gives zero; both cases fail as stale.
                var selected = instances.GroupBy(item => (item.Export.Id, item.Instance.InstanceId))
                    .Select(group => group.First()).ToArray();
                if (selected.Length != 1)
                    throw new WorkflowVNextConflictException(
                        "workflow_package_composite_selection_stale", record.Etag);
                dependencies.Add(id, new WorkflowPackageApplyDependency(
                    selected[0].Export.Id, kind, interfaceCanonical,
                    ExportId: selected[0].Export.Id,
                    PublishedVersionId: selected[0].Export.VersionId,
                    InstanceId: selected[0].Instance.InstanceId));
            }
            // The If-Match value drives optimistic concurrency. A missing slug is sent as an empty
            // string (refused as missing_slug), and missing resource mappings become an empty ordinal map.
            var result = await store.ApplyPackageImportAsync(ctx.AccountId, workspaceId,
                importId, IfMatch(http), request.Slug ?? string.Empty, dependencies,
                request.ResourceMappings ?? new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal), ct);
            // The ETag from the store's result is copied to the response so the client can send it
            // as If-Match on a later write.
            http.Response.Headers.ETag = result.Import.Etag;
            return Results.Json(result, JsonOptions);
        }
        finally { doc.Dispose(); }
        });
    }
}
