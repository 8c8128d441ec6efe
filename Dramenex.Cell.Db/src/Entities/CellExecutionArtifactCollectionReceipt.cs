/*
 * Records one artifact collected from an execution. It keeps the principal, machine, target and
 * claim, the work, run, node and attempt ids, and the grant and fencing values. It also keeps the
 * artifact's path, kind, media type, sizes and digests, the collector, and issue and expiry times
 * with optional consumption and sealing. The long time fields are named in Unix milliseconds.
 */
namespace Dramenex.Cell.Db.Entities;

public sealed class CellExecutionArtifactCollectionReceipt
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string AuthenticatedPrincipalId { get; set; } = string.Empty;
    public string ExecutionId { get; set; } = string.Empty;
    public string MachineId { get; set; } = string.Empty;
    public string TargetId { get; set; } = string.Empty;
    public string ClaimId { get; set; } = string.Empty;
    public string WorkId { get; set; } = string.Empty;
    public string RunId { get; set; } = string.Empty;
    public string NodeId { get; set; } = string.Empty;
    public string AttemptId { get; set; } = string.Empty;
    public string OperationKey { get; set; } = string.Empty;
    public string WorkIdentityDigest { get; set; } = string.Empty;
    public string InvocationDigest { get; set; } = string.Empty;
    public string GrantId { get; set; } = string.Empty;
    public string GrantGeneration { get; set; } = string.Empty;
    public string NativeFence { get; set; } = string.Empty;
    public int AttemptNumber { get; set; }
    public long WriterFencingToken { get; set; }
    public string RelativePath { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string MediaType { get; set; } = string.Empty;
    /// <summary>
    /// Input and content each have their own size in bytes and digest, so the two pairs can differ.
    /// </summary>
    public long InputSizeBytes { get; set; }
    public long ContentSizeBytes { get; set; }
    public string InputDigest { get; set; } = string.Empty;
    public string ContentDigest { get; set; } = string.Empty;
    /// <summary>
    /// This property has no initializer, so a new instance holds null here until it is set, unlike
    /// the string fields around it.
    /// </summary>
    public string NativeIsolationEvidenceJson { get; set; }
    public string CollectorId { get; set; } = string.Empty;
    public string CollectorVersion { get; set; } = string.Empty;
    public string Disposition { get; set; } = string.Empty;
    public long IssuedAtUnixMilliseconds { get; set; }
    public long ExpiresAtUnixMilliseconds { get; set; }
    public long? ConsumedAtUnixMilliseconds { get; set; }
    public string? SealedResultId { get; set; }
    public string? SealedManifestDigest { get; set; }
}
