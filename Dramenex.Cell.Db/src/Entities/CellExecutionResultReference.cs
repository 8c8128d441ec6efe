namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of execution_result_references.</summary>
public sealed class CellExecutionResultReference
{
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// The nullable columns come first, but nothing here requires any two of them to be set
    /// together. Each Revoked* column can be null on its own.
    /// </summary>
    public string? ConsumerGrantGeneration { get; set; }
    public string? ProducerIntentId { get; set; }
    public string? PublishedPermissionsDigest { get; set; }
    public string? PublishedVersionId { get; set; }
    public string? ReferenceIntentId { get; set; }
    public string? RevokedByGrantGeneration { get; set; }
    public string? RevokedByGrantId { get; set; }
    public string? RevokedByIntentId { get; set; }
    public string ReferenceId { get; set; } = string.Empty;
    public string ProducerExecutionId { get; set; } = string.Empty;
    public string ResultId { get; set; } = string.Empty;
    public string ProducerManifestDigest { get; set; } = string.Empty;
    public string ConsumerRunId { get; set; } = string.Empty;
    public string ConsumerNodeId { get; set; } = string.Empty;
    public string ConsumerAttemptId { get; set; } = string.Empty;
    public string ConsumerWorkIdentityDigest { get; set; } = string.Empty;
    public string ConsumerInvocationDigest { get; set; } = string.Empty;
    public string OperationKey { get; set; } = string.Empty;
    public string ProducerAttemptId { get; set; } = string.Empty;
    public string ReferenceKind { get; set; } = string.Empty;
    /// <summary>
    /// ConsumerWriterFencingToken is a long, like WriterFencingToken on challenge rows.
    /// </summary>
    public long ConsumerWriterFencingToken { get; set; }
    public long CreatedAtUnixMilliseconds { get; set; }
    public long? RevokedAtUnixMilliseconds { get; set; }
    public string? RevokedByOperationKey { get; set; }
    public string ConsumerOperationKey { get; set; } = string.Empty;
    public string ConsumerGrantId { get; set; } = string.Empty;
}
