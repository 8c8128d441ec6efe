using System.Text.Json;

namespace Dramenex.CodeAgent.Providers;

/// <summary>
/// Reads the host-managed OAuth credential: the "oauth" secret holds the token JSON
/// (access_token, account_id, ...) as the host stores it.
/// </summary>
internal static class OAuthCredentialSecrets
{
    public static string? TryResolveAccessToken(IReadOnlyDictionary<string, string> secrets)
        => ReadTokenField(secrets, "access_token");

    public static string? TryResolveAccountId(IReadOnlyDictionary<string, string> secrets)
        => ReadTokenField(secrets, "account_id");

    private static string? ReadTokenField(IReadOnlyDictionary<string, string> secrets, string field)
    {
        if (!secrets.TryGetValue("oauth", out var json) || string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty(field, out var value)
                   && value.ValueKind == JsonValueKind.String
                   && !string.IsNullOrWhiteSpace(value.GetString())
                ? value.GetString()!.Trim()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>
/// The ChatGPT-account (OAuth) Responses backend. DRAMENEX_OPENAI_OAUTH_RESPONSES_URL points it
/// elsewhere, e.g. at a local stand-in.
/// </summary>
internal static class OpenAiOAuthBackend
{
    public static Uri ResponsesEndpoint { get; } = new(
        Environment.GetEnvironmentVariable("DRAMENEX_OPENAI_OAUTH_RESPONSES_URL") is { Length: > 0 } configured
            ? configured
            : "https://chatgpt.com/backend-api/codex/responses");
}
