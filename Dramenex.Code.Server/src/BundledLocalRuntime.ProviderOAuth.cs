using System.Collections.Concurrent;
using System.Text.Json;

namespace Dramenex.Code.Server;

/// <summary>
/// Provider sign-in state that BundledLocalRuntime.ProviderAuthorization continues and completes.
/// </summary>
internal static partial class BundledLocalRuntime
{
    private static readonly TimeSpan PendingManagedCliProxyOAuthLifetime = TimeSpan.FromMinutes(10);

    // Sign-in continuations between the begin and the complete step, keyed by continuation id.
    private static readonly ConcurrentDictionary<string, PendingGeminiOAuth> PendingGeminiOAuthConnections = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, PendingManagedCliProxyOAuth> PendingManagedCliProxyOAuthConnections = new(StringComparer.Ordinal);

    /// <summary>
    /// Stores a completed LLM sign-in as an integration account of the provider, with the token
    /// JSON under "oauth" and any additional credential values beside it.
    /// </summary>
    private static Task<IResult> PersistLlmOAuthAsync(
        HttpContext http,
        BundledLocalDataStore store,
        InstalledLlmProviderRegistry llmProviders,
        LlmOAuthConnection connection,
        string authMethodId,
        IReadOnlyDictionary<string, string>? additionalCredentialValues)
    {
        _ = llmProviders;
        var oauthJson = connection.OAuthJson ?? "{}";
        var scopes = ReadGrantedOAuthScopes(oauthJson);
        try
        {
            var created = store.CreateIntegrationAccountWithId(connection.AccountId, new BundledLocalDataStore.CreateIntegrationAccountInput
            {
                Provider = connection.Provider.Id,
                AuthMethodId = authMethodId,
                AccountHandle = connection.AccountHandle,
                Scopes = scopes,
                ScopesProviderObserved = scopes.Count > 0,
                TokenPayload = JsonSerializer.Serialize(BuildOAuthCredentialValues(oauthJson, additionalCredentialValues)),
            });
            PublishProviderAccountChanged(http, connection.AccountId, created.Id);
            return Task.FromResult(Results.Json(created.Account, JsonOptions));
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return Task.FromResult(ProviderAuthorizationFailure("provider_authorization_failed", ex.Message, StatusCodes.Status400BadRequest));
        }
    }
}
