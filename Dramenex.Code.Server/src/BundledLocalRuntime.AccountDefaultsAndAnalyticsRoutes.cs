/*
 * Registers the bundled local runtime's HTTP routes for per-account defaults, key-value entries
 * and read-only analytics. Each handler authorizes the bearer token before it touches the store,
 * and every store call uses the account id from the resulting claims. The default and key-value
 * routes use the BundledLocalDataStore passed in when the routes are mapped. The analytics routes
 * look up their reader and scope-resolver services on each request and return an empty, zeroed or
 * 503 result when those services are not registered. Request validation runs before any store
 * write, so a rejected body never reaches the store.
 */
using System.Security.Cryptography;
using Dramenex.Analytics.Db;
using System.Text.Encodings.Web;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db.Snapshot;
using Dramenex.LiteRt;
using Dramenex.Contracts;
using Dramenex.ControlPlane;
using Dramenex.Daemon;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.Sqlite;
using DataProtection = Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Linq.Expressions;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    /// <summary>
    /// Maps the account-defaults PUT and the three key-value routes, all bound to the same store
    /// instance.
    /// </summary>
    private static void MapAccountDefaultsAndKvEndpoints(
        WebApplication app,
        BundledLocalDataStore store)
    {
        // A partial update: each value goes to the store with a Provided flag that records whether
        // the key appeared in the body at all, so an omitted field can be told apart from one sent
        // as null.
        app.MapPut("/v1/account/defaults", async (
            HttpContext http,
            DeviceAuthService auth) =>
        {
            // Needs the sessions:write scope; when authorization fails, err is already the
            // finished response and is returned unchanged.
            var (err, claims) = AuthorizeWithClaims(http, auth, new[] { "sessions:write" });
            if (err != null)
            {
                return err;
            }

            using var document = await JsonDocument.ParseAsync(http.Request.Body);
            var root = document.RootElement;

            // Presence is checked apart from the value, so a key that is present but gives no
            // value (HasValue false) or a negative value such as -1 gets 400. An absent key skips
            // the check and passes null.
            var codeOnboardingVersionProvided = root.TryGetProperty("codeOnboardingVersion", out _);
            var codeOnboardingVersion = ReadOptionalInt(root, "codeOnboardingVersion");
            if (codeOnboardingVersionProvided &&
                (!codeOnboardingVersion.HasValue || codeOnboardingVersion.Value < 0))
            {
                return Results.Json(
                    new { error = "codeOnboardingVersion must be a non-negative integer." },
                    statusCode: StatusCodes.Status400BadRequest);
            }

            var providerFallbackEnabledProvided = root.TryGetProperty("providerFallbackEnabled", out _);
            var providerFallbackEnabled = ReadOptionalBool(root, "providerFallbackEnabled");
            // Same pattern as above: if the key is present, it must read as a boolean. An absent
            // key leaves the value null here and is defaulted later.
            if (providerFallbackEnabledProvided && !providerFallbackEnabled.HasValue)
            {
                return Results.Json(
                    new { error = "providerFallbackEnabled must be a boolean." },
                    statusCode: StatusCodes.Status400BadRequest);
            }

            var messageSendModeProvided = root.TryGetProperty("messageSendMode", out _);
            var messageSendMode = ReadOptionalString(root, "messageSendMode");
            // The comparison is exact and case-sensitive, so "Queue" is rejected. A present key
            // whose value reads as null also fails, because null equals neither string.
            if (messageSendModeProvided &&
                !(messageSendMode == "steer" || messageSendMode == "queue"))
            {
                return Results.Json(
                    new { error = "messageSendMode must be steer or queue." },
                    statusCode: StatusCodes.Status400BadRequest);
            }

            var systemPromptModeProvided = root.TryGetProperty("systemPromptMode", out _);
            var systemPromptMode = ReadOptionalString(root, "systemPromptMode");
            // Only the three literal modes pass; any other value, including null, gets 400 when
            // the key is present.
            if (systemPromptModeProvided &&
                !(systemPromptMode == "default" || systemPromptMode == "append" || systemPromptMode == "override"))
            {
                return Results.Json(
                    new { error = "systemPromptMode must be default, append, or override." },
                    statusCode: StatusCodes.Status400BadRequest);
            }

            // The remaining fields pass through without validation here. When their keys are
            // absent, ProviderFallbackEnabled is filled with true and MessageSendMode with
            // "queue", and their Provided flags are false.
            var result = store.PutAccountDefaults(claims!.AccountId, new BundledLocalDataStore.PutAccountDefaultsInput
            {
                IntegrationAccountPreference = ReadStringArray(root, "integrationAccountPreference"),
                IntegrationAccountPreferenceProvided = root.TryGetProperty("integrationAccountPreference", out _),
                IntegrationAutoModels = ReadStringMap(root, "integrationAutoModels"),
                IntegrationAutoModelsProvided = root.TryGetProperty("integrationAutoModels", out _),
                ProjectId = ReadOptionalString(root, "projectId"),
                ProjectIdProvided = root.TryGetProperty("projectId", out _),
                WorkspaceId = ReadOptionalString(root, "workspaceId"),
                WorkspaceIdProvided = root.TryGetProperty("workspaceId", out _),
                SessionId = ReadOptionalString(root, "sessionId"),
                SessionIdProvided = root.TryGetProperty("sessionId", out _),
                Model = ReadOptionalString(root, "model"),
                ModelProvided = root.TryGetProperty("model", out _),
                ReasoningEffort = ReadOptionalString(root, "reasoningEffort"),
                ReasoningEffortProvided = root.TryGetProperty("reasoningEffort", out _),
                SystemPromptMode = systemPromptMode,
                SystemPromptModeProvided = systemPromptModeProvided,
                SystemPrompt = ReadOptionalString(root, "systemPrompt"),
                SystemPromptProvided = root.TryGetProperty("systemPrompt", out _),
                RulesMd = ReadOptionalString(root, "rulesMd"),
                RulesMdProvided = root.TryGetProperty("rulesMd", out _),
                ProviderFallbackEnabled = providerFallbackEnabled ?? true,
                ProviderFallbackEnabledProvided = providerFallbackEnabledProvided,
                CodeOnboardingVersion = codeOnboardingVersion,
                CodeOnboardingVersionProvided = codeOnboardingVersionProvided,
                AutoRouterConfig = ReadAutoRouterConfig(root),
                AutoRouterConfigProvided = root.TryGetProperty("autoRouter", out _),
                MessageSendMode = messageSendMode ?? "queue",
                MessageSendModeProvided = messageSendModeProvided,
            });
            // The store's result is returned as the response body, serialized with the shared
            // JsonOptions.
            return Results.Json(result, JsonOptions);
        });

        // Reads one entry for the caller's account under the sessions:read scope. The key comes
        // from the route segment.
        app.MapGet("/v1/kv/{key}", (
            HttpContext http,
            DeviceAuthService auth,
            string key) =>
        {
            var (err, claims) = AuthorizeWithClaims(http, auth, new[] { "sessions:read" });
            if (err != null)
            {
                return err;
            }

            // A null row means no entry for this account and key, which becomes 404. A found row
            // returns its key, value and version.
            var row = store.GetKv(claims!.AccountId, key);
            if (row != null)
            {
                return Results.Json(
                    new { row.Key, row.Value, row.Version },
                    JsonOptions);
            }

            return Results.Json(
                new { error = "Key not found" },
                statusCode: StatusCodes.Status404NotFound);
        });

        // Lists entries under the sessions:read scope; a null prefix is passed to the store as is.
        app.MapGet("/v1/kv", (
            HttpContext http,
            DeviceAuthService auth,
            string? prefix,
            int? limit) =>
        {
            var (err, claims) = AuthorizeWithClaims(http, auth, new[] { "sessions:read" });
            if (err != null)
            {
                return err;
            }

            // The limit defaults to 100 and is clamped to 1..1000. For example, limit=0 becomes 1,
            // limit=5000 becomes 1000, and no limit gives 100.
            var entries = store.ListKv(claims!.AccountId, prefix, Math.Clamp(limit ?? 100, 1, 1000))
                .Select(entry => new { entry.Key, entry.Value, entry.Version })
                .ToArray();
            return Results.Json(
                new { entries },
                JsonOptions);
        });

        // Applies a batch of mutations in one store call under the sessions:write scope.
        app.MapPost("/v1/kv/mutate", async (
            HttpContext http,
            DeviceAuthService auth) =>
        {
            var (err, claims) = AuthorizeWithClaims(http, auth, new[] { "sessions:write" });
            if (err != null)
            {
                return err;
            }

            var body = await http.Request.ReadFromJsonAsync<KvMutateBody>(JsonOptions);
            // A missing body, a body without a mutations list, or an empty list is rejected before
            // the store is called.
            if (body?.Mutations == null || body.Mutations.Count == 0)
            {
                return Results.Json(
                    new { error = "mutations_required" },
                    statusCode: StatusCodes.Status400BadRequest);
            }

            // Every mutation is normalized first: a missing key becomes the empty string and a
            // missing version becomes -1.
            object result = store.MutateKv(
                claims!.AccountId,
                body.Mutations
                    .Select(mutation => new BundledLocalDataStore.KvMutationInput
                    {
                        Key = mutation.Key ?? string.Empty,
                        Value = mutation.Value,
                        Version = mutation.Version ?? -1,
                    })
                    .ToArray());
            // The result is typed as object, so it is serialized and parsed again to read its
            // outcome ("ok" as JsonOptions writes the store's Ok). A false value turns the response
            // into 409, and any other shape is returned as 200.
            var json = JsonSerializer.Serialize<object>(result, JsonOptions);
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.TryGetProperty("ok", out var success) &&
                success.ValueKind == JsonValueKind.False)
            {
                return Results.Json(result, statusCode: StatusCodes.Status409Conflict);
            }

            return Results.Json(result, JsonOptions);
        });
    }

    /// <summary>
    /// Maps the analytics routes. These read from optional services and use the store only to
    /// confirm that the project or session exists.
    /// </summary>
    private static void MapAnalyticsReadEndpoints(
        WebApplication app,
        BundledLocalDataStore store)
    {
        app.MapGet("/v1/projects/{projectId}/analytics", async (
            HttpContext http,
            DeviceAuthService auth,
            string projectId) =>
        {
            // The blank project id check runs before any authorization, so it returns 400 even
            // without a valid token.
            if (string.IsNullOrWhiteSpace(projectId))
            {
                return Results.Json(
                    new { error = "missing_project" },
                    statusCode: StatusCodes.Status400BadRequest);
            }

            DeviceAuthClaims claims;
            try
            {
                // Authorization has two steps. ValidateBearer proves identity, and a failure there
                // becomes 401. Authorize then checks projects.read on this project for the token's
                // account, and a failure there becomes 403.
                claims = auth.ValidateBearer(http.Request.Headers.Authorization.ToString());
                http.RequestServices.GetRequiredService<ApplicationAuthorizationService>()
                    .Authorize(
                        claims,
                        "projects.read",
                        AuthorizationResource.ForProject(claims.AccountId, projectId));
            }
            catch (DeviceAuthException ex)
            {
                return Results.Json(
                    new { error = ex.Code, message = ex.Message },
                    statusCode: StatusCodes.Status401Unauthorized);
            }
            catch (AccountAuthorizationException ex)
            {
                return Results.Json(
                    new { error = ex.Code, message = ex.Message },
                    statusCode: StatusCodes.Status403Forbidden);
            }

            // The project must exist for the caller's account. This check runs only after
            // authorization has passed.
            if (!store.ProjectExists(claims.AccountId, projectId))
            {
                return Results.NotFound();
            }

            var reader = http.RequestServices.GetService<AnalyticsRollupReader>();
            var scopeResolver = http.RequestServices.GetService<AnalyticsScopeResolver>();
            // Either analytics service may be missing from the container. If either one is, the
            // route answers 503 rather than returning partial data.
            if (reader == null || scopeResolver == null)
            {
                return Results.Json(
                    new { error = "analytics_unavailable" },
                    JsonOptions,
                    statusCode: StatusCodes.Status503ServiceUnavailable);
            }

            // Days defaults to 30. A days value that is present must parse and lie in 1..365:
            // days=7 gives 7, while days=0 or days=abc gives 400. An empty query value keeps 30.
            var days = 30;
            var daysQuery = http.Request.Query["days"].ToString();
            if (daysQuery.Length > 0 &&
                (!int.TryParse(daysQuery, out days) || days < 1 || days > 365))
            {
                return Results.BadRequest(new { error = "days_out_of_range", min = 1, max = 365 });
            }

            // The project's sessions and feature-work pins are resolved one after the other and
            // passed with the day window to the overview query. Each call observes request
            // cancellation.
            var sessions = await scopeResolver.ProjectSessionsAsync(
                claims.AccountId,
                projectId,
                http.RequestAborted).ConfigureAwait(false);
            var featureWorkPins = await scopeResolver.ProjectFeatureWorkPinsAsync(
                claims.AccountId,
                projectId,
                http.RequestAborted).ConfigureAwait(false);
            var overview = await reader.ProjectOverviewAsync(
                claims.AccountId,
                projectId,
                days,
                sessions,
                featureWorkPins,
                http.RequestAborted).ConfigureAwait(false);
            return Results.Json(
                overview,
                AnalyticsJsonOptions,
                statusCode: StatusCodes.Status200OK);
        });

        app.MapGet("/v1/analytics/agents", async (
            HttpContext http,
            DeviceAuthService auth) =>
        {
            // Passes an empty scope list, so any token that passes AuthorizeWithClaims can reach
            // this route.
            var (err, claims) = AuthorizeWithClaims(http, auth, Array.Empty<string>());
            if (err != null)
            {
                return err;
            }

            var reader = http.RequestServices.GetService<AnalyticsRollupReader>();
            var sessionId = http.Request.Query["sessionId"].ToString();
            // A missing reader or a blank sessionId gives 200 with an empty agents list, not an
            // error. The session existence check runs only after this.
            if (reader == null || string.IsNullOrWhiteSpace(sessionId))
            {
                return Results.Json(
                    new { agents = Array.Empty<object>() },
                    AnalyticsJsonOptions,
                    statusCode: StatusCodes.Status200OK);
            }

            // A session not found for the caller's account gives 404 before the reader is queried.
            if (!store.SessionExists(claims!.AccountId, sessionId))
            {
                return Results.NotFound();
            }

            // The agents come straight from the reader for this account and session and are
            // wrapped in an agents property.
            var agents = await reader.AgentsAsync(
                claims.AccountId,
                sessionId,
                http.RequestAborted);
            return Results.Json(
                new { agents },
                AnalyticsJsonOptions,
                statusCode: StatusCodes.Status200OK);
        });

        app.MapGet("/v1/analytics/sessions/{sessionId}/breakdown", async (
            HttpContext http,
            DeviceAuthService auth,
            string sessionId) =>
        {
            // Like the agents route, this needs only a token that passes AuthorizeWithClaims with
            // no scopes.
            var (err, claims) = AuthorizeWithClaims(http, auth, Array.Empty<string>());
            if (err != null)
            {
                return err;
            }

            var reader = http.RequestServices.GetService<AnalyticsRollupReader>();
            // Without a reader, a zeroed breakdown is returned with 200. Because this comes before
            // the existence check, an unknown session id also gets this zeroed result.
            if (reader == null)
            {
                return Results.Json(
                    new SessionBreakdown(0, null, null, 0, 0, 0, 0, 0),
                    AnalyticsJsonOptions,
                    statusCode: StatusCodes.Status200OK);
            }

            // With a reader present, an unknown session gives 404, and a known one gets the
            // reader's breakdown.
            if (!store.SessionExists(claims!.AccountId, sessionId))
            {
                return Results.NotFound();
            }

            var breakdown = await reader.SessionBreakdownAsync(
                claims.AccountId,
                sessionId,
                http.RequestAborted);
            return Results.Json(
                breakdown,
                AnalyticsJsonOptions,
                statusCode: StatusCodes.Status200OK);
        });
    }
}
