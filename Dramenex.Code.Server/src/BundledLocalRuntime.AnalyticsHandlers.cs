/*
 * Serves the local runtime's analytics and managed-provider HTTP endpoints. Each handler first
 * runs the authorization helper; a non-null result is a denial and is returned unchanged. The
 * analytics handlers then look up an optional AnalyticsRollupReader from request services. They
 * read scope or day-count values from the query string and call the reader with the caller's
 * account id and the request-abort token. The reader's rows are wrapped in JSON. The two
 * managed-provider handlers pass "code:session" to the claims check and delegate to
 * ManagedCliProxyAccountService.
 */
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Analytics.Db;
using Dramenex.Daemon.Sessions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    /// <summary>
    /// Authorize yields null when the caller is allowed, so the coalesce turns success into
    /// {ok=true}; any non-null value is the denial response itself.
    /// </summary>
    private static IResult AuthCheck(HttpContext http, DeviceAuthService auth)
    {
        return Authorize(http, auth) ?? Results.Json(new { ok = true }, JsonOptions);
    }

    private static async Task<IResult> AnalyticsMachines(HttpContext http, DeviceAuthService auth)
    {
        // The account id from these claims is the only identity passed to the reader, so every
        // query below is limited to the authenticated caller's data.
        var (denied, claims) = AuthorizeWithClaims(http, auth);
        if (denied is not null) return denied;

        // GetService returns null when no reader is registered; the endpoint then answers with an
        // empty Machines array instead of an error status.
        var readerService = http.RequestServices.GetService<AnalyticsRollupReader>();
        if (readerService is null)
            return Results.Json(new { Machines = Array.Empty<object>() }, AnalyticsJsonOptions);

        // A missing, empty or whitespace-only workspaceId is passed to the reader as null rather
        // than as a blank string.
        var workspaceId = http.Request.Query["workspaceId"].ToString();
        var rows = await readerService.CodeUsageRowsAsync(
            claims.AccountId,
            string.IsNullOrWhiteSpace(workspaceId) ? null : workspaceId,
            http.RequestAborted);

        // Each row is copied field by field into an anonymous object. The JSON shape therefore
        // depends on this list and on AnalyticsJsonOptions, not on the reader's row type.
        return Results.Json(new
        {
            Machines = rows.Select(r => new
            {
                SessionId = r.SessionId,
                ProviderId = r.ProviderId,
                Model = r.Model,
                PromptTokens = r.PromptTokens,
                CompletionTokens = r.CompletionTokens,
                TotalTokens = r.TotalTokens,
                ReasoningTokens = r.ReasoningTokens,
                CachedTokens = r.CachedTokens,
                ModelCalls = r.ModelCalls,
                WorkspaceId = r.WorkspaceId,
            }),
        }, AnalyticsJsonOptions);
    }

    private static async Task<IResult> AnalyticsSummary(HttpContext http, DeviceAuthService auth)
    {
        var (denied, claims) = AuthorizeWithClaims(http, auth);
        if (denied is not null) return denied;

        var readerService = http.RequestServices.GetService<AnalyticsRollupReader>();
        // As with machines, a missing reader gives an empty Items array, here serialized with
        // AnalyticsJsonOptions.
        if (readerService is null)
            return Results.Json(new { Items = Array.Empty<object>() }, AnalyticsJsonOptions);

        // ReadScope supplies the workspace and range pair shared by the summary, tools,
        // turn-duration and composition handlers.
        var (workspaceId, range) = ReadScope(http);
        var buckets = await readerService.SummaryAsync(claims.AccountId, workspaceId, range, http.RequestAborted);
        return Results.Json(new { Items = buckets }, AnalyticsJsonOptions);
    }

    private static async Task<IResult> AnalyticsTools(HttpContext http, DeviceAuthService auth)
    {
        var (denied, claims) = AuthorizeWithClaims(http, auth);
        if (denied is not null) return denied;

        var readerService = http.RequestServices.GetService<AnalyticsRollupReader>();
        // Tools, turn durations, heatmap, daily and model-daily responses use JsonOptions.
        // Machines, summary, home and composition use AnalyticsJsonOptions, so moving a handler
        // between them changes its wire format.
        if (readerService is null)
            return Results.Json(new { Items = Array.Empty<object>() }, JsonOptions);

        var (workspaceId, range) = ReadScope(http);
        var rows = await readerService.ToolsAsync(claims.AccountId, workspaceId, range, http.RequestAborted);
        return Results.Json(new { Items = rows }, JsonOptions);
    }

    private static async Task<IResult> AnalyticsTurnDurations(HttpContext http, DeviceAuthService auth)
    {
        var (denied, claims) = AuthorizeWithClaims(http, auth);
        if (denied is not null) return denied;

        var readerService = http.RequestServices.GetService<AnalyticsRollupReader>();
        if (readerService is null)
            return Results.Json(new { Items = Array.Empty<object>() }, JsonOptions);

        var (workspaceId, range) = ReadScope(http);
        var rows = await readerService.TurnDurationsAsync(claims.AccountId, workspaceId, range, http.RequestAborted);
        return Results.Json(new { Items = rows }, JsonOptions);
    }

    private static async Task<IResult> AnalyticsHeatmap(HttpContext http, DeviceAuthService auth)
    {
        var (denied, claims) = AuthorizeWithClaims(http, auth);
        if (denied is not null) return denied;

        var readerService = http.RequestServices.GetService<AnalyticsRollupReader>();
        if (readerService is null)
            return Results.Json(new { Items = Array.Empty<object>() }, JsonOptions);

        // A missing or non-integer days value falls back to 365. For example, ?days=abc gives 365,
        // while ?days=-5 reaches the reader as -5 because no range check is applied here.
        var days = int.TryParse(http.Request.Query["days"].ToString(), out var d) ? d : 365;
        var rows = await readerService.HeatmapAsync(claims.AccountId, days, http.RequestAborted);
        return Results.Json(new { Items = rows }, JsonOptions);
    }

    private static async Task<IResult> AnalyticsHome(HttpContext http, DeviceAuthService auth)
    {
        var (denied, claims) = AuthorizeWithClaims(http, auth);
        if (denied is not null) return denied;

        var readerService = http.RequestServices.GetService<AnalyticsRollupReader>();
        // Unlike the other analytics handlers, home reports a missing reader as 503 rather than an
        // empty payload.
        if (readerService is null)
            return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);

        // Home defaults to a single day when days is absent or unparsable, and passes null as the
        // reader's fourth argument.
        var days = int.TryParse(http.Request.Query["days"].ToString(), out var d) ? d : 1;
        var overview = await readerService.HomeUsageAsync(claims.AccountId, days, null, http.RequestAborted);
        return Results.Json(overview, AnalyticsJsonOptions);
    }

    private static async Task<IResult> AnalyticsDaily(HttpContext http, DeviceAuthService auth)
    {
        var (denied, claims) = AuthorizeWithClaims(http, auth);
        if (denied is not null) return denied;

        var readerService = http.RequestServices.GetService<AnalyticsRollupReader>();
        if (readerService is null)
            return Results.Json(new { Items = Array.Empty<object>() }, JsonOptions);

        // The daily totals default to 30 days, with the same fallback rules as the heatmap.
        var days = int.TryParse(http.Request.Query["days"].ToString(), out var d) ? d : 30;
        var rows = await readerService.DailyTotalsAsync(claims.AccountId, days, http.RequestAborted);
        return Results.Json(new { Items = rows }, JsonOptions);
    }

    private static async Task<IResult> AnalyticsModelDaily(HttpContext http, DeviceAuthService auth)
    {
        var (denied, claims) = AuthorizeWithClaims(http, auth);
        if (denied is not null) return denied;

        var readerService = http.RequestServices.GetService<AnalyticsRollupReader>();
        if (readerService is null)
            return Results.Json(new { Items = Array.Empty<object>() }, JsonOptions);

        // Per-model daily totals use the same 30-day default as the daily handler.
        var days = int.TryParse(http.Request.Query["days"].ToString(), out var d) ? d : 30;
        var rows = await readerService.ModelDailyTotalsAsync(claims.AccountId, days, http.RequestAborted);
        return Results.Json(new { Items = rows }, JsonOptions);
    }

    private static async Task<IResult> AnalyticsComposition(HttpContext http, DeviceAuthService auth)
    {
        var (denied, claims) = AuthorizeWithClaims(http, auth);
        if (denied is not null) return denied;

        var readerService = http.RequestServices.GetService<AnalyticsRollupReader>();
        // Composition returns a bare empty object here, since its normal result is a totals object
        // and not an Items list.
        if (readerService is null)
            return Results.Json(new { }, AnalyticsJsonOptions);

        var (workspaceId, range) = ReadScope(http);
        var totals = await readerService.CompositionAsync(claims.AccountId, workspaceId, range, http.RequestAborted);
        return Results.Json(totals, AnalyticsJsonOptions);
    }

    private static async Task<IResult> ManagedProviderStatus(HttpContext http, DeviceAuthService auth, ManagedCliProxyAccountService managedCliProxyAccounts, string id)
    {
        // Passing "code:session" adds a requirement beyond the default check used by the analytics
        // handlers.
        var (denied, claims) = AuthorizeWithClaims(http, auth, "code:session");
        if (denied is not null) return denied;

        var status = await managedCliProxyAccounts.GetStatusAsync(claims.AccountId, id, http.RequestAborted).ConfigureAwait(false);
        // A null status for this id becomes a 404 whose error body is written without JsonOptions.
        return status is null
            ? Results.Json(new { error = "managed_provider_not_found" }, statusCode: 404)
            : Results.Json(status, JsonOptions);
    }

    private static async Task<IResult> ManagedProviderDiscover(HttpContext http, DeviceAuthService auth, ManagedCliProxyAccountService managedCliProxyAccounts)
    {
        var (denied, claims) = AuthorizeWithClaims(http, auth, "code:session");
        if (denied is not null) return denied;

        // Discovery results are returned as-is for the authenticated account, with no not-found
        // branch.
        var availability = await managedCliProxyAccounts.DiscoverAsync(claims.AccountId, http.RequestAborted).ConfigureAwait(false);
        return Results.Json(availability, JsonOptions);
    }
}
