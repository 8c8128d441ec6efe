using System.Collections.Generic;

namespace Dramenex.Daemon.Connect;

/// <summary>
/// Per-vendor OAuth configuration for the daemon's local loopback signin
/// flows. Defines which authorize/token endpoint, OAuth client_id, scope,
/// and PKCE parameters apply to a given AI vendor.
///
/// The vendor catalog is intentionally minimal. Adding a new vendor is a
/// matter of contributing another static record.
/// </summary>
public sealed record VendorOAuthConfig(
    /// <summary>Human-readable vendor name (used in consent prompts and dashboard).</summary>
    string DisplayName,

    /// <summary>OAuth 2.0 client_id issued by the vendor for "well-known CLI" apps.</summary>
    string ClientId,

    /// <summary>OAuth 2.0 authorize endpoint URL.</summary>
    string AuthorizeUrl,

    /// <summary>OAuth 2.0 token endpoint URL.</summary>
    string TokenUrl,

    /// <summary>Space-delimited OAuth scope list requested at authorize time.</summary>
    string Scope,

    /// <summary>
    /// Default loopback port for the daemon's local callback server.
    /// Vendors typically register specific ports in their OAuth app config;
    /// if that port is busy, the daemon picks the next free one.
    /// </summary>
    int DefaultPort,

    /// <summary>
    /// Extra query parameters the vendor requires on the authorize URL.
    /// Codex needs `id_token_add_organizations=true&codex_cli_simplified_flow=true`
    /// to return an id_token containing organisation/team metadata.
    /// </summary>
    IReadOnlyList<KeyValuePair<string, string>> ExtraAuthorizeParams,

    /// <summary>
    /// Optional alternate loopback ports registered with the vendor's OAuth
    /// app. Codex registers 1455 (preferred) AND 1457 (fallback for when
    /// codex-cli is running and holding 1455); Dramenex tries the primary,
    /// then each fallback in order, when binding the loopback callback server.
    /// </summary>
    IReadOnlyList<int>? RegisteredFallbackPorts = null)
{
    /// <summary>
    /// Vendor catalog. Add new entries here as the daemon's signin endpoint
    /// learns about new vendor flows.
    /// </summary>
    public static VendorOAuthConfig Codex { get; } = new(
        DisplayName: "OpenAI Codex",
        ClientId: "<codex-oauth-client-id>",
        AuthorizeUrl: "https://auth.openai.com/oauth/authorize",
        TokenUrl: "https://auth.openai.com/oauth/token",
        Scope: "openid profile email offline_access",
        DefaultPort: 1455,
        ExtraAuthorizeParams: new[]
        {
            new KeyValuePair<string, string>("id_token_add_organizations", "true"),
            new KeyValuePair<string, string>("codex_cli_simplified_flow", "true"),
            new KeyValuePair<string, string>("originator", "dramenex_code"),
        },
        RegisteredFallbackPorts: new[] { 1457 });

    /// <summary>
    /// Gemini passes no RegisteredFallbackPorts, so that list stays null and only DefaultPort 8085
    /// is available. In Google's OAuth, access_type=offline asks for a refresh_token, and
    /// prompt=consent shows the consent screen again so relinking issues a new one. The trailing
    /// space in the first scope literal is the delimiter; without it the two scopes would merge
    /// into a single invalid scope. This scope has no openid, so no id_token should be expected for
    /// Gemini.
    /// </summary>
    public static VendorOAuthConfig Gemini { get; } = new(
        DisplayName: "Google Gemini",
        ClientId: "<gemini-oauth-client-id>",
        AuthorizeUrl: "https://accounts.google.com/o/oauth2/v2/auth",
        TokenUrl: "https://oauth2.googleapis.com/token",
        Scope:
            "https://www.googleapis.com/auth/cloudplatformprojects.readonly " +
            "https://www.googleapis.com/auth/generative-language.retriever",
        DefaultPort: 8085,
        ExtraAuthorizeParams: new[]
        {
            new KeyValuePair<string, string>("access_type", "offline"),
            new KeyValuePair<string, string>("prompt", "consent"),
        });
}
