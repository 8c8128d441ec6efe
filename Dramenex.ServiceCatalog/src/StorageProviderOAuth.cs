using System.Text.Json.Serialization;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Non-secret OAuth client configuration for an own-an-account storage provider. No client
/// secret appears here.
/// </summary>
public sealed record StorageProviderOAuth
{
    /// <summary>The provider's OAuth authorization endpoint URL.</summary>
    [JsonPropertyName("authorizationUrl")]
    public required string AuthorizationUrl { get; init; }

    /// <summary>The provider's OAuth token endpoint URL.</summary>
    [JsonPropertyName("tokenUrl")]
    public required string TokenUrl { get; init; }

    /// <summary>The OAuth scopes to request.</summary>
    [JsonPropertyName("scopes")]
    public IReadOnlyList<string> Scopes { get; init; } = Array.Empty<string>();

    /// <summary>The provider's default (public) OAuth client id, if one ships with the module.</summary>
    [JsonPropertyName("defaultClientId")]
    public string? DefaultClientId { get; init; }

    /// <summary>The callback path this module's OAuth flow assumes; defaults to
    /// <c>/v1/storage/oauth/callback</c>.</summary>
    [JsonPropertyName("redirectPath")]
    public string RedirectPath { get; init; } = "/v1/storage/oauth/callback";

    /// <summary>Whether PKCE is required; defaults to true.</summary>
    [JsonPropertyName("pkce")]
    public bool Pkce { get; init; } = true;
}
