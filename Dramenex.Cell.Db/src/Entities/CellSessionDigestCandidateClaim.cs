namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of session_digest_candidate_claims.</summary>
public sealed class CellSessionDigestCandidateClaim
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string CandidateId { get; set; } = string.Empty;
    /// <summary>
    /// Attempt is a long that starts at zero on a new instance.
    /// </summary>
    public long Attempt { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// ClaimedAt is nullable even though ClaimedBy is required.
    /// </summary>
    public long? ClaimedAt { get; set; }
    public string Status { get; set; } = string.Empty;
    public string ClaimedBy { get; set; } = string.Empty;
    /// <summary>
    /// MemoryWriteOperationId, Provider and ProviderEventId are optional.
    /// </summary>
    public string? MemoryWriteOperationId { get; set; }
    public long UpdatedAt { get; set; }
    public string? Provider { get; set; }
    public string WorkspaceId { get; set; } = string.Empty;
    public string SessionId { get; set; } = string.Empty;
    public string? ProviderEventId { get; set; }
    /// <summary>
    /// RequestDigest is required on every claim.
    /// </summary>
    public string RequestDigest { get; set; } = string.Empty;
}
