using System.Net.Http.Headers;
using System.Text.Json;
using Dramenex.Extensions.Abstractions.Llm;

namespace Dramenex.CodeAgent.Providers.AccountStatus;

/// <summary>
/// OpenAI API keys expose no authoritative live balance or plan to the key holder, so the status
/// is answered as unsupported, as for plain Gemini keys.
/// </summary>
public sealed class OpenAiAccountStatusReader(LlmSecretLease lease, HttpClient http, string providerId) : IDramenexLlmAccountStatusProvider
{
    private readonly LlmSecretLease _lease = lease ?? throw new ArgumentNullException(nameof(lease));
    private readonly HttpClient _http = http ?? throw new ArgumentNullException(nameof(http));

    public Task<LlmAccountStatusCapabilities> DescribeAccountStatusAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(new LlmAccountStatusCapabilities([], false));

    public Task<LlmAccountStatusSnapshot> ReadAccountStatusAsync(LlmAccountStatusContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        return Task.FromResult(LlmAccountStatusSnapshot.Unsupported(
            context,
            providerId,
            new LlmAccountStatusSource("none", "OpenAI API", "account-status/1.0.0"),
            DateTimeOffset.UtcNow,
            "OpenAI credentials do not expose an authoritative live balance or plan to this integration."));
    }
}

/// <summary>
/// Anthropic status for API keys is answered as unsupported. A subscription (OAuth) lease reads
/// its usage windows and profile, parsed through <see cref="AnthropicAccountStatusParser"/>: from
/// the lease's base URL when it has one (a managed CLIProxy runtime holds the sign-in and takes
/// its own key), else from Anthropic with the lease's OAuth access token.
/// </summary>
public sealed class AnthropicAccountStatusReader(LlmSecretLease lease, HttpClient http, string providerId) : IDramenexLlmAccountStatusProvider
{
    private static readonly Uri DefaultBaseAddress = new("https://api.anthropic.com/");
    private readonly LlmSecretLease _lease = lease ?? throw new ArgumentNullException(nameof(lease));
    private readonly HttpClient _http = http ?? throw new ArgumentNullException(nameof(http));

    public Task<LlmAccountStatusCapabilities> DescribeAccountStatusAsync(CancellationToken cancellationToken = default)
        => Task.FromResult(new LlmAccountStatusCapabilities([], false));

    public async Task<LlmAccountStatusSnapshot> ReadAccountStatusAsync(LlmAccountStatusContext context, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (!_lease.TryGet("oauth", out _))
            return LlmAccountStatusSnapshot.Unsupported(
                context,
                providerId,
                new LlmAccountStatusSource("none", "Anthropic API", "2023-06-01"),
                DateTimeOffset.UtcNow,
                "Anthropic API keys do not expose an authoritative live balance or plan to this integration.");
        var baseAddress = _lease.TryGet("baseUrl", out var baseUrl) ? new Uri(baseUrl) : DefaultBaseAddress;
        var token = OAuthCredentialSecrets.TryResolveAccessToken(_lease.Secrets) ?? (_lease.TryGet("apiKey", out var key) ? key : "");
        var (usage, failure) = await GetAsync(new Uri(baseAddress, "/api/oauth/usage"), token, cancellationToken).ConfigureAwait(false);
        if (usage is null)
            return new LlmAccountStatusSnapshot("error", new LlmAccountStatusIdentity(providerId, context.IntegrationAccountId, MachineId: context.MachineId),
                DateTimeOffset.UtcNow, new LlmAccountStatusSource("proxy", "anthropic", "oauth-2025-04-20"),
                Error: new LlmAccountStatusError("provider_unavailable", failure!));
        // Without a readable profile the snapshot has no plan and no provider account id.
        var (profile, _) = await GetAsync(new Uri(baseAddress, "/api/oauth/profile"), token, cancellationToken).ConfigureAwait(false);
        return AnthropicAccountStatusParser.ParseUsage(usage.Value, profile, context, providerId, DateTimeOffset.UtcNow);
    }

    private async Task<(JsonElement? Body, string? Failure)> GetAsync(Uri uri, string token, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.TryAddWithoutValidation("anthropic-beta", "oauth-2025-04-20");
        try
        {
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return (null, $"Anthropic answered the subscription status with HTTP {(int)response.StatusCode}.");
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            return (document.RootElement.Clone(), null);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return (null, "Anthropic's subscription status could not be read: " + ex.Message);
        }
    }
}
