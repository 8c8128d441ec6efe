/*
 * HTTP handlers for workflow run and instance actions: creating and answering human tasks,
 * retrying a failed node, validating run inputs, enabling, starting, stopping and pausing
 * instances, and storing, inspecting or revoking input secrets. Each handler checks the caller's
 * credentials, reads the request body, calls the workflow store or the input secret service, and
 * returns JSON. Most handlers run their store work inside a WriteAsync callback and pass the
 * request's If-Match value and command id along. The human task handlers load the run or task
 * first, because authorization needs the owning instance's project and workspace. The input secret
 * handlers catch their own exceptions and turn each one into an error code.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.Auth;
using Dramenex.Contracts.Workflow;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Dramenex.Code.Server;

internal static partial class WorkflowVNextEndpoints
{
    /// <summary>
    /// Creates a human task on a run. The run must be executing a published version.
    /// </summary>
    static async Task<IResult> HumanTaskCreateAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string runId, CancellationToken cancellationToken)
    {
        return await WriteAsync(http, async () =>
        {
            // The caller is only authenticated here. Full authorization waits until the instance
            // is loaded, because it needs the instance owner's project and workspace ids.
            var claims = Authenticate(http, auth);
            if (claims.Failure is not null) return claims.Failure;
            var run = await store.GetRunAsync(claims.Claims!.AccountId, runId, cancellationToken);
            if (run is null) return NotFound();
            // All four conditions must hold, or the request gets 409. For example, a run whose
            // ExecutionSourceId differs from its VersionId is rejected even when its kind is
            // "published-version".
            if (run.ExecutionSourceKind != "published-version" || run.InstanceId is null || run.VersionId is null ||
                run.ExecutionSourceId != run.VersionId)
            {
                return Results.Json(new { error = "human_task_published_source_required" }, statusCode: 409);
            }
            var instance = await store.GetInstanceAsync(claims.Claims!.AccountId, run.InstanceId, cancellationToken);
            if (instance is null) return NotFound();
            // Authorization is checked against the run id and the owning instance's project and
            // workspace, using the claims from the earlier authentication.
            var authorized = Authorize(http, auth, "workflows.manage", runId, true, instance.Owner.ProjectId, instance.Owner.WorkspaceId, claims.Claims);
            if (authorized.Failure is not null) return authorized.Failure;
            var request = await ReadStrictObjectAsync(http, cancellationToken);
            // The "node" property is required. When it is absent, the handler returns 400 before
            // the store is touched.
            var node = request?["node"];
            if (node is null) return Results.Json(new { error = "missing_node" }, statusCode: 400);
            try
            {
                // When nodeId or attemptId is missing it becomes an empty string, while a missing
                // "id" stays null. The node is deep-cloned because a JsonNode that still belongs
                // to the request object cannot be attached to another parent. The creation time is
                // Unix milliseconds in UTC.
                var task = await store.CreateHumanTaskAsync(authorized.Claims!.AccountId, runId, new WorkflowVNextHumanTaskWrite(
                    ReadHumanString(request, "nodeId") ?? "",
                    ReadHumanString(request, "attemptId") ?? "",
                    node.DeepClone(),
                    ReadHumanString(request, "id")), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), cancellationToken);
                // A successful creation returns 201 with the stored task.
                return Results.Json(task, JsonOptions, statusCode: 201);
            }
            catch (WorkflowVNextHumanTaskException exception) { return Results.Json(new { error = exception.Code, message = exception.Message }, statusCode: 400); }
        });
    }

    /// <summary>
    /// Records a choice on a human task. The task leads to its instance, and the instance gives the
    /// scope for authorization.
    /// </summary>
    static async Task<IResult> HumanTaskRespondAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string taskId, CancellationToken cancellationToken)
    {
        return await WriteAsync(http, async () =>
        {
            var claims = Authenticate(http, auth);
            if (claims.Failure is not null) return claims.Failure;
            // The lookup is limited to the authenticated account, so a task id from another
            // account resolves to 404.
            var task = await store.GetHumanTaskAsync(claims.Claims!.AccountId, taskId, cancellationToken);
            if (task is null) return NotFound();
            var instance = await store.GetInstanceAsync(claims.Claims!.AccountId, task.InstanceId, cancellationToken);
            if (instance is null) return NotFound();
            var authorized = Authorize(http, auth, "workflows.manage", taskId, false, instance.Owner.ProjectId, instance.Owner.WorkspaceId, claims.Claims);
            if (authorized.Failure is not null) return authorized.Failure;
            var request = await ReadStrictObjectAsync(http, cancellationToken);
            var choiceId = ReadHumanString(request, "choiceId");
            // An idempotency key in the body takes precedence over the Idempotency-Key header. If
            // neither is present, the header read gives an empty string, which the whitespace
            // check below rejects.
            var key = ReadHumanString(request, "idempotencyKey") ?? http.Request.Headers["Idempotency-Key"].ToString();
            // choiceId and the idempotency key are both required. A missing or whitespace-only
            // value gives 400.
            if (string.IsNullOrWhiteSpace(choiceId) || string.IsNullOrWhiteSpace(key))
            {
                return Results.Json(new { error = "missing_human_task_response_fields" }, statusCode: 400);
            }
            // The optional "value" node is serialized and parsed back as a JsonElement for the
            // store. An absent property or a JSON null gives null.
            JsonElement? value = request?["value"] is { } rawValue
                ? JsonSerializer.Deserialize<JsonElement>(rawValue.ToJsonString())
                : null;
            try
            {
                // expectedVersion defaults to 1 when the body does not supply it. The principal is
                // derived from the authorized claims, and the response time is Unix milliseconds.
                var result = await store.RespondHumanTaskAsync(authorized.Claims!.AccountId, taskId,
                    HumanPrincipal(authorized.Claims!), choiceId, ReadHumanInteger(request, "expectedVersion") ?? 1, key,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), value, cancellationToken);
                // The review is looked up with the task id the store returned, so the public view
                // reflects the task as it stands after the response.
                var review = await store.GetHumanTaskReviewAsync(authorized.Claims!.AccountId, result.Task.Id, cancellationToken);
                // The reply carries the store's Ok, Reused, Resumed and Reason flags, plus a
                // public projection of the task built for the same principal.
                return Results.Json(new { result.Ok, result.Reused, result.Resumed, result.Reason,
                    task = PublicHumanAction(result.Task, HumanPrincipal(authorized.Claims!), review) }, JsonOptions);
            }
            catch (WorkflowVNextHumanTaskException exception) { return Results.Json(new { error = exception.Code, message = exception.Message }, statusCode: 400); }
        });
    }

    /// <summary>
    /// Retries a failed node attempt on a run. Unlike the human task handlers, this one authorizes
    /// on the run id alone before any store lookup.
    /// </summary>
    static async Task<IResult> RetryFailedNodeAsync(
        HttpContext http,
        DeviceAuthService auth,
        [FromServices] WorkflowVNextStore store,
        [FromServices] IWorkflowMachineGateway machine,
        string runId,
        CancellationToken cancellationToken)
    {
        var authorized = Authorize(http, auth, "workflows.manage", runId);
        if (authorized.Failure is not null) return authorized.Failure;
        return await WriteAsync(http, async () =>
        {
            // nodeId and failedAttemptId default to empty strings. A present value that is not a
            // JSON string makes GetValue throw.
            var request = await ReadObjectAsync(http, cancellationToken);
            // The machine gateway's session turn acceptance method is handed to the store as a
            // delegate, so the store can call it during the retry.
            var result = await store.RetryFailedNodeAsync(
                authorized.Claims!.AccountId, runId,
                request?["nodeId"]?.GetValue<string>() ?? "",
                request?["failedAttemptId"]?.GetValue<string>() ?? "",
                IfMatch(http), CommandId(request, http) ?? "",
                authorized.Claims!.PrincipalId,
                cancellationToken,
                machine.GetVNextSessionTurnAcceptanceAsync);
            return Results.Json(result, JsonOptions);
        });
    }

    /// <summary>
    /// Validates candidate run inputs for an instance. It needs only the read permission, although
    /// it runs inside WriteAsync.
    /// </summary>
    static async Task<IResult> InputsValidateAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string instanceId, CancellationToken cancellationToken)
    {
        var authorized = Authorize(http, auth, "workflows.read", instanceId);
        if (authorized.Failure is not null) return authorized.Failure;
        return await WriteAsync(http, async () =>
        {
            // The document is disposed at the end of the callback. The root is re-parsed as a
            // JsonNode, and AsObject throws if the root is not a JSON object.
            using var document = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: cancellationToken);
            var request = JsonNode.Parse(document.RootElement.GetRawText())?.AsObject();
            // An "inputs" property is used when present, otherwise the whole body is validated. So
            // {"inputs":{"a":1}} validates {"a":1}, and {"a":1} validates itself.
            var result = await store.ValidateRunInputsAsync(authorized.Claims!.AccountId, instanceId, request?["inputs"] ?? (JsonNode?)request, cancellationToken);
            // A failed validation becomes a thrown exception carrying the diagnostics, rather than
            // a normal response body.
            if (!result.Ok) throw new WorkflowVNextValidationException(result.Diagnostics);
            return Results.Json(new
            {
                ok = true,
                redaction = result.Redaction,
                redacted = result.Redacted is { } redacted ? JsonNode.Parse(redacted.GetRawText()) : null,
            }, JsonOptions);
        });
    }

    /// <summary>
    /// Enables an instance and returns it with its new ETag as a response header.
    /// </summary>
    static async Task<IResult> EnableAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string instanceId, CancellationToken cancellationToken)
    {
        var authorized = Authorize(http, auth, "workflows.manage", instanceId, true);
        if (authorized.Failure is not null) return authorized.Failure;
        return await WriteAsync(http, async () =>
        {
            var instance = await store.EnableInstanceAsync(authorized.Claims!.AccountId, instanceId, IfMatch(http), cancellationToken);
            http.Response.Headers.ETag = instance.Etag;
            return Results.Json(instance, JsonOptions);
        });
    }

    /// <summary>
    /// Stores a secret value for one declared secret input field of a workflow version, at a given
    /// moment. The value itself is never echoed back.
    /// </summary>
    static async Task<IResult> InputSecretPutAsync(
        HttpContext http,
        DeviceAuthService auth,
        [FromServices] WorkflowVNextStore workflows,
        [FromServices] WorkflowVNextInputSecretService secrets,
        string definitionId,
        string versionId,
        string moment,
        CancellationToken cancellationToken)
    {
        // The helper returns either an error response or the claims and the version. The version's
        // graph is what decides which fields count as secrets.
        var (response, claims, version) = await AuthorizeInputSecretRequestAsync(http, auth, workflows, definitionId, versionId, cancellationToken);
        if (response is not null) return response;
        try
        {
            // The parsed body is disposed when the try block ends, including on the early error
            // returns.
            using var body = await ReadInputSecretBodyAsync(http, cancellationToken);
            if (!TryReadWriteInputSecret(body.RootElement, out var field, out var handle, out var value))
            {
                return InputSecretError("workflow_input_secret_request_invalid");
            }
            // The field must be declared as a secret in the version graph for this moment.
            // Otherwise no write happens.
            if (!WorkflowVNextInputSecretService.IsDeclaredSecretField(version.Graph, moment, field))
            {
                return InputSecretError("workflow_input_secret_field_not_declared");
            }
            // The scope ties the secret to account, definition, version, moment and field, so the
            // same handle under a different field is a different scope.
            var scope = new WorkflowVNextInputSecretScope(claims.AccountId, definitionId, versionId, moment, field);
            // The service returns a reference. Only its handle, version and configured flag reach
            // the response.
            var reference = secrets.Put(scope, handle, value);
            return Results.Json(new
            {
                kind = "secret-handle",
                handle = reference.Handle,
                version = reference.Version,
                configured = reference.Configured,
            }, JsonOptions);
        }
        catch (InvalidOperationException exception) { return InputSecretError(exception.Message); }
        catch (JsonException) { return InputSecretError("workflow_input_secret_request_invalid"); }
        catch (IOException) { return InputSecretError("workflow_input_secret_storage_unavailable"); }
        catch (CryptographicException) { return InputSecretError("workflow_input_secret_storage_unavailable"); }
    }

    /// <summary>
    /// Reports metadata for one secret handle. The field name comes from the query string instead
    /// of a body.
    /// </summary>
    static async Task<IResult> InputSecretMetadataAsync(
        HttpContext http,
        DeviceAuthService auth,
        [FromServices] WorkflowVNextStore workflows,
        [FromServices] WorkflowVNextInputSecretService secrets,
        string definitionId,
        string versionId,
        string moment,
        string handle,
        CancellationToken cancellationToken)
    {
        var (response, claims, version) = await AuthorizeInputSecretRequestAsync(http, auth, workflows, definitionId, versionId, cancellationToken);
        if (response is not null) return response;
        // A missing "field" query parameter reads as an empty string, which then fails the
        // declared-field check.
        var field = http.Request.Query["field"].ToString();
        if (!WorkflowVNextInputSecretService.IsDeclaredSecretField(version.Graph, moment, field))
        {
            return InputSecretError("workflow_input_secret_field_not_declared");
        }
        try
        {
            var metadata = secrets.Metadata(new WorkflowVNextInputSecretScope(claims.AccountId, definitionId, versionId, moment, field), handle);
            // A handle that is not configured in this scope is reported as 404, not as metadata.
            if (!metadata.Configured) return NotFound();
            return Results.Json(new
            {
                handle,
                configured = metadata.Configured,
                version = metadata.Version,
                revoked = metadata.Revoked,
            }, JsonOptions);
        }
        catch (InvalidOperationException exception) { return InputSecretError(exception.Message); }
        catch (IOException) { return InputSecretError("workflow_input_secret_storage_unavailable"); }
        catch (CryptographicException) { return InputSecretError("workflow_input_secret_storage_unavailable"); }
    }

    /// <summary>
    /// Revokes a secret handle. The handle comes from the route and the field from the JSON body.
    /// </summary>
    static async Task<IResult> InputSecretRevokeAsync(
        HttpContext http,
        DeviceAuthService auth,
        [FromServices] WorkflowVNextStore workflows,
        [FromServices] WorkflowVNextInputSecretService secrets,
        string definitionId,
        string versionId,
        string moment,
        string handle,
        CancellationToken cancellationToken)
    {
        var (response, claims, version) = await AuthorizeInputSecretRequestAsync(http, auth, workflows, definitionId, versionId, cancellationToken);
        if (response is not null) return response;
        try
        {
            using var body = await ReadInputSecretBodyAsync(http, cancellationToken);
            if (!TryReadFieldInputSecret(body.RootElement, out var field))
            {
                return InputSecretError("workflow_input_secret_request_invalid");
            }
            if (!WorkflowVNextInputSecretService.IsDeclaredSecretField(version.Graph, moment, field))
            {
                return InputSecretError("workflow_input_secret_field_not_declared");
            }
            // The reply carries only the boolean returned by the service.
            var revoked = secrets.Revoke(new WorkflowVNextInputSecretScope(claims.AccountId, definitionId, versionId, moment, field), handle);
            return Results.Json(new { revoked }, JsonOptions);
        }
        catch (InvalidOperationException exception) { return InputSecretError(exception.Message); }
        catch (JsonException) { return InputSecretError("workflow_input_secret_request_invalid"); }
        catch (IOException) { return InputSecretError("workflow_input_secret_storage_unavailable"); }
        catch (CryptographicException) { return InputSecretError("workflow_input_secret_storage_unavailable"); }
    }

    /// <summary>
    /// Starts an instance. The command id comes from the body or the request via CommandId, and the
    /// If-Match value is passed to the store.
    /// </summary>
    static async Task<IResult> StartAsync(
        HttpContext http,
        DeviceAuthService auth,
        [FromServices] WorkflowVNextStore store,
        [FromServices] WorkflowVNextRunCancellationSignals cancellationSignals,
        string instanceId,
        CancellationToken cancellationToken)
    {
        var authorized = Authorize(http, auth, "workflows.manage", instanceId);
        if (authorized.Failure is not null) return authorized.Failure;
        return await WriteAsync(http, async () =>
        {
            var body = await ReadObjectAsync(http, cancellationToken);
            var result = await store.StartInstanceAsync(authorized.Claims!.AccountId, instanceId, CommandId(body, http), IfMatch(http), cancellationToken);
            // The ETag header is taken from the instance inside the start result.
            http.Response.Headers.ETag = result.Instance.Etag;
            return Results.Json(result, JsonOptions);
        });
    }

    /// <summary>
    /// Stops an instance with the same command id and If-Match inputs as start, then returns the
    /// result with the updated ETag.
    /// </summary>
    static async Task<IResult> StopAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string instanceId, CancellationToken cancellationToken)
    {
        var authorized = Authorize(http, auth, "workflows.manage", instanceId);
        if (authorized.Failure is not null) return authorized.Failure;
        return await WriteAsync(http, async () =>
        {
            var body = await ReadObjectAsync(http, cancellationToken);
            var result = await store.StopInstanceAsync(authorized.Claims!.AccountId, instanceId, CommandId(body, http), IfMatch(http), cancellationToken);
            http.Response.Headers.ETag = result.Instance.Etag;
            return Results.Json(result, JsonOptions);
        });
    }

    /// <summary>
    /// Pauses an instance the same way as stop, and additionally passes the targets that
    /// UnsafeTargets reads from the body.
    /// </summary>
    static async Task<IResult> PauseAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string instanceId, CancellationToken cancellationToken)
    {
        var authorized = Authorize(http, auth, "workflows.manage", instanceId);
        if (authorized.Failure is not null) return authorized.Failure;
        return await WriteAsync(http, async () =>
        {
            var body = await ReadObjectAsync(http, cancellationToken);
            var result = await store.PauseInstanceAsync(authorized.Claims!.AccountId, instanceId, CommandId(body, http), IfMatch(http), UnsafeTargets(body), cancellationToken);
            http.Response.Headers.ETag = result.Instance.Etag;
            return Results.Json(result, JsonOptions);
        });
    }
}
