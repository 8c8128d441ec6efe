/*
 * Serves HTTP endpoints for workflow drafts: a test run of a draft, a folder listing for a
 * definition version's workspace, setting and revoking per-host HTTP credentials, and the human
 * tasks of an instance. Each handler first calls Authorize with a scope and returns its Failure at
 * once if set. It then looks up the definition or instance for the caller's account and answers
 * 404 when it is absent. Request bodies and query values are checked strictly, and exceptions from
 * the services are turned into JSON error codes with matching statuses.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Dramenex.Auth;
using Dramenex.Contracts.Workflow;
using Microsoft.AspNetCore.Mvc;

namespace Dramenex.Code.Server;

internal static partial class WorkflowVNextEndpoints
{
    public static Task<IResult> TestDraftAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string definitionId, CancellationToken cancellationToken)
    {
        var authorized = Authorize(http, auth, "workflows.manage", definitionId, true);
        // Wrapped in Task.FromResult because this method is not async, yet must return a task.
        if (authorized.Failure is not null) return Task.FromResult(authorized.Failure);
        return WriteAsync(http, async () =>
        {
            var request = await ReadDraftTestRequestAsync(http, cancellationToken);
            // Every top-level key must be instanceInputs or runInputs; a body with runInputs and
            // extra fails with the pointer "/extra".
            foreach (var property in request.Select(pair => pair.Key))
                if (property is not ("instanceInputs" or "runInputs"))
                    throw new WorkflowVNextValidationException([new WorkflowDiagnostic("unsupported_draft_test_request_field", "Draft test requests accept instanceInputs and runInputs only.", "error", "/" + property)]);
            // The draft's account, id and IfMatch value go to the store, and the returned Etag is
            // copied onto the response header.
            var result = await store.TestDraftAsync(authorized.Claims!.AccountId, definitionId, IfMatch(http), request["instanceInputs"], request["runInputs"], cancellationToken);
            http.Response.Headers.ETag = result.Etag;
            return Results.Json(result, JsonOptions);
        });
    }
    public static async Task<IResult> WorkspaceFoldersAsync(
        HttpContext http, DeviceAuthService auth,
        [FromServices] WorkflowVNextStore store,
        [FromServices] WorkflowVNextWorkspaceFoldersService folders,
        string definitionId, CancellationToken cancellationToken)
    {
        var authorized = Authorize(http, auth, "workflows.read", definitionId, true);
        if (authorized.Failure is not null) return authorized.Failure;
        WorkflowVNextDefinitionRecord? definition;
        try
        {
            // A null lookup is turned into the same not-found exception, so both a missing and a
            // thrown not-found definition answer 404.
            definition = await store.GetDefinitionAsync(authorized.Claims!.AccountId, definitionId, cancellationToken)
                ?? throw new WorkflowVNextNotFoundException();
        }
        catch (WorkflowVNextNotFoundException)
        {
            return NotFound();
        }

        // Authorization runs a second time with the definition owner's project and workspace,
        // reusing the claims already checked, so the read scope is tested against where the
        // definition lives.
        authorized = Authorize(
            http,
            auth,
            "workflows.read",
            definitionId,
            true,
            definition.Owner.ProjectId,
            definition.Owner.WorkspaceId,
            validatedClaims: authorized.Claims);
        if (authorized.Failure is not null) return authorized.Failure;

        // A missing query value reads as an empty string, so an absent or blank versionId gives
        // 400, while an absent path passes on as empty.
        var versionId = http.Request.Query["versionId"].ToString();
        if (string.IsNullOrWhiteSpace(versionId))
            return Results.Json(
                new { code = "missing_version" },
                statusCode: StatusCodes.Status400BadRequest);
        var path = http.Request.Query["path"].ToString();

        WorkflowVNextWorkspaceFolderListing listing;
        try
        {
            listing = await folders.ListAsync(authorized.Claims, definitionId, versionId, path, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (WorkflowVNextNotFoundException)
        {
            return NotFound();
        }
        catch (WorkflowVNextWorkspaceFolderException exception)
        {
            // Folder errors with known codes get their own status, and any other code falls back
            // to 502.
            var status = exception.Code switch
            {
                "invalid_folder_path" => StatusCodes.Status400BadRequest,
                "workflow_filesystem_list_not_granted" => StatusCodes.Status403Forbidden,
                "execution_target_unavailable" => StatusCodes.Status409Conflict,
                _ => StatusCodes.Status502BadGateway
            };
            return Results.Json(new { code = exception.Code, message = exception.Message }, statusCode: status);
        }
        catch (AccountAuthorizationException exception)
        {
            // account_mismatch answers 404 and every other authorization code answers 403.
            var status = exception.Code == "account_mismatch" ? StatusCodes.Status404NotFound : StatusCodes.Status403Forbidden;
            return Results.Json(new { code = exception.Code }, statusCode: status);
        }
        catch (WorkflowMachineGatewayException exception)
        {
            var code = exception.Code;
            // The gateway's status is used only within 400–599; for example, 503 passes through,
            // while a null or 200 becomes 502.
            var mappedStatus = exception.HttpStatus is >= 400 and <= 599
                ? exception.HttpStatus.Value
                : StatusCodes.Status502BadGateway;
            return Results.Json(new { code }, statusCode: mappedStatus);
        }
        catch (ExecutionTargetException exception)
        {
            // The status carried by the exception is returned unchanged.
            return Results.Json(new { code = exception.Code }, statusCode: exception.StatusCode);
        }
        return Results.Json(listing, JsonOptions);
    }

    public static async Task<IResult> SetDraftHttpCredentialAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore workflows, [FromServices] WorkflowVNextHttpCredentialService credentials, string definitionId, CancellationToken cancellationToken)
    {
        var authorized = Authorize(http, auth, "workflows.manage", definitionId, true);
        if (authorized.Failure is not null) return authorized.Failure;
        // Both scopes are required, manage first and then request delegation; the claims from the
        // second call are the ones used below.
        authorized = Authorize(http, auth, "workflows.sdk.http.request.delegate", definitionId, true);
        if (authorized.Failure is not null) return authorized.Failure;
        var accountId = authorized.Claims!.AccountId;
        var definition = await workflows.GetDefinitionAsync(accountId, definitionId, cancellationToken);
        if (definition is null) return NotFound();
        try
        {
            // The parsed document is disposed when the block ends; malformed JSON lands in the
            // JsonException handler and answers 400.
            using var document = await ReadBoundedJsonAsync(http, cancellationToken);
            var root = document.RootElement;
            // The body must be an object with string host and value and no keys besides host,
            // value and handle.
            if (root.ValueKind != JsonValueKind.Object ||
                !TryReadString(root, "host", out var host) ||
                !TryReadString(root, "value", out var value) ||
                root.EnumerateObject().Any(property => property.Name is not ("host" or "value" or "handle")))
                return Results.Json(new { code = "workflow_http_credential_request_invalid" }, statusCode: 400);
            string? existingHandle = null;
            // handle is optional; when present it must be a non-blank string, and when absent null
            // goes to Put.
            if (root.TryGetProperty("handle", out var rawHandle))
            {
                if (rawHandle.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(rawHandle.GetString()))
                    return Results.Json(new { code = "workflow_http_credential_request_invalid" }, statusCode: 400);
                existingHandle = rawHandle.GetString();
            }
            // Only hosts the draft already contains can get a credential, and any other host
            // answers 403.
            if (!await DraftContainsHttpHostAsync(workflows, accountId, definitionId, host, cancellationToken))
                return Results.Json(new { code = "workflow_http_host_not_in_draft" }, statusCode: 403);
            var result = credentials.Put(accountId, definitionId, host, existingHandle, value);
            // Only handle, version and configured are sent back, never the secret value.
            return Results.Json(new { handle = result.Handle, version = result.Version, configured = result.Configured });
        }
        catch (InvalidOperationException exception) { return CredentialError(exception); }
        catch (JsonException) { return Results.Json(new { code = "workflow_http_credential_request_invalid" }, statusCode: 400); }
    }

    public static async Task<IResult> DeleteDraftHttpCredentialAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore workflows, [FromServices] WorkflowVNextHttpCredentialService credentials, string definitionId, CancellationToken cancellationToken)
    {
        var authorized = Authorize(http, auth, "workflows.manage", definitionId, true);
        if (authorized.Failure is not null) return authorized.Failure;
        authorized = Authorize(http, auth, "workflows.sdk.http.request.delegate", definitionId, true);
        if (authorized.Failure is not null) return authorized.Failure;
        var accountId = authorized.Claims!.AccountId;
        var definition = await workflows.GetDefinitionAsync(accountId, definitionId, cancellationToken);
        if (definition is null) return NotFound();
        try
        {
            using var document = await ReadBoundedJsonAsync(http, cancellationToken);
            var root = document.RootElement;
            // Deletion takes exactly host and handle, with no other keys allowed.
            if (root.ValueKind != JsonValueKind.Object ||
                !TryReadString(root, "host", out var host) ||
                !TryReadString(root, "handle", out var handle) ||
                root.EnumerateObject().Any(property => property.Name is not ("host" or "handle")))
                return Results.Json(new { code = "workflow_http_credential_request_invalid" }, statusCode: 400);
            // No draft host check is made here, so a credential can be revoked even for a host the
            // draft no longer contains.
            var removed = credentials.Revoke(accountId, definitionId, host, handle);
            return Results.Json(new { removed });
        }
        catch (InvalidOperationException exception) { return CredentialError(exception); }
        catch (JsonException) { return Results.Json(new { code = "workflow_http_credential_request_invalid" }, statusCode: 400); }
    }

    public static async Task<IResult> ListHumanTasksAsync(HttpContext http, DeviceAuthService auth,
        [FromServices] WorkflowVNextStore store, string instanceId, CancellationToken cancellationToken)
    {
        var authorized = Authorize(http, auth, "workflows.read", instanceId, false);
        if (authorized.Failure is not null) return authorized.Failure;
        // The instance must exist for this account before its tasks are listed, else 404 with
        // workflow_vnext_not_found.
        if (await store.GetInstanceAsync(authorized.Claims!.AccountId, instanceId, cancellationToken) is null)
            return Results.Json(new { code = "workflow_vnext_not_found" }, statusCode: 404);
        var claims = authorized.Claims;
        var tasks = await store.ListHumanTasksAsync(claims!.AccountId, instanceId, cancellationToken);
        // The caller's principal is built once and shared by every task's projection.
        var principal = HumanPrincipal(claims);
        // Reviews are fetched at the same time, one per task, and Task.WhenAll keeps the results
        // in task order.
        var actions = await Task.WhenAll(tasks.Select(async task => PublicHumanAction(
            task, principal, await store.GetHumanTaskReviewAsync(claims.AccountId, task.Id, cancellationToken))));
        return Results.Json(new { actions }, JsonOptions);
    }

}
