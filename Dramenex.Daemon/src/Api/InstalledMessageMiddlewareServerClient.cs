using System.Net.Http.Json;
using System.Text.Json;
using Dramenex.Daemon.Configuration;
using Dramenex.Extensions.Abstractions.Middleware;
using Microsoft.Extensions.Options;

namespace Dramenex.Daemon.Api;

/// <summary>
/// Calls the server's message-middleware bridge for a session: which hooks its installed
/// middleware has (GET /api/extensions/message-middleware/hooks) and one hook run (POST
/// /api/extensions/message-middleware/invoke). Bearer tokens come from the auth handler.
/// </summary>
public sealed class InstalledMessageMiddlewareServerClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly IOptions<DramenexOptions> _options;

    public InstalledMessageMiddlewareServerClient(HttpClient http, IOptions<DramenexOptions> options)
    {
        _http = http;
        _options = options;
    }

    public async Task<IReadOnlyList<string>> GetHooksAsync(string sessionId, CancellationToken ct)
    {
        // GetFromJsonAsync throws on a non-success status. A null body yields no hooks.
        var response = await _http.GetFromJsonAsync<HooksPayload>(
            Url("/api/extensions/message-middleware/hooks?sessionId=" + Uri.EscapeDataString(sessionId)), Json, ct)
            .ConfigureAwait(false);
        return response?.Hooks ?? [];
    }

    public async Task<T> InvokeAsync<T>(string sessionId, string operation, object input, CancellationToken ct)
    {
        using var response = await _http.PostAsJsonAsync(
            Url("/api/extensions/message-middleware/invoke"),
            new { sessionId, operation, input },
            Json,
            ct).ConfigureAwait(false);
        // A failure carries the status code and body, for example "message_middleware_500:
        // <body>".
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new InvalidOperationException($"message_middleware_{(int)response.StatusCode}: {body}");
        }
        // A JSON null body is treated as a failure rather than returned as a default value.
        return (await response.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false))
            ?? throw new InvalidOperationException("message_middleware_empty_response");
    }

    /// <summary>
    /// Trimming the trailing slash keeps a base URL that ends in "/" from producing a double slash
    /// before the path.
    /// </summary>
    private string Url(string path) => _options.Value.EffectiveServerUrl.TrimEnd('/') + path;

    private sealed record HooksPayload(IReadOnlyList<string>? Hooks);
}
