namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of suite_resource_references.</summary>
public sealed class CellSuiteResourceReference
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// SubjectId is optional.
    /// </summary>
    public string? SubjectId { get; set; }
    public string ResourceId { get; set; } = string.Empty;
    /// <summary>
    /// RemovedAt records removal as a time. Null means none is recorded.
    /// </summary>
    public long? RemovedAt { get; set; }
    public long UpdatedAt { get; set; }
    public string Kind { get; set; } = string.Empty;
    public long CreatedAt { get; set; }
}
