namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of provider_credential_leases.</summary>
public sealed class CellProviderCredentialLease
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// The security, client, machine and policy versions are separate ints, each starting at zero
    /// on a new instance.
    /// </summary>
    public int AccountSecurityVersion { get; set; }
    public string? Capability { get; set; }
    /// <summary>
    /// ClaimedAt and RevokedAt are nullable, while IssuedAt and ExpiresAt are required.
    /// </summary>
    public DateTimeOffset? ClaimedAt { get; set; }
    public int ClientCredentialVersion { get; set; }
    public string ClientPrincipalId { get; set; } = string.Empty;
    /// <summary>
    /// ClientPrincipalKind has no "client" default here, unlike on the project intelligence grants.
    /// </summary>
    public string ClientPrincipalKind { get; set; } = string.Empty;
    public string ExecutionEnvironmentId { get; set; } = string.Empty;
    public DateTimeOffset ExpiresAt { get; set; }
    public DateTimeOffset IssuedAt { get; set; }
    public int MachineCredentialVersion { get; set; }
    /// <summary>
    /// Capability and Model are optional, while the provider account and session ids are required.
    /// </summary>
    public string? Model { get; set; }
    public string NonceHash { get; set; } = string.Empty;
    public int PolicyVersion { get; set; }
    public string ProviderAccountId { get; set; } = string.Empty;
    public DateTimeOffset? RevokedAt { get; set; }
    public string SealedCredential { get; set; } = string.Empty;
    public string SessionId { get; set; } = string.Empty;
    public string TokenHash { get; set; } = string.Empty;
    /// <summary>
    /// WriterFencingToken is a long, the same type as FencingToken on writer leases.
    /// </summary>
    public long WriterFencingToken { get; set; }

    public CellAccount? Account { get; set; }
    public CellAuthPrincipal? ClientPrincipal { get; set; }
    public CellExecutionEnvironment? ExecutionEnvironment { get; set; }
    public CellIntegrationAccount? ProviderAccount { get; set; }
    public CellSession? Session { get; set; }
}
