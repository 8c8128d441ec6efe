using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Dramenex.Code.Server;
internal static partial class WorkflowVNextEndpoints
{
    internal static async Task<IResult> PreviewPackageImportResolutionAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, [FromServices] IInstalledPackageDirectory packages, [FromServices] IInstalledContributionInvoker invoker, string workspaceId, string importId, CancellationToken ct)
    {
        var authorized = Authorize(http, auth, "workflows.read", workspaceId, true);
        if (authorized.Failure is not null) return authorized.Failure;
        return await WriteAsync(http, async () =>
        {
            using var body = await ReadPackageRequestAsync(http, ct, 65536);
            // Deserialize returns null for a literal null body, which becomes a request with every
            // field unset.
            var request = JsonSerializer.Deserialize<WorkflowPackageResolutionRequest>(body.RootElement.GetRawText(), JsonOptions) ?? new WorkflowPackageResolutionRequest(null, null, null);
            var record = await store.GetPackageImportAsync(authorized.Claims!.AccountId, workspaceId, importId, ct);
            if (record is null) return NotFound();
            // Resolution can only be previewed while the import is still "staged"; any other
            // status answers 409.
            if (record.Status != "staged") return Results.Json(new { error = "workflow_package_import_already_applied" }, statusCode: 409);
            var preview = await BuildImportResolutionAsync(store, packages, invoker, authorized.Claims!.AccountId, workspaceId, record, request, ct);
            return Results.Json(preview, JsonOptions);
        });
    }
}
