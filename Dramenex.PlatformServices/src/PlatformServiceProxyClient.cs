using System.Net.Http.Json;
using System.Text.Json;

namespace Dramenex.PlatformServices;

/// <summary>
/// Calls platform service module APIs on their local loopback ports.
/// </summary>
public sealed class PlatformServiceProxyClient
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    public PlatformServiceProxyClient(HttpClient? http = null)
    {
        // When no client is passed in, each request gets a 15-second timeout.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    public async Task<object?> TryForwardAsync(
        string homeDir,
        string moduleId,
        HttpMethod method,
        string path,
        JsonElement body,
        CancellationToken ct = default)
    {
        var state = PlatformServiceStateReader.TryRead(homeDir, moduleId);
        // "is not > 0" is also true when the state or the port is null.
        if (state?.DaemonLoopbackApiPort is not > 0 || !PlatformServiceStateReader.IsProcessAlive(state))
            return null;

        var url = $"http://127.0.0.1:{state.DaemonLoopbackApiPort}{EnsureLeadingSlash(path)}";

        using var request = new HttpRequestMessage(method, url);
        // A body is sent only for methods other than GET and HEAD, and only when one was given; a
        // default JsonElement has kind Undefined.
        if (method != HttpMethod.Get && method != HttpMethod.Head && body.ValueKind != JsonValueKind.Undefined)
            request.Content = new StringContent(body.GetRawText(), System.Text.Encoding.UTF8, "application/json");

        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Platform service {moduleId} returned HTTP {(int)response.StatusCode}: {text}");

        if (string.IsNullOrWhiteSpace(text))
            return new { ok = true };

        // Deserializing to object gives a JsonElement that holds the module's JSON as it was sent.
        return JsonSerializer.Deserialize<object>(text, JsonOptions);
    }

    /// <summary>
    /// Example: "status" becomes "/status", so it can be added directly after the port.
    /// </summary>
    private static string EnsureLeadingSlash(string path)
        => path.StartsWith("/", StringComparison.Ordinal) ? path : "/" + path;
}
