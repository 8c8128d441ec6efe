using System.Text.Json.Nodes;
using Dramenex.Auth;
using Microsoft.AspNetCore.Mvc;

namespace Dramenex.Code.Server;

/// <summary>
/// .LifecycleAndLogRoutes.OtherVersion's run-log write and export, run and instance inspection, instance-log and slug handlers,
/// whose only forms are .LifecycleAndLogRoutes.OtherVersion's inline ones (that map stays out: its other routes are built here).
/// Run reads are authenticated, the run loaded, then authorized against a draft run's source.
/// </summary>
internal static partial class WorkflowVNextEndpoints
{
    /// <summary>
    /// Authorization runs twice for a draft run. First it checks against the run id. Then, once the
    /// run is loaded, it checks against the snapshot's definition, project and workspace. A missing
    /// run throws the not-found exception inside the write.
    /// </summary>
    static async Task<IResult> AppendRunLogAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string runId, CancellationToken cancellationToken)
    {
        var authorized = Authorize(http, auth, "workflows.manage", runId);
        if (authorized.Failure is not null) return authorized.Failure;
        return await WriteAsync(http, async () =>
        {
            var target = await store.GetRunAsync(authorized.Claims!.AccountId, runId, cancellationToken) ?? throw new WorkflowVNextNotFoundException();
            if (target.ExecutionSourceKind == "draft-snapshot")
            {
                WorkflowVNextExecutionSource source;
                // If the store rejects the execution source as an invalid draft, the handler
                // answers 404 instead of failing.
                try { source = await store.GetExecutionSourceAsync(authorized.Claims.AccountId, runId, cancellationToken); }
                catch (Exception exception) when (IsInvalidDraftExecutionSource(exception)) { return NotFound(); }
                // The second result replaces the first, so the claims used for the append come
                // from this check; the earlier claims are passed along to it.
                authorized = Authorize(http, auth, "workflows.manage", source.DefinitionId, true, source.ProjectId, source.WorkspaceId, authorized.Claims);
                if (authorized.Failure is not null) return authorized.Failure;
            }
            // The body must be a JSON object, because AsObject throws on any other root.
            using var document = await System.Text.Json.JsonDocument.ParseAsync(http.Request.Body, cancellationToken: cancellationToken);
            var request = JsonNode.Parse(document.RootElement.GetRawText())!.AsObject();
            // Absent fields take defaults: level "information", an empty message, and "log-node"
            // for source and eventKind. A field that is present with the wrong JSON type makes
            // GetValue throw.
            var log = await store.AppendLogAsync(authorized.Claims!.AccountId, runId, new WorkflowVNextLogWrite(
                request["level"]?.GetValue<string>() ?? "information",
                request["message"]?.GetValue<string>() ?? "",
                request["fields"],
                request["nodeId"]?.GetValue<string>(),
                request["attemptId"]?.GetValue<string>(),
                request["attemptNumber"]?.GetValue<int>(),
                request["correlationId"]?.GetValue<string>(),
                request["causationId"]?.GetValue<string>(),
                request["source"]?.GetValue<string>() ?? "log-node",
                request["eventKind"]?.GetValue<string>() ?? "log-node",
                request["dueAt"]?.GetValue<long>(),
                request["applicationId"]?.GetValue<string>()), cancellationToken);
            // Answers 201 with the log entry the store returned.
            return Results.Json(log, JsonOptions, statusCode: StatusCodes.Status201Created);
        });
    }

    /// <summary>A missing or blank format is "json"; only "ndjson" is served as application/x-ndjson.</summary>
    static Task<IResult> ExportRunLogsAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string runId, CancellationToken cancellationToken) =>
        ReadRunAsync(http, auth, store, runId, async accountId =>
        {
            // Repeated format parameters reach the store joined by commas. Any value other than
            // "ndjson" is served as application/json. "ndjson" is matched here without regard to
            // case, while the store gets the caller's casing.
            var format = http.Request.Query["format"].ToString();
            if (string.IsNullOrWhiteSpace(format)) format = "json";
            var payload = await store.ExportRunLogsAsync(accountId, runId, format, cancellationToken);
            return string.Equals(format, "ndjson", StringComparison.OrdinalIgnoreCase)
                ? Results.Text(payload, "application/x-ndjson")
                : Results.Text(payload, "application/json");
        }, cancellationToken);

    static Task<IResult> InspectRunAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string runId, CancellationToken cancellationToken) =>
        ReadRunAsync(http, auth, store, runId, async accountId => Results.Json(await store.InspectRunAsync(accountId, runId, cancellationToken), JsonOptions), cancellationToken);

    /// <summary>
    /// The order is authenticate, load the run (404 when absent), then authorize. A draft-snapshot
    /// run is checked against its definition, project and workspace, and any other run against its
    /// own id. Not-found and invalid-draft exceptions from any step, the read callback included,
    /// become 404.
    /// </summary>
    static async Task<IResult> ReadRunAsync(HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, string runId, Func<string, Task<IResult>> read, CancellationToken cancellationToken)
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
            return await read(claims.AccountId);
        }
        catch (WorkflowVNextNotFoundException) { return NotFound(); }
        catch (Exception exception) when (IsInvalidDraftExecutionSource(exception)) { return NotFound(); }
    }

    static async Task<IResult> ListInstanceLogsAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string instanceId, CancellationToken cancellationToken)
    {
        // Authorization uses the instance id and runs before the store is touched; a missing
        // instance is 404.
        var authorized = Authorize(http, auth, "workflows.read", instanceId);
        if (authorized.Failure is not null) return authorized.Failure;
        try { return Results.Json(await store.ListInstanceLogsAsync(authorized.Claims!.AccountId, instanceId, ReadLogQuery(http), cancellationToken), JsonOptions); }
        catch (WorkflowVNextNotFoundException) { return NotFound(); }
    }

    static async Task<IResult> InspectInstanceAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string instanceId, CancellationToken cancellationToken)
    {
        // As with the instance logs, the instance id is authorized first and a missing instance is
        // 404.
        var authorized = Authorize(http, auth, "workflows.read", instanceId);
        if (authorized.Failure is not null) return authorized.Failure;
        try { return Results.Json(await store.InspectInstanceAsync(authorized.Claims!.AccountId, instanceId, cancellationToken), JsonOptions); }
        catch (WorkflowVNextNotFoundException) { return NotFound(); }
    }

    static Task<IResult> GetSlugAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string slug, CancellationToken cancellationToken) =>
        ReadSlugAsync(http, auth, store, slug, result => result.Lookup, cancellationToken);

    static Task<IResult> GetSlugStatusAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string slug, CancellationToken cancellationToken) =>
        ReadSlugAsync(http, auth, store, slug, result => result.Status, cancellationToken);

    /// <summary>
    /// Exactly one workspaceId is taken from the query; authorization runs before the query checks,
    /// so a refused caller gets the auth error rather than a 400.
    /// </summary>
    static async Task<IResult> ReadSlugAsync(HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, string slug, Func<WorkflowVNextSlugStatus, JsonObject> part, CancellationToken cancellationToken)
    {
        // Any count other than one leaves the workspace id empty for the auth check; the count
        // itself is judged only after authorization.
        var queryValues = http.Request.Query["workspaceId"];
        var workspaceId = queryValues.Count == 1 ? queryValues[0] ?? "" : "";
        var authorized = Authorize(http, auth, "workflows.read", workspaceId, false, null, workspaceId);
        if (authorized.Failure is not null) return authorized.Failure;
        // A repeated workspaceId is 400 invalid_workspace, and an absent or blank one is 400
        // missing_workspace.
        if (queryValues.Count > 1) return Results.Json(new { error = "invalid_workspace" }, statusCode: StatusCodes.Status400BadRequest);
        if (string.IsNullOrWhiteSpace(workspaceId)) return Results.Json(new { error = "missing_workspace" }, statusCode: StatusCodes.Status400BadRequest);
        // Store failures map to responses: not-found to 404, validation to 400 with diagnostics,
        // and an ambiguous slug to 409.
        try
        {
            // The workspace must exist before the slug is looked up; a missing one throws
            // not-found and gives 404.
            await store.RequireWorkspaceAsync(authorized.Claims!.AccountId, workspaceId, cancellationToken);
            var result = await store.GetSlugStatusAsync(authorized.Claims.AccountId, workspaceId, slug, cancellationToken);
            // A null result is 404; otherwise part picks the Lookup or Status object.
            return result is null ? NotFound() : Results.Json(part(result), JsonOptions);
        }
        catch (WorkflowVNextNotFoundException) { return NotFound(); }
        catch (WorkflowVNextValidationException exception) { return Results.Json(new { error = "workflow_vnext_invalid", diagnostics = exception.Diagnostics }, statusCode: StatusCodes.Status400BadRequest); }
        catch (WorkflowVNextSlugAmbiguousException) { return Results.Json(new { error = "ambiguous_slug" }, statusCode: StatusCodes.Status409Conflict); }
    }
}
