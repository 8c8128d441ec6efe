using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Asks the hosted catalog's authority whether one package invocation is still entitled. The
/// endpoint is DRAMENEX_HOSTED_AUTHORITY_URL, else the hosted catalog host's
/// /v1/extensions/authority. Any answer other than an explicit grant is a denial.
/// </summary>
public sealed class HostedExtensionAuthorityClient(HttpClient? httpClient = null) : IHostedExtensionAuthorityClient
{
    public const string EndpointEnvironmentVariable = "DRAMENEX_HOSTED_AUTHORITY_URL";
    private const string DefaultEndpoint = "https://api.catalog.example/v1/extensions/authority";
    private static readonly HttpClient SharedClient = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly HttpClient _http = httpClient ?? SharedClient;

    public async Task<HostedExtensionAuthorityDecision> CheckAsync(
        HostedExtensionAuthorityRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var configured = Environment.GetEnvironmentVariable(EndpointEnvironmentVariable);
        var endpoint = string.IsNullOrWhiteSpace(configured) ? DefaultEndpoint : configured.Trim();
        try
        {
            using var response = await _http.PostAsJsonAsync(endpoint, request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return HostedExtensionAuthorityDecision.Denied("hosted-authority-http-" + (int)response.StatusCode);
            var answer = await response.Content.ReadFromJsonAsync<AuthorityAnswer>(cancellationToken).ConfigureAwait(false);
            return answer?.Allowed == true
                ? HostedExtensionAuthorityDecision.Granted()
                : HostedExtensionAuthorityDecision.Denied(answer?.Error ?? "hosted-authority-denied");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or NotSupportedException)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return HostedExtensionAuthorityDecision.Denied("hosted-authority-unavailable");
        }
    }

    private sealed record AuthorityAnswer(
        [property: JsonPropertyName("allowed")] bool Allowed,
        [property: JsonPropertyName("error")] string? Error);
}
