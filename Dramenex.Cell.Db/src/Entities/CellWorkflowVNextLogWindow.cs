namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_log_windows.</summary>
public sealed class CellWorkflowVNextLogWindow
{
    /// <summary>
    /// This type has no Id property, and its RunId may be null.
    /// </summary>
    public string AccountId { get; set; } = string.Empty;
    public long WindowStart { get; set; }
    public string? RunId { get; set; }
    /// <summary>
    /// Count is an int and defaults to zero on a new object.
    /// </summary>
    public int Count { get; set; }
}
