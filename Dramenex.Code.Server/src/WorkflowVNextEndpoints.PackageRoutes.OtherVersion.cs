/*
 * Maps the HTTP endpoints for importing workflow packages and for exporting definitions or
 * immutable versions as portable packages, and builds the resolution preview that import resolve
 * and apply both rely on. Each handler first resolves the calling device, answering 401 when that
 * fails, then reads a size-capped JSON body where needed and delegates to WorkflowVNextStore
 * scoped by the device's account id. Store validation failures are turned into problem responses
 * by PackageProblem. BuildImportResolutionAsync walks a trusted import's graph, matches extension
 * nodes to installed contributions and sub-workflow nodes to registered exports, and plans
 * resource bindings. It then strips per-node binding and secret fields and returns the choices,
 * diagnostics, portable definition and deduplicated interface declarations.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.HttpResults;
using Dramenex.Auth;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;
using Dramenex.ServiceCatalog;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal static partial class WorkflowVNextEndpoints
{
    /// <summary>
    /// Request-size limits in bytes: 20 * 1024 is 20,480 and 128 * 1024 is 131,072.
    /// </summary>
    private const int MaximumInputSecretRequestBytes = 20 * 1024;
    private const int MaxValidateBodyBytes = 128 * 1024;

    private static void MapPackageRoutes(Microsoft.AspNetCore.Builder.WebApplication app)
    {
        // Lists the package imports of one workspace, wrapped in an object under the key imports.
        app.MapGet("/vnext/workflow/workspaces/{workspaceId}/package-imports", async (
            HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, string workspaceId,
            CancellationToken cancellationToken) =>
        {
            // Authentication runs before any store access, so an unresolved device gets 401 and
            // nothing is read or written.
            if (await auth.ResolveAsync(http.Request, cancellationToken) is not { } device) return Results.Unauthorized();
            // Only WorkflowVNextValidationException is mapped through PackageProblem; any other
            // exception thrown by the store leaves the handler unhandled.
            try { return Results.Ok(new { imports = await store.ListPackageImportsAsync(device.AccountId, workspaceId, cancellationToken) }); }
            catch (WorkflowVNextValidationException exception) { return PackageProblem(exception); }
        });
        // Creates an import from the request body, passing its raw JSON text to the store
        // unparsed, so the store does all shape checks.
        app.MapPost("/vnext/workflow/workspaces/{workspaceId}/package-imports", async (
            HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, string workspaceId,
            CancellationToken cancellationToken) =>
        {
            if (await auth.ResolveAsync(http.Request, cancellationToken) is not { } device) return Results.Unauthorized();
            // This overload is called without an explicit limit, unlike the export routes, which
            // pass PackageRequestMaxBytes.
            var body = await ReadValidateBody(http.Request, cancellationToken);
            // A null result from ReadValidateBody is answered with 413 before the store is called.
            if (body is null) return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
            try { return Results.Ok(await store.CreatePackageImportAsync(device.AccountId, workspaceId, body.Value.GetRawText(), cancellationToken)); }
            catch (WorkflowVNextValidationException exception) { return PackageProblem(exception); }
        });
        // Returns the stored view of a single import, or 404 when the store finds none for this
        // account and workspace.
        app.MapGet("/vnext/workflow/workspaces/{workspaceId}/package-imports/{importId}", async (
            HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, string workspaceId, string importId,
            CancellationToken cancellationToken) =>
        {
            if (await auth.ResolveAsync(http.Request, cancellationToken) is not { } device) return Results.Unauthorized();
            try
            {
                var view = await store.GetPackageImportViewAsync(device.AccountId, workspaceId, importId, cancellationToken);
                return view is null ? Results.Problem(statusCode: StatusCodes.Status404NotFound, title: "Package import not found") : Results.Ok(view);
            }
            catch (WorkflowVNextValidationException exception) { return PackageProblem(exception); }
        });
        // Passes the raw body to UpdatePackageImportTrustAsync; the trust state stored here is
        // what the resolve and apply routes check against the exact string "trusted".
        app.MapPut("/vnext/workflow/workspaces/{workspaceId}/package-imports/{importId}", async (
            HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, string workspaceId, string importId,
            CancellationToken cancellationToken) =>
        {
            if (await auth.ResolveAsync(http.Request, cancellationToken) is not { } device) return Results.Unauthorized();
            var body = await ReadValidateBody(http.Request, cancellationToken);
            if (body is null) return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
            try { return Results.Ok(await store.UpdatePackageImportTrustAsync(device.AccountId, workspaceId, importId, body.Value.GetRawText(), cancellationToken)); }
            catch (WorkflowVNextValidationException exception) { return PackageProblem(exception); }
        });
        // Computes a resolution preview for a trusted import and saves the derived status, health
        // and diagnostics on the import without applying it.
        app.MapPost("/vnext/workflow/workspaces/{workspaceId}/package-imports/{importId}/resolve", async (
            HttpContext http, DeviceAuthService auth, WorkflowVNextStore store,
            IInstalledPackageDirectory packages, IInstalledContributionInvoker invoker, string workspaceId, string importId,
            CancellationToken cancellationToken) =>
        {
            if (await auth.ResolveAsync(http.Request, cancellationToken) is not { } device) return Results.Unauthorized();
            var body = await ReadValidateBody(http.Request, cancellationToken);
            if (body is null) return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
            try
            {
                // Web defaults make property matching camelCase and case-insensitive, so the
                // client's field names need not match the record's casing.
                var request = JsonSerializer.Deserialize<WorkflowPackageResolutionRequest>(body.Value.GetRawText(), new JsonSerializerOptions(JsonSerializerDefaults.Web));
                var @import = await store.GetPackageImportAsync(device.AccountId, workspaceId, importId, cancellationToken);
                if (@import is null) return Results.Problem(statusCode: StatusCodes.Status404NotFound, title: "Package import not found");
                // Any trust state other than exactly "trusted" yields 422 before any package
                // lookups or graph work happen.
                if (@import.TrustState != "trusted") return Results.Problem(statusCode: StatusCodes.Status422UnprocessableEntity, title: "Package is not trusted");
                var preview = await BuildImportResolutionAsync(store, packages, invoker, device.AccountId, workspaceId, @import, request!, cancellationToken);
                // Both fields come from UnresolvedCount: 0 gives "ready" and "healthy"; 3 gives
                // "requires_resolution" for both.
                var status = preview.UnresolvedCount == 0 ? "ready" : "requires_resolution";
                var health = preview.UnresolvedCount == 0 ? "healthy" : "requires_resolution";
                var stored = await store.UpdatePackageImportPreviewAsync(device.AccountId, workspaceId, importId, status, health, preview.Diagnostics, cancellationToken);
                return Results.Ok(new { import = stored, resolution = preview });
            }
            catch (WorkflowVNextValidationException exception) { return PackageProblem(exception); }
        });
        // Rebuilds the preview from current installed packages and exports instead of reading the
        // one saved by resolve, then hands it to ApplyPackageImportAsync whatever its unresolved
        // count.
        app.MapPost("/vnext/workflow/workspaces/{workspaceId}/package-imports/{importId}/apply", async (
            HttpContext http, DeviceAuthService auth, WorkflowVNextStore store,
            IInstalledPackageDirectory packages, IInstalledContributionInvoker invoker, string workspaceId, string importId,
            CancellationToken cancellationToken) =>
        {
            if (await auth.ResolveAsync(http.Request, cancellationToken) is not { } device) return Results.Unauthorized();
            var body = await ReadValidateBody(http.Request, cancellationToken);
            if (body is null) return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
            try
            {
                var request = JsonSerializer.Deserialize<WorkflowPackageResolutionRequest>(body.Value.GetRawText(), new JsonSerializerOptions(JsonSerializerDefaults.Web));
                var @import = await store.GetPackageImportAsync(device.AccountId, workspaceId, importId, cancellationToken);
                if (@import is null) return Results.Problem(statusCode: StatusCodes.Status404NotFound, title: "Package import not found");
                if (@import.TrustState != "trusted") return Results.Problem(statusCode: StatusCodes.Status422UnprocessableEntity, title: "Package is not trusted");
                var preview = await BuildImportResolutionAsync(store, packages, invoker, device.AccountId, workspaceId, @import, request!, cancellationToken);
                var applied = await store.ApplyPackageImportAsync(device.AccountId, workspaceId, importId, preview, cancellationToken);
                // The response carries the applied import, the resulting draft definition and the
                // preview that was applied.
                return Results.Ok(new { import = applied.Import, definition = applied.Draft, resolution = preview });
            }
            catch (WorkflowVNextValidationException exception) { return PackageProblem(exception); }
        });
        // Read-only: builds the export context for a definition's draft without registering
        // anything.
        app.MapGet("/vnext/workflow/definitions/{definitionId}/draft/package-source", async (
            HttpContext http, DeviceAuthService auth, WorkflowVNextStore store,
            IInstalledPackageDirectory packages, IInstalledContributionInvoker invoker, string definitionId,
            CancellationToken cancellationToken) =>
        {
            if (await auth.ResolveAsync(http.Request, cancellationToken) is not { } device) return Results.Unauthorized();
            // A missing source context gives 404; otherwise BuildPackageExportContextAsync
            // produces the payload from the same context a registered export would start from.
            try { var context = await store.GetPackageSourceContextAsync(device.AccountId, definitionId, cancellationToken); return context is null ? Results.Problem(statusCode: StatusCodes.Status404NotFound, title: "Definition not found") : Results.Ok(await BuildPackageExportContextAsync(store, packages, invoker, device.AccountId, context, cancellationToken)); }
            catch (WorkflowVNextValidationException exception) { return PackageProblem(exception); }
        });
        // Same read-only context as the draft route, but sourced from an immutable workflow
        // version.
        app.MapGet("/vnext/workflow/versions/{versionId}/package-source", async (
            HttpContext http, DeviceAuthService auth, WorkflowVNextStore store,
            IInstalledPackageDirectory packages, IInstalledContributionInvoker invoker, string versionId,
            CancellationToken cancellationToken) =>
        {
            if (await auth.ResolveAsync(http.Request, cancellationToken) is not { } device) return Results.Unauthorized();
            try { var context = await store.GetPackageVersionSourceContextAsync(device.AccountId, versionId, cancellationToken); return context is null ? Results.Problem(statusCode: StatusCodes.Status404NotFound, title: "Workflow version not found") : Results.Ok(await BuildPackageExportContextAsync(store, packages, invoker, device.AccountId, context, cancellationToken)); }
            catch (WorkflowVNextValidationException exception) { return PackageProblem(exception); }
        });
        // Builds the draft's export context, normalizes it with the request options, registers it
        // in the context's workspace and answers 201.
        app.MapPost("/vnext/workflow/definitions/{definitionId}/draft/package-export", async (
            HttpContext http, DeviceAuthService auth, WorkflowVNextStore store,
            IInstalledPackageDirectory packages, IInstalledContributionInvoker invoker, string definitionId,
            CancellationToken cancellationToken) =>
        {
            if (await auth.ResolveAsync(http.Request, cancellationToken) is not { } device) return Results.Unauthorized();
            // Export requests use PackageRequestMaxBytes rather than the default cap.
            var body = await ReadValidateBody(http.Request, cancellationToken, PackageRequestMaxBytes);
            if (body is null) return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
            try
            {
                var request = JsonSerializer.Deserialize<WorkflowPackageExportRequest>(body.Value.GetRawText(), new JsonSerializerOptions(JsonSerializerDefaults.Web));
                var context = await store.GetPackageSourceContextAsync(device.AccountId, definitionId, cancellationToken);
                if (context is null) return Results.Problem(statusCode: StatusCodes.Status404NotFound, title: "Definition not found");
                // Calls run inside out: build context, then NormalizeExportPackage with the
                // request, then RegisterPackageExportAsync under context.WorkspaceId, so the
                // workspace comes from the source, not from the route.
                return Results.Json(await store.RegisterPackageExportAsync(device.AccountId, context.WorkspaceId, NormalizeExportPackage(await BuildPackageExportContextAsync(store, packages, invoker, device.AccountId, context, cancellationToken), request!), cancellationToken), statusCode: StatusCodes.Status201Created);
            }
            catch (WorkflowVNextValidationException exception) { return PackageProblem(exception); }
        });
        // Version counterpart of the draft export route, registering an export pinned to one
        // immutable version.
        app.MapPost("/vnext/workflow/versions/{versionId}/package-exports", async (
            HttpContext http, DeviceAuthService auth, WorkflowVNextStore store,
            IInstalledPackageDirectory packages, IInstalledContributionInvoker invoker, string versionId,
            CancellationToken cancellationToken) =>
        {
            if (await auth.ResolveAsync(http.Request, cancellationToken) is not { } device) return Results.Unauthorized();
            var body = await ReadValidateBody(http.Request, cancellationToken, PackageRequestMaxBytes);
            if (body is null) return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
            try
            {
                var request = JsonSerializer.Deserialize<WorkflowPackageExportRequest>(body.Value.GetRawText(), new JsonSerializerOptions(JsonSerializerDefaults.Web));
                var context = await store.GetPackageVersionSourceContextAsync(device.AccountId, versionId, cancellationToken);
                if (context is null) return Results.Problem(statusCode: StatusCodes.Status404NotFound, title: "Workflow version not found");
                return Results.Json(await store.RegisterPackageExportAsync(device.AccountId, context.WorkspaceId, NormalizeExportPackage(await BuildPackageExportContextAsync(store, packages, invoker, device.AccountId, context, cancellationToken), request!), cancellationToken), statusCode: StatusCodes.Status201Created);
            }
            catch (WorkflowVNextValidationException exception) { return PackageProblem(exception); }
        });
        // Lists registered exports for a workspace under the key exports.
        app.MapGet("/vnext/workflow/workspaces/{workspaceId}/package-exports", async (
            HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, string workspaceId, CancellationToken cancellationToken) =>
        {
            if (await auth.ResolveAsync(http.Request, cancellationToken) is not { } device) return Results.Unauthorized();
            try { return Results.Ok(new { exports = await store.ListPackageExportsAsync(device.AccountId, workspaceId, cancellationToken) }); }
            catch (WorkflowVNextValidationException exception) { return PackageProblem(exception); }
        });
        // Returns one export's view, or 404 when the store finds none.
        app.MapGet("/vnext/workflow/workspaces/{workspaceId}/package-exports/{exportId}", async (
            HttpContext http, DeviceAuthService auth, WorkflowVNextStore store,
            string workspaceId, string exportId, CancellationToken cancellationToken) =>
        {
            if (await auth.ResolveAsync(http.Request, cancellationToken) is not { } device) return Results.Unauthorized();
            try { var view = await store.GetPackageExportViewAsync(device.AccountId, workspaceId, exportId, cancellationToken); return view is null ? Results.Problem(statusCode: StatusCodes.Status404NotFound, title: "Package export not found") : Results.Ok(view); }
            catch (WorkflowVNextValidationException exception) { return PackageProblem(exception); }
        });
        // Revokes an export; revoked exports later show as "revoked" choices during import
        // resolution and contribute no interfaces.
        app.MapPost("/vnext/workflow/workspaces/{workspaceId}/package-exports/{exportId}/revoke", async (
            HttpContext http, DeviceAuthService auth, WorkflowVNextStore store,
            string workspaceId, string exportId, CancellationToken cancellationToken) =>
        {
            if (await auth.ResolveAsync(http.Request, cancellationToken) is not { } device) return Results.Unauthorized();
            var body = await ReadValidateBody(http.Request, cancellationToken);
            if (body is null) return Results.StatusCode(StatusCodes.Status413PayloadTooLarge);
            try
            {
                var request = JsonSerializer.Deserialize<WorkflowPackageExportRevokeRequest>(body.Value.GetRawText(), new JsonSerializerOptions(JsonSerializerDefaults.Web));
                return Results.Ok(await store.RevokePackageExportAsync(device.AccountId, workspaceId, exportId, request!, cancellationToken));
            }
            catch (WorkflowVNextValidationException exception) { return PackageProblem(exception); }
        });
    }

    /// <summary>
    /// Produces the preview by rejecting native-execution graphs and non-job graphs, reprojecting
    /// resources, resolving each extension and sub-workflow node, planning resource bindings and
    /// assembling the portable output. Early returns carry exactly one diagnostic and no choices.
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
        var graph = import.Definition.Graph;
        var choices = new List<WorkflowPackageMappingChoice>();
        var diagnostics = new List<WorkflowDiagnostic>();
        // Holds the canonical safe configuration per extension node id, filled only for nodes that
        // pass every check, and reused when the portable graph is rebuilt.
        var safeConfigurations = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // Checked first, so a graph declaring native execution is "blocked" without any store or
        // package lookups.
        var graphDiagnostic = NativeExecutionDeclarationDiagnostic(graph, "/definition/graph");
        if (graphDiagnostic is not null)
            return new(import.TrustState, "blocked", [], import.PackageDigest, 1,
            [graphDiagnostic],
            import.DefinitionId);
        // A graph that fails IsPackageJobGraph is also "blocked"; this return passes string.Empty
        // where the other early returns pass import.DefinitionId.
        if (!WorkflowVNextStore.IsPackageJobGraph(graph.GetRawText()))
        {
            return new(import.TrustState, "blocked", [], import.PackageDigest,
                1, [PackageError(
                    "workflow_package_import_unsupported_shape",
                    "Trusted imports currently project finite job workflows only.",
                    "/definition/graph/executionProfile")], string.Empty);
        }
        // Reprojection can rewrite the graph and report declared resource bindings; a diagnostic
        // stops resolution with "requires_resolution" rather than "blocked".
        var reprojection = await store.ReprojectImportedPackageResourcesAsync(
            accountId, workspaceId, import.DefinitionId, graph, cancellationToken);
        if (reprojection.Diagnostic is not null)
            return new(
                import.TrustState,
                "requires_resolution",
                [],
                import.PackageDigest,
                1,
                [reprojection.Diagnostic],
                import.DefinitionId);
        // Every later step, including resource binding extraction and the portable graph, works on
        // the reprojected graph.
        graph = reprojection.Graph;
        // Installed selections, export authority rows and sub-workflows are each loaded once and
        // then searched in memory per node.
        var selections = await ResolveExtensionToolSelections(packages, invoker, accountId, import.DefinitionId, cancellationToken);
        var exports = await store.ListPackageExportAuthorityAsync(accountId, workspaceId, cancellationToken);
        var subworkflows = await store.ListSubworkflowsAsync(accountId, import.DefinitionId, cancellationToken);
        // GetProperty throws when the graph has no nodes property, and EnumerateArray throws
        // unless it is an array.
        var externalNodes = graph.GetProperty("nodes");
        foreach (var node in externalNodes.EnumerateArray())
        {
            // Nodes that are not objects or have no id are skipped silently; an id whose value is
            // JSON null becomes an empty string.
            if (node.ValueKind != JsonValueKind.Object || !node.TryGetProperty("id", out var rawId)) continue;
            var nodeId = rawId.GetString() ?? string.Empty;
            var kind = node.TryGetProperty("kind", out var rawKind) ? rawKind.GetString() : null;
            if (kind == "workflow-extension-node")
            {
                // The caller's binding for this node is optional; with no dictionary or no entry,
                // null is passed and the store resolves the binding alone.
                var requestedBinding = request.ExtensionNodeBindings?.GetValueOrDefault(nodeId);
                var binding = await store.ResolveExtensionNodeBindingAsync(accountId, workspaceId, nodeId, requestedBinding, cancellationToken);
                if (binding is null)
                {
                    // A node without a binding adds a diagnostic and gets no choice, so it counts
                    // as unresolved.
                    diagnostics.Add(PackageError("workflow_package_extension_missing_binding", "Map this extension node to an exact package, version, digest, contribution, and schema.", $"/definition/graph/nodes/{nodeId}"));
                    continue;
                }
                // A match must agree on package id, version, digest and contribution id together;
                // any one differing excludes the selection.
                var matches = selections.Where(item => item.Package.PackageId == binding.PackageId && item.Package.Version == binding.PackageVersion && item.Package.PackageDigest == binding.PackageDigest && item.Tool.ContributionId == binding.ContributionId).ToArray();
                // Zero or several matches, a tool needing confirmation, or a tool with no output
                // schema all produce the same diagnostic, since each rules out a headless run.
                if (matches.Length != 1 || matches[0].Tool.RequiresConfirmation || matches[0].Tool.OutputSchema is null)
                {
                    diagnostics.Add(PackageError("workflow_package_extension_unavailable", "The exact package contribution is unavailable, ambiguous, or cannot be run headlessly.", $"/definition/graph/nodes/{nodeId}"));
                    continue;
                }
                // OutputSchema is known non-null here because the previous check continues when it
                // is null.
                if (!IsPortableExtensionSchema(matches[0].Tool.InputSchema, matches[0].Tool.OutputSchema!.Value))
                {
                    diagnostics.Add(PackageError("workflow_package_extension_schema_unsupported", "The exact installed contribution uses a schema that cannot be projected into the current portable interface contract.", $"/definition/graph/nodes/{nodeId}"));
                    continue;
                }
                // Schemas are compared as canonical serialized text with ordinal comparison, so a
                // binding stored against an older schema is flagged as stale even when the package
                // identity matches.
                if (!string.Equals(WorkflowPortablePackageContract.SerializeCanonical(binding.InputSchema), WorkflowPortablePackageContract.SerializeCanonical(matches[0].Tool.InputSchema), StringComparison.Ordinal)
                    || !string.Equals(WorkflowPortablePackageContract.SerializeCanonical(binding.OutputSchema), WorkflowPortablePackageContract.SerializeCanonical(matches[0].Tool.OutputSchema!.Value), StringComparison.Ordinal))
                {
                    diagnostics.Add(PackageError("workflow_package_extension_schema_stale", "The stored extension binding schema differs from the exact installed contribution schema.", $"/definition/graph/nodes/{nodeId}"));
                    continue;
                }
                // A node without inputBindings is checked against an empty object instead.
                var incoming = node.TryGetProperty("inputBindings", out var rawInput) ? rawInput : EmptyObject();
                try
                {
                    // Canonicalization validates the stored configuration and incoming bindings
                    // against the tool's input schema; an InvalidOperationException marks them
                    // invalid.
                    var safeJson = WorkflowVNextStore.CanonicalizeSafeExtensionConfiguration(
                        matches[0].Tool.InputSchema, binding.Configuration, incoming);
                    safeConfigurations[nodeId] = JsonSerializer.Deserialize<JsonElement>(safeJson);
                }
                catch (InvalidOperationException exception)
                {
                    // The exception message is used as the diagnostic code and the path points at
                    // the node's configuration.
                    diagnostics.Add(PackageError(
                        exception.Message,
                        "Stored extension configuration is no longer valid under the exact installed tool schema.",
                        $"/definition/graph/nodes/{nodeId}/configuration"));
                    continue;
                }
                var descriptor = CreateExtensionDescriptor(matches[0].Package, matches[0].Tool);
                // A fully matched extension node becomes an "available" choice keyed by the
                // selection id, carrying a descriptor built from the exact package and tool.
                choices.Add(new(nodeId, kind, matches[0].SelectionId, descriptor, "available",
                    matches[0].Tool.Title, null));
                continue;
            }
            // Only extension and sub-workflow nodes are resolved; every other kind passes through
            // unchanged.
            if (kind != "sub-workflow") continue;
            // instanceId is read first, and the subWorkflow property is used only when instanceId
            // is absent.
            var instanceId = node.TryGetProperty("instanceId", out var rawInstance) ? rawInstance.GetString() :
                node.TryGetProperty("subWorkflow", out var legacyInstance) ? legacyInstance.GetString() : null;
            var versionId = node.TryGetProperty("versionId", out var rawVersion) ? rawVersion.GetString() : null;
            // Both instance and version must match; SingleOrDefault throws if more than one
            // sub-workflow matches.
            var subworkflow = subworkflows.SingleOrDefault(item => item.InstanceId == instanceId && item.VersionId == versionId);
            if (subworkflow is null)
            {
                diagnostics.Add(PackageError("workflow_package_composite_instance_unavailable", "The sub-workflow must be pinned to an active instance and immutable version in this workspace.", $"/definition/graph/nodes/{nodeId}"));
                continue;
            }
            var requestedExportId = request.SubworkflowExports?.GetValueOrDefault(nodeId);
            // With no requested export id, every export for that definition and version is
            // offered, e.g. two rows give two choices; with one given, at most that single row is
            // kept.
            var selected = exports.Where(row => row.DefinitionId == subworkflow.DefinitionId && row.VersionId == subworkflow.VersionId && (string.IsNullOrWhiteSpace(requestedExportId) || row.Id == requestedExportId)).ToArray();
            foreach (var export in selected)
            {
                // Each descriptor is cloned because the parsed document is disposed at the end of
                // the iteration.
                using var document = JsonDocument.Parse(export.DescriptorJson);
                var descriptor = document.RootElement.Clone();
                var status = export.State == "active" ? "available" : "revoked";
                // A revoked export still becomes a choice, with its diagnostic attached to the
                // choice rather than added to the diagnostics list, so it does not raise the
                // count.
                var diagnostic = export.State == "active" ? null : PackageError("workflow_package_export_revoked", "This exact composite export has been revoked.", $"/definition/graph/nodes/{nodeId}");
                choices.Add(new WorkflowPackageMappingChoice(nodeId, kind, export.Id, descriptor, status, subworkflow.Name, diagnostic));
            }
            // Only when no export matched at all does the node add a diagnostic.
            if (selected.Length == 0) diagnostics.Add(PackageError("workflow_package_composite_export_missing", "The configured child version has no exact registered portable export.", $"/definition/graph/nodes/{nodeId}"));
        }
        var runInputSchema = import.RunInputSchema;
        // A null run input or output schema is replaced by an empty schema, so the root ports
        // always have inputs and outputs arrays.
        var input = runInputSchema ?? EmptySchema();
        var outputSchema = import.OutputSchema;
        var output = outputSchema ?? EmptySchema();
        // Root resource bindings combine those found in the graph with the ones declared during
        // reprojection.
        var rootPorts = new JsonObject { ["kind"] = "job", ["inputs"] = PortsFromSchema(input), ["outputs"] = PortsFromSchema(output), ["resourceBindings"] = WithDeclaredResourceBindings(ResourceBindingsFromGraph(graph), reprojection.DeclaredBindings) };
        // Planning runs on the same array stored under rootPorts, so choices and the returned port
        // plan describe the same bindings.
        var plannedResources = await PreviewResourceBindingPlansAsync(store, rootPorts["resourceBindings"]!.AsArray(), accountId, workspaceId, request, cancellationToken);
        for (var index = 0; index < plannedResources.Count; index++)
        {
            var planned = plannedResources[index];
            // Diagnostic paths use the binding's position: the third binding, index 2, maps to
            // /definition/portPlan/resourceBindings/2.
            var path = $"/definition/portPlan/resourceBindings/{index}";
            // A planned binding becomes an "available" choice named by its resource binding name;
            // an unplanned one adds the planner's diagnostic instead.
            if (planned.Plan is not null) choices.Add(new(
                planned.Plan.ResourceBindingName,
                "resource-binding",
                planned.Plan.ChoiceId,
                planned.Plan.Descriptor,
                "available",
                planned.Plan.DisplayName,
                null));
            else diagnostics.Add(PackageError(planned.Diagnostic!.Code, planned.Diagnostic.Message, path));
        }
        // The graph is reparsed into a mutable JsonObject; a non-object graph throws a validation
        // exception, which the endpoints map to a problem response.
        var sourceGraph = JsonNode.Parse(graph.GetRawText()) as JsonObject ??
            throw new WorkflowVNextValidationException([PackageError("workflow_package_source_graph_invalid", "The package source graph must be an object.", "/definition/graph")]);
        // The graph-level publishedExtensionBindings entry is never carried into the portable
        // definition.
        sourceGraph.Remove("publishedExtensionBindings");
        if (sourceGraph["nodes"] is JsonArray sourceNodes)
            foreach (var sourceNode in sourceNodes.OfType<JsonObject>())
            {
                if (sourceNode["kind"]?.GetValue<string>() != "workflow-extension-node") continue;
                var nodeId = sourceNode["id"]?.GetValue<string>() ?? string.Empty;
                // bindingId, secretSlots and configuration are removed from every extension node,
                // and configuration is put back only for nodes that passed validation, so a failed
                // node ends up with none.
                sourceNode.Remove("bindingId");
                sourceNode.Remove("secretSlots");
                sourceNode.Remove("configuration");
                if (safeConfigurations.TryGetValue(nodeId, out var configuration))
                    sourceNode["configuration"] = JsonNode.Parse(configuration.GetRawText());
            }
        // The rebuilt graph is serialized canonically and parsed back, giving the portable
        // definition a canonical graph element.
        var portableDefinition = new WorkflowPackageExportDefinition(
            import.Definition.Id,
            import.Definition.Name,
            import.Definition.Description,
            JsonSerializer.Deserialize<JsonElement>(WorkflowPortablePackageContract.SerializeCanonical(
                JsonSerializer.SerializeToElement(sourceGraph))));
        var packageInterfaces = new List<JsonElement>();
        // Only "available" choices add interface declarations; revoked sub-workflow exports add
        // none.
        var auto = choices.Where(item => item.Status == "available");
        foreach (var choice in auto)
        {
            packageInterfaces.Add(choice.Descriptor);
            if (choice.LocalKind == "resource-binding")
                packageInterfaces.AddRange(WorkflowResourceBindingPortableAdapter.InterfaceDeclarations(choice.Descriptor));
            if (choice.LocalKind != "sub-workflow")
                continue;
            var exportId = choice.ChoiceId;
            // A sub-workflow choice contributes its export package's interfaces only if that
            // export id is still active in the authority rows.
            var active = exports.SingleOrDefault(item => item.Id == exportId && item.State == "active");
            if (active is null)
                continue;
            using var package = JsonDocument.Parse(active.PackageJson);
            // Each interface is cloned because the package document is disposed once this choice
            // is done.
            foreach (var portableInterface in package.RootElement.GetProperty("interfaces").EnumerateArray())
                packageInterfaces.Add(portableInterface.Clone());
        }
        // Interfaces are grouped by canonical identity text and the first in encounter order is
        // kept, so a duplicate from a later choice is dropped.
        var identityGroups = packageInterfaces
            .GroupBy(item => WorkflowPortablePackageContract.SerializeCanonical(item.GetProperty("identity")),
                StringComparer.Ordinal)
            .Select(group => group.First())
            .ToArray();
        // A second grouping by canonical sameSemanticBinding keeps the first interface per
        // binding; GetProperty throws for any interface lacking that property.
        var sameBindingGroups = packageInterfaces
            .GroupBy(item => WorkflowPortablePackageContract.SerializeCanonical(item.GetProperty("sameSemanticBinding")),
                StringComparer.Ordinal)
            .Select(group => group.First())
            .ToArray();
        // Status is "ready" only with zero diagnostics, the count equals the number of
        // diagnostics, and choices are sorted by ChoiceId ordinally so previews list them in a
        // stable order.
        return new(
            import.TrustState,
            diagnostics.Count == 0 ? "ready" : "requires_resolution",
            choices.OrderBy(item => item.ChoiceId, StringComparer.Ordinal).ToArray(),
            import.PackageDigest,
            diagnostics.Count,
            diagnostics,
            import.DefinitionId,
            portableDefinition,
            JsonSerializer.SerializeToElement(rootPorts),
            identityGroups,
            sameBindingGroups);
    }

}
