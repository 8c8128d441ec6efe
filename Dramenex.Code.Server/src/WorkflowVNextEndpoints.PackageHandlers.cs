/*
 * HTTP handlers for workflow package imports and exports, each returning JSON from a
 * WorkflowVNextStore call. Every handler authorizes with a scope ("workflows.read" or
 * "workflows.manage") before doing anything else, then runs its body through WriteAsync, which
 * produces the IResult. Imports move through stage, read, update with If-Match, and a resolution
 * preview that only works while the record is still "staged". Exports go through an export
 * context, an unregistered package build, a registered version export, and then listing, lookup
 * and revocation. Version-scoped handlers first authenticate, then load the source to learn its
 * workspace, and only then authorize against that workspace.
 */
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Dramenex.Code.Server;
internal static partial class WorkflowVNextEndpoints
{
    internal static async Task<IResult> ListPackageImportsAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string workspaceId, CancellationToken ct)
    {
        var authorized = Authorize(http, auth, "workflows.read", workspaceId, true);
        if (authorized.Failure is not null) return authorized.Failure;
        return await WriteAsync(http, async () =>
        {
            // The workspace check runs before the listing call, so it happens whether or not the
            // workspace has any imports.
            await store.RequireWorkspaceAsync(authorized.Claims!.AccountId, workspaceId, ct);
            var items = await store.ListPackageImportsAsync(authorized.Claims!.AccountId, workspaceId, ct);
            return Results.Json(new { items }, JsonOptions);
        });
    }

    /// <summary>
    /// Both staging and update cap the request body at PackageRequestMaxBytes, while the preview
    /// and export handlers use a fixed 65536-byte limit.
    /// </summary>
    internal static async Task<IResult> StagePackageImportAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string workspaceId, CancellationToken ct)
    {
        var authorized = Authorize(http, auth, "workflows.manage", workspaceId, true);
        if (authorized.Failure is not null) return authorized.Failure;
        return await WriteAsync(http, async () =>
        {
            using var body = await ReadPackageRequestAsync(http, ct, PackageRequestMaxBytes);
            var package = RequiredObject(body.RootElement, "package");
            // The declaration check runs on the "package" object before the store sees it, so a
            // package that fails the check is never staged.
            DemandPortableNativeExecutionDeclaration(package);
            var staged = await store.StagePackageImportAsync(authorized.Claims!.AccountId, workspaceId, package, ct);
            // The ETag of the new record is sent back so the client can return it as If-Match when
            // it later calls UpdatePackageImportAsync.
            http.Response.Headers.ETag = staged.Etag;
            return Results.Json(staged, JsonOptions, statusCode: 201);
        });
    }

    internal static async Task<IResult> GetPackageImportAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string workspaceId, string importId, CancellationToken ct)
    {
        var authorized = Authorize(http, auth, "workflows.read", workspaceId, true);
        if (authorized.Failure is not null) return authorized.Failure;
        return await WriteAsync(http, async () =>
        {
            var record = await store.GetPackageImportAsync(authorized.Claims!.AccountId, workspaceId, importId, ct);
            // A missing import returns 404 without an ETag header. The header is only set when a
            // record exists.
            if (record is null) return NotFound();
            http.Response.Headers.ETag = record.Etag;
            return Results.Json(record, JsonOptions);
        });
    }

    internal static async Task<IResult> UpdatePackageImportAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string workspaceId, string importId, CancellationToken ct)
    {
        var authorized = Authorize(http, auth, "workflows.manage", workspaceId, true);
        if (authorized.Failure is not null) return authorized.Failure;
        return await WriteAsync(http, async () =>
        {
            using var body = await ReadPackageRequestAsync(http, ct, PackageRequestMaxBytes);
            var package = RequiredObject(body.RootElement, "package");
            DemandPortableNativeExecutionDeclaration(package);
            // The If-Match value from the request goes to the store with the new package, and the
            // record's new ETag replaces the old one in the response.
            var updated = await store.UpdatePackageImportAsync(authorized.Claims!.AccountId, workspaceId, importId, IfMatch(http), package, ct);
            http.Response.Headers.ETag = updated.Etag;
            return Results.Json(updated, JsonOptions);
        });
    }

    /// <summary>
    /// The preview only reads, so "workflows.read" is enough, even though the handler takes a
    /// request body.
    /// </summary>
    internal static async Task<IResult> PreviewPackageImportResolutionAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, [FromServices] IInstalledPackageDirectory packages, [FromServices] IInstalledContributionInvoker invoker, string workspaceId, string importId, CancellationToken ct)
    {
        var authorized = Authorize(http, auth, "workflows.read", workspaceId, true);
        if (authorized.Failure is not null) return authorized.Failure;
        return await WriteAsync(http, async () =>
        {
            using var body = await ReadPackageRequestAsync(http, ct, 65536);
            // A body that is the JSON literal null deserializes to null. In that case it is
            // replaced by a request whose three fields are all null, so the preview still runs
            // with defaults.
            var request = JsonSerializer.Deserialize<WorkflowPackageResolutionRequest>(body.RootElement.GetRawText(), JsonOptions) ?? new WorkflowPackageResolutionRequest(null, null, null);
            var record = await store.GetPackageImportAsync(authorized.Claims!.AccountId, workspaceId, importId, ct);
            if (record is null) return NotFound();
            // Any status other than "staged" is answered with 409 and
            // workflow_package_import_already_applied, before resolution is built.
            if (record.Status != "staged") return Results.Json(new { error = "workflow_package_import_already_applied" }, statusCode: 409);
            var preview = await BuildImportResolutionAsync(store, packages, invoker, authorized.Claims!.AccountId, workspaceId, record, request, ct);
            return Results.Json(preview, JsonOptions);
        });
    }

    internal static async Task<IResult> GetDefinitionPackageExportContextAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, [FromServices] IInstalledPackageDirectory packages, [FromServices] IInstalledContributionInvoker invoker, string definitionId, CancellationToken ct)
    {
        // The definition id fills the workspace argument of Authorize here, and the same happens
        // in CreateDefinitionPackageAsync.
        var authorized = Authorize(http, auth, "workflows.read", definitionId, true);
        if (authorized.Failure is not null) return authorized.Failure;
        return await WriteAsync(http, async () =>
        {
            // Passing the definition id with a null version id selects the definition-scoped
            // source. The version handlers pass the reverse.
            var source = await store.GetPackageSourceAsync(authorized.Claims!.AccountId, definitionId, null, ct);
            if (source is null) return NotFound();
            var context = await BuildPackageExportContextAsync(store, packages, invoker, authorized.Claims!.AccountId, source, ct);
            return Results.Json(context, JsonOptions);
        });
    }

    internal static async Task<IResult> GetVersionPackageExportContextAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, [FromServices] IInstalledPackageDirectory packages, [FromServices] IInstalledContributionInvoker invoker, string versionId, CancellationToken ct)
    {
        // The route carries only a version id, so the workspace is unknown until the source is
        // loaded. Authentication comes first, and authorization waits until source.WorkspaceId is
        // available.
        var authenticated = Authenticate(http, auth);
        if (authenticated.Failure is not null) return authenticated.Failure;
        return await WriteAsync(http, async () =>
        {
            var accountId = authenticated.Claims!.AccountId;
            var source = await store.GetPackageSourceAsync(accountId, null, versionId, ct);
            // An unknown version returns 404 before any workspace authorization takes place.
            if (source is null) return NotFound();
            // The claims from authentication are passed in, so this Authorize call checks the
            // scope against the source's workspace.
            var authorized = Authorize(http, auth, "workflows.read", source.WorkspaceId, true, null, source.WorkspaceId, authenticated.Claims);
            if (authorized.Failure is not null) return authorized.Failure;
            var context = await BuildPackageExportContextAsync(store, packages, invoker, accountId, source, ct);
            return Results.Json(context, JsonOptions);
        });
    }

    internal static async Task<IResult> CreateDefinitionPackageAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, [FromServices] IInstalledPackageDirectory packages, [FromServices] IInstalledContributionInvoker invoker, string definitionId, CancellationToken ct)
    {
        var authorized = Authorize(http, auth, "workflows.read", definitionId, true);
        if (authorized.Failure is not null) return authorized.Failure;
        return await WriteAsync(http, async () =>
        {
            using var body = await ReadPackageRequestAsync(http, ct, 65536);
            // Unlike the preview, a null body here is not defaulted. It throws JsonException, and
            // WriteAsync turns that into the response.
            var request = JsonSerializer.Deserialize<WorkflowPackageExportRequest>(body.RootElement.GetRawText(), JsonOptions) ?? throw new JsonException("A package export request is required.");
            var source = await store.GetPackageSourceAsync(authorized.Claims!.AccountId, definitionId, null, ct);
            if (source is null) return NotFound();
            // The null version argument means this package is built from the definition and is not
            // registered. The response carries the package and its diagnostics even when the
            // diagnostics contain errors.
            var built = await CreatePackageAsync(store, packages, invoker, authorized.Claims!.AccountId, source, request, null, ct);
            return Results.Json(new { package = built.Package, diagnostics = built.Diagnostics }, JsonOptions);
        });
    }

    internal static async Task<IResult> CreateVersionPackageExportAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, [FromServices] IInstalledPackageDirectory packages, [FromServices] IInstalledContributionInvoker invoker, string versionId, CancellationToken ct)
    {
        var authenticated = Authenticate(http, auth);
        if (authenticated.Failure is not null) return authenticated.Failure;
        return await WriteAsync(http, async () =>
        {
            using var body = await ReadPackageRequestAsync(http, ct, 65536);
            var request = JsonSerializer.Deserialize<WorkflowPackageExportRequest>(body.RootElement.GetRawText(), JsonOptions) ?? throw new JsonException("A package export request is required.");
            var accountId = authenticated.Claims!.AccountId;
            var source = await store.GetPackageSourceAsync(accountId, null, versionId, ct);
            if (source is null) return NotFound();
            // Registering an export needs "workflows.manage", while reading the export context for
            // the same version only needs "workflows.read".
            var authorized = Authorize(http, auth, "workflows.manage", source.WorkspaceId, true, null, source.WorkspaceId, authenticated.Claims);
            if (authorized.Failure is not null) return authorized.Failure;
            var created = await CreatePackageAsync(store, packages, invoker, accountId, source, request, versionId, ct);
            // Diagnostics with a severity other than "error" do not block registration. One
            // "error" item, or a missing package, gives 422 with the full diagnostics list.
            if (created.Package is null || created.Diagnostics.Any(item => item.Severity == "error"))
                return Results.Json(new { error = "workflow_package_export_invalid", diagnostics = created.Diagnostics }, statusCode: 422);
            var package = created.Package.Value;
            // The built package is parsed again with a 262,144 limit only to get its
            // RootDescriptor. The descriptor is dereferenced with "!", so the code relies on a
            // package that passed the diagnostics check also parsing with a root descriptor.
            var rootDescriptor = WorkflowPortablePackageContract.TryParse(package, 262_144).RootDescriptor;
            // The export is recorded against the version, together with the request's
            // SourceImportId, so a package that came from an import keeps that link.
            var export = await store.RegisterPackageExportAsync(accountId, versionId, request, package, rootDescriptor!.Value, request.SourceImportId, ct);
            var registration = WorkflowVNextStore.ToPackageExportRegistration(export);
            // The 201 response pairs the stored registration with the exact package JSON that was
            // registered.
            return Results.Json(new WorkflowPackageExportResponse(registration, created.Package.Value), JsonOptions, statusCode: 201);
        });
    }

    internal static async Task<IResult> ListPackageExportsAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string workspaceId, CancellationToken ct)
    {
        var authorized = Authorize(http, auth, "workflows.read", workspaceId, true);
        if (authorized.Failure is not null) return authorized.Failure;
        return await WriteAsync(http, async () =>
        {
            await store.RequireWorkspaceAsync(authorized.Claims!.AccountId, workspaceId, ct);
            var exports = await store.ListPackageExportsAsync(authorized.Claims!.AccountId, workspaceId, ct);
            var query = http.Request.Query;
            var interfaceVersion = http.Request.Query["interfaceVersion"];
            var interfaceVersionText = interfaceVersion.ToString();
            // An empty interfaceVersion means no filter. A value such as "abc" or "0" fails the
            // check and throws a validation error that points at /interfaceVersion, while "3"
            // passes.
            if (interfaceVersionText is { Length: > 0 } && (!int.TryParse(interfaceVersionText, out var requested) || requested < 1))
                throw new WorkflowVNextValidationException([PackageError("workflow_package_interface_version_invalid", "interfaceVersion must be a positive integer.", "/interfaceVersion")]);
            // After the check above, parsed is null only when the parameter is empty. For example,
            // "3" becomes 3 and keeps only rows whose InterfaceVersion is 3.
            int? parsedInterfaceVersion = int.TryParse(interfaceVersion.ToString(), out var parsed) ? parsed : null;
            // Filtering happens in memory after loading every export of the workspace. Each empty
            // query parameter matches all rows, and non-empty ones need an exact, case-sensitive
            // match. For example, ?packageId=a&version=1 keeps only rows that have both values.
            var items = exports
                .Where(row => (query["packageId"].ToString().Length == 0 || row.PackageId == query["packageId"].ToString())
                    && (query["version"].ToString().Length == 0 || row.PackageVersion == query["version"].ToString())
                    && (query["digest"].ToString().Length == 0 || row.IdentityDigest == query["digest"].ToString())
                    && (query["exportName"].ToString().Length == 0 || row.ExportName == query["exportName"].ToString())
                    && (parsedInterfaceVersion is null || row.InterfaceVersion == parsedInterfaceVersion.Value))
                .Select(WorkflowVNextStore.ToPackageExportRegistration)
                .ToArray();
            return Results.Json(new { items }, JsonOptions);
        });
    }

    internal static async Task<IResult> GetPackageExportAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string workspaceId, string exportId, CancellationToken ct)
    {
        var authorized = Authorize(http, auth, "workflows.read", workspaceId, true);
        if (authorized.Failure is not null) return authorized.Failure;
        return await WriteAsync(http, async () =>
        {
            var export = await store.GetPackageExportAsync(authorized.Claims!.AccountId, workspaceId, exportId, ct);
            // An export that does not exist in this workspace gives 404. Otherwise the stored
            // record is returned as it is, without conversion to a registration.
            return export is null ? NotFound() : Results.Json(export, JsonOptions);
        });
    }

    internal static async Task<IResult> RevokePackageExportAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string workspaceId, string exportId, CancellationToken ct)
    {
        var authorized = Authorize(http, auth, "workflows.manage", workspaceId, true);
        if (authorized.Failure is not null) return authorized.Failure;
        return await WriteAsync(http, async () =>
        {
            var revoked = await store.RevokePackageExportAsync(authorized.Claims!.AccountId, workspaceId, exportId, ct);
            // A null result from revocation gives 404. A revoked record is returned in the same
            // registration shape that the listing uses.
            return revoked is null ? NotFound() : Results.Json(WorkflowVNextStore.ToPackageExportRegistration(revoked), JsonOptions);
        });
    }
}
