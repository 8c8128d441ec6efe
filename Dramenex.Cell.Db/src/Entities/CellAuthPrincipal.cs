/*
 * Describes a key-holding identity of an account: a signing public key, a key-exchange public key,
 * a kind that defaults to "client", and a CredentialVersion that starts at 1. It links to at most
 * one client device and at most one machine membership, and it has refresh-session,
 * browser-session and audit-event collections that start empty.
 */
namespace Dramenex.Cell.Db.Entities;

public sealed class CellAuthPrincipal
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string Kind { get; set; } = "client";
    public string SigningPublicKey { get; set; } = string.Empty;
    public string KeyExchangePublicKey { get; set; } = string.Empty;
    public int CredentialVersion { get; set; } = 1;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? LastSeenAt { get; set; }
    public DateTimeOffset? RevokedAt { get; set; }
    public CellAccount? Account { get; set; }
    public CellClientDevice? ClientDevice { get; set; }
    public CellMachineMembership? MachineMembership { get; set; }
    public ICollection<CellRefreshSession> RefreshSessions { get; set; } = [];
    public ICollection<CellBrowserSession> BrowserSessions { get; set; } = [];
    public ICollection<CellSecurityAuditEvent> SecurityAuditEvents { get; set; } = [];
}
