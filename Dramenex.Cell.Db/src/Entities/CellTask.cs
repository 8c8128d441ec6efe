using System.ComponentModel.DataAnnotations.Schema;

namespace Dramenex.Cell.Db.Entities;

/// <summary>
/// A row of tasks: the operation an execution-environment lifecycle action queues
/// (ExecutionEnvironmentStore.BeginLifecycleActionAsync writes it together with the transition).
/// </summary>
[Table("tasks")]
public sealed class CellTask
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string? ExecutionEnvironmentId { get; set; }
    public string Type { get; set; } = string.Empty;
    public string State { get; set; } = "queued";
    public int AttemptCount { get; set; }
    public string ClaimGeneration { get; set; } = string.Empty;
    public int Progress { get; set; }
    public string MessagesJson { get; set; } = "[]";
    [Column(TypeName = "BIGINT")]
    public long CreatedAt { get; set; }
    [Column(TypeName = "BIGINT")]
    public long? LeaseExpiresAt { get; set; }
}
