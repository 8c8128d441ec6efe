/*
 * Plain records for browser sessions: what opening a session or recovery returns alongside a
 * cookie value, the stored session state with its expiry times and version numbers, and the fields
 * of a per-request proof.
 */
namespace Dramenex.Auth;

/// <summary>
/// Expiry times here are longs in milliseconds, while the stored record holds them as
/// DateTimeOffset.
/// </summary>
public sealed record OpenBrowserSessionResponse(
    string ServerIdentity,
    string AccountId,
    string PrincipalId,
    string DeviceId,
    long IdleExpiresAtMs,
    long AbsoluteExpiresAtMs);

/// <summary>
/// UserVerifiedAt and RevokedAt are nullable, so either may be absent.
/// </summary>
public sealed record BrowserSessionRecord(
    string SessionIdHash,
    string AccountId,
    string PrincipalId,
    string DeviceId,
    string ProofPublicKey,
    string Product,
    int AccountSecurityVersion,
    int CredentialVersion,
    int PolicyVersion,
    DateTimeOffset CreatedAt,
    DateTimeOffset LastSeenAt,
    DateTimeOffset IdleExpiresAt,
    DateTimeOffset AbsoluteExpiresAt,
    DateTimeOffset? UserVerifiedAt,
    DateTimeOffset? RevokedAt);

public sealed record BrowserRequestProof(
    long TimestampMs,
    string Nonce,
    string ContentSha256,
    string Signature);

public sealed record BrowserSessionOpenResult(
    OpenBrowserSessionResponse Response,
    string CookieValue);

public sealed record BrowserRecoveryOpenResult(
    CreateBrowserAccountResponse Response,
    string CookieValue);
