using System.Text.Json;
using Dramenex.Auth;

namespace Dramenex.Code.Server;

/// <summary>The caller of an account route: its account, the device it signs in from, and whether it may administer.</summary>
internal record AccountActor(string AccountId, string DeviceId, string? DeviceName, bool IsAdmin)
{
    /// <summary>The validated account context behind the actor (null for a caller built by hand).</summary>
    public AuthorizedAccountContext? Context { get; init; }
}

/// <summary>An account context authorized for one machine of the account.</summary>
internal sealed record AuthorizedMachineRequest(AccountActor Account, AuthorizedAccountContext Context, string MachineId);

/// <summary>What a machine route asks the caller's grant for: reading system data, or running anything.</summary>
internal enum TerminalExecGrantMachineOperationCategory
{
    SysData,
    ExecArbitrary,
}

/// <summary>How a route's DeviceAuthException answers: 400, 401, 403 or 404.</summary>
internal enum DeviceAuthErrorKind
{
    Unauthorized,
    Revoked,
    Validation,
    NotFound,
    Forbidden,
}

/// <summary>
/// The kinds of refusal the runtime routes throw; the kind rides in the exception's Data and
/// picks the answer's status (UseDeviceAuthExceptionResults).
/// </summary>
internal static class DeviceAuthExceptionKinds
{
    private const string KindKey = "dramenex.device-auth.kind";

    extension(DeviceAuthException exception)
    {
        public DeviceAuthErrorKind Kind => exception.Data[KindKey] is DeviceAuthErrorKind kind
            ? kind
            : exception.Code switch
            {
                "principal_revoked" or "device_revoked" or "session_revoked" => DeviceAuthErrorKind.Revoked,
                "device_not_found" or "principal_not_found" => DeviceAuthErrorKind.NotFound,
                "invalid_request" => DeviceAuthErrorKind.Validation,
                _ => DeviceAuthErrorKind.Unauthorized,
            };

        public int StatusCode => exception.Kind switch
        {
            DeviceAuthErrorKind.Validation => StatusCodes.Status400BadRequest,
            DeviceAuthErrorKind.NotFound => StatusCodes.Status404NotFound,
            DeviceAuthErrorKind.Forbidden => StatusCodes.Status403Forbidden,
            _ => StatusCodes.Status401Unauthorized,
        };
    }

    extension(DeviceAuthException)
    {
        public static DeviceAuthException Validation(string message, string code = "invalid_request") =>
            Create(DeviceAuthErrorKind.Validation, code, message);

        public static DeviceAuthException NotFound(string message = "The requested resource was not found.", string code = "not_found") =>
            Create(DeviceAuthErrorKind.NotFound, code, message);

        public static DeviceAuthException DeviceNotFound() =>
            Create(DeviceAuthErrorKind.NotFound, "device_not_found", "The machine was not found for this account.");

        public static DeviceAuthException ProviderNotFound() =>
            Create(DeviceAuthErrorKind.NotFound, "provider_not_found", "The provider is not installed.");

        public static DeviceAuthException ProviderAuthMethodNotFound() =>
            Create(DeviceAuthErrorKind.NotFound, "auth_method_not_found", "The provider has no such authentication method.");

        public static DeviceAuthException Forbidden(string message, string code = "forbidden") =>
            Create(DeviceAuthErrorKind.Forbidden, code, message);

        public static DeviceAuthException Unauthorized(string message, string code = "unauthorized") =>
            Create(DeviceAuthErrorKind.Unauthorized, code, message);
    }

    private static DeviceAuthException Create(DeviceAuthErrorKind kind, string code, string message)
    {
        var exception = new DeviceAuthException(code, message);
        exception.Data[KindKey] = kind;
        return exception;
    }
}

/// <summary>
/// Account and machine checks the runtime routes make from the Authorization header: the token is
/// validated (DeviceAuthService), turned into the account context (Create) and must allow the action.
/// </summary>
internal static class AccountAuthorizationPolicyRouteChecks
{
    extension(AccountAuthorizationPolicy policy)
    {
        /// <summary>A caller that lays out projects on a machine: it reads the machine, which must be the account's.</summary>
        public Task<AuthorizedMachineRequest> RequireProjectDesignerContextAsync(string authorizationHeader, string machineId) =>
            RequireMachineContextAsync(policy, authorizationHeader, machineId, "machines.read");

        /// <summary>A caller that operates a machine (its control frame): it manages the machine, which must be the account's.</summary>
        public Task<AuthorizedMachineRequest> RequireMachineOperatorContextAsync(string authorizationHeader, string machineId) =>
            RequireMachineContextAsync(policy, authorizationHeader, machineId, "machines.manage");
    }

    private static async Task<AuthorizedMachineRequest> RequireMachineContextAsync(
        AccountAuthorizationPolicy policy,
        string authorizationHeader,
        string machineId,
        string action)
    {
        if (string.IsNullOrWhiteSpace(authorizationHeader))
            throw DeviceAuthException.Unauthorized("Account authorization is required.", "missing_authorization");
        var normalizedMachineId = string.IsNullOrWhiteSpace(machineId)
            ? throw DeviceAuthException.Validation("machineId is required.")
            : machineId.Trim();
        var auth = BundledLocalRuntime.RouteServices.GetRequiredService<DeviceAuthService>();
        var context = BundledLocalRuntime.CreateAuthorizedContext(policy, auth.ValidateBearer(authorizationHeader), action);
        if (!await auth.MachineBelongsToAuthorizedAccountAsync(context.AccountId, normalizedMachineId).ConfigureAwait(false))
            throw DeviceAuthException.DeviceNotFound();
        return new AuthorizedMachineRequest(BundledLocalRuntime.ToActor(context), context, normalizedMachineId);
    }
}

/// <summary>
/// The grant a machine route needs before it touches the machine: system data needs a client that
/// reads machines, running anything a client that executes sessions, on the machine it was authorized for.
/// </summary>
internal static class MachineExecutionGrantRouteChecks
{
    extension(MachineExecutionGrantAuthorizer authorizer)
    {
        public Task RequireExecutionGrantAsync(
            AuthorizedMachineRequest request,
            TerminalExecGrantMachineOperationCategory category,
            string machineId)
        {
            ArgumentNullException.ThrowIfNull(request);
            if (!request.Context.IsClient || string.IsNullOrWhiteSpace(request.Context.ClientDeviceId))
                throw DeviceAuthException.Forbidden("A proof-bound client principal is required for machine execution.", "client_principal_required");
            if (!string.Equals(request.MachineId, machineId?.Trim(), StringComparison.Ordinal))
                throw DeviceAuthException.Forbidden("The grant was authorized for another machine.", "machine_mismatch");
            var action = category == TerminalExecGrantMachineOperationCategory.ExecArbitrary ? "sessions.execute" : "machines.read";
            if (!request.Context.Allows(action))
                throw DeviceAuthException.Forbidden($"This application may not perform {action}.", "operation_not_allowed");
            return Task.CompletedTask;
        }
    }
}

/// <summary>Turns a route's result (an IResult, or a value to write as JSON) into the route's answer.</summary>
internal static class RestResultHelpers
{
    public static async Task<IResult> ToRouteResultAsync<T>(Task<T> result)
    {
        var value = await result.ConfigureAwait(false);
        return value as IResult ?? Results.Json(value, RestJsonOptions.Default);
    }
}

/// <summary>The JSON names the REST (v1/v3) routes read and write: web (camelCase, case-insensitive).</summary>
internal static class RestJsonOptions
{
    public static readonly JsonSerializerOptions Default = BundledLocalRuntime.JsonOptions;
}

/// <summary>The time a request runs at; never before a time an earlier request ran at.</summary>
internal sealed class RequestClock(HttpContext context, DateTimeOffset utcNow)
{
    public DateTimeOffset UtcNow { get; } = utcNow;

    /// <summary>Marks the account's sessions whose agent run went stale by now inactive; the count changed.</summary>
    public int ExpireStaleAgentRuns(string accountId, string sessionId)
    {
        _ = sessionId;
        return context.RequestServices.GetRequiredService<BundledLocalDataStore>().ExpireStaleActiveSessions(accountId, UtcNow);
    }
}

internal static partial class BundledLocalRuntime
{
    private const string RequestClockItemKey = "dramenex.runtime.request-clock";
    private static long effectiveClockTicks;

    /// <summary>The host's services, set when the runtime routes are mapped.</summary>
    internal static IServiceProvider RouteServices { get; private set; } = null!;

    /// <summary>The host's directory, set when the runtime routes are mapped.</summary>
    internal static string RouteHomeDir { get; private set; } = "";

    /// <summary>Turns DeviceAuthExceptions a runtime route throws into their 400/401/403/404 answer.</summary>
    internal static void UseDeviceAuthExceptionResults(WebApplication app)
    {
        RouteServices = app.Services;
        app.Use(async (context, next) =>
        {
            try
            {
                await next(context);
            }
            catch (DeviceAuthException exception) when (!context.Response.HasStarted)
            {
                context.Response.Clear();
                await Results.Json(new { error = exception.Code, message = exception.Message }, statusCode: exception.StatusCode)
                    .ExecuteAsync(context);
            }
            catch (AccountAuthorizationException exception) when (!context.Response.HasStarted)
            {
                context.Response.Clear();
                await Results.Json(new { error = exception.Code, message = exception.Message }, statusCode: StatusCodes.Status403Forbidden)
                    .ExecuteAsync(context);
            }
        });
    }

    internal static AuthorizedAccountContext CreateAuthorizedContext(AccountAuthorizationPolicy policy, DeviceAuthClaims claims, string action)
    {
        try
        {
            return policy.Authorize(claims, action);
        }
        catch (AccountAuthorizationException exception)
        {
            throw DeviceAuthException.Forbidden(exception.Message, exception.Code);
        }
    }

    internal static AccountActor ToActor(AuthorizedAccountContext context) => new(
        context.AccountId,
        string.IsNullOrWhiteSpace(context.ClientDeviceId) ? context.PrincipalId : context.ClientDeviceId,
        null,
        context.Allows("account.manage"))
    {
        Context = context,
    };

    /// <summary>
    /// The account behind the request: a bearer token (validated, account.read) or the browser
    /// session the BFF middleware signed in. Anything else is refused (401).
    /// </summary>
    private static AccountActor RequireAccount(HttpContext context, DeviceAuthService deviceAuth)
    {
        var policy = context.RequestServices.GetRequiredService<AccountAuthorizationPolicy>();
        var header = context.Request.Headers.Authorization.ToString();
        if (!string.IsNullOrWhiteSpace(header))
            return ToActor(CreateAuthorizedContext(policy, deviceAuth.ValidateBearer(header), "account.read"));
        if (context.Items[BrowserSessionBffMiddleware.AuthorizedContextItemKey] is AuthorizedAccountContext browser)
            return ToActor(browser);
        throw DeviceAuthException.Unauthorized("Account authorization is required.", "missing_authorization");
    }

    /// <summary>
    /// The account behind a REST call: a client as RequireAccount signs it in, or a machine of the
    /// account (its daemon reads and posts the sessions it runs; machine.sessions.accept).
    /// </summary>
    private static Task<AccountActor> RequireRestAccountAsync(HttpContext context, DeviceAuthService deviceAuth)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (!string.IsNullOrWhiteSpace(header) && deviceAuth.ValidateBearer(header) is { PrincipalKind: "machine" } machine)
            return Task.FromResult(ToActor(CreateAuthorizedContext(context.RequestServices.GetRequiredService<AccountAuthorizationPolicy>(), machine, "machine.sessions.accept")));
        return Task.FromResult(RequireAccount(context, deviceAuth));
    }

    /// <summary>Admin-only settings are answered for any account, since the account itself administers its cell; the actor is only checked to be signed in.</summary>
    private static void OptionalAdminRequest(HttpContext context, AccountActor actor)
    {
        _ = context;
        if (string.IsNullOrWhiteSpace(actor.AccountId))
            throw DeviceAuthException.Unauthorized("Account authorization is required.", "missing_authorization");
    }

    private static bool IsBearerAuthenticatedRequest(HttpContext context) =>
        GetBearerToken(context) is not null;

    private static string? GetBearerToken(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        foreach (var scheme in new[] { "Bearer ", "DPoP " })
        {
            if (header.StartsWith(scheme, StringComparison.OrdinalIgnoreCase) && header.Length > scheme.Length)
                return header[scheme.Length..].Trim();
        }
        return null;
    }

    private static string? GetDeviceId(HttpContext context) =>
        NormalizeOptional(HeaderValue(context.Request, "X-Dramenex-Device"));

    /// <summary>The request's host as the client named it (with port), or the local host.</summary>
    private static string GetRequestHost(HttpContext context) =>
        context.Request.Host.HasValue ? context.Request.Host.Value! : "localhost";

    /// <summary>The request's clock, taken once per request and never behind an earlier request's.</summary>
    private static RequestClock GetRequestClock(HttpContext context)
    {
        if (context.Items[RequestClockItemKey] is RequestClock clock)
            return clock;
        AdvanceEffectiveRequestClock(context);
        return (RequestClock)context.Items[RequestClockItemKey]!;
    }

    /// <summary>Moves the effective clock to now (never back) and gives this request that time.</summary>
    private static void AdvanceEffectiveRequestClock(HttpContext context)
    {
        var now = DateTimeOffset.UtcNow.UtcTicks;
        long current, next;
        do
        {
            current = Interlocked.Read(ref effectiveClockTicks);
            next = Math.Max(current, now);
        }
        while (Interlocked.CompareExchange(ref effectiveClockTicks, next, current) != current);
        context.Items[RequestClockItemKey] = new RequestClock(context, new DateTimeOffset(next, TimeSpan.Zero));
    }

    /// <summary>A header's value, or "" when absent.</summary>
    private static string GetHeader(HttpContext context, string name) =>
        context.Request.Headers.TryGetValue(name, out var value) ? value.ToString() : string.Empty;

    /// <summary>A header's value, or null when absent or blank.</summary>
    private static string? HeaderValue(HttpRequest request, string name) =>
        request.Headers.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value.ToString()) ? value.ToString() : null;

    private static string? NormalizeOptional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>The trimmed value; blank is refused (400) naming the field.</summary>
    private static string NormalizeRequired(string? value, string name) =>
        string.IsNullOrWhiteSpace(value)
            ? throw DeviceAuthException.Validation($"{name} is required.")
            : value.Trim();

    /// <summary>An absolute local path, made full (".." resolved); a relative or blank path is refused (400).</summary>
    private static string NormalizeLocalPath(string? path)
    {
        var value = NormalizeRequired(path, "absolutePath");
        if (value == "~" || value.StartsWith("~/", StringComparison.Ordinal))
            value = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), value.Length > 2 ? value[2..] : "");
        if (!Path.IsPathFullyQualified(value))
            throw DeviceAuthException.Validation("An absolute path is required.", "path_not_absolute");
        return Path.GetFullPath(value);
    }

    /// <summary>A string element's text, any other element's JSON text, null for JSON null.</summary>
    private static string? JsonString(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        _ => element.GetRawText(),
    };

    /// <summary>
    /// The value at a simple JSON path ("$.a.b") in stored JSON text, as JsonString reads it; null
    /// when the text is not JSON or the path is absent.
    /// </summary>
    private static string? JsonValueAt(string? json, string path)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            var element = document.RootElement;
            foreach (var segment in path.TrimStart('$').Split('.', StringSplitOptions.RemoveEmptyEntries))
            {
                if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(segment, out element))
                    return null;
            }
            return JsonString(element);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The request body as T; an empty or malformed body is refused (400).</summary>
    private static async Task<T> ReadJsonAsync<T>(HttpRequest request, CancellationToken cancellationToken)
    {
        var value = await ReadOptionalJsonAsync<T>(request, cancellationToken).ConfigureAwait(false);
        return value ?? throw DeviceAuthException.Validation("A JSON request body is required.", "invalid_json");
    }

    /// <summary>The request body as T, or default when the body is empty; malformed JSON is refused (400).</summary>
    private static async Task<T?> ReadOptionalJsonAsync<T>(HttpRequest request, CancellationToken cancellationToken)
    {
        using var reader = new StreamReader(request.Body);
        var text = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(text))
            return default;
        try
        {
            return JsonSerializer.Deserialize<T>(text, RestJsonOptions.Default);
        }
        catch (JsonException exception)
        {
            throw DeviceAuthException.Validation($"Request body must be valid JSON: {exception.Message}", "invalid_json");
        }
    }
}
