/*
 * Serves GET /v1/events, which returns a page of domain events for the caller's own account. The
 * caller must send a bearer token, and that token's claims must be granted account.read on their
 * account. An invalid token gets 401, a refused permission gets 403, and an expired cursor gets
 * 410. The records below describe event subjects, the envelopes that a replay returns, and the
 * data used to write a new event.
 */
using System.Text.Json;
using Dramenex.Auth;
using Microsoft.Extensions.DependencyInjection;

namespace Dramenex.Code.Server;

internal static class DomainEventEndpoints
{
    /// <summary>
    /// Web defaults give camelCase property names in the serialized page.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static void MapRoutes(Microsoft.AspNetCore.Builder.WebApplication app)
    {
        app.MapGet("/v1/events", async (
            Microsoft.AspNetCore.Http.HttpContext http,
            DeviceAuthService auth,
            DomainEventStore events,
            CancellationToken cancellationToken) =>
        {
            var authorization = http.Request.Headers.Authorization.ToString();
            // An empty header is rejected before token validation is tried.
            if (string.IsNullOrWhiteSpace(authorization))
                return Microsoft.AspNetCore.Http.Results.Json(new { error = "missing_authorization" }, statusCode: 401);
            DeviceAuthClaims claims;
            try
            {
                claims = auth.ValidateBearer(authorization);
                // The authorization service is resolved from request services per request, not
                // taken as a handler parameter.
                var authorizationService = http.RequestServices.GetRequiredService<ApplicationAuthorizationService>();
                authorizationService.Authorize(
                    claims,
                    "account.read",
                    AuthorizationResource.ForAccount(claims.AccountId));
            }
            catch (DeviceAuthException ex)
            {
                return Microsoft.AspNetCore.Http.Results.Json(new { error = ex.Code, message = ex.Message }, statusCode: 401);
            }
            catch (AccountAuthorizationException ex)
            {
                return Microsoft.AspNetCore.Http.Results.Json(
                    new { error = ex.Code, message = ex.Message }, statusCode: 403);
            }
            // A missing or unparseable cursor becomes 0, and a negative one is clamped to 0, so
            // cursor=-5 replays from 0.
            var cursor = long.TryParse((string?)http.Request.Query["cursor"], out var v) ? Math.Max(0L, v) : 0L;
            // The limit is not bounded here: a missing or invalid value becomes 100, and any other
            // integer is passed on unchanged.
            var limit = int.TryParse((string?)http.Request.Query["limit"], out var l) ? l : 100;
            try
            {
                // The account comes only from the token's claims, so a caller cannot name another
                // account.
                var page = await events.ReplayAsync(claims.AccountId, cursor, limit, cancellationToken);
                return Microsoft.AspNetCore.Http.Results.Json(page, JsonOptions);
            }
            catch (CursorExpiredException ex)
            {
                // 410 tells the client its cursor can no longer be replayed.
                return Microsoft.AspNetCore.Http.Results.Json(new { error = ex.Code, message = ex.Message }, statusCode: 410);
            }
        });
    }
}

internal sealed record DomainEventSubject(string Kind, string Id);

/// <summary>
/// Cursor is the event's replay position within its account.
/// </summary>
internal sealed record DomainEventEnvelope(
    string EventId, string Type, int SchemaVersion, long OccurredAt,
    long Cursor, string AccountId, DomainEventSubject Subject,
    string Producer, JsonElement Data, string? CorrelationId = null,
    string? CausationId = null, string? ProvenanceJson = null);

/// <summary>
/// Optional fields have defaults, so a producer can write an event with only the account, type,
/// subject, producer and data.
/// </summary>
internal sealed record DomainEventWrite(
    string AccountId, string Type, DomainEventSubject Subject,
    string Producer, object Data, int SchemaVersion = 1,
    string? CorrelationId = null, string? CausationId = null,
    long? OccurredAt = null, string? ProvenanceJson = null,
    string? IdempotencyKey = null);
