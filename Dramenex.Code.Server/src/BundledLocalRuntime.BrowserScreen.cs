using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Auth;
using Dramenex.Cell.Db;

namespace Dramenex.Code.Server;

/// <summary>
/// What the browser (.BrowserControlRoutes) and screen (.ScreenAndBrowserVaultRoutes) routes call: the request body, the client's execution
/// target and grant, and the bodies forwarded to the machine's daemon.
/// </summary>
internal static partial class BundledLocalRuntime
{
    /// <summary>The request body as JSON; null when there is none. Malformed JSON throws JsonException.</summary>
    private static async Task<JsonElement?> ReadJsonBodyOrEmptyAsync(HttpContext http)
    {
        using var reader = new StreamReader(http.Request.Body);
        var text = await reader.ReadToEndAsync(http.RequestAborted).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(text)) return null;
        using var document = JsonDocument.Parse(text);
        return document.RootElement.Clone();
    }

    /// <summary>
    /// The signed-in client, the machine and session named in the query (snake_case first, then
    /// camelCase), and the client's grant for the operation on that target.
    /// </summary>
    private static async Task<(IResult? Error, AuthorizedAccountContext? Client, string MachineId, string SessionId)> AuthorizeClientExecutionAsync(
        HttpContext http,
        DeviceAuthService auth,
        string operation)
    {
        var (error, client) = AuthorizeClientExecution(http, auth, http.RequestServices.GetRequiredService<AccountAuthorizationPolicy>());
        if (error is not null) return (error, null, "", "");
        string Query(string snake, string camel) =>
            http.Request.Query[snake].ToString() is { Length: > 0 } value && !string.IsNullOrWhiteSpace(value) ? value : http.Request.Query[camel].ToString();
        var machineId = Query("machine_id", "machineId");
        var sessionId = Query("session_id", "sessionId");
        if (string.IsNullOrWhiteSpace(machineId) || string.IsNullOrWhiteSpace(sessionId))
            return (Results.NotFound(new { error = "execution_target_not_found" }), null, "", "");
        try
        {
            var grants = http.RequestServices.GetRequiredService<MachineExecutionGrantAuthorizer>();
            if (operation.StartsWith("browser.", StringComparison.Ordinal))
                await grants.AuthorizeBrowserAsync(client, machineId, sessionId, operation,
                    http.RequestServices.GetRequiredService<CellCoordinationStore>(), WriterLeaseDurationMs, http.RequestAborted).ConfigureAwait(false);
            else
                await grants.AuthorizeAsync(client, machineId, sessionId, operation, [], http.RequestAborted).ConfigureAwait(false);
        }
        catch (ExecutionGrantException denied)
        {
            return (ExecutionGrantDenied(denied), null, "", "");
        }
        return (null, client, machineId, sessionId);
    }

    /// <summary>The caller's body with the account, machine and session it runs for.</summary>
    private static JsonElement BuildBrowserForwardBody(JsonElement body, string accountId, string machineId, string sessionId)
    {
        var forwarded = body.ValueKind == JsonValueKind.Object ? JsonNode.Parse(body.GetRawText())!.AsObject() : [];
        forwarded["accountId"] = accountId;
        forwarded["machineId"] = machineId;
        forwarded["sessionId"] = sessionId;
        return JsonSerializer.SerializeToElement(forwarded, JsonOptions);
    }

    /// <summary>A control reply for the same browser session, ok unless it says otherwise.</summary>
    private static bool IsBrowserControlResponse(JsonElement? reply, string browserSessionId) =>
        JsonOk(reply)
        && string.Equals(ReadOptionalString(reply, "browserSessionId") ?? ReadOptionalString(reply, "browser_session_id"), browserSessionId, StringComparison.Ordinal);

    private static bool JsonOk(JsonElement? reply) =>
        reply is { ValueKind: JsonValueKind.Object } value
        && (!value.TryGetProperty("ok", out var ok) || ok.ValueKind == JsonValueKind.True);

    /// <summary>
    /// Screen input for session <paramref name="id"/>: the client's grant for the operation on the
    /// machine named in the query, then the shaped body posted to the daemon. Input is given only
    /// to a trusted local client when <paramref name="requiresTrustedLocalClient"/> is set.
    /// </summary>
    private static async Task<IResult> ForwardScreenControlAsync(
        HttpContext http,
        DeviceAuthService auth,
        string daemonApiPath,
        JsonElement body,
        int timeoutMs,
        string id,
        string operation,
        bool requiresTrustedLocalClient)
    {
        var (error, client) = AuthorizeClientExecution(http, auth, http.RequestServices.GetRequiredService<AccountAuthorizationPolicy>());
        if (error is not null) return error;
        var machineId = http.Request.Query["machine_id"].ToString() is { Length: > 0 } snake ? snake : http.Request.Query["machineId"].ToString();
        if (string.IsNullOrWhiteSpace(machineId) || string.IsNullOrWhiteSpace(id))
            return Results.NotFound(new { error = "execution_target_not_found" });
        try
        {
            // The session's writer lease is taken before the grant, as the terminal routes take it.
            var leaseFailure = EnsureSessionWriterLease(http.RequestServices.GetRequiredService<BundledLocalDataStore>(), http.RequestServices.GetRequiredService<CellCoordinationStore>(), client.AccountId, id);
            if (leaseFailure is not null) return leaseFailure;
            await http.RequestServices.GetRequiredService<MachineExecutionGrantAuthorizer>()
                .AuthorizeAsync(client, machineId, id, operation, [], http.RequestAborted).ConfigureAwait(false);
        }
        catch (ExecutionGrantException denied)
        {
            return ExecutionGrantDenied(denied);
        }
        var homeDir = http.RequestServices.GetRequiredService<CellDatabaseOptions>().HomeDirectory;
        var controlRouter = http.RequestServices.GetRequiredService<DaemonControlRouter>();
        if (requiresTrustedLocalClient && (!controlRouter.IsLocal(homeDir, machineId) || !RelayWebSocketEndpoint.IsTrustedLocalClient(http)))
            return Results.Json(new { ok = false, error = "remote_control_consent_unavailable" }, statusCode: StatusCodes.Status501NotImplemented);
        var registerFailure = await EnsureMachineControlRouteAsync(http, auth, homeDir, client.AccountId, machineId).ConfigureAwait(false);
        if (registerFailure is not null) return registerFailure;
        return await controlRouter.ForwardPostAsync(homeDir, client.AccountId, machineId, daemonApiPath, id, body, timeoutMs, http.RequestAborted).ConfigureAwait(false);
    }

    private static Task<JsonElement> ShapeScreenClickBodyAsync(HttpContext http, string id) =>
        ShapeScreenBodyAsync(http, id, null, "x", "y", "frameWidth", "frameHeight", "button", "controlToken");

    private static Task<JsonElement> ShapeScreenKeyBodyAsync(HttpContext http, string id) =>
        ShapeScreenBodyAsync(http, id, null, "text", "key", "modifiers", "action", "controlToken");

    private static Task<JsonElement> ShapeScreenScrollBodyAsync(HttpContext http, string id) =>
        ShapeScreenBodyAsync(http, id, null, "x", "y", "deltaX", "deltaY", "frameWidth", "frameHeight", "controlToken");

    private static Task<JsonElement> ShapeScreenPointerBodyAsync(HttpContext http, string id, string? action) =>
        ShapeScreenBodyAsync(http, id, action, "x", "y", "frameWidth", "frameHeight", "button", "action", "controlToken");

    private static Task<JsonElement> ShapeScreenDragBodyAsync(HttpContext http, string id) =>
        ShapeScreenBodyAsync(http, id, null, "fromX", "fromY", "toX", "toY", "frameWidth", "frameHeight", "button", "controlToken");

    private static Task<JsonElement> ShapeScreenNavigateBodyAsync(HttpContext http, string id) =>
        ShapeScreenBodyAsync(http, id, null, "url", "controlToken");

    /// <summary>
    /// The daemon's screen request for stream <paramref name="id"/>: the named fields of the
    /// caller's body (camelCase or snake_case) under their camelCase names; a fixed action wins.
    /// </summary>
    private static async Task<JsonElement> ShapeScreenBodyAsync(HttpContext http, string id, string? action, params string[] fields)
    {
        JsonElement? body;
        try
        {
            body = await ReadJsonBodyOrEmptyAsync(http).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            body = null;
        }
        var shaped = new JsonObject { ["streamId"] = id };
        foreach (var field in fields)
        {
            var snake = string.Concat(field.Select(c => char.IsUpper(c) ? "_" + char.ToLowerInvariant(c) : c.ToString()));
            if (body is { ValueKind: JsonValueKind.Object } value
                && (value.TryGetProperty(field, out var found) || value.TryGetProperty(snake, out found)))
                shaped[field] = JsonNode.Parse(found.GetRawText());
        }
        if (action is not null) shaped["action"] = action;
        return JsonSerializer.SerializeToElement(shaped, JsonOptions);
    }
}
