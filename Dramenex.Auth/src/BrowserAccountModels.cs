/*
 * Immutable data shapes for opening a browser account and for recovering one, with the result
 * pairing the response and a cookie value; they hold no logic.
 */
namespace Dramenex.Auth;

/// <summary>
/// Account key material and its signature travel alongside a separate proof key, timestamp and
/// signature for the session.
/// </summary>
public sealed record CreateBrowserAccountRequest(
    string AccountName,
    string SigningPublicKey,
    string KeyExchangePublicKey,
    string RecoveryCredentialId,
    string RecoveryPublicKey,
    int RecoveryVersion,
    long AccountTimestampMs,
    string AccountSignature,
    string ProofPublicKey,
    long SessionTimestampMs,
    string SessionSignature,
    string Product,
    string Label);

public sealed record CreateBrowserAccountResponse(
    string ServerIdentity,
    string AccountId,
    string PrincipalId,
    string DeviceId,
    long IdleExpiresAtMs,
    long AbsoluteExpiresAtMs);

/// <summary>
/// The cookie value sits beside the response rather than inside it.
/// </summary>
public sealed record BrowserAccountOpenResult(
    CreateBrowserAccountResponse Response,
    string CookieValue);

/// <summary>
/// RevokeExistingSessions is the only optional parameter; when omitted it is false.
/// </summary>
public sealed record RecoverBrowserAccountRequest(
    string AccountId,
    string RecoveryCredentialId,
    string ChallengeId,
    string RecoverySignature,
    string SigningPublicKey,
    string KeyExchangePublicKey,
    string ProofPublicKey,
    long SessionTimestampMs,
    string SessionSignature,
    string Product,
    string Label,
    bool RevokeExistingSessions = false);
