/*
 * Carries the settings for device authentication: the signing key and its key ID, the verification
 * keys, the origins allowed for DPoP, the database location and provider, the signaling and
 * transport switches, and the lifetimes and clock skews used for tokens, proofs and browser
 * sessions.
 */
using System;
using System.Collections.Generic;

namespace Dramenex.Auth;

public sealed class DeviceAuthOptions
{
    public const string SectionName = "DeviceAuth";

    public string JwtSigningKeyPkcs8 { get; set; } = string.Empty;
    public string JwtSigningKeyId { get; set; } = "auth-v3";
    /// <summary>
    /// Key IDs are compared ordinally, so a lookup only matches an entry whose ID has exactly the
    /// same case.
    /// </summary>
    public Dictionary<string, string> JwtVerificationKeysSpki { get; set; } = new(StringComparer.Ordinal);
    public List<string> DpopAllowedOrigins { get; set; } = new();
    public string DatabasePath { get; set; } = string.Empty;
    public string HostInstanceId { get; set; } = string.Empty;
    public string DatabaseProvider { get; set; } = "sqlite";
    public string? DatabaseConnectionString { get; set; }
    public string? ServerIdentity { get; set; }
    public string? SignalingRoomKey { get; set; }
    public string? SignalingEndpoint { get; set; }
    public bool EnableExactPeerTransport { get; set; } = false;
    public TimeSpan AccessTokenLifetime { get; set; } = TimeSpan.FromMinutes(10);
    public TimeSpan RefreshTokenLifetime { get; set; } = TimeSpan.FromDays(30);
    public TimeSpan SignatureClockSkew { get; set; } = TimeSpan.FromMinutes(5);
    public TimeSpan BrowserProofClockSkew { get; set; } = TimeSpan.FromMinutes(1);
    public TimeSpan BrowserSessionIdleLifetime { get; set; } = TimeSpan.FromHours(12);
    /// <summary>
    /// With the defaults, a browser session ends after 12 idle hours and after 24 hours in total,
    /// whichever limit is reached first.
    /// </summary>
    public TimeSpan BrowserSessionAbsoluteLifetime { get; set; } = TimeSpan.FromHours(24);
    /// <summary>
    /// Browsers only accept a cookie with the "__Host-" prefix when it is Secure, has path "/" and
    /// has no Domain attribute.
    /// </summary>
    public string BrowserSessionCookieName { get; set; } = "__Host-dramenex-session";
}
