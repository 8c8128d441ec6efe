/*
 * Builds per-provider sign-in constraints and runs the continuation steps of provider OAuth
 * sign-in: choosing a Gemini Cloud project, and the managed CLIProxy flow that hands browser
 * sign-in to the account's local daemon. Pending continuations live in shared concurrent
 * dictionaries, each entry carrying an expiry. Each resolve path first sweeps expired entries,
 * then checks that the entry belongs to the caller, then removes the exact key-value pair so that
 * only one concurrent request can consume it. Helpers check daemon replies (OAuth bundle,
 * operation id, authorization URL), read granted scopes, and forward machine RPC calls to daemon
 * loopback endpoints or through the control router. Machine routes require that the bearer's
 * account owns the machine and that its daemon is reachable, starting the runtime on demand.
 */
using Dramenex.Auth;
using Dramenex.CodeAgent;
using Dramenex.Daemon;
using Dramenex.Daemon.Browser;
using Dramenex.NativeProcessIsolation;
using Dramenex.LiteRt;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts;
using Dramenex.PlatformServices;
using Dramenex.Wire;
using DramenexServiceCatalog = Dramenex.ServiceCatalog;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.FileProviders.Physical;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Server;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Dramenex.Code.Server;

static partial class BundledLocalRuntime
{
    /// <summary>
    /// Returns provider id, then auth method id, then a constraint object with state,
    /// missingCapabilities, reasonCode, userMessage and optionally allowedEnvironments. The legacy
    /// "cliproxy-oauth" entry is always present and marked unavailable. Per-provider entries are
    /// added only when androidCliProxyAvailable is true. Ordinal comparers make every key
    /// case-sensitive.
    /// </summary>
    internal static IReadOnlyDictionary<string, IReadOnlyDictionary<string, object>> BuildProviderAuthorizationConstraints(
        bool androidCliProxyAvailable)
    {
        var constraints = new Dictionary<string, IReadOnlyDictionary<string, object>>(StringComparer.Ordinal)
        {
            ["cliproxy-oauth"] = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["oauth-account"] = new Dictionary<string, object>(StringComparer.Ordinal)
                {
                    ["state"] = "unavailable",
                    ["missingCapabilities"] = Array.Empty<string>(),
                    ["reasonCode"] = "legacy_account_only",
                    ["userMessage"] = "Saved CLIProxy accounts remain supported, but new sign-in through this legacy method is unavailable. Connect to an existing CLIProxy service instead.",
                },
            },
        };

        // When the Android companion is available, each built-in provider with at least one method
        // whose protocol is managed-cliproxy-oauth and whose transports include "host-managed"
        // gets those methods restricted to the android-companion environment.
        if (androidCliProxyAvailable)
        {
            // One dictionary instance is shared as the value for every matching method of every
            // provider, so mutating it through any entry changes them all.
            var androidConstraint = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["state"] = "available",
                ["missingCapabilities"] = Array.Empty<string>(),
                ["allowedEnvironments"] = new[] { "android-companion" },
                ["reasonCode"] = "same_device_browser_required",
                ["userMessage"] = "Complete this sign-in on the Android companion that owns the provider authorization callback.",
            };
            foreach (var provider in BuiltInLlmDescriptors.All)
            {
                var methods = provider.AuthMethods
                    .Where(method =>
                        string.Equals(method.Protocol, "provider.managed-cliproxy-oauth", StringComparison.Ordinal)
                        && method.Transports.Contains("host-managed", StringComparer.Ordinal))
                    .ToArray();
                if (methods.Length > 0)
                {
                    // The indexer overwrites any earlier entry with the same provider id,
                    // including "cliproxy-oauth". ToDictionary throws if one provider lists two
                    // matching methods with the same id.
                    constraints[provider.Id] = methods.ToDictionary(
                        method => method.Id,
                        _ => (object)androidConstraint,
                        StringComparer.Ordinal);
                }
            }
        }

        return constraints;
    }

    /// <summary>
    /// True only for the three named provider ids combined with method id "provider-account" and
    /// the managed protocol. The "is … or …" pattern binds before the &amp;&amp; operators.
    /// </summary>
    private static bool IsManagedCliProxyMethod(DramenexServiceCatalog.LlmProviderContribution provider, DramenexServiceCatalog.LlmProviderAuthMethod method) =>
        provider.Id is "cliproxy-gemini-oauth" or "cliproxy-anthropic-oauth" or "cliproxy-openai-oauth"
        && method.Id == "provider-account"
        && method.Protocol == "provider.managed-cliproxy-oauth";

    /// <summary>
    /// Uniform failure body in which error and reasonCode carry the same value. The status is 409
    /// unless the caller passes another.
    /// </summary>
    private static IResult ProviderAuthorizationFailure(
        string error,
        string userMessage,
        int statusCode = StatusCodes.Status409Conflict) =>
        Results.Json(new { ok = false, error, reasonCode = error, userMessage }, JsonOptions, statusCode: statusCode);

    /// <summary>
    /// Second step of Gemini sign-in, when the user picks a Cloud project. Order: sweep expired
    /// entries, look up the continuation, check account and method, check the choice against the
    /// listed projects, then remove and persist. Removal comes after validation, so a wrong account
    /// or an invalid choice leaves the continuation in place for a retry until it expires.
    /// </summary>
    private static async Task<IResult> CompleteGeminiOAuthSelectionAsync(
        HttpContext http,
        string accountId,
        BundledLocalDataStore store,
        InstalledLlmProviderRegistry llmProviders,
        DramenexServiceCatalog.LlmProviderAuthMethod method,
        ProviderAuthorizationConnectBody? body)
    {
        RemoveExpiredPendingGeminiOAuthConnections();
        // The id is trimmed, so a null, empty or whitespace id falls into the expired branch
        // rather than a lookup.
        var continuationId = body?.ContinuationId?.Trim();
        if (string.IsNullOrWhiteSpace(continuationId)
            || !PendingGeminiOAuthConnections.TryGetValue(continuationId, out var pending))
        {
            return ProviderAuthorizationFailure(
                "provider_authorization_continuation_expired",
                "Google sign-in expired. Sign in again.",
                StatusCodes.Status410Gone);
        }
        if (!string.Equals(pending.Connection.AccountId, accountId, StringComparison.Ordinal)
            || !string.Equals(pending.AuthMethodId, method.Id, StringComparison.Ordinal))
        {
            return ProviderAuthorizationFailure(
                "provider_authorization_continuation_invalid",
                "This sign-in continuation does not belong to this account.",
                StatusCodes.Status403Forbidden);
        }
        // ChoiceId must equal a listed ProjectId exactly and case-sensitively. A ChoiceId that is
        // not a listed project leaves selected null and yields 400.
        var selected = pending.Projects.FirstOrDefault(candidate =>
            string.Equals(candidate.ProjectId, body?.ChoiceId, StringComparison.Ordinal));
        if (selected is null)
        {
            return ProviderAuthorizationFailure(
                "provider_authorization_choice_invalid",
                "Choose one of the listed Google Cloud projects.",
                StatusCodes.Status400BadRequest);
        }
        // The key-value removal succeeds only if the same pending object is still stored. If
        // another request or the sweep removed it first, this request reports expiry instead of
        // persisting a second time.
        if (!PendingGeminiOAuthConnections.TryRemove(new KeyValuePair<string, PendingGeminiOAuth>(continuationId, pending)))
        {
            return ProviderAuthorizationFailure(
                "provider_authorization_continuation_expired",
                "Google sign-in expired. Sign in again.",
                StatusCodes.Status410Gone);
        }
        // Persists the pending connection under the method id, with the chosen project carried as
        // the extra credential value googleCloudProjectId.
        return await PersistLlmOAuthAsync(
            http,
            store,
            llmProviders,
            pending.Connection,
            method.Id,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["googleCloudProjectId"] = selected.ProjectId,
            }).ConfigureAwait(false);
    }

    /// <summary>
    /// Starts managed CLIProxy sign-in on the account's daemon. It activates machine credentials,
    /// resolves the live loopback endpoint, asks the daemon to begin, validates the returned
    /// operation id and URL, stores a pending continuation under a random id, and returns a
    /// host-action telling the client to open the URL.
    /// </summary>
    private static async Task<IResult> BeginManagedCliProxyContinuationAsync(
        HttpContext http,
        DeviceAuthService auth,
        BundledLocalMachineCredentialRegistry machineCredentials,
        string accountId,
        string providerId,
        string methodId)
    {
        var activation = await machineCredentials.ActivateAsync(accountId, http.RequestAborted).ConfigureAwait(false);
        // Credentials must be found and a live daemon endpoint resolved; either failing gives 503
        // before any daemon call.
        if (!activation.Found || !TryResolveAccountDaemonLoopbackApiEndpoint(machineCredentials, accountId, out var endpoint))
        {
            return ProviderAuthorizationFailure("provider_auth_host_unavailable", "The Android sign-in host is unavailable.", StatusCodes.Status503ServiceUnavailable);
        }
        try
        {
            var response = await DaemonLoopbackApiProxy.PostJsonAsync(
                endpoint,
                "/llm/cliproxy/native/begin",
                null,
                JsonSerializer.SerializeToElement(new { accountId, provider = NativeCliProxyProviderKey(providerId) }, JsonOptions),
                60000,
                http.RequestAborted).ConfigureAwait(false);
            // A failed call, a non-object body, ok other than true, or a missing or non-string
            // operationId or authorizationUrl all count as a begin failure and return 502.
            if (!response.Success || !response.Json.HasValue
                || response.Json.Value.ValueKind != JsonValueKind.Object
                || response.Json.Value.TryGetProperty("ok", out var ok) == false
                || ok.ValueKind != JsonValueKind.True
                || response.Json.Value.TryGetProperty("operationId", out var operation) == false
                || operation.ValueKind != JsonValueKind.String
                || response.Json.Value.TryGetProperty("authorizationUrl", out var authorizationUrl) == false
                || authorizationUrl.ValueKind != JsonValueKind.String)
            {
                return ProviderAuthorizationFailure("provider_auth_begin_failed", "The provider sign-in could not be started.", StatusCodes.Status502BadGateway);
            }
            var operationId = operation.GetString()!;
            var url = authorizationUrl.GetString()!;
            // The operation id must be 32 lowercase hex characters, and the URL must be absolute
            // https with no user info, before anything is stored or sent to the client.
            if (!IsNativeCliProxyOperationId(operationId) || !IsSafeAuthorizationUrl(url))
            {
                return ProviderAuthorizationFailure("provider_auth_begin_failed", "The provider sign-in returned an invalid browser handoff.", StatusCodes.Status502BadGateway);
            }
            RemoveExpiredPendingManagedCliProxyConnections();
            // 24 random bytes become 48 lowercase hex characters, used as the continuation id the
            // client sends back on later steps.
            var continuationId = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            PendingManagedCliProxyOAuthConnections[continuationId] = new PendingManagedCliProxyOAuth(
                accountId,
                providerId,
                methodId,
                operationId,
                DateTimeOffset.UtcNow.Add(PendingManagedCliProxyOAuthLifetime));
            // no-store keeps the continuation id and authorization URL out of HTTP caches.
            http.Response.Headers.CacheControl = "no-store";
            return Results.Json(new { status = "host-action", action = "open-url", continuationId, url }, JsonOptions);
        }
        catch (OperationCanceledException) when (http.RequestAborted.IsCancellationRequested) { throw; }
        catch
        {
            // Cancellation caused by the client aborting is rethrown above. Any other exception,
            // including a cancellation that did not come from the request, becomes 502.
            return ProviderAuthorizationFailure("provider_auth_begin_failed", "The provider sign-in could not be started.", StatusCodes.Status502BadGateway);
        }
    }

    /// <summary>
    /// Returns either a failure result or the consumed pending entry, never both. Account, provider
    /// and method must all match. A mismatch leaves the entry stored, while a match removes it, so
    /// a continuation can be resolved only once.
    /// </summary>
    private static (IResult? Result, PendingManagedCliProxyOAuth? Pending) ResolvePendingManagedCliProxyContinuation(string continuationId, string accountId, string providerId, string methodId)
    {
        RemoveExpiredPendingManagedCliProxyConnections();
        if (string.IsNullOrWhiteSpace(continuationId) || !PendingManagedCliProxyOAuthConnections.TryGetValue(continuationId, out var pending))
        {
            return (ProviderAuthorizationFailure(
                "provider_authorization_continuation_expired",
                "Provider sign-in expired. Start again.",
                StatusCodes.Status410Gone), null);
        }
        if (!string.Equals(pending.AccountId, accountId, StringComparison.Ordinal)
            || !string.Equals(pending.ProviderId, providerId, StringComparison.Ordinal)
            || !string.Equals(pending.MethodId, methodId, StringComparison.Ordinal))
        {
            return (ProviderAuthorizationFailure(
                "provider_authorization_continuation_invalid",
                "This sign-in continuation does not belong to this account.",
                StatusCodes.Status403Forbidden), null);
        }
        if (!PendingManagedCliProxyOAuthConnections.TryRemove(new KeyValuePair<string, PendingManagedCliProxyOAuth>(continuationId, pending)))
        {
            return (ProviderAuthorizationFailure(
                "provider_authorization_continuation_expired",
                "Provider sign-in expired. Start again.",
                StatusCodes.Status410Gone), null);
        }
        return (null, pending);
    }

    private static async Task<IResult> CancelManagedCliProxyContinuationAsync(
        HttpContext http,
        BundledLocalMachineCredentialRegistry machineCredentials,
        string accountId,
        string providerId,
        string methodId,
        string continuationId)
    {
        var (result, pending) = ResolvePendingManagedCliProxyContinuation(continuationId, accountId, providerId, methodId);
        // A failure result from the resolver is returned as-is.
        if (result != null || pending == null) return result!;
        // The continuation has already been removed here, so if the daemon is unreachable a later
        // retry of the same id reports it as expired.
        if (!TryResolveAccountDaemonLoopbackApiEndpoint(machineCredentials, accountId, out var endpoint))
        {
            return ProviderAuthorizationFailure("provider_auth_host_unavailable", "The Android sign-in host is unavailable.", StatusCodes.Status503ServiceUnavailable);
        }
        try
        {
            // Best effort: the daemon's reply is ignored and non-abort exceptions are swallowed,
            // so the client receives "cancelled" whatever the daemon did.
            await DaemonLoopbackApiProxy.PostJsonAsync(
                endpoint,
                "/llm/cliproxy/native/cancel",
                null,
                JsonSerializer.SerializeToElement(new { accountId, provider = NativeCliProxyProviderKey(providerId), operationId = pending.OperationId }, JsonOptions),
                30000,
                http.RequestAborted).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (http.RequestAborted.IsCancellationRequested) { throw; }
        catch { }
        return Results.Json(new { status = "cancelled" }, JsonOptions);
    }

    /// <summary>
    /// Example: "0123456789abcdef0123456789abcdef" passes; the same string in uppercase, or one 31
    /// characters long, fails.
    /// </summary>
    private static bool IsNativeCliProxyOperationId(string? value) =>
        value is { Length: 32 } && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
    private static bool IsSafeAuthorizationUrl(string? value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrEmpty(uri.UserInfo);
    }

    /// <summary>
    /// Enumerating a ConcurrentDictionary while removing from it is allowed. The key-value
    /// TryRemove deletes an entry only if it was not replaced after being read. The sweep runs only
    /// when a begin or resolve call invokes it.
    /// </summary>
    private static void RemoveExpiredPendingManagedCliProxyConnections()
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var item in PendingManagedCliProxyOAuthConnections)
        {
            if (item.Value.ExpiresAt <= now) PendingManagedCliProxyOAuthConnections.TryRemove(item);
        }
    }

    /// <summary>
    /// Fire-and-forget: the returned task is discarded, so the response does not wait for it. It
    /// shares the request's abort token and may be cancelled if the client disconnects. Without a
    /// registered publisher it does nothing.
    /// </summary>
    private static void PublishProviderAccountChanged(HttpContext http, string accountId, string integrationAccountId)
    {
        var publisher = http.RequestServices.GetService<ControlEventPublisher>();
        if (publisher is null) return;
        _ = publisher.InvalidateAccountAsync(
            accountId,
            "provider-account-status",
            new { scope = "integration", integrationAccountId, reason = "provider-account-changed" },
            http.RequestAborted);
    }

    /// <summary>
    /// Unlike the managed sweep, this removes by key alone, so an entry replaced under the same key
    /// between the expiry check and the removal is also deleted.
    /// </summary>
    private static void RemoveExpiredPendingGeminiOAuthConnections()
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var item in PendingGeminiOAuthConnections)
        {
            if (item.Value.ExpiresAt <= now)
            {
                PendingGeminiOAuthConnections.TryRemove(item.Key, out _);
            }
        }
    }

    /// <summary>
    /// Starts from "oauth" mapped to the OAuth JSON. Additional pairs with a blank key or value are
    /// skipped. A non-blank "oauth" key among the additional values overwrites the OAuth JSON.
    /// </summary>
    private static Dictionary<string, string> BuildOAuthCredentialValues(
        string oauthJson,
        IReadOnlyDictionary<string, string>? additionalCredentialValues)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["oauth"] = oauthJson,
        };
        if (additionalCredentialValues != null)
        {
            foreach (var (key, value) in additionalCredentialValues)
            {
                if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(value))
                {
                    values[key] = value;
                }
            }
        }
        return values;
    }
    /// <summary>
    /// The output always holds the trimmed input, even when the match fails. It accepts either 6 to
    /// 63 characters of lowercase letters, digits and hyphens that start with a letter and do not
    /// end with a hyphen, or 6 to 20 digits. Example: " my-proj " becomes "my-proj" and matches,
    /// while "My-Proj" fails.
    /// </summary>
    private static bool TryNormalizeGoogleCloudProjectId(string? raw, out string projectId)
    {
        projectId = raw?.Trim() ?? string.Empty;
        return Regex.IsMatch(projectId, "^(?:[a-z][a-z0-9-]{4,61}[a-z0-9]|[0-9]{6,20})$");
    }
    /// <summary>
    /// Blank input gives null. Longer messages are cut to their first 512 characters.
    /// </summary>
    private static string? SafeProviderDiscoveryError(string? error)
    {
        if (string.IsNullOrWhiteSpace(error)) return null;
        return error.Length <= 512 ? error : error[..512];
    }

    /// <summary>
    /// Accepts only an object whose ok is true and whose oauth is an object with a non-blank string
    /// access_token. oauthJson receives the raw text of that oauth object. accountHandle is the
    /// trimmed account_id when it is a string, otherwise null. On failure the outputs stay empty
    /// and null.
    /// </summary>
    private static bool TryReadOAuthBundle(
        JsonElement? daemonResponse,
        out string oauthJson,
        out string? accountHandle)
    {
        oauthJson = string.Empty;
        accountHandle = null;
        if (daemonResponse is not { ValueKind: JsonValueKind.Object } record)
            return false;
        if (!record.TryGetProperty("ok", out var okValue) || okValue.ValueKind != JsonValueKind.True)
            return false;
        if (!record.TryGetProperty("oauth", out var oauth) || oauth.ValueKind != JsonValueKind.Object)
            return false;
        if (!oauth.TryGetProperty("access_token", out var token) || token.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(token.GetString()))
        {
            return false;
        }

        oauthJson = oauth.GetRawText();
        if (oauth.TryGetProperty("account_id", out var acctId) && acctId.ValueKind == JsonValueKind.String)
            accountHandle = acctId.GetString()?.Trim();

        return true;
    }

    /// <summary>
    /// Looks for "scope" case-insensitively. If more than one property matches, such as "scope" and
    /// "Scope", it returns empty rather than picking one. A string value is split on whitespace,
    /// empty parts are dropped and duplicates removed: "read write  read" gives ["read","write"].
    /// Malformed JSON also gives empty.
    /// </summary>
    internal static IReadOnlyList<string> ReadGrantedOAuthScopes(string? oauthJson)
    {
        if (string.IsNullOrWhiteSpace(oauthJson)) return [];
        try
        {
            using var document = JsonDocument.Parse(oauthJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return [];
            JsonElement scopeValue = default;
            var hasScope = false;
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (string.Equals(property.Name, "scope", StringComparison.OrdinalIgnoreCase))
                {
                    if (hasScope) return [];
                    scopeValue = property.Value;
                    hasScope = true;
                }
            }
            if (!hasScope) return [];
            if (scopeValue.ValueKind != JsonValueKind.String) return [];
            return (scopeValue.GetString() ?? string.Empty)
                .Split(null as char[], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>
    /// The daemon is located through the account's membership home directory. The result is false
    /// when no live daemon endpoint is found there.
    /// </summary>
    internal static bool TryResolveAccountDaemonLoopbackApiEndpoint(
        BundledLocalMachineCredentialRegistry machineCredentials,
        string accountId,
        out DaemonLoopbackApiEndpoint? endpoint)
        => LocalDaemonProbe.TryGetLiveDaemonLoopbackApiEndpoint(
            machineCredentials.GetMembershipHomeDirectory(accountId),
            out endpoint);

    /// <summary>
    /// Posts to /machine-rpc/invoke on a direct loopback endpoint; parameters are sent under
    /// "params", and no timeout is passed, so PostJsonAsync's own timeout applies.
    /// </summary>
    private static Task<DaemonLoopbackApiProxy.ForwardJsonResponse> InvokeDaemonMachineRpcAsync(
        DaemonLoopbackApiEndpoint? endpoint,
        string executionEnvironmentId,
        string workspaceRoot,
        string method,
        object? parameters,
        CancellationToken cancellationToken)
    {
        var request = JsonSerializer.SerializeToElement(
            new { executionEnvironmentId, workspaceRoot, method, @params = parameters },
            JsonOptions);
        return DaemonLoopbackApiProxy.PostJsonAsync(endpoint, "/machine-rpc/invoke", null, request, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Same request body, but routed through DaemonControlRouter by home directory, account and
    /// machine, with a default timeout of 60000 ms.
    /// </summary>
    private static Task<DaemonLoopbackApiProxy.ForwardJsonResponse> InvokeDaemonMachineRpcAsync(
        DaemonControlRouter router, string homeDir, string accountId, string machineId,
        string executionEnvironmentId,
        string workspaceRoot,
        string method,
        object? parameters,
        CancellationToken cancellationToken,
        int timeoutMs = 60000)
    {
        var request = JsonSerializer.SerializeToElement(
            new { executionEnvironmentId, workspaceRoot, method, @params = parameters },
            JsonOptions);
        return router.PostJsonAsync(homeDir, accountId, machineId, "/machine-rpc/invoke", null, request, timeoutMs: timeoutMs,
            cancellationToken: cancellationToken);
    }

    /// <summary>
    /// The grant must name the session's execution environment and exactly one allowed root.
    /// SingleOrDefault throws InvalidOperationException if it lists several. The root and the
    /// workspace must each lie within the other, which means the same path under the policy's
    /// comparison. Otherwise an ExecutionGrantException is thrown.
    /// </summary>
    private static void EnsurePtyAuthorizationMatches(
        ActiveDaemonPtySession session,
        MachineOperationAuthorization authorization)
    {
        var root = authorization.Grant.AllowedRoots.SingleOrDefault();
        if (!StringComparer.Ordinal.Equals(session.ExecutionEnvironmentId, authorization.Grant.ExecutionEnvironmentId) ||
            string.IsNullOrWhiteSpace(root) ||
            !ExecutionTargetPathPolicy.IsWithin(session.WorkspaceRoot, root) ||
            !ExecutionTargetPathPolicy.IsWithin(root, session.WorkspaceRoot))
        {
            throw new ExecutionGrantException(
                "invalid_execution_grant",
                "The terminal is bound to a different execution environment or workspace root.");
        }
    }
    /// <summary>Ensure the target machine is bound to this signed-in account and has a reachable account-scoped daemon control listener.</summary>
    private static async Task<IResult?> EnsureMachineControlRouteAsync(
        HttpContext http,
        DeviceAuthService auth,
        string homeDir,
        string accountId,
        string machineId)
    {
        // Ownership is checked against the raw Authorization header. A machine that does not
        // belong to the bearer's account gets 404 machine_not_found.
        var ownsMachine = await auth.MachineBelongsToBearerAccountAsync(
            http.Request.Headers.Authorization.ToString(),
            machineId,
            http.RequestAborted).ConfigureAwait(false);
        if (!ownsMachine)
            return Results.Json(new { ok = false, error = "machine_not_found" }, options: null, statusCode: StatusCodes.Status404NotFound);

        var router = http.RequestServices.GetRequiredService<DaemonControlRouter>();
        // Only when the daemon is unreachable and the machine runtime resolves locally does it ask
        // the optional runtime-demand service to start it. If no such service is registered, a
        // completed task is awaited instead.
        if (!router.IsReachable(homeDir, accountId, machineId) && TryResolveMachineRuntime(homeDir, machineId, out _, out _))
            await (http.RequestServices.GetService<ICellDaemonRuntimeDemand>()?.EnsureRuntimeAsync(accountId, http.RequestAborted) ?? Task.CompletedTask).ConfigureAwait(false);
        // Reachability is checked again after any start attempt; if it still fails, the result is
        // 503 daemon_unreachable.
        if (!router.IsReachable(homeDir, accountId, machineId))
            return Results.Json(new { ok = false, error = "daemon_unreachable" }, options: null, statusCode: StatusCodes.Status503ServiceUnavailable);
        // Null tells the caller the route is usable and it may proceed.
        return null;
    }
}
