/*
 * Serves the read-only inspection endpoints for workflow runs, instances, service activations,
 * timers, catalogs and health, plus request-validation, TypeScript-check and wait-signal
 * endpoints. Most handlers follow one order: authenticate to get the account, load the target
 * record scoped to that account, authorize with a scope against the record's owning project and
 * workspace, then call the store and serialize the result with JsonOptions. Blank optional query
 * values are passed to the store as null. Any WorkflowVNextNotFoundException raised inside a
 * guarded block becomes the same 404 as a missing record. The TypeScript-check and signal handlers
 * run their work through WriteAsync.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text;
using Dramenex.Auth;
using Dramenex.Contracts.Workflow;
using Dramenex.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;

namespace Dramenex.Code.Server;

internal static partial class WorkflowVNextEndpoints
{
    private sealed partial class Handlers
{
    /// <summary>
    /// Loads the run before authorizing, because for draft-snapshot runs the definition, project
    /// and workspace used for the check come from the run's execution source rather than from the
    /// run id.
    /// </summary>
    internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> ListRunAttempts(Microsoft.AspNetCore.Http.HttpContext http, Dramenex.Auth.DeviceAuthService auth, [Microsoft.AspNetCore.Mvc.FromServices] WorkflowVNextStore store, string runId, System.Threading.CancellationToken cancellationToken)
            {
                try
                {
                    var claims = Authenticate(http, auth);
                    if (claims.Failure is not null) return claims.Failure;
                    var run = await store.GetRunAsync(claims.Claims!.AccountId, runId, cancellationToken);
                    if (run is null) return NotFound();
                    // Only runs whose ExecutionSourceKind is exactly "draft-snapshot" fetch a
                    // source. For any other kind the source is null, so the authorized resource
                    // becomes runId, the flag is false and no project or workspace is passed.
                    var source = run.ExecutionSourceKind == "draft-snapshot"
                        ? await store.GetExecutionSourceAsync(claims.Claims.AccountId, runId, cancellationToken)
                        : null;
                    var authorized = Authorize(http, auth, "workflows.read", source?.DefinitionId ?? runId,
                        source is not null, source?.ProjectId, source?.WorkspaceId, claims.Claims);
                    if (authorized.Failure is not null) return authorized.Failure;
                    // A missing or non-numeric limit becomes null so the store chooses;
                    // "?limit=20" gives 20 and "?limit=abc" gives null. No range is checked here,
                    // so "?limit=-5" reaches the store as -5.
                    int? limit = int.TryParse(http.Request.Query["limit"], out var parsedLimit)
                        ? parsedLimit
                        : null;
                    // An absent cursor yields an empty string from ToString, and the whitespace
                    // test below turns both empty and blank cursors into null.
                    var cursor = http.Request.Query["cursor"].ToString();
                    var response = await store.ListRunAttemptsAsync(
                        authorized.Claims!.AccountId,
                        runId,
                        limit,
                        string.IsNullOrWhiteSpace(cursor) ? null : cursor,
                        cancellationToken);
                    return Results.Json(response, JsonOptions);
                }
                catch (WorkflowVNextNotFoundException)
                {
                    // Covers not-found thrown by the store calls after the run itself was found,
                    // giving callers one 404 shape.
                    return NotFound();
                }
            }
            /// <summary>
            /// Authorizes against the instance id together with the owning project and workspace
            /// read from the loaded instance, so the instance must be found before any scope check.
            /// </summary>
            internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> ListInstanceServices(Microsoft.AspNetCore.Http.HttpContext http, Dramenex.Auth.DeviceAuthService auth, [Microsoft.AspNetCore.Mvc.FromServices] WorkflowVNextStore store, string instanceId, System.Threading.CancellationToken cancellationToken)
            {
                try
                {
                    var claims = Authenticate(http, auth);
                    if (claims.Failure is not null) return claims.Failure;
                    var instance = await store.GetInstanceAsync(claims.Claims!.AccountId, instanceId, cancellationToken);
                    if (instance is null) return NotFound();
                    var authorized = Authorize(http, auth, "workflows.read", instanceId, false, instance.Owner.ProjectId,
                        instance.Owner.WorkspaceId, claims.Claims);
                    if (authorized.Failure is not null) return authorized.Failure;
                    var response = await store.ListInstanceServicesAsync(
                        authorized.Claims!.AccountId,
                        instanceId,
                        cancellationToken);
                    return Results.Json(response, JsonOptions);
                }
                catch (WorkflowVNextNotFoundException)
                {
                    return NotFound();
                }
            }
            /// <summary>
            /// One inspection-record lookup supplies both the service payload and its owning
            /// instance, project and workspace. Authorization is checked against the instance id,
            /// not the activation id.
            /// </summary>
            internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> GetServiceActivation(Microsoft.AspNetCore.Http.HttpContext http, Dramenex.Auth.DeviceAuthService auth, [Microsoft.AspNetCore.Mvc.FromServices] WorkflowVNextStore store, string activationId, System.Threading.CancellationToken cancellationToken)
            {
                try
                {
                    var claims = Authenticate(http, auth);
                    if (claims.Failure is not null) return claims.Failure;
                    var activation = await store.GetServiceInspectionRecordAsync(
                        claims.Claims!.AccountId,
                        activationId,
                        cancellationToken);
                    if (activation is null) return NotFound();
                    var authorized = Authorize(http, auth, "workflows.read", activation.InstanceId, false,
                        activation.ProjectId, activation.WorkspaceId, claims.Claims);
                    if (authorized.Failure is not null) return authorized.Failure;
                    // Wraps the record's Service in the fixed envelope used by these endpoints:
                    // schema name, version 1 and the kind "service-activation".
                    var response = new WorkflowVNextServiceResponse(
                        "dramenex.workflow.vnext",
                        1,
                        "service-activation",
                        activation.Service);
                    return Results.Json(response, JsonOptions);
                }
                catch (WorkflowVNextNotFoundException)
                {
                    return NotFound();
                }
            }
            /// <summary>
            /// Same load-then-authorize order as the services listing, with an optional status
            /// filter taken from the query.
            /// </summary>
            internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> ListInstanceTimers(Microsoft.AspNetCore.Http.HttpContext http, Dramenex.Auth.DeviceAuthService auth, [Microsoft.AspNetCore.Mvc.FromServices] WorkflowVNextStore store, string instanceId, System.Threading.CancellationToken cancellationToken)
            {
                try
                {
                    var claims = Authenticate(http, auth);
                    if (claims.Failure is not null) return claims.Failure;
                    var instance = await store.GetInstanceAsync(claims.Claims!.AccountId, instanceId, cancellationToken);
                    if (instance is null) return NotFound();
                    var authorized = Authorize(http, auth, "workflows.read", instanceId, false, instance.Owner.ProjectId,
                        instance.Owner.WorkspaceId, claims.Claims);
                    if (authorized.Failure is not null) return authorized.Failure;
                    // A blank or absent status is sent as null, meaning no filter is applied by
                    // this handler.
                    var status = http.Request.Query["status"].ToString();
                    var response = await store.ListInstanceTimersAsync(
                        authorized.Claims!.AccountId,
                        instanceId,
                        string.IsNullOrWhiteSpace(status) ? null : status,
                        cancellationToken);
                    return Results.Json(response, JsonOptions);
                }
                catch (WorkflowVNextNotFoundException)
                {
                    return NotFound();
                }
            }
            /// <summary>
            /// Unlike the record-based handlers, this one takes the workspace straight from the
            /// query and authorizes without calling Authenticate or loading a record first.
            /// </summary>
            internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> GetCatalogs(Microsoft.AspNetCore.Http.HttpContext http, Dramenex.Auth.DeviceAuthService auth, [Microsoft.AspNetCore.Mvc.FromServices] WorkflowVNextStore store, [Microsoft.AspNetCore.Mvc.FromServices] WorkflowVNextEventSourceCatalog catalog, [Microsoft.AspNetCore.Mvc.FromServices] WorkflowVNextSdkActionExecutor executor, [Microsoft.AspNetCore.Mvc.FromServices] WorkflowVNextMcpObserver mcpObserver, System.Threading.CancellationToken cancellationToken)
            {
                var workspaceParts = http.Request.Query["workspaceId"];
                // Only a single workspaceId value is used. Zero values or repeated values both
                // give "", e.g. "?workspaceId=a&workspaceId=b" yields "" here and then the 400
                // invalid_workspace below.
                var workspaceId = workspaceParts.Count == 1 ? workspaceParts[0] ?? "" : "";
                // Authorization runs before the query-shape checks, so a caller who fails it gets
                // the authorization failure rather than a 400 about the query.
                var authorized = Authorize(http, auth, "workflows.read", workspaceId, true,
                    trustedWorkspaceId: workspaceId);
                if (authorized.Failure is not null) return authorized.Failure;
                // Repeated workspaceId values are tested before the blank check, so a repeated
                // parameter reports invalid_workspace rather than missing_workspace.
                if (workspaceParts.Count > 1)
                    return Results.Json(new { error = "invalid_workspace" }, statusCode: 400);
                if (string.IsNullOrWhiteSpace(workspaceId))
                    return Results.Json(new { error = "missing_workspace" }, statusCode: 400);
                try
                {
                    // The workspace check comes first; a not-found from it or from any later call
                    // in this block is answered with 404.
                    await store.RequireWorkspaceAsync(authorized.Claims!.AccountId, workspaceId, cancellationToken);
                    var eventSources = await catalog.ListAsync(
                        authorized.Claims!.AccountId,
                        workspaceId,
                        cancellationToken);
                    // The MCP catalog is fetched before the action listing because its ToolServers
                    // are passed into the executor's listing.
                    var mcpAuthoringCatalog = await mcpObserver.ListAuthoringCatalogAsync(
                        authorized.Claims.AccountId,
                        workspaceId,
                        cancellationToken);
                    var authoring = await executor.ListAuthoringCatalogWithMcpInventoryAsync(
                        authorized.Claims.AccountId,
                        workspaceId,
                        mcpAuthoringCatalog.ToolServers,
                        cancellationToken: cancellationToken);
                    // Combines the three sources: event sources, the executor's actions and the
                    // MCP catalog, under the workspace id that was checked.
                    var response = new WorkflowVNextCatalogsResponse(
                        "dramenex.workflow.vnext",
                        1,
                        "workflow-catalogs",
                        workspaceId,
                        eventSources,
                        authoring.Actions,
                        mcpAuthoringCatalog.Catalog);
                    return Results.Json(response, JsonOptions);
                }
                catch (WorkflowVNextNotFoundException)
                {
                    return NotFound();
                }
                catch (WorkflowMachineGatewayException error)
                    when (error.Code == "workflow_mcp_catalog_unavailable")
                {
                    // Only this gateway error code maps to 503; gateway exceptions with any other
                    // code are not caught here.
                    return Results.Json(new { error = error.Code }, statusCode: 503);
                }
            }
            /// <summary>
            /// Uses the same single-value workspace parsing and check order as the catalogs
            /// handler, but passes false for the flag that the catalogs handler sets to true.
            /// </summary>
            internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> GetHealth(Microsoft.AspNetCore.Http.HttpContext http, Dramenex.Auth.DeviceAuthService auth, [Microsoft.AspNetCore.Mvc.FromServices] WorkflowVNextStore store, System.Threading.CancellationToken cancellationToken)
            {
                var workspaceParts = http.Request.Query["workspaceId"];
                var workspaceId = workspaceParts.Count == 1 ? workspaceParts[0] ?? "" : "";
                var authorized = Authorize(http, auth, "workflows.read", workspaceId, false,
                    trustedWorkspaceId: workspaceId);
                if (authorized.Failure is not null) return authorized.Failure;
                if (workspaceParts.Count > 1)
                    return Results.Json(new { error = "invalid_workspace" }, statusCode: 400);
                if (string.IsNullOrWhiteSpace(workspaceId))
                    return Results.Json(new { error = "missing_workspace" }, statusCode: 400);
                try
                {
                    var response = await store.GetWorkflowHealthAsync(authorized.Claims!.AccountId, workspaceId, cancellationToken);
                    return Results.Json(response, JsonOptions);
                }
                catch (WorkflowVNextNotFoundException)
                {
                    return NotFound();
                }
            }
            /// <summary>
            /// Validates a client-supplied document with no store access; authorization uses an
            /// empty resource id.
            /// </summary>
            internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> ValidateDocument(Microsoft.AspNetCore.Http.HttpContext http, Dramenex.Auth.DeviceAuthService auth, System.Threading.CancellationToken cancellationToken)
            {
                var authorized = Authorize(http, auth, "workflows.read", "", false);
                if (authorized.Failure is not null) return authorized.Failure;
                const int maxValidateBodyBytes = 128 * 1024;
                // A declared length above the limit is refused before any body bytes are read.
                if (http.Request.ContentLength > maxValidateBodyBytes)
                    return Results.Json(new { error = "request_too_large" }, statusCode: 413);
                // Enforce the same bound whether or not the client declared a
                // length; chunked requests must not enter the parser unbounded.
                var body = new byte[maxValidateBodyBytes + 1];
                var bodyLength = 0;
                // ReadAsync may return fewer bytes than requested, so the loop keeps filling the
                // buffer until the stream ends or the buffer is full.
                while (bodyLength < body.Length)
                {
                    var read = await http.Request.Body.ReadAsync(body.AsMemory(bodyLength), cancellationToken);
                    if (read == 0) break;
                    bodyLength += read;
                }
                // The buffer is one byte larger than the limit, so filling it proves more data
                // existed: with a 131072-byte limit, reading 131073 bytes means too large.
                if (bodyLength > maxValidateBodyBytes)
                    return Results.Json(new { error = "request_too_large" }, statusCode: 413);
                if (bodyLength == 0)
                    return Results.Json(new { error = "empty_body", message = "Validation request body cannot be empty." }, statusCode: 400);
                JsonDocument parsed;
                try
                {
                    // Parsing is strict: trailing commas and comments are both rejected as invalid
                    // JSON.
                    parsed = JsonDocument.Parse(
                        body.AsMemory(0, bodyLength),
                        new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow });
                }
                catch (JsonException error)
                {
                    // The parser's own message is returned so the client can locate the syntax
                    // error.
                    return Results.Json(new { error = "invalid_json", message = error.Message }, statusCode: 400);
                }
                // Disposal must wait until validation ends, because the document element below
                // still points into the parsed document.
                using (parsed)
                {
                    if (parsed.RootElement.ValueKind != JsonValueKind.Object)
                        return Results.Json(new { error = "invalid_envelope", message = "Validation request must be a JSON object envelope." }, statusCode: 400);
                    var documentSeen = false;
                    var document = default(JsonElement);
                    // The envelope must contain exactly one member, named "document", compared
                    // ordinally and so case-sensitively. {"Document":{}} fails as
                    // unknown_envelope_member, and a repeated "document" member, which
                    // JsonDocument keeps and enumerates twice, fails as duplicate_document.
                    foreach (var member in parsed.RootElement.EnumerateObject())
                    {
                        if (string.Equals(member.Name, "document", StringComparison.Ordinal))
                        {
                            if (documentSeen) return Results.Json(new { error = "duplicate_document" }, statusCode: 400);
                            documentSeen = true;
                            document = member.Value;
                            continue;
                        }
                        return Results.Json(new { error = "unknown_envelope_member", member = member.Name }, statusCode: 400);
                    }
                    if (!documentSeen)
                        return Results.Json(new { error = "missing_document", message = "Validation request envelope requires a 'document' member." }, statusCode: 400);
                    var diagnostics = new List<WorkflowDiagnostic>();
                    // Diagnostics are reported under the "/document" path prefix, and the response
                    // marks the document valid only when no diagnostic was added.
                    WorkflowVNextClient.ValidateClientDocument(document, "/document", diagnostics);
                    return Results.Json(new WorkflowVNextDocumentValidationResponse(
                        "workflow-client-validation",
                        diagnostics.Count == 0,
                        diagnostics), JsonOptions);
                }
            }
            /// <summary>
            /// Checks one TypeScript custom-code node from a graph posted in the body. The stored
            /// definition is only tested for existence; the graph being checked is the one in the
            /// request.
            /// </summary>
            internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> CheckTypeScript(Microsoft.AspNetCore.Http.HttpContext http, string definitionId, Dramenex.Auth.DeviceAuthService auth, [Microsoft.AspNetCore.Mvc.FromServices] WorkflowVNextStore store, [Microsoft.AspNetCore.Mvc.FromServices] WorkflowVNextTypeScriptToolchain toolchain, System.Threading.CancellationToken cancellationToken)
            {
                var authorized = Authorize(http, auth, "workflows.read", definitionId, requireDesigner: true);
                if (authorized.Failure is not null) return authorized.Failure;
                var definition = await store.GetDefinitionAsync(
                    authorized.Claims!.AccountId,
                    definitionId,
                    cancellationToken);
                if (definition is null) return NotFound();
                byte[] raw;
                JsonObject body;
                try
                {
                    // Reads at most 512 KiB of body. Read and parse errors of either caught type
                    // collapse into the same 400 code, so clients cannot tell them apart.
                    raw = await WorkflowVNextTypeScriptProcess.ReadBoundedAsync(
                        http.Request.Body,
                        512 * 1024,
                        cancellationToken);
                    // A body that parses but is not an object, such as an array or a number, is
                    // turned into a JsonException and so into the same 400.
                    body = JsonNode.Parse(raw) as JsonObject
                        ?? throw new JsonException("Expected an object.");
                }
                catch (Exception error) when (error is JsonException or InvalidOperationException)
                {
                    return Results.Json(new { error = "typescript_check_request_invalid" }, statusCode: 400);
                }
                // All remaining validation and compilation happen inside the delegate passed to
                // WriteAsync, and whatever result it produces is returned unchanged.
                var result = await WriteAsync(http, async () =>
                {
                // The body must have exactly two members, an object "graph" and a string "nodeId"
                // of 1 to 128 characters, and the graph's UTF-8 JSON must fit in 256 KiB. An extra
                // member makes Count 3 and fails; a numeric nodeId fails TryGetValue.
                if (body.Count != 2 || body["graph"] is not JsonObject graph
                    || body["nodeId"] is not JsonValue nodeValue
                    || !nodeValue.TryGetValue<string>(out var nodeId) || nodeId.Length is > 128 or 0
                    || Encoding.UTF8.GetByteCount(graph.ToJsonString()) > 256 * 1024)
                    return Results.Json(new { error = "typescript_check_request_invalid" }, statusCode: 400);
                // Take(2) is enough to tell "exactly one" from "duplicate" without scanning every
                // node. A missing or non-array "nodes" gives null and fails below.
                var candidates = (graph["nodes"] as JsonArray)?
                    .OfType<JsonObject>()
                    .Where(node => Text(node["id"]) == nodeId)
                    .Take(2)
                    .ToArray();
                // The id must match exactly one node, and that node must be a custom-code node
                // whose language is typescript.
                if (candidates is null || candidates.Length != 1
                    || Text(candidates[0]["kind"]) != "custom-code"
                    || Text(candidates[0]["codeLanguage"]) != "typescript")
                    return Results.Json(new { error = "typescript_check_node_invalid" }, statusCode: 400);
                // Compiler availability is checked only after the request passes validation, so
                // malformed requests still get 400 when no compiler is present.
                if (!toolchain.Available)
                    return Results.Json(new { error = "typescript_compiler_unavailable" }, statusCode: 503);
                try
                {
                    var result = await toolchain.CheckAsync(graph, candidates[0], cancellationToken);
                    return Results.Json(result);
                }
                catch (InvalidOperationException error) when (error.Message == "typescript_compiler_busy")
                {
                    return Results.Json(new { error = "typescript_compiler_busy" }, statusCode: 503);
                }
                catch (InvalidOperationException)
                {
                    return Results.Json(new { error = "typescript_compiler_unavailable" }, statusCode: 503);
                }
                });
                return result;
            }
            /// <summary>
            /// Signals a pending wait on an instance. The whole flow runs inside WriteAsync and
            /// requires the workflows.manage scope rather than workflows.read.
            /// </summary>
            internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> SignalWait(Microsoft.AspNetCore.Http.HttpContext http, Dramenex.Auth.DeviceAuthService auth, [Microsoft.AspNetCore.Mvc.FromServices] WorkflowVNextStore store, string instanceId, string waitId, System.Threading.CancellationToken cancellationToken)
            {
                var result = await WriteAsync(http, async () =>
                {
                    var claims = Authenticate(http, auth);
                    if (claims.Failure is not null) return claims.Failure;
                    var instance = await store.GetInstanceAsync(claims.Claims!.AccountId, instanceId, cancellationToken);
                    if (instance is null) return NotFound();
                    var authorized = Authorize(http, auth, "workflows.manage", instanceId, false,
                        instance.Owner.ProjectId, instance.Owner.WorkspaceId, claims.Claims);
                    if (authorized.Failure is not null) return authorized.Failure;
                    var accountId = authorized.Claims!.AccountId;
                    var wait = await store.GetWaitAsync(accountId, waitId, cancellationToken);
                    // A wait belonging to a different instance than the one in the path gets the
                    // same 404 as a wait that does not exist.
                    if (wait is null || !string.Equals(wait.InstanceId, instanceId, StringComparison.Ordinal))
                        return NotFound();
                    // Waits of any other kind are refused with 409 before the body is read.
                    if (wait.WaitKind != "signal")
                        return Results.Json(new { error = "not_signal_wait" }, statusCode: 409);
                    // The body is read only after the instance and wait checks pass.
                    var body = await ReadStrictObjectAsync(http, cancellationToken);
                    var signal = ReadSignalString(body, "signal");
                    // The Idempotency-Key header is required alongside the signal; a missing or
                    // blank header fails with the same combined error as a missing signal.
                    var idempotency = http.Request.Headers["Idempotency-Key"].ToString();
                    if (signal is null || string.IsNullOrWhiteSpace(idempotency))
                        return Results.Json(new { error = "missing_signal_or_idempotency_key" }, statusCode: 400);
                    // Reject unknown values before the durable store can open
                    // a transaction.
                    if (!WorkflowVNextWaits.ApprovedSignals.Contains(signal))
                        return Results.Json(new { error = "unknown_wait_signal" }, statusCode: 400);
                    try
                    {
                        // Passes the current UTC time in Unix milliseconds as the signal
                        // timestamp.
                        var resumed = await store.SignalWaitAsync(
                            accountId,
                            waitId,
                            signal,
                            idempotency,
                            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                            cancellationToken);
                        // Ok maps to 200. Conflict-type reasons map to 409 and input-type reasons
                        // to 400, and any unrecognised reason also maps to 409; e.g.
                        // "already-resumed" gives 409 and "invalid_signal_idempotency_key" gives
                        // 400.
                        var outcome = resumed.Ok
                            ? StatusCodes.Status200OK
                            : resumed.Reason switch
                            {
                                "signal-idempotency-conflict" or "already-resumed" or "signal-mismatch" or "cancelled"
                                    => StatusCodes.Status409Conflict,
                                "not-signal-wait" or "unknown_wait_signal" or "invalid_signal_idempotency_key"
                                    => StatusCodes.Status400BadRequest,
                                _ => StatusCodes.Status409Conflict
                            };
                        // The wait snapshot is included whether or not the signal succeeded, so
                        // clients see its current status and ResumedAt even on a 409 or 400.
                        return Results.Json(new
                        {
                            ok = resumed.Ok,
                            reused = resumed.Reused,
                            reason = resumed.Reason,
                            wait = new
                            {
                                resumed.Wait.Id,
                                resumed.Wait.InstanceId,
                                resumed.Wait.RunId,
                                resumed.Wait.Status,
                                resumed.Wait.ResumedAt
                            }
                        }, JsonOptions, statusCode: outcome);
                    }
                    catch (InvalidOperationException)
                    {
                        // An InvalidOperationException from the store is reported as a
                        // non-resumable wait with 409, separate from the reason-based outcomes
                        // above.
                        return Results.Json(new { error = "wait_not_resumable" }, statusCode: 409);
                    }
                });
                return result;
            }
    }
}
