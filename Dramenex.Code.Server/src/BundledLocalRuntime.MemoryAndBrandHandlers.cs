/*
 * Serves the bundled server's HTTP endpoints for verified LLM provider brand images and for
 * account-scoped memory: the provider catalog, search, paged listing, health checks and repair. It
 * also holds helpers that shape directory entries and redact terminal output. Each handler
 * authorizes first and returns any denial result unchanged before it reads query parameters. The
 * memory handlers pass the caller's account id and the request abort token to
 * AccountMemoryService. They check an optional workspace id against the data store for that same
 * account, and they map exception types to JSON error bodies with distinct status codes.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Dramenex.Cell.Db.Snapshot;
using Dramenex.Auth;
using Dramenex.Analytics.Db;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{

    /// <summary>
    /// Fixed 426 Upgrade Required response whose error code and message ask the client to use Auth
    /// V3.
    /// </summary>
    private static IResult LegacyAuthSchemaUpgrade() => Results.Json(
        new { error = "auth_schema_upgrade_required", message = "Auth V3 is required." },
        statusCode: StatusCodes.Status426UpgradeRequired);

    /// <summary>
    /// Returns a provider brand image addressed by its SHA-256 hex digest to callers allowed to
    /// read integrations, either as code callers or through the workflow designer scope.
    /// </summary>
    private static IResult ServeLlmProviderBrand(
        HttpContext http,
        DeviceAuthService auth,
        AccountAuthorizationPolicy authorization,
        InstalledLlmProviderRegistry llmProviders,
        string hash)
    {
        var denied = AccountResourceReadAuthorization.AuthorizeCodeOrWorkflowDesignerRead(
            http,
            auth,
            authorization,
            workflowDesignerScope: "integrations:read",
            action: "integrations.read").Error;
        if (denied is not null) return denied;
        // Only exactly 64 lowercase hex characters pass, so an uppercase digest or one of any
        // other length gets the same 404 as an unknown digest rather than a 400.
        if (hash.Length != 64 || hash.Any(character =>
                (character < '0' || character > '9') && (character < 'a' || character > 'f')))
        {
            return Results.NotFound();
        }

        // The registry is keyed by prefixed digests, so the bare hex from the route is given the
        // "sha256:" prefix before lookup.
        var asset = llmProviders.FindVerifiedFamilyAssetByDigest($"sha256:{hash}");
        // An asset whose type is neither SVG nor PNG is answered with 404, just as if it did not
        // exist.
        if (asset is null ||
            asset.MediaType is not ("image/svg+xml" or "image/png"))
        {
            return Results.NotFound();
        }

        // Tells browsers to use the declared media type and not infer another one from the bytes.
        http.Response.Headers["X-Content-Type-Options"] = "nosniff";
        // The URL is derived from the content digest, so one hash always names the same bytes and
        // a one-year immutable cache holds. "private" keeps shared caches from storing an
        // authorized response.
        http.Response.Headers.CacheControl = "private, max-age=31536000, immutable";
        return Results.File(asset.Bytes, asset.MediaType);
    }

    /// <summary>
    /// Static catalog of the local and Mem0 providers with no store lookup. Only the Mem0 entry
    /// declares an option, a required secret API key.
    /// </summary>
    private static IResult ListMemoryProviders(HttpContext http, DeviceAuthService auth)
    {
        var denied = Authorize(http, auth, "code:session");
        if (denied is not null) return denied;
        return Results.Json(
            new
            {
                providers = new object[]
                {
                    new
                    {
                        providerId = "local",
                        label = "Local",
                        description = "Bundled account-scoped PGlite memory.",
                        contributions = new[] { "local" },
                        selectedProviderId = "local",
                        options = Array.Empty<object>()
                    },
                    new
                    {
                        providerId = "mem0",
                        label = "Cloud memory",
                        description = "Account-scoped Mem0 Platform memory.",
                        contributions = new[] { "mem0" },
                        selectedProviderId = "mem0",
                        options = new object[] { new { id = "apiKey", label = "API key", kind = "secret", required = true } }
                    }
                }
            },
            JsonOptions);
    }

    private static async Task<IResult> SearchAccountMemory(
        HttpContext http,
        DeviceAuthService auth,
        BundledLocalDataStore store,
        AccountMemoryService memory)
    {
        // Search accepts either a session or a daemon scope, and the claims supply the account id
        // used for every lookup below.
        var (denied, claims) = AuthorizeWithAnyScope(http, auth, "code:session", "code:daemon");
        if (denied is not null) return denied;
        // If normalization yields null for a missing or blank query, the handler returns 400
        // before touching memory.
        var query = NormalizeOptionalString(http.Request.Query["query"].ToString());
        if (query is null)
        {
            return Results.Json(new { error = "missing_query", message = "Query is required." }, statusCode: StatusCodes.Status400BadRequest);
        }

        // The limit defaults to 8 and parsed values are clamped to 1..100, so limit=500 becomes
        // 100, limit=0 becomes 1, and "abc" keeps 8.
        var limit = 8;
        if (int.TryParse(http.Request.Query["limit"].ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedLimit))
        {
            limit = Math.Clamp(parsedLimit, 1, 100);
        }

        // Invariant culture makes "0.5" parse the same on every server locale, and the clamp maps
        // 1.5 to 1 and -2 to 0.
        var minSimilarity = 0d;
        if (double.TryParse(
            http.Request.Query["minSimilarity"].ToString(),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var parsedMinSimilarity))
        {
            minSimilarity = Math.Clamp(parsedMinSimilarity, 0d, 1d);
        }

        var workspaceId = NormalizeOptionalString(http.Request.Query["workspaceId"].ToString());
        // The workspace filter is optional, but a given id must belong to the caller's account,
        // otherwise the handler returns 404 without searching.
        if (workspaceId is not null &&
            store.FindWorkspace(claims.AccountId, workspaceId) is null)
        {
            return Results.Json(
                new { error = "workspace_not_found", message = "Workspace is not available for this account." },
                statusCode: StatusCodes.Status404NotFound);
        }

        try
        {
            var hits = await memory
                .SearchAsync(claims.AccountId, query, limit, minSimilarity, workspaceId, http.RequestAborted)
                .ConfigureAwait(false);
            return Results.Json(new
            {
                query,
                items = hits.Select(ToMemoryHitResponse)
            }, JsonOptions);
        }
        catch (InvalidOperationException exception)
        {
            // An InvalidOperationException is reported as the memory backend being unavailable
            // (503) rather than as a failed search.
            return Results.Json(
                new { error = "memory_unavailable", message = exception.Message },
                statusCode: StatusCodes.Status503ServiceUnavailable);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The filter lets cancellation from a client disconnect propagate instead of becoming
            // a 500 response.
            return Results.Json(
                new { error = "memory_search_failed", message = exception.Message },
                statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    private static async Task<IResult> ListAccountMemory(
        HttpContext http,
        DeviceAuthService auth,
        BundledLocalDataStore store,
        AccountMemoryService memory)
    {
        var (denied, claims) = AuthorizeWithAnyScope(http, auth, "code:session", "code:daemon");
        if (denied is not null) return denied;
        // Listing defaults to 50 items per page, with the same 1..100 clamp as search.
        var limit = 50;
        if (int.TryParse(http.Request.Query["limit"].ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedLimit))
        {
            limit = Math.Clamp(parsedLimit, 1, 100);
        }

        // The cursor is passed through unparsed, and a malformed one surfaces below as a
        // FormatException and then a 400.
        var cursor = NormalizeOptionalString(http.Request.Query["cursor"].ToString());
        var workspaceId = NormalizeOptionalString(http.Request.Query["workspaceId"].ToString());
        if (workspaceId is not null &&
            store.FindWorkspace(claims.AccountId, workspaceId) is null)
        {
            return Results.Json(
                new { error = "workspace_not_found", message = "Workspace is not available for this account." },
                statusCode: StatusCodes.Status404NotFound);
        }

        try
        {
            var page = await memory
                .ListPageAsync(claims.AccountId, limit, cursor, workspaceId, http.RequestAborted)
                .ConfigureAwait(false);
            // A provider that cannot page newest-first in a stable way reports Unsupported, which
            // becomes a 501 naming mem0.
            if (page.Status == AccountMemoryListStatus.Unsupported)
            {
                return Results.Json(
                    new
                    {
                        error = "memory_list_unsupported",
                        message = "The configured provider does not guarantee newest-first stable pagination.",
                        providerId = "mem0"
                    },
                    statusCode: StatusCodes.Status501NotImplemented);
            }

            // The client sends nextCursor back as the cursor parameter to fetch the next page
            // while hasMore is true.
            return Results.Json(new
            {
                items = page.Hits.Select(ToMemoryHitResponse),
                hasMore = page.HasMore,
                nextCursor = page.NextCursor
            }, JsonOptions);
        }
        catch (FormatException exception)
        {
            return Results.Json(
                new { error = "invalid_memory_cursor", message = exception.Message },
                statusCode: StatusCodes.Status400BadRequest);
        }
        catch (InvalidOperationException exception)
        {
            return Results.Json(
                new { error = "memory_unavailable", message = exception.Message },
                statusCode: StatusCodes.Status503ServiceUnavailable);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return Results.Json(
                new { error = "memory_list_failed", message = exception.Message },
                statusCode: StatusCodes.Status500InternalServerError);
        }
    }

    private static async Task<IResult> CheckAccountMemoryHealth(
        HttpContext http,
        DeviceAuthService auth,
        AccountMemoryService memory)
    {
        // Health checks require the session scope only, unlike search and listing, which also
        // accept the daemon scope.
        var (denied, claims) = AuthorizeWithClaims(http, auth, "code:session");
        if (denied is not null) return denied;
        var health = await memory.CheckHealthAsync(claims.AccountId, http.RequestAborted).ConfigureAwait(false);
        return Results.Json(health, JsonOptions);
    }

    private static async Task<IResult> RepairAccountMemory(
        HttpContext http,
        DeviceAuthService auth,
        AccountMemoryService memory)
    {
        var (denied, claims) = AuthorizeWithClaims(http, auth, "code:session");
        if (denied is not null) return denied;
        // Repair returns the same health shape as the check, so callers can read the state that
        // follows the repair.
        var health = await memory.RepairAsync(claims.AccountId, http.RequestAborted).ConfigureAwait(false);
        return Results.Json(health, JsonOptions);
    }

    private static object ToDirectoryEntryResponse(Dramenex.Daemon.Sessions.DirectoryEntry entry) => new
    {
        name = entry.Name,
        path = entry.Path,
        type = entry.Type,
        size = entry.Size,
        modified = entry.Modified
    };

    /// <summary>
    /// Redacts each non-blank secret argument literally, then masks bearer tokens with a regex.
    /// </summary>
    private static string RedactTerminalOutput(
        string output,
        IEnumerable<string> secretArguments)
    {
        var redacted = output;
        // Blank arguments are skipped, because replacing an empty string would throw and a
        // whitespace run would blank out ordinary spacing.
        foreach (var secretArgument in secretArguments.Where(
                     secretArgument => !string.IsNullOrWhiteSpace(secretArgument)))
        {
            // Each secret is trimmed and matched ordinally, so "  key " masks "key" but not "KEY".
            redacted = redacted.Replace(
                secretArgument.Trim(),
                TerminalOutputRedaction,
                StringComparison.Ordinal);
        }

        // Runs after the literal pass, so tokens that were not given as arguments still appear as
        // "Bearer [redacted]".
        return TerminalBearerTokenPattern.Replace(redacted, "Bearer [redacted]");
    }
}
