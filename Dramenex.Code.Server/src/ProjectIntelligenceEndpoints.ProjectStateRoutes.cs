/*
 * Exposes HTTP routes that read a project's state and write its metadata, releases and release
 * relations. Every route first calls Authorize and returns early if that yields an error result.
 * The write routes then cap the body size, deserialize the JSON body, call the matching service
 * method, publish an account invalidation event and map the write result to a status code. The
 * steps must run in that order: the size cap has to be set before the body is read, and
 * invalidation is sent only after the service has returned a result. One shared JsonOptions
 * instance is used for both request parsing and response serialization.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Contracts.Workflow;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal static partial class ProjectIntelligenceEndpoints
{
    /// <summary>
    /// The read route needs "projects.read", while all four write routes need "projects.manage";
    /// handlers take their services from dependency injection and their ids from the route
    /// template.
    /// </summary>
    public static void MapProjectStateRoutes(WebApplication app)
    {
        app.MapGet("/v1/projects/{projectId}/intelligence/project-state", async (
            HttpContext http,
            DeviceAuthService auth,
            ProjectIntelligenceProjectStateService service,
            string projectId,
            CancellationToken cancellationToken) =>
        {
            // Authorize returns either an actor or a ready-made error result, so actor! is
            // dereferenced only after the error is known to be null.
            var (actor, unauthorized) = Authorize(http, auth, projectId, "projects.read");
            if (unauthorized is not null)
                return unauthorized;
            // A null snapshot is returned as 404; otherwise the snapshot is serialized with the
            // shared web-style options.
            var snapshot = await service.GetAsync(actor!, projectId, cancellationToken).ConfigureAwait(false);
            return snapshot is null
                ? Results.NotFound()
                : Results.Json(snapshot, JsonOptions);
        });

        app.MapPut("/v1/projects/{projectId}/intelligence/project-state/metadata", async (
            HttpContext http,
            DeviceAuthService auth,
            ProjectIntelligenceProjectStateService service,
            string projectId,
            CancellationToken cancellationToken) =>
        {
            var (actor, unauthorized) = Authorize(http, auth, projectId, "projects.manage");
            if (unauthorized is not null)
                return unauthorized;
            // 98304 bytes is 96 KiB. The check must come before ReadBodyAsync so that the
            // server-side body limit is already set when deserialization starts streaming.
            if (!AcceptBodySize(http, 98304, out var tooLarge))
                return tooLarge!;
            var (write, invalid) = await ReadBodyAsync<ProjectIntelligenceProjectMetadataWrite>(http, cancellationToken).ConfigureAwait(false);
            if (invalid is not null)
                return invalid;
            var result = await service.WriteMetadataAsync(actor!, projectId, write!, cancellationToken).ConfigureAwait(false);
            // Metadata has no record id of its own, so the fixed id "project" is sent in the
            // invalidation payload.
            await PublishInvalidationAsync(http, actor!, projectId, "project_metadata", "project", result, cancellationToken).ConfigureAwait(false);
            return WriteResult(result);
        });

        app.MapPost("/v1/projects/{projectId}/intelligence/project-state/releases", async (
            HttpContext http,
            DeviceAuthService auth,
            ProjectIntelligenceProjectStateService service,
            string projectId,
            CancellationToken cancellationToken) =>
        {
            var (actor, unauthorized) = Authorize(http, auth, projectId, "projects.manage");
            if (unauthorized is not null)
                return unauthorized;
            if (!AcceptBodySize(http, 98304, out var tooLarge))
                return tooLarge!;
            var (write, invalid) = await ReadBodyAsync<ProjectIntelligenceReleaseWrite>(http, cancellationToken).ConfigureAwait(false);
            if (invalid is not null)
                return invalid;
            var result = await service.CreateReleaseAsync(actor!, projectId, write!, cancellationToken).ConfigureAwait(false);
            // When the result carries no Record, an empty string is passed as the id.
            await PublishInvalidationAsync(http, actor!, projectId, "release", result.Record?.RecordId ?? string.Empty, result, cancellationToken).ConfigureAwait(false);
            return WriteResult(result);
        });

        app.MapPut("/v1/projects/{projectId}/intelligence/project-state/releases/{releaseId}", async (
            HttpContext http,
            DeviceAuthService auth,
            ProjectIntelligenceProjectStateService service,
            string projectId,
            string releaseId,
            CancellationToken cancellationToken) =>
        {
            var (actor, unauthorized) = Authorize(http, auth, projectId, "projects.manage");
            if (unauthorized is not null)
                return unauthorized;
            if (!AcceptBodySize(http, 98304, out var tooLarge))
                return tooLarge!;
            var (update, invalid) = await ReadBodyAsync<ProjectIntelligenceReleaseUpdate>(http, cancellationToken).ConfigureAwait(false);
            if (invalid is not null)
                return invalid;
            var result = await service.UpdateReleaseAsync(actor!, projectId, releaseId, update!, cancellationToken).ConfigureAwait(false);
            // Unlike create, the update route uses the releaseId from the route rather than the id
            // in the result.
            await PublishInvalidationAsync(http, actor!, projectId, "release", releaseId, result, cancellationToken).ConfigureAwait(false);
            return WriteResult(result);
        });

        app.MapPost("/v1/projects/{projectId}/intelligence/project-state/release-relations", async (
            HttpContext http,
            DeviceAuthService auth,
            ProjectIntelligenceProjectStateService service,
            string projectId,
            CancellationToken cancellationToken) =>
        {
            var (actor, unauthorized) = Authorize(http, auth, projectId, "projects.manage");
            if (unauthorized is not null)
                return unauthorized;
            if (!AcceptBodySize(http, 98304, out var tooLarge))
                return tooLarge!;
            var (write, invalid) = await ReadBodyAsync<ProjectIntelligenceReleaseRelationWrite>(http, cancellationToken).ConfigureAwait(false);
            if (invalid is not null)
                return invalid;
            var result = await service.CreateReleaseRelationAsync(actor!, projectId, write!, cancellationToken).ConfigureAwait(false);
            await PublishInvalidationAsync(http, actor!, projectId, "release_relation", result.Record?.RecordId ?? string.Empty, result, cancellationToken).ConfigureAwait(false);
            return WriteResult(result);
        });
    }

    /// <summary>
    /// A failed result is still returned as the JSON body, so the client can read its Code. For
    /// example, "revision_conflict" gives 409, "release_not_found" gives 404, and any code not
    /// listed gives 400.
    /// </summary>
    private static IResult WriteResult(ProjectIntelligenceWriteResult result)
    {
        if (result.Ok)
            return Results.Json(result, JsonOptions);
        var status = result.Code switch
        {
            "project_not_found" or "release_not_found" or "work_item_not_found" => 404,
            "revision_conflict" or "idempotency_key_reused" => 409,
            _ => 400
        };
        return Results.Json(result, JsonOptions, statusCode: status);
    }

    /// <summary>
    /// Two layers apply. A declared Content-Length above the maximum is rejected at once; for
    /// example, 100000 &gt; 98304 yields 413 without reading anything. When no length is sent
    /// (ContentLength is null), the lifted comparison is false, so the request passes and only the
    /// feature limit set below applies while reading.
    /// </summary>
    private static bool AcceptBodySize(HttpContext http, long maximum, out IResult? tooLarge)
    {
        if (http.Request.ContentLength > maximum)
        {
            tooLarge = Results.Json(new { error = "request_too_large" }, statusCode: StatusCodes.Status413PayloadTooLarge);
            return false;
        }
        var feature = http.Features.Get<IHttpMaxRequestBodySizeFeature>();
        // The feature can be read-only, for example once reading has started, and in that case its
        // limit is left as it is.
        if (feature is not null && !feature.IsReadOnly)
            feature.MaxRequestBodySize = maximum;
        tooLarge = null;
        return true;
    }

    /// <summary>
    /// The JSON literal null deserializes to null and yields request_body_required, while malformed
    /// JSON or an empty body throws JsonException and yields invalid_json. Any other exception,
    /// including cancellation, propagates to the caller.
    /// </summary>
    private static async Task<(T? Body, IResult? Invalid)> ReadBodyAsync<T>(HttpContext http, CancellationToken ct) where T : class
    {
        try
        {
            var body = await JsonSerializer.DeserializeAsync<T>(http.Request.Body, JsonOptions, ct).ConfigureAwait(false);
            return body is null
                ? (null, Results.Json(new { error = "request_body_required" }, JsonOptions, statusCode: StatusCodes.Status400BadRequest))
                : (body, null);
        }
        catch (JsonException)
        {
            return (null, Results.Json(new { error = "invalid_json" }, JsonOptions, statusCode: StatusCodes.Status400BadRequest));
        }
    }

    /// <summary>
    /// Notifies the actor's account that a project-intelligence record changed, sending the project
    /// id, record kind, record id and new revision.
    /// </summary>
    private static async Task PublishInvalidationAsync(
        HttpContext http,
        AuthorizedAccountContext actor,
        string projectId,
        string recordKind,
        string recordId,
        ProjectIntelligenceWriteResult result,
        CancellationToken cancellationToken)
    {
        // Failed writes and results flagged Replayed publish nothing, so only a write that
        // actually took effect in this request is announced.
        if (!result.Ok || result.Replayed)
            return;
        // Errors are logged and swallowed, so a publishing failure never changes the response for
        // a write the service has already handled.
        try
        {
            var publisher = http.RequestServices.GetRequiredService<ControlEventPublisher>();
            await publisher.InvalidateAccountAsync(actor.AccountId, "project-intelligence", new
            {
                projectId,
                recordKind,
                recordId,
                result.Revision
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException exception)
        {
            // Cancellation here usually means the request was aborted after the write, so it is
            // logged only at debug level.
            var logger = http.RequestServices.GetService<ILoggerFactory>();
            logger?.CreateLogger("ProjectIntelligenceProjectStateEndpoints")
                .LogDebug(exception, "Project state invalidation was canceled after writing {ProjectId}/{RecordKind}/{RecordId}", projectId, recordKind, recordId);
        }
        catch (Exception exception)
        {
            var logger = http.RequestServices.GetService<ILoggerFactory>();
            logger?.CreateLogger("ProjectIntelligenceProjectStateEndpoints")
                .LogWarning(exception, "Project state invalidation failed for {ProjectId}/{RecordKind}/{RecordId}", projectId, recordKind, recordId);
        }
    }

    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive matching when reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// MaxDepth limits nesting to 24 levels, and Disallow makes deserialization throw on any JSON
    /// property that the target type does not declare.
    /// </summary>
    private static readonly JsonSerializerOptions SessionGrantJsonOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 24,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
}
