using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Contracts.Workflow;
using Dramenex.Extensions.Broker;
using Dramenex.LiteRt;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;

namespace Dramenex.Code.Server;

internal static partial class WorkflowVNextEndpoints
{
    /// <summary>
    /// Returns the draft debug source of a run. Failures from authentication and authorization are
    /// returned exactly as those helpers produce them. Missing or unreadable documents become 404.
    /// </summary>
    public static async Task<IResult> GetDraftRunDebugSource(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string runId, CancellationToken cancellationToken)
    {
        try
        {
            // The definition to authorize against comes from the debug document, so the caller is
            // authenticated first, then the document is loaded, and only then is permission
            // checked.
            var authentication = Authenticate(http, auth);
            if (authentication.Failure is not null) return authentication.Failure;
            var claims = authentication.Claims!;
            // The document is looked up under the caller's account id. It supplies the definition,
            // project and workspace ids that the permission check below uses.
            var document = await store.GetDraftDebugSourceDocumentAsync(claims.AccountId, runId, cancellationToken);
            // The fifth argument is requireMutationPermission, so reading the draft debug source
            // needs mutation permission on the definition.
            var authorized = Authorize(http, auth, "workflows.read", document.DefinitionId, true, document.ProjectId, document.WorkspaceId, claims);
            if (authorized.Failure is not null) return authorized.Failure;
            // The schema string is a fixed tag for this response shape. The other fields are
            // copied from the document unchanged.
            return Results.Json(new
            {
                schema = "workflow-vnext-draft-debug-source",
                run = document.Run,
                source = document.Source,
                graph = document.Graph,
                runtime = document.Runtime,
                permissions = document.Permissions
            }, JsonOptions);
        }
        catch (WorkflowVNextNotFoundException)
        {
            // Not-found, validation, invalid-operation and JSON failures all return 404, so a
            // malformed debug document looks the same to the caller as a missing run.
            return NotFound();
        }
        catch (WorkflowVNextValidationException)
        {
            return NotFound();
        }
        catch (InvalidOperationException)
        {
            return NotFound();
        }
        catch (JsonException)
        {
            return NotFound();
        }
    }

    /// <summary>
    /// Returns the debug view of a run. The run must exist under the caller's account. Read
    /// permission is checked on the run id, or on the draft's definition for draft-snapshot runs.
    /// Only not-found exceptions become 404, and other exceptions propagate.
    /// </summary>
    public static async Task<IResult> InspectRunDebug(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string runId, CancellationToken cancellationToken)
    {
        try
        {
            var authentication = Authenticate(http, auth);
            if (authentication.Failure is not null) return authentication.Failure;
            var claims = authentication.Claims!;
            var run = await store.GetRunAsync(claims.AccountId, runId, cancellationToken);
            // The store lookup is scoped to the caller's account, and a missing run returns 404
            // before any permission check.
            if (run is null) return NotFound();
            // The run id is the resource id here, with no project or workspace.
            var authorized = Authorize(http, auth, "workflows.read", runId, false, null, null, claims);
            // For draft-snapshot runs, read permission is checked against the draft's definition,
            // project and workspace, not only the run.
            if (run?.ExecutionSourceKind == "draft-snapshot")
            {
                var source = await store.GetExecutionSourceAsync(claims.AccountId, runId, cancellationToken);
                // This result replaces the run-level one, so for draft-snapshot runs the outcome
                // of this check decides access. The claims passed on come from the first check.
                authorized = Authorize(
                    http,
                    auth,
                    "workflows.read",
                    source.DefinitionId,
                    false,
                    source.ProjectId,
                    source.WorkspaceId,
                    authorized.Claims);
            }
            if (authorized.Failure is not null) return authorized.Failure;
            // A new controller is created for each request over the injected store.
            var result = await new WorkflowVNextDebugController(store).GetAsync(authorized.Claims!.AccountId, runId, cancellationToken);
            return Results.Json(result, JsonOptions);
        }
        catch (WorkflowVNextNotFoundException)
        {
            return NotFound();
        }
    }

    /// <summary>
    /// Uses the same authentication and permission steps as InspectRunDebug. The response comes
    /// from InspectAsync instead of GetAsync.
    /// </summary>
    public static async Task<IResult> InspectTriggerIntakeDebug(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string runId, CancellationToken cancellationToken)
    {
        try
        {
            var authentication = Authenticate(http, auth);
            if (authentication.Failure is not null) return authentication.Failure;
            var claims = authentication.Claims!;
            var run = await store.GetRunAsync(claims.AccountId, runId, cancellationToken);
            if (run is null) return NotFound();
            var authorized = Authorize(http, auth, "workflows.read", runId, false, null, null, claims);
            // Draft-snapshot runs are checked against their draft's definition, as in
            // InspectRunDebug.
            if (run?.ExecutionSourceKind == "draft-snapshot")
            {
                var source = await store.GetExecutionSourceAsync(claims.AccountId, runId, cancellationToken);
                authorized = Authorize(
                    http,
                    auth,
                    "workflows.read",
                    source.DefinitionId,
                    false,
                    source.ProjectId,
                    source.WorkspaceId,
                    authorized.Claims);
            }
            if (authorized.Failure is not null) return authorized.Failure;
            var result = await new WorkflowVNextDebugController(store).InspectAsync(authorized.Claims!.AccountId, runId, cancellationToken);
            return Results.Json(result, JsonOptions);
        }
        catch (WorkflowVNextNotFoundException)
        {
            return NotFound();
        }
    }

    /// <summary>
    /// Uses the same authentication and permission steps as InspectRunDebug, and the response is
    /// built by the same GetAsync call.
    /// </summary>
    public static async Task<IResult> InspectWebhookAttemptDebug(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string runId, CancellationToken cancellationToken)
    {
        try
        {
            var authentication = Authenticate(http, auth);
            if (authentication.Failure is not null) return authentication.Failure;
            var claims = authentication.Claims!;
            var run = await store.GetRunAsync(claims.AccountId, runId, cancellationToken);
            if (run is null) return NotFound();
            var authorized = Authorize(http, auth, "workflows.read", runId, false, null, null, claims);
            // Draft-snapshot runs are checked against their draft's definition, as in
            // InspectRunDebug.
            if (run?.ExecutionSourceKind == "draft-snapshot")
            {
                var source = await store.GetExecutionSourceAsync(claims.AccountId, runId, cancellationToken);
                authorized = Authorize(
                    http,
                    auth,
                    "workflows.read",
                    source.DefinitionId,
                    false,
                    source.ProjectId,
                    source.WorkspaceId,
                    authorized.Claims);
            }
            if (authorized.Failure is not null) return authorized.Failure;
            var result = await new WorkflowVNextDebugController(store).GetAsync(authorized.Claims!.AccountId, runId, cancellationToken);
            return Results.Json(result, JsonOptions);
        }
        catch (WorkflowVNextNotFoundException)
        {
            return NotFound();
        }
    }
}
