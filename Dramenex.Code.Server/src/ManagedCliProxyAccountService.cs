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

    /// <summary>
    /// A managed account's runtime: its machine, runtime id, the health the runtime last reported and,
    /// where its loopback endpoint is on this host, whether it answers now. Null when the account
    /// has no managed runtime.
    /// </summary>
    public async Task<ManagedProviderRuntimeStatus?> GetStatusAsync(string accountId, string integrationAccountId, CancellationToken cancellationToken = default)
    {
        var managed = store.GetManagedCliProxyAccount(accountId, integrationAccountId);
        if (managed is null) return null;
        var profile = store.GetProviderCredentialProfile(accountId, integrationAccountId);
        var baseUrl = profile is not null && profile.Secrets.TryGetValue("baseUrl", out var url) && IsSafeLoopbackBaseUrl(url) ? url.TrimEnd('/') : null;
        var health = store.ListIntegrationAccounts(accountId)
            .Select(item => System.Text.Json.JsonSerializer.SerializeToElement(item, BundledLocalRuntime.JsonOptions))
            .FirstOrDefault(item => item.TryGetProperty("id", out var id) && id.GetString() == integrationAccountId);
        return new ManagedProviderRuntimeStatus(
            managed.IntegrationAccountId,
            managed.Provider,
            managed.MachineId,
            managed.RuntimeId,
            health.ValueKind == System.Text.Json.JsonValueKind.Object && health.TryGetProperty("healthStatus", out var status) ? status.GetString() : null,
            health.ValueKind == System.Text.Json.JsonValueKind.Object && health.TryGetProperty("healthDetail", out var detail) ? detail.GetString() : null,
            baseUrl,
            baseUrl is not null && await AnswersAsync(baseUrl, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>The account's managed accounts, each with its runtime status.</summary>
    public async Task<ManagedProviderDiscovery> DiscoverAsync(string accountId, CancellationToken cancellationToken = default)
    {
        var providers = new List<ManagedProviderRuntimeStatus>();
        foreach (var managed in store.ListManagedCliProxyAccounts(accountId))
        {
            if (await GetStatusAsync(accountId, managed.IntegrationAccountId, cancellationToken).ConfigureAwait(false) is { } status)
                providers.Add(status);
        }
        return new ManagedProviderDiscovery(true, providers);
    }

    /// <summary>A CLIProxy endpoint answers its model list with 2xx, or 401 when a key is required.</summary>
    private static async Task<bool> AnswersAsync(string baseUrl, CancellationToken cancellationToken)
    {
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        try
        {
            using var response = await client.GetAsync(baseUrl + "/v1/models", cancellationToken).ConfigureAwait(false);
            return response.IsSuccessStatusCode || response.StatusCode == System.Net.HttpStatusCode.Unauthorized;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }
}

internal sealed record ManagedProviderRuntimeStatus(
    string Id,
    string Provider,
    string MachineId,
    string RuntimeId,
    string? HealthStatus,
    string? HealthDetail,
    string? BaseUrl,
    bool Reachable);

internal sealed record ManagedProviderDiscovery(bool Ok, IReadOnlyList<ManagedProviderRuntimeStatus> Providers);
