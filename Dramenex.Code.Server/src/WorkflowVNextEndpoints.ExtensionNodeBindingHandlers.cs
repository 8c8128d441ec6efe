/*
 * Serves the HTTP endpoints that list installed extension tools that can back a workflow node,
 * bind one of them to a node, read that binding back, and save its configuration. Each handler
 * first authorizes the caller for the definition, using the read scope for reads and the manage
 * scope for writes, and then works through the store under the caller's account id. Tool identity
 * always comes from ResolveExtensionToolSelections on the server, so a client only ever sends a
 * selection id or binding id. Writes pass the request's If-Match value to the store and return the
 * new draft ETag in the response header. Store exceptions are mapped to 409, 404 or 422 responses.
 */
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Contracts.Workflow;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Dramenex.Code.Server;

internal static partial class WorkflowVNextEndpoints
{
    /// <summary>
    /// Builds the list of tools a client may bind, with no state change. A tool is dropped, without
    /// an error, if it requires confirmation, if either schema is not a JSON object, or if either
    /// schema validator throws InvalidOperationException. When nothing qualifies the response is
    /// still 200 with an empty choices array.
    /// </summary>
    private static async Task<IResult> ExtensionNodeChoices(HttpContext http, DeviceAuthService auth,
        [FromServices] WorkflowVNextStore store, [FromServices] IInstalledPackageDirectory packages,
        [FromServices] IInstalledContributionInvoker invoker, string definitionId, CancellationToken ct)
    {
        var authorized = Authorize(http, auth, "workflows.read", definitionId);
        if (authorized.Failure is not null) return authorized.Failure;
        string accountId = authorized.Claims!.AccountId;
        var definition = await store.GetDefinitionAsync(accountId, definitionId, ct);
        // The definition must exist for this account before any package resolution happens,
        // otherwise the response is 404.
        if (definition is null) return NotFound();
        var choices = new List<object>();
        foreach (ExtensionToolSelection selection in await ResolveExtensionToolSelections(
            packages, invoker, accountId, definitionId, ct))
        {
            // Tools that need confirmation are left out here, while BindExtensionNode answers a
            // direct bind attempt for one of them with 403.
            if (!selection.Tool.RequiresConfirmation)
            {
                JsonElement input = selection.Tool.InputSchema;
                System.Text.Json.JsonElement? output = selection.Tool.OutputSchema;
                // OutputSchema is nullable, so a missing output schema excludes the tool in the
                // same way as a non-object one.
                if (input.ValueKind == JsonValueKind.Object && output is { ValueKind: JsonValueKind.Object })
                {
                    // Each continue skips only the current tool, so one invalid schema does not
                    // fail the whole listing.
                    try { WorkflowVNextStore.ValidateWorkflowToolInputSchema(input); }
                    catch (InvalidOperationException) { continue; }
                    try { WorkflowVNextStore.ValidateWorkflowToolOutputSchema(output.Value); }
                    catch (InvalidOperationException) { continue; }
                    // configuration_schema is derived from the input schema. remaining_deadline_ms
                    // is fixed at 10000 in this listing, but the bind response sends null for it.
                    choices.Add(new
                    {
                        selection_id = selection.SelectionId,
                        tool_title = selection.Tool.Title,
                        tool_description = selection.Tool.Description,
                        package_id = selection.Package.PackageId,
                        package_version = selection.Package.Version,
                        package_digest = selection.Package.PackageDigest,
                        contribution_id = selection.Tool.ContributionId,
                        input_schema = input,
                        output_schema = output,
                        configuration_schema = WorkflowExtensionNodeSecrets.Unconfigured(input),
                        remaining_deadline_ms = 10_000,
                        bindable = true,
                        requires_confirmation = false
                    });
                }
            }
        }
        return Results.Json(new { choices }, JsonOptions);
    }

    /// <summary>
    /// Binds a tool to a node. The selection id is resolved again against the current tool list, so
    /// an id taken from an earlier listing only works if that tool still resolves.
    /// </summary>
    private static async Task<IResult> BindExtensionNode(HttpContext http, DeviceAuthService auth,
        [FromServices] WorkflowVNextStore store, [FromServices] IInstalledPackageDirectory packages,
        [FromServices] IInstalledContributionInvoker invoker, [FromServices] IHostSecretService secrets,
        string definitionId, string nodeId, CancellationToken ct)
    {
        var authorized = Authorize(http, auth, "workflows.manage", definitionId);
        if (authorized.Failure is not null) return authorized.Failure;
        string accountId = authorized.Claims!.AccountId;
        try
        {
            using System.Text.Json.JsonDocument document = await JsonDocument.ParseAsync(
                http.Request.Body, cancellationToken: ct);
            // A missing selectionId, or one that is not a JSON string such as a number, gets a 400
            // before any package lookup.
            if (!document.RootElement.TryGetProperty("selectionId", out JsonElement selectionValue)
                || selectionValue.ValueKind != JsonValueKind.String)
                return Results.Json(new { error = "workflow_extension_selection_required" }, statusCode: StatusCodes.Status400BadRequest);
            IReadOnlyList<ExtensionToolSelection> choices =
                await ResolveExtensionToolSelections(packages, invoker, accountId, definitionId, ct);
            // If two resolved selections share the same id, SingleOrDefault throws
            // InvalidOperationException, which the last catch returns as a 422.
            ExtensionToolSelection? selection = choices.SingleOrDefault(item =>
                item.SelectionId == selectionValue.GetString());
            // When the id no longer matches any current tool, for example after the package was
            // removed, the response is 409 so the client can list the choices again.
            if (selection is null)
                return Results.Json(new { error = "workflow_extension_selection_stale" }, statusCode: StatusCodes.Status409Conflict);
            if (selection.Tool.RequiresConfirmation)
                return Results.Json(new { error = "workflow_extension_confirmation_required" }, statusCode: StatusCodes.Status403Forbidden);
            JsonElement input = selection.Tool.InputSchema;
            System.Text.Json.JsonElement? output = selection.Tool.OutputSchema;
            if (input.ValueKind != JsonValueKind.Object
                || output is not { ValueKind: JsonValueKind.Object })
                return Results.Json(new { error = "workflow_extension_schema_unsupported" }, statusCode: StatusCodes.Status422UnprocessableEntity);
            // Unlike the listing, a validation failure here is not skipped. It reaches the
            // InvalidOperationException catch and becomes a 422 carrying the exception message.
            WorkflowVNextStore.ValidateWorkflowToolInputSchema(input);
            WorkflowVNextStore.ValidateWorkflowToolOutputSchema(output.Value);
            // The package, contribution and schemas are server-resolved
            // above. No request-sourced package identity is trusted.
            WorkflowExtensionNodeBindingRecord binding =
                await store.BindExtensionNodeAsync(accountId, definitionId, nodeId, IfMatch(http),
                    selection.Package.PackageId, selection.Package.Version, selection.Package.PackageDigest,
                    selection.Tool.ContributionId, input, output.Value, ct);
            // The new draft ETag is exposed so the client can send it as If-Match on its next
            // write.
            http.Response.Headers.ETag = binding.DraftEtag;
            // binding_status is reported as ready without calling CurrentBindingStatus, because
            // the tool was resolved in this same request.
            return Results.Json(new
            {
                binding_id = binding.BindingId,
                node_id = nodeId,
                binding_status = "ready",
                package_id = binding.PackageId,
                package_version = binding.PackageVersion,
                package_digest = binding.PackageDigest,
                contribution_id = binding.ContributionId,
                tool_title = selection.Tool.Title,
                tool_description = selection.Tool.Description,
                remaining_deadline_ms = (string?)null,
                input_schema = binding.InputSchema,
                configuration = binding.Configuration,
                secret_metadata = WorkflowExtensionNodeSecrets.Metadata(binding, secrets),
                configuration_etag = binding.ConfigurationEtag,
                draft_revision = binding.DraftRevision,
                draft_etag = binding.DraftEtag,
                bound_properties = binding.BoundProperties
            }, JsonOptions);
        }
        catch (WorkflowVNextConflictException conflict)
        {
            // The conflict carries the current ETag so the client can reload the draft and retry
            // with a fresh If-Match.
            return Results.Json(new { error = conflict.Code, current_etag = conflict.CurrentEtag },
                statusCode: StatusCodes.Status409Conflict);
        }
        catch (WorkflowVNextNotFoundException) { return NotFound(); }
        catch (WorkflowVNextValidationException validation)
        {
            // Store validation failures keep a fixed error code and pass the store's diagnostics
            // through.
            return Results.Json(new { error = "workflow_extension_binding_invalid", diagnostics = validation.Diagnostics },
                statusCode: StatusCodes.Status422UnprocessableEntity);
        }
        catch (InvalidOperationException ex)
        {
            // The exception message itself becomes the error code returned to the client.
            return Results.Json(new { error = ex.Message }, statusCode: StatusCodes.Status422UnprocessableEntity);
        }
    }

    /// <summary>
    /// Reads a binding. The status is recomputed from the current package and invoker state on each
    /// read, so a binding can turn from ready to another status without any write.
    /// </summary>
    private static async Task<IResult> ExtensionNodeBinding(HttpContext http,
        DeviceAuthService auth, [FromServices] WorkflowVNextStore store,
        [FromServices] IInstalledPackageDirectory packages, [FromServices] IInstalledContributionInvoker invoker,
        [FromServices] IHostSecretService secrets, string definitionId, string nodeId, CancellationToken ct)
    {
        var authorized = Authorize(http, auth, "workflows.read", definitionId);
        if (authorized.Failure is not null) return authorized.Failure;
        var binding = await store.GetExtensionNodeBindingAsync(
            authorized.Claims!.AccountId, definitionId, nodeId, ct);
        if (binding is null) return NotFound();
        string status = await CurrentBindingStatus(packages, invoker,
            authorized.Claims!.AccountId, definitionId, binding, ct);
        return Results.Json(await BindingConfigurationDtoAsync(binding, secrets, status, packages, invoker,
            authorized.Claims!.AccountId, definitionId, ct), JsonOptions);
    }

    /// <summary>
    /// Saves a node's configuration. It is accepted only for the binding id the client last saw,
    /// and only while that binding's computed status is ready.
    /// </summary>
    private static async Task<IResult> ConfigureExtensionNode(HttpContext http, DeviceAuthService auth,
        [FromServices] WorkflowVNextStore store, [FromServices] IInstalledPackageDirectory packages,
        [FromServices] IInstalledContributionInvoker invoker, [FromServices] IHostSecretService secrets,
        string definitionId, string nodeId, CancellationToken ct)
    {
        var authorized = Authorize(http, auth, "workflows.manage", definitionId);
        if (authorized.Failure is not null) return authorized.Failure;
        try
        {
            using var document = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: ct);
            JsonElement body = document.RootElement;
            // bindingId must be a string, and configuration must be present, though any JSON kind
            // is passed on.
            if (!body.TryGetProperty("bindingId", out JsonElement bindingId)
                || bindingId.ValueKind != JsonValueKind.String
                || !body.TryGetProperty("configuration", out JsonElement configuration))
                return Results.Json(new { error = "workflow_extension_configuration_invalid" },
                    statusCode: StatusCodes.Status400BadRequest);
            var current = await store.GetExtensionNodeBindingAsync(
                authorized.Claims!.AccountId, definitionId, nodeId, ct);
            // A different id means the node was rebound after the client loaded it, so the stale
            // configuration is refused with 409.
            if (current is null || current.BindingId != bindingId.GetString())
                return Results.Json(new { error = "workflow_extension_binding_unavailable" },
                    statusCode: StatusCodes.Status409Conflict);
            string state = await CurrentBindingStatus(packages, invoker,
                authorized.Claims!.AccountId, definitionId, current, ct);
            // The status string itself is returned as the error. extension_grant_missing maps to
            // 403, and every other non-ready status maps to 409.
            if (state != "ready")
                return Results.Json(new { error = state },
                    statusCode: state == "extension_grant_missing"
                        ? StatusCodes.Status403Forbidden : StatusCodes.Status409Conflict);
            // When the body has no secrets property, an empty JSON object document is parsed so
            // the store always receives an element. The using keeps it alive through the save
            // call, and when the value is null there is nothing to dispose.
            using var emptySecrets = body.TryGetProperty("secrets", out _) ? null :
                JsonDocument.Parse("{}");
            JsonElement secretSupplements = body.TryGetProperty("secrets", out JsonElement secretValue)
                ? secretValue : emptySecrets!.RootElement;
            WorkflowExtensionNodeBindingRecord binding =
                await store.SaveExtensionNodeConfigurationAsync(
                    authorized.Claims!.AccountId, definitionId, nodeId, bindingId.GetString()!,
                    IfMatch(http), configuration, secretSupplements, secrets, ct);
            http.Response.Headers.ETag = binding.DraftEtag;
            // The status is computed again from the saved record, so the response reflects the
            // state after the write rather than the earlier check.
            string calculatedStatus = await CurrentBindingStatus(packages, invoker,
                authorized.Claims!.AccountId, definitionId, binding, ct);
            return Results.Json(await BindingConfigurationDtoAsync(binding, secrets, calculatedStatus,
                packages, invoker, authorized.Claims!.AccountId, definitionId, ct), JsonOptions);
        }
        catch (WorkflowVNextConflictException conflict)
        {
            return Results.Json(new { error = conflict.Code, current_etag = conflict.CurrentEtag },
                statusCode: StatusCodes.Status409Conflict);
        }
        catch (WorkflowVNextNotFoundException) { return NotFound(); }
        catch (InvalidOperationException ex)
        {
            // As in BindExtensionNode, the exception message is returned as the error code with a
            // 422.
            return Results.Json(new { error = ex.Message },
                statusCode: StatusCodes.Status422UnprocessableEntity);
        }
    }
}
