/*
 * Tracks one background task of an account: its kind, title and state (starting at "queued"), an
 * optional parent task, the machine, environment, project, workspace or session it relates to, and
 * its progress and outcome codes.
 */
namespace Dramenex.Cell.Db.Entities;

public sealed class CellBackgroundTask
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string? SourceId { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string State { get; set; } = "queued";
    public string Title { get; set; } = string.Empty;
    public string? ParentTaskId { get; set; }
    public string ProducerKind { get; set; } = "server";
    public string? MachineId { get; set; }
    public string? ExecutionEnvironmentId { get; set; }
    public string? ProjectId { get; set; }
    public string? WorkspaceId { get; set; }
    public string? SessionId { get; set; }
    public string? Summary { get; set; }
    /// <summary>
    /// Progress is two optional doubles: 3 of 12 gives ProgressCurrent 3 and ProgressTotal 12, and
    /// both stay null until set.
    /// </summary>
    public double? ProgressCurrent { get; set; }
    public double? ProgressTotal { get; set; }
    public string? ProgressUnit { get; set; }
    public string? DeepLink { get; set; }
    public bool CanCancel { get; set; }
    public string? WarningCode { get; set; }
    public string? ErrorCode { get; set; }
    /// <summary>
    /// CreatedAt and UpdatedAt are required longs, while StartedAt and FinishedAt stay null until
    /// set.
    /// </summary>
    public long CreatedAt { get; set; }
    public long? StartedAt { get; set; }
    public long UpdatedAt { get; set; }
    public long? FinishedAt { get; set; }
    public long ProducerVersion { get; set; }

    public CellAccount? Account { get; set; }
}
