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
    public static Task<IResult> PreviewDraftDebugAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string runId, CancellationToken cancellationToken) =>
        WorkflowVNextNodeRunReader.PreviewAsync(http, auth, store, runId, cancellationToken);

    public static Task<IResult> CreateDraftDebugRunAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, [FromServices] WorkflowVNextSdkActionExecutor sdkActions, [FromServices] IInstalledPackageDirectory packages, [FromServices] IInstalledContributionInvoker invoker, [FromServices] IHostSecretService secrets, string definitionId, CancellationToken cancellationToken)
    {
        var authorized = Authorize(http, auth, "workflows.manage", definitionId, true);
        if (authorized.Failure is not null) return Task.FromResult(authorized.Failure);
        return WriteAsync(http, async () =>
        {
            var body = await ReadStrictObjectAsync(http, cancellationToken);
            if (body is null) return Results.Json(new { code = "draft_debug_request_invalid" }, statusCode: 400);
            var allowedFields = new HashSet<string>(new[] { "runtime", "permissions", "instanceInputs", "runInputs", "pauseBeforeNodeIds", "confirmSideEffects" }, StringComparer.Ordinal);
            // Field names are compared ordinally, so "Runtime" counts as an unknown field.
            if (body.Any(property => !allowedFields.Contains(property.Key))) return Results.Json(new { code = "draft_debug_request_field_unknown" }, statusCode: 400);
            var commandId = http.Request.Headers["Idempotency-Key"].ToString().Trim();
            // The header is trimmed before the length check. A missing header becomes an empty
            // string and fails the 8 to 200 character range, so every debug run needs a key.
            if (commandId.Length is < 8 or > 200)
                return Results.Json(new { code = "idempotency_key_required" }, statusCode: 400);
            // Only a JSON boolean true passes. A missing field, false, the string "true" or a
            // number all get the confirmation error.
            if (body["confirmSideEffects"] is not JsonValue confirmation || !confirmation.TryGetValue<bool>(out var confirmed) || !confirmed)
                return Results.Json(new { code = "draft_debug_side_effect_confirmation_required" }, statusCode: 400);
            if (body["pauseBeforeNodeIds"] is { } breakpointsNode && breakpointsNode is not JsonArray)
                return Results.Json(new { code = "draft_debug_breakpoints_invalid" }, statusCode: 400);
            // A missing or JSON-null pauseBeforeNodeIds becomes an empty list, so there are no
            // breakpoints. Duplicate node ids are kept as sent.
            var breakpointsArray = body["pauseBeforeNodeIds"] as JsonArray ?? new JsonArray();
            var pauseBeforeNodeIds = breakpointsArray.Select(item =>
                item is JsonValue value && value.TryGetValue<string>(out var nodeId) ? nodeId : null).ToArray();
            // One non-string entry, such as a number or a null, rejects the whole list instead of
            // being skipped.
            if (pauseBeforeNodeIds.Any(nodeId => nodeId is null))
                return Results.Json(new { code = "draft_debug_breakpoints_invalid" }, statusCode: 400);
            var definition = await store.GetDefinitionAsync(authorized.Claims!.AccountId, definitionId, cancellationToken) ?? throw new WorkflowVNextNotFoundException();
            var draft = await store.GetDraftAsync(authorized.Claims.AccountId, definitionId, cancellationToken) ?? throw new WorkflowVNextNotFoundException();
            // Extension bindings are checked before the permissions, so a binding conflict returns
            // 409 even when the permissions would also fail.
            if (await ValidateCurrentExtensionBindingsAsync(store, packages, invoker, secrets, authorized.Claims.AccountId, definitionId, cancellationToken) is { } bindingCode)
                return Results.Json(new { code = bindingCode }, statusCode: 409);
            // The copies are detached from the request body, so they can be placed into another
            // JSON tree without the "node already has a parent" error.
            JsonNode? runtime = body["runtime"]?.DeepClone();
            // A missing or JSON-null permissions field becomes an empty array. An object or a
            // scalar is rejected on the next line.
            JsonNode permissions = body["permissions"]?.DeepClone() ?? new JsonArray();
            if (permissions is not JsonArray) return Results.Json(new { code = "invalid_workflow_permissions" }, statusCode: 400);
            // The permissions are checked in normalized form, but the store receives the cloned
            // array exactly as sent.
            var normalizedPermissions = WorkflowVNextAgents.ReadPermissions(JsonSerializer.SerializeToElement(permissions));
            await sdkActions.ValidateRequestedPermissionsAsync(authorized.Claims, http.RequestServices.GetRequiredService<ApplicationAuthorizationService>(), definition.Owner.WorkspaceId, definitionId, draft.Graph, normalizedPermissions, cancellationToken);
            var result = await store.CreateDraftDebugRunAsync(
                authorized.Claims.AccountId, definitionId, IfMatch(http), runtime, permissions,
                body["instanceInputs"], body["runInputs"], pauseBeforeNodeIds!, true,
                authorized.Claims.PrincipalId, RegisteredApplications.Resolve(authorized.Claims.Product, authorized.Claims.ApplicationId).Id, commandId, cancellationToken);
            http.Response.Headers.ETag = result.Run.Etag;
            // 202 means the run was created, not that it has finished. definitionId and draftId
            // both carry SourceId.
            return Results.Json(new
            {
                eventType = "workflow-vnext-draft-debug",
                run = result.Run,
                initialSnapshot = result.Debug,
                draftSnapshot = new
                {
                    kind = "draft-snapshot",
                    definitionId = result.SourceId,
                    draftId = result.SourceId,
                    draftRevisionId = result.DraftId,
                    draftRevision = result.DraftRevision,
                    contentHash = result.ContentHash
                }
            }, JsonOptions, statusCode: StatusCodes.Status202Accepted);
        });
    }
}
