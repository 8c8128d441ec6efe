namespace Dramenex.Daemon.ManagedDependencies;

/// <summary>
/// The daemon's view of the CLIProxy companion: finds which of the given base URLs answer as a
/// CLIProxy endpoint. No managed companion is launched by this host; it runs as a hosted service
/// so the companion's lifetime follows the daemon's once one is installed.
/// </summary>
public sealed class ManagedCliProxyRuntime : IHostedService
{
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<ManagedCliProxyRuntime> _logger;

    public ManagedCliProxyRuntime(IHttpClientFactory httpFactory, ILogger<ManagedCliProxyRuntime> logger)
    {
        _httpFactory = httpFactory;
        _logger = logger;
    }

    public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Probes each loopback base URL's model list; a URL that answers 2xx or 401 (a key is
    /// required) is a CLIProxy endpoint.
    /// </summary>
    public async Task<object> DiscoverAsync(IReadOnlyList<string> baseUrls, CancellationToken ct)
    {
        var client = _httpFactory.CreateClient(nameof(ManagedCliProxyRuntime));
        var found = new List<CliProxyAvailability>();
        foreach (var baseUrl in baseUrls)
        {
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) || !uri.IsLoopback)
                continue;
            try
            {
                using var probe = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, probe.Token);
                using var response = await client.GetAsync(new Uri(uri, "v1/models"), linked.Token).ConfigureAwait(false);
                if (response.IsSuccessStatusCode || response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    found.Add(new CliProxyAvailability(false, true, baseUrl.TrimEnd('/')));
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException && !ct.IsCancellationRequested)
            {
                _logger.LogDebug("CLIProxy probe of {BaseUrl} failed: {Error}", baseUrl, ex.Message);
            }
        }
        return new { ok = true, endpoints = found };
    }
}
