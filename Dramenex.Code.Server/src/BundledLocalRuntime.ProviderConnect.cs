using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.Auth;

namespace Dramenex.Code.Server;

/// <summary>
/// ConnectProviderAuthorizationAsync, which EndpointRoutes.AuthorizeProviderAsync (.EndpointRoutes) forwards to:
/// it joins the sign-in pieces of BundledLocalRuntime.ProviderAuthorization and .ProviderOAuth by the method's protocol.
/// The account's daemon host signs in (OpenAI and Google accounts through its loopback OAuth, the
/// managed CLIProxy accounts through its native flow); a Google account with several Cloud
/// projects is kept as a continuation until the client picks one (action "select").
/// </summary>
internal static partial class BundledLocalRuntime
{
    /// <summary>
    /// Deadline stamped on each pending Google project choice. Entries past it are purged before a
    /// new one is stored.
    /// </summary>
    private static readonly TimeSpan PendingGeminiOAuthLifetime = TimeSpan.FromMinutes(10);

    internal static async Task<IResult> ConnectProviderAuthorizationAsync(
        HttpContext http,
        DeviceAuthService auth,
        BundledLocalMachineCredentialRegistry machineCredentials,
        BundledLocalDataStore store,
        InstalledLlmProviderRegistry llmProviders,
        string providerId,
        string methodId)
    {
        // Every path below needs the code:session scope, and claims.AccountId scopes the daemon,
        // the store and the continuations.
        var (denied, claims) = AuthorizeWithClaims(http, auth, "code:session");
        if (denied is not null) return denied;
        var provider = llmProviders.FindProvider(providerId);
        if (provider is null)
            return ProviderAuthorizationFailure("provider_not_found", "The provider is not installed.", StatusCodes.Status404NotFound);
        var method = provider.AuthMethods.FirstOrDefault(candidate => string.Equals(candidate.Id, methodId, StringComparison.Ordinal));
        if (method is null)
            return ProviderAuthorizationFailure("auth_method_not_found", "The provider has no such sign-in method.", StatusCodes.Status404NotFound);

        ProviderAuthorizationConnectBody? body = null;
        // A chunked request carries no Content-Length, so Transfer-Encoding also counts. With
        // neither, body stays null and the default action applies.
        if (http.Request.ContentLength is > 0 || http.Request.Headers.TransferEncoding.Count > 0)
        {
            try
            {
                body = await http.Request.ReadFromJsonAsync<ProviderAuthorizationConnectBody>(JsonOptions, http.RequestAborted).ConfigureAwait(false);
            }
            catch (JsonException)
            {
                return ProviderAuthorizationFailure("invalid_json", "Request body must be valid JSON.", StatusCodes.Status400BadRequest);
            }
        }

        // Managed CLIProxy methods branch off before any protocol mapping. Every action except
        // "cancel", including no action, begins a new continuation. A missing continuation id is
        // passed as "".
        if (IsManagedCliProxyMethod(provider, method))
        {
            return string.Equals(body?.Action, "cancel", StringComparison.Ordinal)
                ? await CancelManagedCliProxyContinuationAsync(http, machineCredentials, claims.AccountId, provider.Id, method.Id, body?.ContinuationId ?? "").ConfigureAwait(false)
                : await BeginManagedCliProxyContinuationAsync(http, auth, machineCredentials, claims.AccountId, provider.Id, method.Id).ConfigureAwait(false);
        }

        // Only these two protocols sign in through the daemon. Any other protocol gets 409.
        var daemonPath = method.Protocol switch
        {
            "provider.openai-codex-oauth" => "/llm/openai-oauth/connect",
            "provider.gemini-oauth" => "/llm/gemini-oauth/connect",
            _ => null,
        };
        if (daemonPath is null)
            return ProviderAuthorizationFailure("auth_method_not_supported", "This sign-in method is connected with its credential fields, not a sign-in.", StatusCodes.Status409Conflict);
        // "select" is handled before the host is activated, because finishing a choice needs no
        // new sign-in.
        if (method.Protocol == "provider.gemini-oauth" && string.Equals(body?.Action, "select", StringComparison.Ordinal))
            return await CompleteGeminiOAuthSelectionAsync(http, claims.AccountId, store, llmProviders, method, body).ConfigureAwait(false);

        // Both the machine credential and a loopback endpoint must be found, or the result is 503.
        var activation = await machineCredentials.ActivateAsync(claims.AccountId, http.RequestAborted).ConfigureAwait(false);
        if (!activation.Found || !TryResolveAccountDaemonLoopbackApiEndpoint(machineCredentials, claims.AccountId, out var endpoint))
            return ProviderAuthorizationFailure("provider_auth_host_unavailable", "The sign-in host is unavailable.", StatusCodes.Status503ServiceUnavailable);
        DaemonLoopbackApiProxy.ForwardJsonResponse response;
        // A cancellation caused by the client aborting is rethrown. Every other failure, including
        // a timeout after 600_000 ms (ten minutes), becomes 502.
        try
        {
            // The user signs in in the host's browser; the sign-in may take minutes.
            response = await DaemonLoopbackApiProxy.PostJsonAsync(endpoint, daemonPath, null, JsonSerializer.SerializeToElement(new { }), 600_000, http.RequestAborted).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (http.RequestAborted.IsCancellationRequested) { throw; }
        catch
        {
            return ProviderAuthorizationFailure("provider_auth_begin_failed", "The provider sign-in could not be started.", StatusCodes.Status502BadGateway);
        }
        // Success needs an object with "ok": true and an "oauth" object. Otherwise the daemon's
        // "error" string, filtered by SafeProviderDiscoveryError, is used, or the generic text if
        // there is none.
        if (!response.Success || response.Json is not { ValueKind: JsonValueKind.Object } answer
            || !answer.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True
            || !answer.TryGetProperty("oauth", out var oauth) || oauth.ValueKind != JsonValueKind.Object)
        {
            var error = response.Json is { ValueKind: JsonValueKind.Object } failed && failed.TryGetProperty("error", out var reason) && reason.ValueKind == JsonValueKind.String
                ? SafeProviderDiscoveryError(reason.GetString())
                : null;
            return ProviderAuthorizationFailure("provider_authorization_failed", error ?? "The provider sign-in did not complete.", StatusCodes.Status502BadGateway);
        }

        var oauthJson = oauth.GetRawText();
        // The handle is oauth.account_id only when it is a string; otherwise it is null.
        var handle = oauth.TryGetProperty("account_id", out var accountHandle) && accountHandle.ValueKind == JsonValueKind.String ? accountHandle.GetString() : null;
        var connection = new LlmOAuthConnection(claims.AccountId, provider, oauthJson, handle);
        // Protocols other than Gemini are stored at once with no extra settings.
        if (method.Protocol != "provider.gemini-oauth")
            return await PersistLlmOAuthAsync(http, store, llmProviders, connection, method.Id, null).ConfigureAwait(false);

        // A Google account runs on one Cloud project: one found is taken, several are offered.
        var projects = await new GeminiOAuthProjectDiscovery(http.RequestServices.GetRequiredService<IHttpClientFactory>().CreateClient())
            .DiscoverAsync(oauthJson, http.RequestAborted).ConfigureAwait(false);
        // With no project found, the connection is stored without googleCloudProjectId. With
        // exactly one, that project's id is stored.
        if (projects.Count <= 1)
        {
            return await PersistLlmOAuthAsync(http, store, llmProviders, connection, method.Id,
                projects.Count == 0 ? null : new Dictionary<string, string>(StringComparer.Ordinal) { ["googleCloudProjectId"] = projects[0].ProjectId }).ConfigureAwait(false);
        }
        // Expired continuations are dropped first, so abandoned choices do not pile up.
        RemoveExpiredPendingGeminiOAuthConnections();
        // 24 random bytes give a 48-character lowercase hex id.
        var continuationId = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        PendingGeminiOAuthConnections[continuationId] = new PendingGeminiOAuth(connection, method.Id, projects, DateTimeOffset.UtcNow.Add(PendingGeminiOAuthLifetime));
        // The response holds the continuation id that completes the sign-in, so it must not be
        // cached.
        http.Response.Headers.CacheControl = "no-store";
        var options = new Lambdas();
        return Results.Json(new { status = "choice-required", action = "select", continuationId, choices = projects.Select(options.ToProjectOption).ToArray() }, JsonOptions);
    }
}
