namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_human_task_admissions.</summary>
public sealed class CellWorkflowVNextHumanTaskAdmission
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// Paused is a bool and defaults to false on a new object.
    /// </summary>
    public bool Paused { get; set; }
    /// <summary>
    /// InstanceId is nullable, so an admission row need not name an instance.
    /// </summary>
    public string? InstanceId { get; set; }
    public long UpdatedAt { get; set; }
}
