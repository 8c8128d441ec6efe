namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of execution_source_repositories.</summary>
public sealed class CellExecutionSourceRepository
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string ExecutionSourceId { get; set; } = string.Empty;
    public string ExecutionSourceKind { get; set; } = string.Empty;
    public string ClosureDigest { get; set; } = string.Empty;
    public string RepositoriesJson { get; set; } = string.Empty;
    public string DigestAlgorithm { get; set; } = string.Empty;
    public string? LedgerDigest { get; set; }
    public string? LastOperationKey { get; set; }
    public string LedgerState { get; set; } = string.Empty;
    public long RepositoryCount { get; set; }
    /// <summary>
    /// The row carries both CreatedAtUnixMilliseconds and CreatedAt, and neither is derived from
    /// the other here.
    /// </summary>
    public long CreatedAtUnixMilliseconds { get; set; }
    public string? ProjectId { get; set; }
    public string CredentialMode { get; set; } = string.Empty;
    public string? RepositoryId { get; set; }
    public string CanonicalRepositoryUrl { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string? CredentialHandle { get; set; }
    /// <summary>
    /// CredentialRevision is nullable text here, unlike the long on source closure rows.
    /// </summary>
    public string? CredentialRevision { get; set; }
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
}
