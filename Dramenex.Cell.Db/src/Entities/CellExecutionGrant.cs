/*
 * Records one grant that lets a client principal work in one execution environment for a given
 * project, workspace and session. It stores token and nonce hashes, a writer fencing token and
 * four version counters. It also stores JSON arrays of allowed operations, roots and provider
 * lease ids, issue and expiry times, and an optional revocation.
 */
namespace Dramenex.Cell.Db.Entities;

public sealed class CellExecutionGrant
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string ClientPrincipalId { get; set; } = string.Empty;
    public string ClientPrincipalKind { get; set; } = "client";
    public string ExecutionEnvironmentId { get; set; } = string.Empty;
    public string ProjectId { get; set; } = string.Empty;
    public string WorkspaceId { get; set; } = string.Empty;
    public string SessionId { get; set; } = string.Empty;
    public string TokenHash { get; set; } = string.Empty;
    public string NonceHash { get; set; } = string.Empty;
    public long WriterFencingToken { get; set; }
    /// <summary>
    /// These four ints have no defaults, so a new instance holds 0 in each, below the starting
    /// value 1 of the account and principal counters.
    /// </summary>
    public int AccountSecurityVersion { get; set; }
    public int PolicyVersion { get; set; }
    public int ClientCredentialVersion { get; set; }
    public int MachineCredentialVersion { get; set; }
    public string AllowedOperationsJson { get; set; } = "[]";
    public string AllowedRootsJson { get; set; } = "[]";
    public string ProviderLeaseIdsJson { get; set; } = "[]";
    public DateTimeOffset IssuedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public DateTimeOffset? RevokedAt { get; set; }
    public string? RevocationReason { get; set; }
    public CellAccount? Account { get; set; }
    public CellAuthPrincipal? ClientPrincipal { get; set; }
    public CellExecutionEnvironment? ExecutionEnvironment { get; set; }
    public CellProject? Project { get; set; }
    public CellWorkspace? Workspace { get; set; }
    public CellSession? Session { get; set; }
}
