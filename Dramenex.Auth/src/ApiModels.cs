/*
 * Immutable records for device session exchanges: opening a session from a public key, millisecond
 * timestamp and signature, and trading a refresh token for new tokens.
 */
namespace Dramenex.Auth;

/// <summary>
/// The machine, account and DPoP fields default to null, so callers may omit them.
/// </summary>
public sealed record DeviceSessionRequest(
    string PublicKey,
    long TimestampMs,
    string Signature,
    string Product,
    string Label,
    string? MachineId = null,
    string? AccountPublicKey = null,
    string? AccountSignature = null,
    string? DpopPublicKey = null);

/// <summary>
/// Unless set, PrincipalKind is "client" and TokenType is "DPoP".
/// </summary>
public sealed record DeviceSessionResponse(
    string AccountId,
    string PrincipalId,
    string AccessToken,
    string RefreshToken,
    int ExpiresInSeconds,
    IReadOnlyList<string> Scopes,
    string PrincipalKind = "client",
    string? DeviceId = null,
    string? MachineId = null,
    string TokenType = "DPoP");

public sealed record DeviceRefreshRequest(string RefreshToken);

/// <summary>
/// Holds the same token fields as the session response, without account or principal identifiers.
/// </summary>
public sealed record DeviceRefreshResponse(
    string AccessToken,
    string RefreshToken,
    int ExpiresInSeconds,
    IReadOnlyList<string> Scopes,
    string TokenType = "DPoP");
