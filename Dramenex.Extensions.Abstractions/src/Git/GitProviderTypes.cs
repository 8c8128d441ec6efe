using System.Text.Json.Serialization;

namespace Dramenex.Extensions.Abstractions.Git;

/// <summary>A normalized provider instance: its web root and its API root.</summary>
public sealed record GitProviderInstance(Uri BaseUri, Uri WebBaseUri, Uri ApiBaseUri)
{
    /// <summary>The URL the instance was normalized from, as NormalizeInstance accepts it again.</summary>
    public string InstanceUrl => BaseUri.AbsoluteUri;
}

/// <summary>The account a provider reports for a connection.</summary>
public sealed record GitProviderIdentity
{
    public string Id { get; init; } = "";
    public string? Username { get; init; }
    public string? DisplayName { get; init; }
    public string? Email { get; init; }
    public string? AvatarUrl { get; init; }
}

/// <summary>One linked provider account: which provider, which auth method, which instance.</summary>
public sealed record GitProviderConnection
{
    public string IntegrationAccountId { get; init; } = "";
    public string ProviderId { get; init; } = "";
    public string AuthMethodId { get; init; } = "";
    public required GitProviderInstance Instance { get; init; }
    public GitProviderIdentity? Identity { get; init; }
    public string? Label { get; init; }
    public IReadOnlyList<string> Scopes { get; init; } = [];
    public DateTimeOffset? ExpiresAt { get; init; }
}

/// <summary>The credential values kept for a connection, by binding name.</summary>
public sealed record GitProviderCredentialProfile
{
    public string? AccessToken { get; init; }
    public string? RefreshToken { get; init; }
    public string TokenType { get; init; } = "Bearer";
    public DateTimeOffset? ExpiresAt { get; init; }
    public IReadOnlyList<string> Scopes { get; init; } = [];
    public IReadOnlyDictionary<string, string> CredentialValues { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal);

    public bool Contains(string binding) =>
        CredentialValues.TryGetValue(binding, out var value) && !string.IsNullOrWhiteSpace(value);
}

public sealed record GitProviderCredentialField
{
    [JsonPropertyName("id")] public string Id { get; init; } = "";
    [JsonPropertyName("label")] public string Label { get; init; } = "";
    [JsonPropertyName("type")] public string Type { get; init; } = "";
    [JsonPropertyName("required")] public bool Required { get; init; }
    [JsonPropertyName("secret")] public bool Secret { get; init; }
    [JsonPropertyName("helpText")] public string? HelpText { get; init; }
    [JsonPropertyName("defaultValue")] public string? DefaultValue { get; init; }
}

public sealed record GitProviderAuthMethodDescriptor
{
    [JsonPropertyName("id")] public string Id { get; init; } = "";
    [JsonPropertyName("label")] public string Label { get; init; } = "";
    [JsonPropertyName("description")] public string? Description { get; init; }
    [JsonPropertyName("kind")] public string Kind { get; init; } = "";
    [JsonPropertyName("flow")] public string Flow { get; init; } = "";
    [JsonPropertyName("protocol")] public string Protocol { get; init; } = "";
    [JsonPropertyName("transports")] public IReadOnlyList<string> Transports { get; init; } = [];
    [JsonPropertyName("supportedEnvironments")] public IReadOnlyList<string> SupportedEnvironments { get; init; } = [];
    [JsonPropertyName("requiredCapabilities")] public IReadOnlyList<string> RequiredCapabilities { get; init; } = [];
    [JsonPropertyName("credentialBindings")] public IReadOnlyList<string> CredentialBindings { get; init; } = [];
    [JsonPropertyName("credentialFields")] public IReadOnlyList<GitProviderCredentialField> CredentialFields { get; init; } = [];
}

public sealed record GitProviderInstanceDescriptor
{
    [JsonPropertyName("defaultUrl")] public string? DefaultUrl { get; init; }
    [JsonPropertyName("label")] public string? Label { get; init; }
    [JsonPropertyName("urlLabel")] public string? UrlLabel { get; init; }
    [JsonPropertyName("placeholder")] public string? Placeholder { get; init; }
    [JsonPropertyName("allowCustomUrl")] public bool AllowCustomUrl { get; init; }
}

public sealed record GitProviderMcpResourceBindingDescriptor
{
    [JsonPropertyName("id")] public string Id { get; init; } = "";
    [JsonPropertyName("resourceType")] public string ResourceType { get; init; } = "";
    [JsonPropertyName("url")] public string? Url { get; init; }
    [JsonPropertyName("relativePath")] public string? RelativePath { get; init; }
    [JsonPropertyName("headerName")] public string HeaderName { get; init; } = "";
    [JsonPropertyName("headerValuePrefix")] public string HeaderValuePrefix { get; init; } = "";
    [JsonPropertyName("credentialBinding")] public string CredentialBinding { get; init; } = "";
    [JsonPropertyName("required")] public bool Required { get; init; }
    [JsonPropertyName("requiredScopes")] public IReadOnlyList<string> RequiredScopes { get; init; } = [];
    [JsonPropertyName("audience")] public string? Audience { get; init; }
}

public sealed record GitProviderMcpDescriptor
{
    [JsonPropertyName("resourceBindings")] public IReadOnlyList<GitProviderMcpResourceBindingDescriptor> ResourceBindings { get; init; } = [];
}
