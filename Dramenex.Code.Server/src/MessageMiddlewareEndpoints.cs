/*
 * Two HTTP endpoints let an authenticated caller list the message-middleware hooks that are active
 * for one of its sessions, and invoke one of those hooks with a JSON payload. After any size
 * check, each request authorizes the caller through AuthorizeBridge and confirms with
 * OwnsSessionAsync that the session belongs to that account. It then builds a host execution
 * context, creates a pipeline from the injected factory and refreshes it before calling HasHook.
 * ParseOperation and OperationName translate between wire strings and enum values. Failures become
 * JSON error bodies with 401, 403, 404, 409, 413 or 400 status codes.
 */
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Abstractions.Middleware;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Dramenex.Code.Server;

/// <summary>
/// Exposes the host-owned message middleware chain to the daemon.
/// </summary>
internal static class MessageMiddlewareEndpoints
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading; these options
    /// serialize hook lists and results and deserialize hook inputs.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Operations the hooks endpoint may report; CommittedInput is not among them, so it is never
    /// listed to the caller.
    /// </summary>
    private static readonly MessageMiddlewareOperation[] SupportedOperations =
    [
        MessageMiddlewareOperation.BeforeProviderRequest,
        MessageMiddlewareOperation.ProviderCompleted,
        MessageMiddlewareOperation.TransformAssistantResponse,
    ];

    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/extensions/message-middleware/hooks", async (
            HttpContext http,
            string sessionId,
            IDbContextFactory<CellDbContext> factory,
            IMessageMiddlewarePipelineFactory pipelines,
            CancellationToken ct) =>
        {
            // Only the two authorization exceptions are caught here: device failures map to 401
            // and account or scope failures map to 403, and anything else propagates.
            AuthorizedAccountContext actor;
            try
            {
                actor = AuthorizeBridge(http);
            }
            catch (DeviceAuthException denied)
            {
                return Results.Json(new { error = denied.Code }, statusCode: StatusCodes.Status401Unauthorized);
            }
            catch (AccountAuthorizationException denied)
            {
                return Results.Json(new { error = denied.Code }, statusCode: StatusCodes.Status403Forbidden);
            }
            // An unknown session and a session owned by another account both produce the same 404,
            // so the response does not reveal which case applied.
            if (string.IsNullOrWhiteSpace(sessionId)
                || !await OwnsSessionAsync(factory, actor.AccountId, sessionId, ct).ConfigureAwait(false))
            {
                return Results.NotFound(new { error = "session_not_found" });
            }

            ExtensionExecutionContext context = HostContext(actor, sessionId);
            IMessageMiddlewarePipeline pipeline = pipelines.Create(context);
            // The hook list is computed only after the pipeline is refreshed; the invoke endpoint
            // keeps the same order.
            await pipeline.RefreshAsync(ct).ConfigureAwait(false);
            // Example: if only ProviderCompleted has a hook, the response is
            // {"hooks":["completed"]}.
            var hooks = SupportedOperations
                .Where(pipeline.HasHook)
                .Select(OperationName)
                .ToArray();
            return Results.Json(new { hooks }, Json);
        });

        app.MapPost("/api/extensions/message-middleware/invoke", async (
            HttpContext http,
            InvocationBody body,
            IDbContextFactory<CellDbContext> factory,
            IMessageMiddlewarePipelineFactory pipelines,
            CancellationToken ct) =>
        {
            // 131,072 bytes is 128 KiB. The declared Content-Length is rejected before
            // authorization runs; a request that declares no length passes this check and is
            // bounded by the endpoint's RequestSizeLimit metadata instead.
            if (http.Request.ContentLength is > 131_072)
            {
                return Results.Json(new { error = "payload_too_large" }, statusCode: StatusCodes.Status413PayloadTooLarge);
            }

            try
            {
                AuthorizedAccountContext actor = AuthorizeBridge(http);
                if (string.IsNullOrWhiteSpace(body.SessionId)
                    || !await OwnsSessionAsync(factory, actor.AccountId, body.SessionId, ct).ConfigureAwait(false))
                {
                    return Results.NotFound(new { error = "session_not_found" });
                }
                // The Input element is measured separately from the whole body by the UTF-8 byte
                // count of its raw JSON text, against the same 128 KiB limit.
                if (EncodingBytes(body.Input.GetRawText()) > 131_072)
                {
                    return Results.Json(new { error = "payload_too_large" }, statusCode: StatusCodes.Status413PayloadTooLarge);
                }
                // Unrecognized or differently cased operation strings parse to null and produce
                // 400 operation_unsupported.
                if (ParseOperation(body.Operation) is not { } operation
                    || operation == MessageMiddlewareOperation.CommittedInput)
                {
                    return Results.BadRequest(new { error = "operation_unsupported" });
                }

                ExtensionExecutionContext context = HostContext(actor, body.SessionId);
                IMessageMiddlewarePipeline pipeline = pipelines.Create(context);
                await pipeline.RefreshAsync(ct).ConfigureAwait(false);
                // A missing hook is handled per operation: the two transforming operations return
                // 409 and echo the caller's operation string, while ProviderCompleted returns 200
                // with empty observation and audit lists.
                if (!pipeline.HasHook(operation))
                {
                    return operation == MessageMiddlewareOperation.BeforeProviderRequest
                        || operation == MessageMiddlewareOperation.TransformAssistantResponse
                        ? Results.Json(
                            new { error = "middleware_hook_unavailable", operation = body.Operation },
                            Json,
                            statusCode: StatusCodes.Status409Conflict)
                        : Results.Json(new MessageMiddlewareObserverResult(
                            Array.Empty<MessageMiddlewareObservation>(),
                            Array.Empty<MessageMiddlewareAuditEntry>()), Json);
                }

                // Each arm deserializes Input into the shape its operation expects; a JSON null or
                // a mismatched shape throws JsonException, which is caught below and turned into a
                // 400.
                return operation switch
                {
                    MessageMiddlewareOperation.BeforeProviderRequest => TransformResultJson(await pipeline.BeforeProviderRequestAsync(
                        ParseConversation(body.Input), ct).ConfigureAwait(false)),
                    MessageMiddlewareOperation.TransformAssistantResponse => TransformResultJson(await pipeline.TransformAssistantResponseAsync(
                        ParseConversation(body.Input), ct).ConfigureAwait(false)),
                    MessageMiddlewareOperation.ProviderCompleted => Results.Json(await pipeline.ProviderCompletedAsync(
                        ParseCompletion(body.Input), ct).ConfigureAwait(false), Json),
                    _ => Results.BadRequest(new { error = "operation_unsupported" })
                };
            }
            catch (MessageMiddlewareBlockedException blocked)
            {
                // A middleware that blocks the call produces a 409 naming the package, the
                // contribution, the operation as its wire string and the failure code.
                return Results.Json(new
                {
                    error = "middleware_blocked",
                    packageId = blocked.PackageId,
                    contributionId = blocked.ContributionId,
                    operation = OperationName(blocked.Operation),
                    code = blocked.FailureCode,
                }, statusCode: StatusCodes.Status409Conflict);
            }
            catch (DeviceAuthException denied)
            {
                return Results.Json(new { error = denied.Code }, statusCode: StatusCodes.Status401Unauthorized);
            }
            catch (AccountAuthorizationException denied)
            {
                return Results.Json(new { error = denied.Code }, statusCode: StatusCodes.Status403Forbidden);
            }
            catch (JsonException)
            {
                // Reached from ParseConversation or ParseCompletion when Input cannot be read as
                // the required type.
                return Results.BadRequest(new { error = "middleware_payload_invalid" });
            }
            catch (InvalidOperationException denied)
            {
                // Any other InvalidOperationException from the pipeline becomes a 403, and Denied
                // decides whether its message is exposed.
                return Denied(denied);
            }
        }).WithMetadata(new RequestSizeLimitAttribute(131_072));
    }

    private static AuthorizedAccountContext AuthorizeBridge(HttpContext http)
    {
        // When an earlier stage has stored an authorized context under this key, authorization is
        // delegated with the sessions.execute permission. Otherwise the Authorization header is
        // validated as a bearer token and the resulting claims are checked below.
        if (http.Items["dramenex.auth-v3.authorized-context"] is AuthorizedAccountContext)
        {
            return ExtensionContributionEndpoints.Authorize(http, "sessions.execute");
        }
        DeviceAuthClaims claims = http.RequestServices.GetRequiredService<DeviceAuthService>()
            .ValidateBearer(http.Request.Headers.Authorization.ToString());
        return AuthorizeValidatedClaims(
            claims,
            http.RequestServices.GetRequiredService<ApplicationAuthorizationService>());
    }

    /// <summary>
    /// Callers must pass claims that have already been validated; failures are raised as
    /// DeviceAuthException or AccountAuthorizationException rather than returned.
    /// </summary>
    internal static AuthorizedAccountContext AuthorizeValidatedClaims(
        DeviceAuthClaims claims,
        ApplicationAuthorizationService authorization)
    {
        // Both the hooks and invoke endpoints report this as 401 missing_authorization.
        if (string.IsNullOrWhiteSpace(claims.AccountId))
        {
            throw new DeviceAuthException("missing_authorization", "Account authorization is required.");
        }

        // An application whose audience is exactly "daemon-control" must carry the "code:daemon"
        // scope, compared by ordinal match, and is then checked against machine.sessions.accept
        // instead of sessions.execute. In both cases the resource is the claimed account.
        RegisteredApplication application = RegisteredApplications.Resolve(claims.Product, claims.ApplicationId);
        bool daemonControl = string.Equals(application.Audience, "daemon-control", StringComparison.Ordinal);
        if (daemonControl && !claims.Scopes.Contains("code:daemon", StringComparer.Ordinal))
        {
            throw new AccountAuthorizationException("missing_scope", "Middleware callbacks require the daemon scope.");
        }
        return authorization.Authorize(
            claims,
            daemonControl ? "machine.sessions.accept" : "sessions.execute",
            AuthorizationResource.ForAccount(claims.AccountId));
    }

    /// <summary>
    /// Repackages the pipeline result as a two-field payload, transformed and audit, serialized
    /// with the web options.
    /// </summary>
    private static IResult TransformResultJson(MessageMiddlewareTransformResult result) =>
        Results.Json(new TransformPayload(result.Transformed, result.Audit), Json);

    private static async Task<bool> OwnsSessionAsync(
        IDbContextFactory<CellDbContext> factory,
        string accountId,
        string sessionId,
        CancellationToken ct)
    {
        // A blank id returns false without opening a database context.
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return false;
        }
        // A fresh context is created for each check and disposed after it. Ownership is a single
        // existence query that must match both the session id and the account id.
        await using CellDbContext database = await factory.CreateDbContextAsync(ct).ConfigureAwait(false);
        return await database.Sessions.AnyAsync(row => row.Id == sessionId && row.AccountId == accountId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Each call builds a new value of "middleware:" followed by 32 hex digits (the Guid "N" format
    /// has no hyphens), so two requests never share it; the remaining arguments are fixed.
    /// </summary>
    private static ExtensionExecutionContext HostContext(AuthorizedAccountContext actor, string sessionId) =>
        ExtensionExecutionContext.FromHost(
            actor.AccountId,
            actor.ApplicationId,
            actor.PrincipalKind,
            actor.PrincipalId,
            sessionId,
            $"middleware:{Guid.NewGuid():N}",
            "chat",
            null,
            "host");

    /// <summary>
    /// An input of JSON null deserializes to null and is converted into a JsonException, so it is
    /// reported the same way as malformed input.
    /// </summary>
    private static MessageMiddlewareConversation ParseConversation(JsonElement input) =>
        input.Deserialize<MessageMiddlewareConversation>(Json)
        ?? throw new JsonException("middleware_conversation_invalid");

    private static MessageMiddlewareProviderCompletion ParseCompletion(JsonElement input) =>
        input.Deserialize<MessageMiddlewareProviderCompletion>(Json)
        ?? throw new JsonException("middleware_completion_invalid");

    /// <summary>
    /// Matching is exact and case-sensitive; "Completed" returns null.
    /// </summary>
    private static MessageMiddlewareOperation? ParseOperation(string value) => value switch
    {
        "before-provider" => MessageMiddlewareOperation.BeforeProviderRequest,
        "transform-response" => MessageMiddlewareOperation.TransformAssistantResponse,
        "completed" => MessageMiddlewareOperation.ProviderCompleted,
        _ => null,
    };

    /// <summary>
    /// Maps the enum back to its wire string and also names CommittedInput, which ParseOperation
    /// never produces. Undefined enum values throw.
    /// </summary>
    private static string OperationName(MessageMiddlewareOperation operation) => operation switch
    {
        MessageMiddlewareOperation.CommittedInput => "committed",
        MessageMiddlewareOperation.BeforeProviderRequest => "before-provider",
        MessageMiddlewareOperation.ProviderCompleted => "completed",
        MessageMiddlewareOperation.TransformAssistantResponse => "transform-response",
        _ => throw new ArgumentOutOfRangeException(nameof(operation)),
    };

    /// <summary>
    /// Counts bytes, not characters; for example "é" counts as 2.
    /// </summary>
    private static int EncodingBytes(string value) => System.Text.Encoding.UTF8.GetByteCount(value);

    private static IResult Denied(InvalidOperationException error)
    {
        string code = error.Message;
        // The exception message is returned as the error code only if it has at most 80
        // characters, all ASCII letters, digits, '_', '-' or '.'. For example "quota_exceeded" is
        // returned unchanged, while "Not allowed here" contains spaces and becomes
        // message_middleware_denied.
        if (code.Length > 80 || code.Any(character => !char.IsAsciiLetterOrDigit(character)
            && character is not '_' and not '-' and not '.'))
        {
            code = "message_middleware_denied";
        }
        return Results.Json(new { error = code }, statusCode: StatusCodes.Status403Forbidden);
    }

    /// <summary>
    /// Input stays a JsonElement so its size can be checked and the operation resolved before it is
    /// parsed into a typed shape.
    /// </summary>
    private sealed record InvocationBody(string SessionId, string Operation, JsonElement Input);
    private sealed record TransformPayload(
        MessageMiddlewareConversation Transformed,
        IReadOnlyList<MessageMiddlewareAuditEntry> Audit);
}
