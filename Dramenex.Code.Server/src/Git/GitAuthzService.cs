/*
 * Builds a lookup of GitLab OAuth client settings from a JSON object whose property names are
 * GitLab instance URLs, reading it once at construction from the argument or an environment
 * variable. Parse validates each entry on its own and silently drops any that fail, so bad
 * configuration yields fewer clients rather than an exception. Resolve normalizes the caller's
 * base URI with the same policy Parse uses for keys, so the two must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dramenex.Extensions.Abstractions.Git;

namespace Dramenex.Code.Server.Git;

public sealed record GitLabOAuthClientConfiguration(
    string ClientId,
    Uri RedirectUri,
    IReadOnlyList<string> RegisteredScopes);

public sealed class EnvironmentGitLabOAuthClientRegistry : IGitLabOAuthClientRegistry
{
    public const string EnvironmentVariable = "DRAMENEX_GITLAB_OAUTH_CLIENTS_JSON";
    /// <summary>
    /// Ordinal matching makes scope names case-sensitive, and one unsupported scope rejects the
    /// whole entry.
    /// </summary>
    private static readonly HashSet<string> SupportedRegisteredScopes =
        new(StringComparer.Ordinal) { "api", "read_repository", "mcp" };
    private readonly IReadOnlyDictionary<string, GitLabOAuthClientConfiguration> _clients;
    /// <summary>
    /// A non-null argument wins over the environment variable; parsing happens only here, so later
    /// environment changes are not seen.
    /// </summary>
    public EnvironmentGitLabOAuthClientRegistry(string? json = null)
    {
        json ??= Environment.GetEnvironmentVariable(EnvironmentVariable);
        _clients = Parse(json);
    }

    public GitLabOAuthClientConfiguration? Resolve(GitProviderInstance instance)
    {
        if (instance?.BaseUri is null) return null;
        // The key must be produced exactly as Parse stored it, through the same Normalize call.
        string key = GitLabInstancePolicy.Normalize(instance.BaseUri.AbsoluteUri).InstanceUrl;
        return _clients.TryGetValue(key, out GitLabOAuthClientConfiguration? value) ? value : null;
    }

    private static IReadOnlyDictionary<string, GitLabOAuthClientConfiguration> Parse(string? json)
    {
        // Keys compare ignoring case, so URLs differing only in letter case share one slot.
        var values = new Dictionary<string, GitLabOAuthClientConfiguration>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json)) return values;
        // Malformed JSON throws before any entry is added, leaving the registry empty.
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) return values;
            foreach (System.Text.Json.JsonProperty property in document.RootElement.EnumerateObject())
            {
                try
                {
                    // Normalize runs before the value-kind check, so an invalid instance name
                    // throws and is swallowed by the per-entry catch.
                    GitProviderInstance normalized = GitLabInstancePolicy.Normalize(property.Name);
                    if (property.Value.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
                    string? clientId = ReadString(property.Value, "clientId")?.Trim();
                    string? redirectText = ReadString(property.Value, "redirectUri")?.Trim();
                    var parsedScopes = ReadStringArray(property.Value, "scopes");
                    // An entry survives only with a non-blank clientId, an absolute redirect URI
                    // the adapter allows, and a non-empty list of supported scopes.
                    if (string.IsNullOrWhiteSpace(clientId) ||
                        !Uri.TryCreate(redirectText, UriKind.Absolute, out Uri? redirect) ||
                        !GitLabAuthorizationAdapter.IsAllowedRedirectUri(redirect) ||
                        parsedScopes.Count == 0 ||
                        parsedScopes.Any(scope => !SupportedRegisteredScopes.Contains(scope)))
                            continue;
                    // If two properties normalize to the same URL, the later one overwrites the
                    // earlier.
                    values[normalized.InstanceUrl] = new GitLabOAuthClientConfiguration(clientId, redirect, parsedScopes);
                }
                catch (Exception exception) when (
                    exception is GitProviderException or UriFormatException or ArgumentException)
                {
                }
            }
        }
        catch (System.Text.Json.JsonException) { }
        return values;
    }

    private static string? ReadString(System.Text.Json.JsonElement element, string name) =>
        element.TryGetProperty(name, out System.Text.Json.JsonElement value) &&
        value.ValueKind == System.Text.Json.JsonValueKind.String ? value.GetString() : null;

    private static IReadOnlyList<string> ReadStringArray(
        System.Text.Json.JsonElement element,
        string name)
    {
        // An empty result here makes Parse reject the entry.
        if (!element.TryGetProperty(name, out System.Text.Json.JsonElement value) ||
            value.ValueKind != System.Text.Json.JsonValueKind.Array) return [];
        var scopes = new List<string>();
        foreach (System.Text.Json.JsonElement scope in value.EnumerateArray())
        {
            // One bad element empties the whole list rather than being skipped.
            if (scope.ValueKind != System.Text.Json.JsonValueKind.String ||
                string.IsNullOrWhiteSpace(scope.GetString()) ||
                scope.GetString()!.Any(char.IsControl)) return [];
            scopes.Add(scope.GetString()!);
        }
        // Duplicates collapse, for example api, api, mcp becomes api, mcp.
        return scopes.Distinct(StringComparer.Ordinal).ToArray();
    }
}
