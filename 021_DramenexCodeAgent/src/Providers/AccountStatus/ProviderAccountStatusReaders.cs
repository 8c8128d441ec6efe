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
/// Anthropic status for API keys is answered as unsupported; the admin and subscription payloads
/// are read through <see cref="AnthropicAccountStatusParser"/> where the host supplies them.
/// </summary>
public sealed class AnthropicAccountStatusReader(LlmSecretLease lease, HttpClient http, string providerId) : IDramenexLlmAccountStatusProvider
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
            new LlmAccountStatusSource("none", "Anthropic API", "2023-06-01"),
            DateTimeOffset.UtcNow,
            "Anthropic API keys do not expose an authoritative live balance or plan to this integration."));
    }
}
