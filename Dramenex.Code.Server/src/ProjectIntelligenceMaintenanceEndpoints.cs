/*
 * Maps the HTTP routes for reading and changing project-intelligence maintenance data, in two
 * families. The /v1/sessions/{sessionId} routes authorize with a bearer token plus an execution
 * grant sent in a header, and take the project and client from that grant. The
 * /v1/projects/{projectId} routes authorize with a bearer token plus a named account action on the
 * route's project. Each handler authorizes first, validates the route, query or body input, calls
 * the maintenance service, record store or project-state service, and maps the returned status
 * strings to HTTP codes. Session-route reads also demand projects.read and are size-capped by
 * BoundedJson, and applied writes that are not replays publish cache invalidations.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.CodeAgent;
using Dramenex.Contracts;
using Dramenex.Contracts.ProjectIntelligence;
using Dramenex.Extensions.Broker;
using Dramenex.LiteRt;
using Dramenex.ServiceCatalog;
using Dramenex.NativeProcessIsolation;
using Dramenex.Roaming;
using Dramenex.ControlPlane;
using Dramenex.Wire;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.FileProviders;
using Npgsql;

namespace Dramenex.Code.Server;

/// <summary>
/// Static holder for route registration and the shared authorization, size-limit and invalidation
/// helpers the handlers call; it keeps no per-request state, only constants and one shared
/// serializer options instance.
/// </summary>
internal static class ProjectIntelligenceMaintenanceEndpoints
{
    /// <summary>
    /// Request body cap of 65,536 bytes, checked against Content-Length and also pushed into the
    /// server's body-size feature by LimitRequestBody.
    /// </summary>
    private const long MaxRequestBodyBytes = 64 * 1024;
    /// <summary>
    /// Response cap of 131,072 bytes applied by BoundedJson to the serialized JSON of session-route
    /// responses and to the project-route submission read.
    /// </summary>
    private const int MaxSessionReadResponseBytes = 128 * 1024;
    /// <summary>
    /// Header whose value AuthorizeTriageSessionAsync passes to the grant service as the grant
    /// token; an absent header arrives there as an empty string.
    /// </summary>
    private const string ExecutionGrantHeader = "X-Dramenex-Project-Intelligence-Execution-Grant";

    /// <summary>
    /// Used for both request parsing and response writing, with web defaults (camelCase names,
    /// case-insensitive reads). A nesting depth above 24, or any request property with no matching
    /// member, makes deserialization throw JsonException, which the POST handlers turn into a 400
    /// invalid_json.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 24,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    /// Registers every route on the application; handler parameters such as DeviceAuthService and
    /// the maintenance service are bound from dependency injection, and the string parameters come
    /// from the route template.
    /// </summary>
    public static void MapRoutes(WebApplication app)
    {
        // Session-scoped write: applies a triage operation for the project bound to the execution
        // grant, not a project named in the URL.
        app.MapPost(
            "/v1/sessions/{sessionId}/project-intelligence/maintenance/operations",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceSessionExecutionGrantService grants,
                ProjectIntelligenceMaintenanceService maintenance,
                string sessionId,
                CancellationToken cancellationToken) =>
            {
                // The body limit is set before authorization and before anything reads the body,
                // because the server's body-size feature becomes read-only once reading has begun.
                var limited = LimitRequestBody(http);
                if (limited is not null)
                {
                    return limited;
                }
                // On success the scope carries the issuing client, account and project that every
                // later call in this handler uses.
                var access = await AuthorizeTriageSessionAsync(
                        http, auth, grants, sessionId, cancellationToken)
                    .ConfigureAwait(false);
                if (access.Error is not null)
                {
                    return access.Error;
                }
                ProjectIntelligenceMaintenanceOperationRequest? request;
                try
                {
                    // Deserializes straight from the request stream, so an oversize streamed body
                    // is cut off by the server limit set above rather than by a length check here.
                    request = await JsonSerializer.DeserializeAsync<
                            ProjectIntelligenceMaintenanceOperationRequest>(
                            http.Request.Body,
                            JsonOptions,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (JsonException)
                {
                    return Results.Json(new { error = "invalid_json" }, JsonOptions, null, 400);
                }
                // A body that is the JSON literal null deserializes without error to a null
                // request, so it gets the same invalid_json answer as malformed input.
                if (request is null)
                {
                    return Results.Json(
                        new { error = "invalid_json" }, JsonOptions, null, 400);
                }
                // Rejects a request whose source does not belong to the session in the route,
                // before anything is applied; this route does not call RequireProjectRead, so the
                // grant alone decides write access.
                if (!ProjectIntelligenceMaintenanceRequestValidation
                    .IsSourceBoundToSession(request, sessionId))
                {
                    return Results.Json(
                        new { error = "source_session_mismatch" },
                        JsonOptions, null, 400);
                }
                // Safe to dereference here only because AuthorizeTriageSessionAsync returns a
                // scope whenever Error is null.
                var scope = access.Scope!;
                var receipt = await maintenance.ApplyTriageAsync(
                        scope.IssuingClient,
                        scope.ProjectId,
                        sessionId,
                        request,
                        cancellationToken)
                    .ConfigureAwait(false);
                // Invalidation runs only for a first-time successful apply; a replayed receipt or
                // any other status publishes nothing, and a publish failure is logged without
                // changing the response.
                if (receipt.Status == "applied" && !receipt.Replayed)
                {
                    await InvalidateAsync(
                            http,
                            scope.AccountId,
                            scope.ProjectId,
                            receipt.Target?.WorkItemId,
                            receipt.Revision,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                // Maps the receipt to an HTTP status: "applied" gives 200, "in_progress" 202,
                // "conflict" 409. Any other status gives 404 when its code is "source_not_found"
                // and 400 otherwise, so a status of "rejected" with that code would yield 404.
                var status = receipt.Status switch
                {
                    "applied" => StatusCodes.Status200OK,
                    "in_progress" => StatusCodes.Status202Accepted,
                    "conflict" => StatusCodes.Status409Conflict,
                    _ when receipt.Code == "source_not_found" =>
                        StatusCodes.Status404NotFound,
                    _ => StatusCodes.Status400BadRequest
                };
                return BoundedJson(receipt, status);
            });

        // Reads one stored receipt by operation id, limited to receipts whose source session
        // matches the route session.
        app.MapGet(
            "/v1/sessions/{sessionId}/project-intelligence/maintenance/operations/{operationId}",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceSessionExecutionGrantService grants,
                ProjectIntelligenceMaintenanceService maintenance,
                string sessionId,
                string operationId,
                CancellationToken cancellationToken) =>
            {
                var access = await AuthorizeTriageSessionAsync(
                        http, auth, grants, sessionId, cancellationToken)
                    .ConfigureAwait(false);
                if (access.Error is not null)
                {
                    return access.Error;
                }
                // The operation id format is checked before the read demand, so a malformed id
                // answers 400 even for a client that lacks projects.read.
                if (!ProjectIntelligenceMaintenanceRequestValidation.IsOperationId(operationId))
                {
                    return Results.Json(
                        new { error = "invalid_operation_id" }, JsonOptions, null, 400);
                }
                // A null result means the demand passed; a non-null result is the 403 to return as
                // is.
                var readDemand = RequireProjectRead(access.Scope!);
                if (readDemand is not null)
                {
                    return readDemand;
                }
                var receipt = await maintenance.GetReceiptAsync(
                        access.Scope!.IssuingClient,
                        access.Scope!.ProjectId,
                        operationId,
                        cancellationToken)
                    .ConfigureAwait(false);
                // A receipt that exists but belongs to another session gets exactly the same 404
                // body as one that does not exist, so callers cannot tell the two cases apart.
                if (receipt is null
                    || !string.Equals(
                        receipt.Source?.SessionId, sessionId, StringComparison.Ordinal))
                {
                    return Results.Json(new
                        {
                            operationId,
                            status = "not_found",
                            code = "operation_receipt_not_found"
                        },
                        JsonOptions,
                        null,
                        404);
                }
                return BoundedJson(receipt, StatusCodes.Status200OK);
            });

        // Lists receipts for this session, page by page.
        app.MapGet(
            "/v1/sessions/{sessionId}/project-intelligence/maintenance/operations",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceSessionExecutionGrantService grants,
                ProjectIntelligenceMaintenanceService maintenance,
                string sessionId,
                CancellationToken cancellationToken) =>
            {
                var access = await AuthorizeTriageSessionAsync(
                        http, auth, grants, sessionId, cancellationToken)
                    .ConfigureAwait(false);
                if (access.Error is not null)
                {
                    return access.Error;
                }
                var readDemand = RequireProjectRead(access.Scope!);
                if (readDemand is not null)
                {
                    return readDemand;
                }
                // A missing or non-numeric limit falls back to 50; numeric values are passed on
                // unchecked, and range checking is left to ListReceiptsAsync.
                var limit = int.TryParse(
                        http.Request.Query["limit"], out var parsedLimit)
                    ? parsedLimit
                    : 50;
                var cursor = http.Request.Query["cursor"].ToString();
                // A blank cursor is sent as null, which asks the service for the first page.
                var page = await maintenance.ListReceiptsAsync(
                        access.Scope!.IssuingClient,
                        access.Scope!.ProjectId,
                        sessionId,
                        limit,
                        string.IsNullOrWhiteSpace(cursor) ? null : cursor,
                        cancellationToken)
                    .ConfigureAwait(false);
                // The service signals a rejected limit or cursor by returning null, which becomes
                // a 400 invalid_history_query.
                return page is null
                    ? Results.Json(
                        new
                        {
                            error = "invalid_history_query"
                        },
                        JsonOptions,
                        null,
                        400)
                    : BoundedJson(page, StatusCodes.Status200OK);
            });

        // Reads a submission by its local id within this session.
        app.MapGet(
            "/v1/sessions/{sessionId}/project-intelligence/maintenance/submissions/{localId}",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceSessionExecutionGrantService grants,
                ProjectIntelligenceMaintenanceService maintenance,
                string sessionId,
                string localId,
                CancellationToken cancellationToken) =>
            {
                var access = await AuthorizeTriageSessionAsync(
                        http, auth, grants, sessionId, cancellationToken)
                    .ConfigureAwait(false);
                if (access.Error is not null)
                {
                    return access.Error;
                }
                var readDemand = RequireProjectRead(access.Scope!);
                if (readDemand is not null)
                {
                    return readDemand;
                }
                // Only emptiness and a 200-character maximum are checked for the local id; the
                // session id was already checked for blankness by the grant step.
                if (string.IsNullOrWhiteSpace(localId) || localId.Length > 200)
                {
                    return Results.Json(
                        new { error = "invalid_local_id" }, JsonOptions, null, 400);
                }
                // The result is sent with status 200 whatever it contains, so any not-found state
                // has to be expressed inside the returned object.
                var submission = await maintenance.GetSubmissionAsync(
                        access.Scope!.IssuingClient,
                        access.Scope!.ProjectId,
                        sessionId,
                        localId,
                        cancellationToken)
                    .ConfigureAwait(false);
                return BoundedJson(submission, StatusCodes.Status200OK);
            });

        // Resolves a work-item reference within the grant's project.
        app.MapGet(
            "/v1/sessions/{sessionId}/project-intelligence/maintenance/work-items/{reference}",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceSessionExecutionGrantService grants,
                ProjectIntelligenceMaintenanceService maintenance,
                string sessionId,
                string reference,
                CancellationToken cancellationToken) =>
            {
                var access = await AuthorizeTriageSessionAsync(
                        http, auth, grants, sessionId, cancellationToken)
                    .ConfigureAwait(false);
                if (access.Error is not null)
                {
                    return access.Error;
                }
                var readDemand = RequireProjectRead(access.Scope!);
                if (readDemand is not null)
                {
                    return readDemand;
                }
                // LANVEDOR- references must also pass the display-code rule. Other references only need
                // the general work-item reference shape.
                if (!ProjectIntelligenceMaintenanceRequestValidation
                        .IsWorkItemReference(reference)
                    || (reference.StartsWith(
                            "LANVEDOR-",
                            StringComparison.Ordinal)
                        && !ProjectIntelligenceMaintenanceRequestValidation
                            .IsDisplayCode(reference)))
                {
                    return Results.Json(
                        new { error = "invalid_work_item_reference" },
                        JsonOptions,
                        null,
                        400);
                }
                // The reference is passed through unchanged once both shape checks pass.
                var resolution = await maintenance.ResolveWorkItemAsync(
                        access.Scope!.IssuingClient,
                        access.Scope!.ProjectId,
                        reference,
                        cancellationToken)
                    .ConfigureAwait(false);
                // "found" gives 200, "not_found" 404 and "ambiguous" 409. Any unrecognized status
                // gives 500 rather than 400, because input was already validated above.
                var status = resolution.Status switch
                {
                    "found" => StatusCodes.Status200OK,
                    "not_found" => StatusCodes.Status404NotFound,
                    "ambiguous" => StatusCodes.Status409Conflict,
                    _ => StatusCodes.Status500InternalServerError
                };
                return BoundedJson(resolution, status);
            });

        // Lists stored records for the grant's project, optionally filtered to one kind, with
        // keyset paging through afterRecordId.
        app.MapGet(
            "/v1/sessions/{sessionId}/project-intelligence/records",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceSessionExecutionGrantService grants,
                ProjectIntelligenceStore store,
                string sessionId,
                CancellationToken cancellationToken) =>
            {
                var access = await AuthorizeTriageSessionAsync(
                        http, auth, grants, sessionId, cancellationToken)
                    .ConfigureAwait(false);
                if (access.Error is not null) return access.Error;
                var readDemand = RequireProjectRead(access.Scope!);
                if (readDemand is not null) return readDemand;
                var kind = http.Request.Query["kind"].ToString();
                // A blank kind means every kind; a non-blank kind must be one of the names
                // IsReadableRecordKind accepts, matched exactly and case-sensitively.
                if (!string.IsNullOrWhiteSpace(kind) && !IsReadableRecordKind(kind))
                {
                    return Results.Json(
                        new { error = "invalid_record_kind" }, JsonOptions, null, 400);
                }
                // A missing or non-numeric limit defaults to 64, and the result must fall between
                // 1 and 128, so limit=0 or limit=500 is rejected.
                var limit = int.TryParse(
                        http.Request.Query["limit"], out var parsedLimit)
                    ? parsedLimit
                    : 64;
                if (limit is < 1 or > 128)
                {
                    return Results.Json(
                        new { error = "invalid_limit" }, JsonOptions, null, 400);
                }
                var afterRecordId = http.Request.Query["afterRecordId"].ToString();
                // Since && binds tighter than ||, the cursor is rejected when it is longer than
                // 200 characters, when it contains a control character, or when it is non-empty
                // while no kind is given; paging therefore works only inside a single kind.
                if (afterRecordId.Length > 200 || afterRecordId.Any(char.IsControl)
                    || afterRecordId.Length > 0
                    && string.IsNullOrWhiteSpace(kind))
                {
                    return Results.Json(
                        new { error = "invalid_record_cursor" },
                        JsonOptions, null, 400);
                }
                // The cursor is the last argument, after the cancellation token, and an empty
                // value is sent as null to start from the beginning.
                var records = await store.ListAsync(
                        access.Scope!.IssuingClient,
                        access.Scope!.ProjectId,
                        string.IsNullOrWhiteSpace(kind) ? null : kind,
                        limit,
                        cancellationToken,
                        string.IsNullOrEmpty(afterRecordId) ? null : afterRecordId)
                    .ConfigureAwait(false);
                // A null list means the store found no project, which is reported as a 404 with no
                // body, unlike an empty list.
                if (records is null) return Results.NotFound();
                // A next cursor is offered only when a kind was given and the page is full. With
                // limit 64 and kind "claim", 64 returned records make nextRecordId the last
                // record's id, while 63 make it null.
                return BoundedJson(new
                {
                    records,
                    nextRecordId = records.Count == limit
                        && !string.IsNullOrWhiteSpace(kind)
                        ? records[^1].RecordId : null
                });
            });

        // Reads one record by kind and id in the grant's project.
        app.MapGet(
            "/v1/sessions/{sessionId}/project-intelligence/records/{recordKind}/{recordId}",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceSessionExecutionGrantService grants,
                ProjectIntelligenceStore store,
                string sessionId,
                string recordKind,
                string recordId,
                CancellationToken cancellationToken) =>
            {
                var access = await AuthorizeTriageSessionAsync(
                        http, auth, grants, sessionId, cancellationToken)
                    .ConfigureAwait(false);
                if (access.Error is not null) return access.Error;
                var readDemand = RequireProjectRead(access.Scope!);
                if (readDemand is not null) return readDemand;
                // The record id has to pass the same shape rule as a work-item reference, whatever
                // the kind.
                if (!IsReadableRecordKind(recordKind)
                    || !ProjectIntelligenceMaintenanceRequestValidation
                        .IsWorkItemReference(recordId))
                {
                    return Results.Json(
                        new { error = "invalid_record_reference" }, JsonOptions, null, 400);
                }
                var record = await store.GetAsync(
                        access.Scope!.IssuingClient,
                        access.Scope!.ProjectId,
                        recordKind,
                        recordId,
                        cancellationToken)
                    .ConfigureAwait(false);
                return record is null ? Results.NotFound() : BoundedJson(record);
            });

        // Returns the project-state snapshot for the grant's project.
        app.MapGet(
            "/v1/sessions/{sessionId}/project-intelligence/project-state",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceSessionExecutionGrantService grants,
                ProjectIntelligenceProjectStateService projectState,
                string sessionId,
                CancellationToken cancellationToken) =>
            {
                var access = await AuthorizeTriageSessionAsync(
                        http, auth, grants, sessionId, cancellationToken)
                    .ConfigureAwait(false);
                if (access.Error is not null) return access.Error;
                var readDemand = RequireProjectRead(access.Scope!);
                if (readDemand is not null) return readDemand;
                var snapshot = await projectState.GetAsync(
                        access.Scope!.IssuingClient,
                        access.Scope!.ProjectId,
                        cancellationToken)
                    .ConfigureAwait(false);
                // A null snapshot becomes a 404 with no body; any other value goes through the
                // response cap.
                return snapshot is null
                    ? Results.NotFound()
                    : BoundedJson(snapshot);
            });

        // Returns a page of project activity, going backwards from an optional "before" cursor.
        app.MapGet(
            "/v1/sessions/{sessionId}/project-intelligence/activity",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceSessionExecutionGrantService grants,
                ProjectIntelligenceStore store,
                string sessionId,
                CancellationToken cancellationToken) =>
            {
                var access = await AuthorizeTriageSessionAsync(
                        http, auth, grants, sessionId, cancellationToken)
                    .ConfigureAwait(false);
                if (access.Error is not null) return access.Error;
                var readDemand = RequireProjectRead(access.Scope!);
                if (readDemand is not null) return readDemand;
                // Used when the limit is missing or non-numeric; the range check and the cursor
                // format check are left to GetActivityAsync, which reports them as result codes.
                const int defaultLimit = 24;
                var limit = int.TryParse(
                        http.Request.Query["limit"], out var parsedLimit)
                    ? parsedLimit
                    : defaultLimit;
                var before = http.Request.Query["before"].ToString();
                var result = await store.GetActivityAsync(
                        access.Scope!.IssuingClient,
                        access.Scope!.ProjectId,
                        limit,
                        string.IsNullOrWhiteSpace(before) ? null : before,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (!result.Ok)
                {
                    // The codes "invalid_limit" and "invalid_cursor" give 400, "project_not_found"
                    // gives 404, and every other failure code gives 503. The code is always echoed
                    // beside the fixed error "activity_unavailable".
                    var status = result.Code is "invalid_limit" or "invalid_cursor"
                        ? StatusCodes.Status400BadRequest
                        : result.Code == "project_not_found"
                            ? StatusCodes.Status404NotFound
                            : StatusCodes.Status503ServiceUnavailable;
                    return Results.Json(
                        new { error = "activity_unavailable", code = result.Code },
                        JsonOptions,
                        null,
                        status);
                }
                return BoundedJson(result.Page, StatusCodes.Status200OK);
            });

        // Project-scoped write: needs projects.manage on the route project and applies the
        // operation through ApplyAsync as the authorized account, with no session binding check.
        app.MapPost(
            "/v1/projects/{projectId}/intelligence/maintenance/operations",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceMaintenanceService maintenance,
                string projectId,
                CancellationToken cancellationToken) =>
            {
                // Authorization runs before the body limit here, the reverse of the session POST;
                // both still happen before the body is read.
                var authResult = Authorize(
                    http, auth, projectId, "projects.manage");
                if (authResult.Error is not null) return authResult.Error;
                var limited = LimitRequestBody(http);
                if (limited is not null)
                {
                    return limited;
                }
                ProjectIntelligenceMaintenanceOperationRequest? request;
                try
                {
                    request = await JsonSerializer.DeserializeAsync<
                            ProjectIntelligenceMaintenanceOperationRequest>(
                            http.Request.Body,
                            JsonOptions,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (JsonException)
                {
                    return Results.Json(
                        new { error = "invalid_json" },
                        JsonOptions,
                        null,
                        StatusCodes.Status400BadRequest);
                }
                if (request is null)
                {
                    return Results.Json(
                        new { error = "invalid_json" },
                        JsonOptions,
                        null,
                        StatusCodes.Status400BadRequest);
                }

                // Actor is non-null whenever Error is null, as Authorize returns exactly one of
                // the two.
                var receipt = await maintenance.ApplyAsync(
                        authResult.Actor!,
                        projectId,
                        request,
                        cancellationToken)
                    .ConfigureAwait(false);
                // Invalidation uses the authorized actor's account id, whereas the session route
                // uses the grant scope's account id.
                if (receipt.Status == "applied" && !receipt.Replayed)
                {
                    await InvalidateAsync(
                            http,
                            authResult.Actor!.AccountId,
                            projectId,
                            receipt.Target?.WorkItemId,
                            receipt.Revision,
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                // Same receipt-to-status mapping as the session POST handler.
                var status = receipt.Status switch
                {
                    "applied" => StatusCodes.Status200OK,
                    "in_progress" => StatusCodes.Status202Accepted,
                    "conflict" => StatusCodes.Status409Conflict,
                    _ when receipt.Code == "source_not_found" =>
                        StatusCodes.Status404NotFound,
                    _ => StatusCodes.Status400BadRequest
                };
                // Project routes other than the submission read send their result through
                // Results.Json, so the 131,072-byte response cap does not apply to them.
                return Results.Json(receipt, JsonOptions, null, status);
            });

        // Reads a receipt by operation id under projects.read; unlike the session route, it does
        // not filter by source session.
        app.MapGet(
            "/v1/projects/{projectId}/intelligence/maintenance/operations/{operationId}",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceMaintenanceService maintenance,
                string projectId,
                string operationId,
                CancellationToken cancellationToken) =>
            {
                var authResult = Authorize(
                    http, auth, projectId, "projects.read");
                if (authResult.Error is not null) return authResult.Error;
                if (!ProjectIntelligenceMaintenanceRequestValidation.IsOperationId(operationId))
                {
                    return Results.Json(
                        new { error = "invalid_operation_id" }, JsonOptions, null, 400);
                }
                var receipt = await maintenance.GetReceiptAsync(
                        authResult.Actor!, projectId, operationId, cancellationToken)
                    .ConfigureAwait(false);
                // A missing receipt gets the same 404 body shape the session route uses.
                return receipt is null
                    ? Results.Json(
                        new
                        {
                            operationId,
                            status = "not_found",
                            code = "operation_receipt_not_found"
                        },
                        JsonOptions,
                        null,
                        StatusCodes.Status404NotFound)
                    : Results.Json(receipt, JsonOptions);
            });

        // Reads a submission named by session id and local id under projects.read on the route
        // project.
        app.MapGet(
            "/v1/projects/{projectId}/intelligence/maintenance/submissions/{sessionId}/{localId}",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceMaintenanceService maintenance,
                string projectId,
                string sessionId,
                string localId,
                CancellationToken cancellationToken) =>
            {
                var authResult = Authorize(
                    http, auth, projectId, "projects.read");
                if (authResult.Error is not null) return authResult.Error;
                // Both ids must be non-blank and at most 200 characters; nothing more about their
                // format is checked here.
                if (string.IsNullOrWhiteSpace(sessionId)
                    || sessionId.Length > 200
                    || string.IsNullOrWhiteSpace(localId)
                    || localId.Length > 200)
                {
                    return Results.Json(
                        new { error = "invalid_submission_reference" },
                        JsonOptions,
                        null,
                        StatusCodes.Status400BadRequest);
                }
                var submission = await maintenance.GetSubmissionAsync(
                        authResult.Actor!,
                        projectId,
                        sessionId,
                        localId,
                        cancellationToken)
                    .ConfigureAwait(false);
                return BoundedJson(submission, StatusCodes.Status200OK);
            });

        // Resolves a work-item reference under projects.read on the route project.
        app.MapGet(
            "/v1/projects/{projectId}/intelligence/maintenance/work-items/{reference}",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceMaintenanceService maintenance,
                string projectId,
                string reference,
                CancellationToken cancellationToken) =>
            {
                var authResult = Authorize(
                    http, auth, projectId, "projects.read");
                if (authResult.Error is not null) return authResult.Error;
                // Applies the same LANVEDOR- display-code rule as the session-scoped resolver
                // before any service call.
                if (!ProjectIntelligenceMaintenanceRequestValidation
                        .IsWorkItemReference(reference)
                    || (reference.StartsWith(
                            "LANVEDOR-",
                            StringComparison.Ordinal)
                        && !ProjectIntelligenceMaintenanceRequestValidation
                            .IsDisplayCode(reference)))
                {
                    return Results.Json(
                        new { error = "invalid_work_item_reference" },
                        JsonOptions,
                        null,
                        StatusCodes.Status400BadRequest);
                }
                // The resolution status is mapped to HTTP codes the same way as on the session
                // route.
                var resolution = await maintenance.ResolveWorkItemAsync(
                        authResult.Actor!, projectId, reference, cancellationToken)
                    .ConfigureAwait(false);
                var status = resolution.Status switch
                {
                    "found" => StatusCodes.Status200OK,
                    "not_found" => StatusCodes.Status404NotFound,
                    "ambiguous" => StatusCodes.Status409Conflict,
                    _ => StatusCodes.Status500InternalServerError
                };
                return Results.Json(resolution, JsonOptions, null, status);
            });

        // Lists receipts for one session of the route project; the session comes from the query
        // string instead of the path.
        app.MapGet(
            "/v1/projects/{projectId}/intelligence/maintenance/operations",
            async (
                HttpContext http,
                DeviceAuthService auth,
                ProjectIntelligenceMaintenanceService maintenance,
                string projectId,
                CancellationToken cancellationToken) =>
            {
                var authResult = Authorize(
                    http, auth, projectId, "projects.read");
                if (authResult.Error is not null) return authResult.Error;
                // A missing or blank sessionId query value is rejected before the limit and cursor
                // are read.
                var sessionId = http.Request.Query["sessionId"].ToString();
                if (string.IsNullOrWhiteSpace(sessionId))
                {
                    return Results.Json(
                        new { error = "session_id_required" },
                        JsonOptions,
                        null,
                        StatusCodes.Status400BadRequest);
                }
                // Same default of 50 and the same pass-through of numeric values as the session
                // listing.
                var limit = int.TryParse(
                        http.Request.Query["limit"], out var parsedLimit)
                    ? parsedLimit
                    : 50;
                var cursor = http.Request.Query["cursor"].ToString();
                var page = await maintenance.ListReceiptsAsync(
                        authResult.Actor!,
                        projectId,
                        sessionId,
                        limit,
                        string.IsNullOrWhiteSpace(cursor) ? null : cursor,
                        cancellationToken)
                    .ConfigureAwait(false);
                return page is null
                    ? Results.Json(
                        new
                        {
                            error = "invalid_history_query"
                        },
                        JsonOptions,
                        null,
                        StatusCodes.Status400BadRequest)
                    : Results.Json(page, JsonOptions);
            });
    }

    /// <summary>
    /// Outcome of session-grant authorization, where exactly one of Scope or Error is set; callers
    /// return Error when it is present and otherwise dereference Scope with the null-forgiving
    /// operator.
    /// </summary>
    private sealed record TriageSessionAccess(
        ProjectIntelligenceSessionExecutionGrantScope? Scope,
        IResult? Error);

    /// <summary>
    /// Validates the bearer token and asks ApplicationAuthorizationService whether the caller may
    /// perform the action on the project resource under the token's own account. It returns either
    /// an actor or an HTTP error, never both.
    /// </summary>
    private static (AuthorizedAccountContext? Actor, IResult? Error) Authorize(
        HttpContext http,
        DeviceAuthService auth,
        string projectId,
        string action)
    {
        // This 400 uses the default serializer settings rather than JsonOptions, unlike the other
        // errors in this method.
        if (string.IsNullOrWhiteSpace(projectId))
        {
            return (null, Results.Json(new { error = "missing_project" }, statusCode: 400));
        }
        try
        {
            // Bearer failures surface as DeviceAuthException and become 401; authorization denials
            // surface as AccountAuthorizationException and become 403. Other exceptions are not
            // caught here.
            var claims = auth.ValidateBearer(http.Request.Headers.Authorization.ToString());
            var accountAuthorization = http.RequestServices.GetRequiredService<
                ApplicationAuthorizationService>();
            return (accountAuthorization.Authorize(
                    claims,
                    action,
                    AuthorizationResource.ForProject(claims.AccountId, projectId)),
                null);
        }
        catch (DeviceAuthException exception)
        {
            return (null,
                Results.Json(
                    new { error = exception.Code, message = exception.Message },
                    JsonOptions,
                    null,
                    StatusCodes.Status401Unauthorized));
        }
        catch (AccountAuthorizationException exception)
        {
            return (null,
                Results.Json(
                    new { error = exception.Code, message = exception.Message },
                    JsonOptions,
                    null,
                    StatusCodes.Status403Forbidden));
        }
    }

    /// <summary>
    /// Authorizes a session route in three steps: the session id must be non-blank, the bearer
    /// token must validate, and the execution grant header must be accepted by the grant service
    /// for these claims and this session.
    /// </summary>
    private static async Task<TriageSessionAccess> AuthorizeTriageSessionAsync(
        HttpContext http,
        DeviceAuthService auth,
        ProjectIntelligenceSessionExecutionGrantService grants,
        string sessionId,
        CancellationToken cancellationToken)
    {
        // Checked before any token work, so a blank session id yields 400 even without
        // credentials.
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return new TriageSessionAccess(
                null,
                Results.Json(
                    new { error = "trusted_session_required" },
                    JsonOptions,
                    null,
                    StatusCodes.Status400BadRequest));
        }
        DeviceAuthClaims claims;
        try
        {
            claims = auth.ValidateBearer(http.Request.Headers.Authorization.ToString());
        }
        catch (DeviceAuthException exception)
        {
            return new TriageSessionAccess(
                null,
                Results.Json(
                    new { error = exception.Code, message = exception.Message },
                    JsonOptions,
                    null,
                    StatusCodes.Status401Unauthorized));
        }
        try
        {
            // The grant token is read only after the bearer claims are validated, because
            // ValidateTriageAsync needs those claims.
            var grantToken = http.Request.Headers[ExecutionGrantHeader].ToString();
            var scope = await grants.ValidateTriageAsync(
                    claims, grantToken, sessionId, cancellationToken)
                .ConfigureAwait(false);
            return new TriageSessionAccess(scope, null);
        }
        catch (ProjectIntelligenceSessionExecutionGrantException exception)
        {
            // "grant_not_found" and "project_not_found" give 404, and the listed revocation,
            // expiry and principal codes give 403. Any unlisted code also falls back to 404 rather
            // than 403.
            var status = exception.Code switch
            {
                "grant_not_found" or "project_not_found" => StatusCodes.Status404NotFound,
                "grant_revoked" or "grant_expired" or "issuer_revoked"
                    or "issuer_projects_manage_revoked"
                    or "trusted_machine_principal_required"
                    or "project_triage_session_required"
                    or "triage_grant_must_be_unbound" => StatusCodes.Status403Forbidden,
                _ => StatusCodes.Status404NotFound
            };
            return new TriageSessionAccess(
                null,
                Results.Json(
                    new { error = exception.Code, message = exception.Message },
                    JsonOptions,
                    null,
                    status));
        }
    }

    /// <summary>
    /// Checks that the grant's issuing client holds projects.read and may access the grant's own
    /// project resource. It returns null on success and a 403 carrying the denial's code and
    /// message otherwise.
    /// </summary>
    private static IResult? RequireProjectRead(
        ProjectIntelligenceSessionExecutionGrantScope scope)
    {
        try
        {
            scope.IssuingClient.Demand("projects.read");
            scope.IssuingClient.DemandResource(
                AuthorizationResource.ForProject(scope.AccountId, scope.ProjectId));
            return null;
        }
        catch (AccountAuthorizationException exception)
        {
            return Results.Json(
                new { error = exception.Code, message = exception.Message },
                JsonOptions,
                null,
                StatusCodes.Status403Forbidden);
        }
    }

    /// <summary>
    /// Accepts exactly twelve record kind names, compared with ordinal case-sensitive matching, so
    /// "Claim" or "work-item" is rejected.
    /// </summary>
    private static bool IsReadableRecordKind(string kind)
        => kind is "source" or "evidence" or "decision" or "claim" or "rule" or "area"
            or "work_item" or "work_step" or "feature" or "release"
            or "project_metadata" or "release_relation";

    /// <summary>
    /// Serializes once to UTF-8 and measures the bytes, not the characters, against
    /// MaxSessionReadResponseBytes. A payload of 131,073 bytes returns 413 response_too_large in
    /// place of the requested status code, while one of exactly 131,072 bytes goes out unchanged.
    /// </summary>
    private static IResult BoundedJson(object value, int statusCode = StatusCodes.Status200OK)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);
        if (bytes.Length > MaxSessionReadResponseBytes)
        {
            return Results.Json(
                new { error = "response_too_large" }, JsonOptions, null, 413);
        }
        // The measured bytes are decoded back to a string because Results.Content takes text; the
        // content type is set to application/json explicitly.
        return Results.Content(
            Encoding.UTF8.GetString(bytes),
            "application/json",
            Encoding.UTF8,
            statusCode);
    }

    /// <summary>
    /// Returns a 413 result when the declared length is too large, and otherwise returns null after
    /// lowering the server's own body-size limit for this request.
    /// </summary>
    private static IResult? LimitRequestBody(HttpContext http)
    {
        // A request without Content-Length (for example a chunked body) has a null length, so the
        // lifted comparison is false and only the server-side limit below can stop it.
        if (http.Request.ContentLength > MaxRequestBodyBytes)
        {
            return Results.Json(new { error = "request_too_large" }, statusCode: 413);
        }

        // The feature may be absent or already read-only; in either case the limit is left as it
        // was and only the Content-Length check above applies.
        var limit = http.Features.Get<IHttpMaxRequestBodySizeFeature>();
        if (limit is not null && !limit.IsReadOnly)
        {
            limit.MaxRequestBodySize = MaxRequestBodyBytes;
        }
        return null;
    }

    /// <summary>
    /// Publishes account-level invalidations after a committed change so listeners can refresh. Its
    /// errors are logged and swallowed, so the caller's response is never changed by a publish
    /// failure.
    /// </summary>
    private static async Task InvalidateAsync(
        HttpContext http,
        string accountId,
        string projectId,
        string? workItemId,
        long revision,
        CancellationToken cancellationToken)
    {
        try
        {
            var events = http.RequestServices.GetRequiredService<ControlEventPublisher>();
            // Both publishes share one payload holding the project id, the target work-item id
            // (which may be null) and the new revision.
            var payload = new
            {
                projectId,
                workItemId,
                revision
            };
            // The two channels are published in order; if the first throws, the second is not
            // attempted and the exception is logged below.
            await events.InvalidateAccountAsync(
                    accountId,
                    "project-intelligence",
                    payload,
                    cancellationToken)
                .ConfigureAwait(false);
            await events.InvalidateAccountAsync(
                    accountId,
                    "project-progress",
                    payload,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException exception)
        {
            // A cancelled publish is logged at debug level only, since the change has already been
            // committed; when no logger factory is registered, the exception is silently dropped.
            var loggerFactory = http.RequestServices.GetService<ILoggerFactory>();
            if (loggerFactory is not null)
            {
                loggerFactory.CreateLogger("ProjectIntelligenceMaintenance").LogDebug(
                    exception,
                    "Project maintenance invalidation was canceled after commit for {ProjectId}",
                    projectId);
            }
        }
        catch (Exception exception)
        {
            // Any other publish failure is logged as a warning with the project id, and the
            // request still completes with the receipt.
            var loggerFactory = http.RequestServices.GetService<ILoggerFactory>();
            if (loggerFactory is not null)
            {
                loggerFactory.CreateLogger("ProjectIntelligenceMaintenance").LogWarning(
                    exception,
                    "Project maintenance invalidation failed after commit for {ProjectId}",
                    projectId);
            }
        }
    }
}
