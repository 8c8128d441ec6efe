namespace Dramenex.Code.Server;

/// <summary>
/// Provider accounts served by a CLI proxy runtime that the cell manages on one machine. A managed
/// account's credentials (the runtime's loopback base URL and key) are only usable on the machine
/// that runs it, and only while the store holds that runtime's binding.
/// </summary>
internal sealed class ManagedCliProxyAccountService(BundledLocalDataStore store)
{
    public static bool IsManagedProvider(string? providerId) =>
        providerId is not null && BuiltInLlmDescriptors.IsManagedCliProxyProviderId(providerId);

    /// <summary>
    /// An absolute http URL on a loopback host, with no credentials, query or fragment.
    /// </summary>
    public static bool IsSafeLoopbackBaseUrl(string? baseUrl) =>
        Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
        && uri.IsLoopback
        && string.IsNullOrEmpty(uri.UserInfo)
        && string.IsNullOrEmpty(uri.Query)
        && string.IsNullOrEmpty(uri.Fragment);

    public Task<BundledLocalDataStore.LlmCredentialProfile?> ResolveLlmCredentialProfileAsync(
        string accountId, string integrationAccountId, string? machineId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var profile = store.GetLlmCredentialProfile(accountId, integrationAccountId);
        return Task.FromResult(profile is not null && IsUsable(accountId, integrationAccountId, profile.Provider, profile.Secrets, machineId) ? profile : null);
    }

    public Task<BundledLocalDataStore.ProviderCredentialProfile?> ResolveProviderCredentialProfileAsync(
        string accountId, string providerAccountId, string? machineId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var profile = store.GetProviderCredentialProfile(accountId, providerAccountId);
        return Task.FromResult(profile is not null && IsUsable(accountId, providerAccountId, profile.Provider, profile.Secrets, machineId) ? profile : null);
    }

    /// <summary>
    /// Usable when the account is a managed one bound to a runtime on the asked machine and its
    /// stored credentials point at a loopback runtime with a key.
    /// </summary>
    private bool IsUsable(string accountId, string integrationAccountId, string provider, IReadOnlyDictionary<string, string> secrets, string? machineId)
    {
        if (!IsManagedProvider(provider)) return false;
        var managed = store.GetManagedCliProxyAccount(accountId, integrationAccountId);
        return managed is not null
            && (string.IsNullOrWhiteSpace(machineId) || string.Equals(managed.MachineId, machineId, StringComparison.Ordinal))
            && secrets.TryGetValue("baseUrl", out var baseUrl) && IsSafeLoopbackBaseUrl(baseUrl)
            && secrets.TryGetValue("apiKey", out var apiKey) && !string.IsNullOrWhiteSpace(apiKey);
    }
}
