/*
 * Pairs an access token with its refresh token in one immutable value.
 */
namespace Dramenex.Daemon.Api;

/// <summary>
/// Record equality compares both token strings by value.
/// </summary>
public sealed record AuthV3RefreshTokens(string AccessToken, string RefreshToken);
