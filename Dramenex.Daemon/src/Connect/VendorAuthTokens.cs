using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Connect;

/// <summary>
/// Tokens captured by the daemon's local loopback OAuth handler. Round-
/// trips JSON-serializable to the server's AuthProviderCredentialStore via
/// the signin endpoint on /integrations/webauth. Field names follow
/// OAuth 2.0 RFC 6749 plus OpenID Connect for id_token.
/// </summary>
public sealed record VendorAuthTokens
{
    /// <summary>OpenID Connect id_token (opaque JWT; the daemon does not interpret it).</summary>
    [JsonPropertyName("id_token")]
    public string? IdToken { get; init; }

    /// <summary>OAuth 2.0 access_token for authorized API calls.</summary>
    [JsonPropertyName("access_token")]
    public string? AccessToken { get; init; }

    /// <summary>OAuth 2.0 refresh_token (used by the server to renew access_token).</summary>
    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; init; }

    /// <summary>OAuth 2.0 token_type. Typically "Bearer".</summary>
    [JsonPropertyName("token_type")]
    public string? TokenType { get; init; }

    /// <summary>OAuth 2.0 expires_in (seconds). Absent if the vendor omits it on non-fresh grants.</summary>
    [JsonPropertyName("expires_in")]
    public long? ExpiresIn { get; init; }

    /// <summary>
    /// Unix-seconds timestamp Dramenex computes at token-exchange time (issuedAt + expires_in).
    /// The Integration WebAuth bridge forwards this as CredentialExpiresAt on the credential.
    /// </summary>
    [JsonPropertyName("expires_at")]
    public long? ExpiresAt { get; init; }

    /// <summary>
    /// Account identifier DRAMENEX derives from the OAuth claims (e.g.
    /// project_id for Gemini, account_id for Codex). Used for per-account
    /// credential routing on the server side.
    /// </summary>
    [JsonPropertyName("account_id")]
    public string? AccountId { get; init; }

    /// <summary>OAuth 2.0 scope granted by the vendor (may differ from requested).</summary>
    [JsonPropertyName("scope")]
    public string? Scope { get; init; }
}
