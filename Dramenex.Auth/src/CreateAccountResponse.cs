/*
 * Immutable account-creation result: account id and access token with its lifetime in seconds,
 * plus nullable principal, device, refresh token and scopes.
 */
using System.Diagnostics.CodeAnalysis;

namespace Dramenex.Auth;

/// <summary>
/// TokenType is "DPoP" unless a caller passes another value.
/// </summary>
[SuppressMessage("Sonar Code Smell", "S4487:Unread private fields should be removed", Justification = "Fields are read by API response serialization and clients.")]
public sealed record CreateAccountResponse(
    string AccountId,
    string? PrincipalId,
    string? DeviceId,
    string AccessToken,
    string? RefreshToken,
    int ExpiresInSeconds,
    IReadOnlyList<string>? Scopes,
    string TokenType = "DPoP");
