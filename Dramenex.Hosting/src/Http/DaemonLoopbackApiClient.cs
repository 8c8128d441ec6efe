using System.Net.Http.Json;
using System.Text;
using Dramenex.Hosting.Abstractions;

namespace Dramenex.Hosting.Http;

/// <summary>REST client for a daemon loopback API on 127.0.0.1.</summary>
public sealed class DaemonLoopbackApiClient : IDaemonLoopbackApiClient
{
    private readonly HttpClient _http;
    private readonly Uri _baseUri;

    public DaemonLoopbackApiClient(HttpClient http, int daemonLoopbackApiPort = 6090)
    {
        _http = http;
        _baseUri = new Uri($"http://127.0.0.1:{daemonLoopbackApiPort}/");
    }

    public async Task<System.Text.Json.JsonElement?> GetAsync(string path, CancellationToken ct = default)
    {
        var response = await _http.GetAsync(new Uri(_baseUri, path.TrimStart('/')), ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        return await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>(ct).ConfigureAwait(false);
    }

    public async Task<System.Text.Json.JsonElement?> PostAsync(string path, System.Text.Json.JsonElement? body = null, CancellationToken ct = default)
    {
        // A missing body is sent as the empty JSON object "{}".
        using var content = body == null
            ? new StringContent("{}", Encoding.UTF8, "application/json")
            : new StringContent(body.Value.GetRawText(), Encoding.UTF8, "application/json");
        var response = await _http.PostAsync(new Uri(_baseUri, path.TrimStart('/')), content, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        return await response.Content.ReadFromJsonAsync<System.Text.Json.JsonElement>(ct).ConfigureAwait(false);
    }

    public async Task<bool> HealthOkAsync(CancellationToken ct = default)
    {
        var health = await GetAsync("/health", ct).ConfigureAwait(false);
        // Returns false for an error status, non-object JSON, a missing ok, or an ok that is not
        // literally true, such as the string "true" or 1.
        return health is { ValueKind: System.Text.Json.JsonValueKind.Object } j &&
               j.TryGetProperty("ok", out var ok) && ok.ValueKind == System.Text.Json.JsonValueKind.True;
    }
}
