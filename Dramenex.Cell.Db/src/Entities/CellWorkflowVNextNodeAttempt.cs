namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_node_attempts.</summary>
public sealed class CellWorkflowVNextNodeAttempt
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// The native source preparation fields are all nullable, so an attempt may carry none of them.
    /// </summary>
    public int? NativeSourcePreparationMachineCredentialVersion { get; set; }
    public string? NativeSourcePreparationReceiptDigest { get; set; }
    public string? NativeSourcePreparationReceiptJson { get; set; }
    public long? NativeSourcePreparationValidatedAtUnixMilliseconds { get; set; }
    public string? OutputJson { get; set; }
    public string? RetryScheduleId { get; set; }
    /// <summary>
    /// RetryIteration is an int?, while AttemptNumber is a required long.
    /// </summary>
    public int? RetryIteration { get; set; }
    public long? FinishedAt { get; set; }
    public string NodeId { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    /// <summary>
    /// Outcome, OutputJson, ErrorJson and FinishedAt may all be null, while State is required.
    /// </summary>
    public string? Outcome { get; set; }
    public string? ErrorJson { get; set; }
    public long AttemptNumber { get; set; }
    public string RunId { get; set; } = string.Empty;
    public long CreatedAt { get; set; }

    /// <summary>
    /// Null unless assigned; RunId still carries the key.
    /// </summary>
    public CellWorkflowVNextRun? Run { get; set; }
}
