/*
 * Records one browser session, keyed by a hash of the session id, tied to an account, principal
 * and client device. It holds a proof public key, idle and absolute expiry times, and an optional
 * revocation.
 */
namespace Dramenex.Cell.Db.Entities;

public sealed class CellBrowserSession
{
    public string SessionIdHash { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string PrincipalId { get; set; } = string.Empty;
    public string ClientDeviceId { get; set; } = string.Empty;
    public string ProofPublicKey { get; set; } = string.Empty;
    /// <summary>
    /// Each of the four counters starts at 1. The account, credential and policy versions here are
    /// this row's own copies and change only when set on this row.
    /// </summary>
    public int CookieVersion { get; set; } = 1;
    public int AccountSecurityVersion { get; set; } = 1;
    public int CredentialVersion { get; set; } = 1;
    public int PolicyVersion { get; set; } = 1;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset LastSeenAt { get; set; }
    public DateTimeOffset IdleExpiresAt { get; set; }
    public DateTimeOffset AbsoluteExpiresAt { get; set; }
    public DateTimeOffset? UserVerifiedAt { get; set; }
    public DateTimeOffset? RevokedAt { get; set; }
    public string? RevocationReason { get; set; }
    public CellAccount? Account { get; set; }
    public CellAuthPrincipal? Principal { get; set; }
    public CellClientDevice? ClientDevice { get; set; }
}
