/*
 * Checks that a stored credential fits an MCP provider account binding and extracts the secret
 * token to send in that binding's header. The record carries the binding. The validator checks its
 * required fields, header name and prefix, then matches the credential's provider and its
 * "mcp:"-prefixed capability, and looks up the secret named by CredentialBinding.
 */
using System.Text.RegularExpressions;
using Dramenex.Daemon.Api;

namespace Dramenex.Daemon.Mcp;

public sealed record McpProviderAccountBinding(
    string ProviderId,
    string ResourceBindingId,
    string ResourceType,
    string IntegrationAccountId,
    string HeaderName,
    string HeaderValuePrefix,
    string CredentialBinding,
    IReadOnlyList<string> RequiredScopes,
    string Audience,
    bool Required = true,
    System.Text.Json.JsonElement? ObservationProfile = null);

internal static class McpProviderBindingValidation
{
    /// <summary>
    /// Header names must be 1 to 256 characters from the HTTP token character set.
    /// </summary>
    private static readonly Regex HeaderNamePattern = new(
        "^[!#$%&'*+.^_`|~0-9A-Za-z-]{1,256}$",
        RegexOptions.Compiled);

    private const int MaxTokenLength = 8192;

    public static string RequireToken(
        McpProviderAccountBinding binding,
        LlmCredentialDto credential)
    {
        // All checks share one throw with a fixed message, so the caller cannot tell which check
        // failed.
        if (string.IsNullOrWhiteSpace(binding.ProviderId) ||
            string.IsNullOrWhiteSpace(binding.ResourceBindingId) ||
            string.IsNullOrWhiteSpace(binding.ResourceType) ||
            string.IsNullOrWhiteSpace(binding.IntegrationAccountId) ||
            string.IsNullOrWhiteSpace(binding.CredentialBinding) ||
            !HeaderNamePattern.IsMatch(binding.HeaderName) ||
            binding.HeaderValuePrefix.Length > 64 ||
            binding.HeaderValuePrefix.Any(char.IsControl) ||
            !string.Equals(
                credential.Provider,
                binding.ProviderId,
                StringComparison.Ordinal) ||
            !string.Equals(
                credential.Capability,
                "mcp:" + binding.ResourceBindingId,
                StringComparison.Ordinal) ||
            !credential.Secrets.TryGetValue(
                binding.CredentialBinding,
                out var token) ||
            string.IsNullOrWhiteSpace(token) ||
            token.Length > MaxTokenLength ||
            token.Any(char.IsControl))
        {
            throw new InvalidOperationException(
                "MCP provider credential binding is invalid.");
        }

        // Length and control-character checks run on the untrimmed token, so " abc " passes and
        // returns "abc".
        return token.Trim();
    }
}
