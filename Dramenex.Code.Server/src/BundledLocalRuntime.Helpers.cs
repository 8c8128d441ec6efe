using System.Text.Json;
using Dramenex.Auth;

namespace Dramenex.Code.Server;

/// <summary>
/// Helpers that the BundledLocalRuntime route files share.
/// </summary>
internal static partial class BundledLocalRuntime
{
    // Request and daemon bodies use the web (camelCase, case-insensitive) JSON names.
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    // The same writer lease term the session admission takes for a project.
    private const long WriterLeaseDurationMs = 90_000;

    /// <summary>
    /// Validates the bearer token and requires every listed scope. A non-null Error is the 401 or
    /// 403 to return, and Claims is then not set.
    /// </summary>
    internal static (IResult? Error, DeviceAuthClaims Claims) AuthorizeWithClaims(HttpContext http, DeviceAuthService auth, params string[] scopes)
    {
        var header = http.Request.Headers.Authorization.ToString();
        if (string.IsNullOrWhiteSpace(header))
            return (Results.Json(new { error = "missing_authorization" }, statusCode: StatusCodes.Status401Unauthorized), null!);
        try
        {
            var claims = auth.ValidateBearer(header);
            return scopes.All(scope => claims.Scopes.Contains(scope, StringComparer.Ordinal))
                ? (null, claims)
                : (Results.Json(new { error = "insufficient_scope" }, statusCode: StatusCodes.Status403Forbidden), null!);
        }
        catch (DeviceAuthException error)
        {
            return (Results.Json(new { error = error.Code, message = error.Message }, statusCode: StatusCodes.Status401Unauthorized), null!);
        }
    }

    /// <summary>
    /// The account context of a client that executes on a machine (sessions.execute). The machine
    /// grant itself is checked later by MachineExecutionGrantAuthorizer.
    /// </summary>
    internal static (IResult? Error, AuthorizedAccountContext Client) AuthorizeClientExecution(HttpContext http, DeviceAuthService auth, AccountAuthorizationPolicy policy)
    {
        var header = http.Request.Headers.Authorization.ToString();
        if (string.IsNullOrWhiteSpace(header))
            return (Results.Json(new { error = "missing_authorization" }, statusCode: StatusCodes.Status401Unauthorized), null!);
        try
        {
            return (null, policy.Authorize(auth.ValidateBearer(header), "sessions.execute"));
        }
        catch (DeviceAuthException error)
        {
            return (Results.Json(new { error = error.Code, message = error.Message }, statusCode: StatusCodes.Status401Unauthorized), null!);
        }
        catch (AccountAuthorizationException error)
        {
            return (Results.Json(new { error = error.Code, message = error.Message }, statusCode: StatusCodes.Status403Forbidden), null!);
        }
    }

    /// <summary>
    /// The same mapping as the device-auth grant routes: a missing target is 404, an invalid grant
    /// 401, a wrong principal or operation 403, anything else 400.
    /// </summary>
    internal static IResult ExecutionGrantDenied(ExecutionGrantException exception) => exception.Code switch
    {
        "execution_target_not_found" => Results.NotFound(new { ok = false, error = exception.Code, message = exception.Message }),
        "invalid_execution_grant" => Results.Json(new { ok = false, error = exception.Code, message = exception.Message }, statusCode: StatusCodes.Status401Unauthorized),
        "machine_principal_required" or "client_principal_required" or "operation_not_allowed"
            => Results.Json(new { ok = false, error = exception.Code, message = exception.Message }, statusCode: StatusCodes.Status403Forbidden),
        _ => Results.BadRequest(new { ok = false, error = exception.Code, message = exception.Message }),
    };

    /// <summary>
    /// A session bound to a project and an execution environment writes only while that
    /// environment holds the project's writer lease; the lease is taken or renewed here, never
    /// transferred. Null means the caller may proceed.
    /// </summary>
    internal static IResult? EnsureSessionWriterLease(BundledLocalDataStore store, CellCoordinationStore coordinationStore, string accountId, string? sessionId)
    {
        var session = string.IsNullOrWhiteSpace(sessionId) ? null : store.FindSession(accountId, sessionId.Trim());
        if (session?.ProjectId is not { Length: > 0 } projectId || session.ExecutionEnvironmentId is not { Length: > 0 } environmentId)
            return null;
        return coordinationStore.TryAcquireWriterLease(accountId, projectId, environmentId, allowTransfer: false, WriterLeaseDurationMs, out _, out var holder)
            ? null
            : Results.Json(new { ok = false, error = "writer_lease_conflict", holder }, statusCode: StatusCodes.Status409Conflict);
    }

    /// <summary>
    /// The LLM integration account a session or model request runs on. A named account must be
    /// usable on the machine and, when a model is named, serve it; without one, the best-ranked
    /// account serving the model (or, with no model, any usable LLM account) is taken. Missing is
    /// the setup item to ask for when nothing fits.
    /// </summary>
    internal static (string? IntegrationKey, string? Missing) ResolveIntegrationForModel(
        BundledLocalDataStore store,
        string accountId,
        string? legacyRouteId,
        string? model,
        string? machineId = null)
    {
        var requested = string.IsNullOrWhiteSpace(legacyRouteId) ? null : legacyRouteId.Trim();
        var wanted = string.IsNullOrWhiteSpace(model) ? null : model.Trim();
        if (requested is not null)
        {
            return store.IsUsableLlmIntegrationAccount(accountId, requested, machineId)
                && (wanted is null || store.IntegrationAccountServesModel(accountId, requested, wanted, machineId))
                ? (requested, null)
                : (null, "llm");
        }

        var found = wanted is null
            ? store.FindAnyLlmIntegrationAccountId(accountId, machineId)
            : store.FindIntegrationAccountIdForModel(accountId, wanted, machineId);
        return found is null ? (null, "llm") : (found, null);
    }

    // Analytics answers use the same web JSON names as the rest of the runtime routes.
    internal static readonly JsonSerializerOptions AnalyticsJsonOptions = JsonOptions;

    /// <summary>
    /// Request-body readers: a missing property, or one of another JSON kind, reads as null.
    /// </summary>
    internal static string? ReadOptionalString(JsonElement? element, string name) =>
        element is { ValueKind: JsonValueKind.Object } value && value.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.String
            ? property.GetString()
            : null;

    internal static int? ReadOptionalInt(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out var value)
            ? value
            : null;

    internal static bool? ReadOptionalBool(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var property) && property.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? property.GetBoolean()
            : null;

    /// <summary>The string entries of an array property; other entries are skipped.</summary>
    internal static IReadOnlyList<string>? ReadStringArray(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.Array
            ? property.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()!).ToArray()
            : null;

    /// <summary>The string-valued members of an object property; other members are skipped.</summary>
    internal static IReadOnlyDictionary<string, string>? ReadStringMap(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var property) && property.ValueKind == JsonValueKind.Object
            ? property.EnumerateObject().Where(item => item.Value.ValueKind == JsonValueKind.String).ToDictionary(item => item.Name, item => item.Value.GetString()!, StringComparer.Ordinal)
            : null;

    /// <summary>The "autoRouter" object as stored JSON text; anything else clears it (null).</summary>
    internal static string? ReadAutoRouterConfig(JsonElement element) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty("autoRouter", out var property) && property.ValueKind == JsonValueKind.Object
            ? property.GetRawText()
            : null;

    /// <summary>
    /// Like AuthorizeWithClaims, for handlers that need only the verdict: null means allowed.
    /// </summary>
    internal static IResult? Authorize(HttpContext http, DeviceAuthService auth, params string[] scopes) =>
        AuthorizeWithClaims(http, auth, scopes).Error;

    /// <summary>
    /// Validates the bearer token and requires at least one of the listed scopes.
    /// </summary>
    internal static (IResult? Error, DeviceAuthClaims Claims) AuthorizeWithAnyScope(HttpContext http, DeviceAuthService auth, params string[] scopes)
    {
        var (error, claims) = AuthorizeWithClaims(http, auth);
        if (error is not null) return (error, null!);
        return scopes.Any(scope => claims.Scopes.Contains(scope, StringComparer.Ordinal))
            ? (null, claims)
            : (Results.Json(new { error = "insufficient_scope" }, statusCode: StatusCodes.Status403Forbidden), null!);
    }

    // What RedactTerminalOutput puts in place of a secret argument and of a bearer token.
    private const string TerminalOutputRedaction = "[redacted]";
    private static readonly System.Text.RegularExpressions.Regex TerminalBearerTokenPattern =
        new(@"Bearer\s+[A-Za-z0-9\-._~+/]+=*", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
