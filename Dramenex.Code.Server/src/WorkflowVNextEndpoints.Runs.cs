using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Auth;
using Dramenex.Contracts.Workflow;
using Microsoft.AspNetCore.Mvc;

namespace Dramenex.Code.Server;

/// <summary>
/// The run-now, resume, restart-service, reconcile, lifecycle-read and run-log handlers, whose only
/// forms stand in the other version's maps (.DraftDebugAndInputRoutes.OtherVersion's HandleInputRunAsync, found nowhere, and .LifecycleAndLogRoutes.OtherVersion's inline
/// ones), and the request readers that .InstanceHandlers, .InstanceActionHandlers and .StatusHandlers call.
/// </summary>
internal static partial class WorkflowVNextEndpoints
{
    /// <summary>
    /// Queues a manual run of the instance. "inputs" wins over "inputSnapshot"; inputs the
    /// instance's version refuses are a 400 with their diagnostics, and no run is made.
    /// </summary>
    public static async Task<IResult> RunNowAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string instanceId, CancellationToken cancellationToken)
    {
        var authorized = Authorize(http, auth, "workflows.manage", instanceId);
        if (authorized.Failure is not null) return authorized.Failure;
        return await WriteAsync(http, async () =>
        {
            var request = await ReadObjectAsync(http, cancellationToken);
            var inputs = request?["inputs"] ?? request?["inputSnapshot"];
            var check = await store.ValidateRunInputsAsync(authorized.Claims!.AccountId, instanceId, inputs, cancellationToken);
            if (!check.Ok) throw new WorkflowVNextValidationException(check.Diagnostics);
            var run = await store.CreateRunAsync(authorized.Claims.AccountId, instanceId, inputs?.DeepClone(), "manual", cancellationToken);
            http.Response.Headers.ETag = run.Etag;
            return Results.Json(run, JsonOptions, statusCode: StatusCodes.Status201Created);
        });
    }

    static async Task<IResult> ResumeAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string instanceId, CancellationToken cancellationToken)
    {
        var authorized = Authorize(http, auth, "workflows.manage", instanceId);
        if (authorized.Failure is not null) return authorized.Failure;
        return await WriteAsync(http, async () =>
        {
            var body = await ReadObjectAsync(http, cancellationToken);
            var result = await store.ResumeInstanceAsync(authorized.Claims!.AccountId, instanceId, CommandId(body, http), IfMatch(http), cancellationToken);
            http.Response.Headers.ETag = result.Instance.Etag;
            return Results.Json(result, JsonOptions);
        });
    }

    static async Task<IResult> RestartServiceAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string instanceId, CancellationToken cancellationToken)
    {
        var authorized = Authorize(http, auth, "workflows.manage", instanceId);
        if (authorized.Failure is not null) return authorized.Failure;
        return await WriteAsync(http, async () =>
        {
            var body = await ReadObjectAsync(http, cancellationToken);
            var result = await store.RestartServiceAsync(authorized.Claims!.AccountId, instanceId, CommandId(body, http), cancellationToken);
            http.Response.Headers.ETag = result.Instance.Etag;
            return Results.Json(result, JsonOptions);
        });
    }

    /// <summary>Reconciles from the stored instance alone; no body is read.</summary>
    static async Task<IResult> ReconcileAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string instanceId, CancellationToken cancellationToken)
    {
        var authorized = Authorize(http, auth, "workflows.manage", instanceId);
        if (authorized.Failure is not null) return authorized.Failure;
        return await WriteAsync(http, async () =>
        {
            var result = await store.ReconcileInstanceLifecycleAsync(authorized.Claims!.AccountId, instanceId, false, cancellationToken);
            http.Response.Headers.ETag = result.Instance.Etag;
            return Results.Json(result, JsonOptions);
        });
    }

    static async Task<IResult> GetLifecycleAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string instanceId, CancellationToken cancellationToken)
    {
        var authorized = Authorize(http, auth, "workflows.read", instanceId);
        if (authorized.Failure is not null) return authorized.Failure;
        return await WriteAsync(http, async () =>
        {
            var result = await store.GetLifecycleAsync(authorized.Claims!.AccountId, instanceId, cancellationToken);
            http.Response.Headers.ETag = result.Instance.Etag;
            return Results.Json(result, JsonOptions);
        });
    }

    /// <summary>
    /// A page of a run's log. The run is loaded before authorization: a draft-snapshot run is
    /// checked against its definition, project and workspace, as the other run reads are.
    /// </summary>
    static async Task<IResult> ListRunLogsAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string runId, CancellationToken cancellationToken)
    {
        try
        {
            var (failure, claims) = Authenticate(http, auth);
            if (failure is not null) return failure;
            var run = await store.GetRunAsync(claims.AccountId, runId, cancellationToken);
            if (run is null) return NotFound();
            var source = run.ExecutionSourceKind == "draft-snapshot" ? await store.GetExecutionSourceAsync(claims.AccountId, runId, cancellationToken) : null;
            var authorized = Authorize(http, auth, "workflows.read", source?.DefinitionId ?? runId, source is not null, source?.ProjectId, source?.WorkspaceId, claims);
            if (authorized.Failure is not null) return authorized.Failure;
            return Results.Json(await store.ListRunLogsAsync(claims.AccountId, runId, ReadLogQuery(http), cancellationToken), JsonOptions);
        }
        catch (WorkflowVNextNotFoundException) { return NotFound(); }
        catch (Exception exception) when (IsInvalidDraftExecutionSource(exception)) { return NotFound(); }
    }

    /// <summary>The log filters of the query string; a value that does not parse is left out.</summary>
    private static WorkflowVNextLogQuery ReadLogQuery(HttpContext http)
    {
        string? Text(string name) => http.Request.Query[name].ToString() is { Length: > 0 } value ? value : null;
        long? Number(string name) => long.TryParse(Text(name), out var value) ? value : null;
        return new WorkflowVNextLogQuery(Text("cursor"), int.TryParse(Text("limit"), out var limit) ? limit : null, Text("severity"), Text("source"),
            Text("eventKind"), Text("nodeId"), Text("q"), Number("from"), Number("to"), Text("correlationId"), Text("applicationId"), Text("causationId"));
    }

    /// <summary>
    /// The request's JSON object; null when there is no body. A body that is not a JSON object is
    /// a 400 through WriteAsync.
    /// </summary>
    private static async Task<JsonObject?> ReadObjectAsync(HttpContext http, CancellationToken cancellationToken)
    {
        if (http.Request.ContentLength is not > 0 && string.IsNullOrWhiteSpace(http.Request.ContentType)) return null;
        try
        {
            using var document = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: cancellationToken);
            if (document.RootElement.ValueKind == JsonValueKind.Object) return JsonNode.Parse(document.RootElement.GetRawText())!.AsObject();
        }
        catch (JsonException) { }
        throw new WorkflowVNextValidationException([new WorkflowDiagnostic("invalid_request", "The request body must be a JSON object.", "error", "/")]);
    }

    /// <summary>The body's commandId, else the Idempotency-Key header; null when neither is given.</summary>
    private static string? CommandId(JsonObject? body, HttpContext http)
    {
        var value = body?["commandId"] is JsonValue text && text.TryGetValue<string>(out var id) ? id : http.Request.Headers["Idempotency-Key"].ToString();
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>The pause targets the body names under unsafeTargets; the lifecycle refuses the unsafe ones.</summary>
    private static IReadOnlyList<string>? UnsafeTargets(JsonObject? body) =>
        body?["unsafeTargets"] is JsonArray targets
            ? targets.Select(item => item is JsonValue value && value.TryGetValue<string>(out var text) ? text : item?.ToJsonString() ?? "null").ToArray()
            : null;

    /// <summary>A draft-snapshot run whose draft source no longer resolves.</summary>
    private static bool IsInvalidDraftExecutionSource(Exception exception) =>
        exception is InvalidOperationException { Message: "workflow_execution_source_identity_invalid" or "workflow_draft_execution_source_missing" };

    private static string? Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private sealed record WorkflowVNextDocumentValidationResponse(string DocumentKind, bool Valid, IReadOnlyList<WorkflowDiagnostic> Diagnostics);

    /// <summary>
    /// Authorizes a designer's input-secret request and reads the version it names, which must be
    /// a version of the named definition.
    /// </summary>
    private static async Task<(IResult? Response, DeviceAuthClaims Claims, WorkflowVNextVersionRecord Version)> AuthorizeInputSecretRequestAsync(HttpContext http, DeviceAuthService auth, WorkflowVNextStore workflows, string definitionId, string versionId, CancellationToken cancellationToken)
    {
        var authorized = Authorize(http, auth, "workflows.manage", definitionId, requireDesigner: true);
        if (authorized.Failure is not null) return (authorized.Failure, null!, null!);
        var version = await workflows.GetVersionAsync(authorized.Claims!.AccountId, versionId, cancellationToken);
        if (version is null || version.DefinitionId != definitionId) return (NotFound(), null!, null!);
        return (null, authorized.Claims, version);
    }

    /// <summary>The secret request's JSON body, held to 16 KiB.</summary>
    private static async Task<JsonDocument> ReadInputSecretBodyAsync(HttpContext http, CancellationToken cancellationToken)
    {
        const int maxBytes = 16 * 1024;
        if (http.Request.ContentLength is > maxBytes) throw new InvalidOperationException("workflow_input_secret_request_too_large");
        await using var buffer = new MemoryStream();
        var chunk = new byte[4096];
        int read;
        while ((read = await http.Request.Body.ReadAsync(chunk, cancellationToken)) > 0)
        {
            if (buffer.Length + read > maxBytes) throw new InvalidOperationException("workflow_input_secret_request_too_large");
            await buffer.WriteAsync(chunk.AsMemory(0, read), cancellationToken);
        }
        buffer.Position = 0;
        return await JsonDocument.ParseAsync(buffer, cancellationToken: cancellationToken);
    }

    /// <summary>field and value are required strings; handle, when given, names the secret to replace.</summary>
    private static bool TryReadWriteInputSecret(JsonElement root, out string field, out string? handle, out string value)
    {
        handle = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("handle", out var given) && given.ValueKind == JsonValueKind.String ? given.GetString() : null;
        value = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("value", out var secret) && secret.ValueKind == JsonValueKind.String ? secret.GetString()! : string.Empty;
        return TryReadFieldInputSecret(root, out field) && value.Length > 0;
    }

    private static bool TryReadFieldInputSecret(JsonElement root, out string field)
    {
        field = string.Empty;
        return root.ValueKind == JsonValueKind.Object && TryReadString(root, "field", out field);
    }

    /// <summary>Storage failures are 503; every other input-secret refusal is a 400 with its code.</summary>
    private static IResult InputSecretError(string code) =>
        Results.Json(new { error = code }, statusCode: code == "workflow_input_secret_storage_unavailable"
            ? StatusCodes.Status503ServiceUnavailable
            : StatusCodes.Status400BadRequest);
}
