namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of suite_setup_steps.</summary>
public sealed class CellSuiteSetupStep
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// CompletionWorkspaceId is optional, as is ApplicationId below.
    /// </summary>
    public string? CompletionWorkspaceId { get; set; }
    /// <summary>
    /// Required and Retryable are both false on a new instance.
    /// </summary>
    public bool Required { get; set; }
    public bool Retryable { get; set; }
    public string Scope { get; set; } = string.Empty;
    public string? ApplicationId { get; set; }
    /// <summary>
    /// DependenciesJson is raw JSON text and is not parsed here.
    /// </summary>
    public string DependenciesJson { get; set; } = string.Empty;
    public string StepId { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    /// <summary>
    /// Version is an int and CompletionGeneration is a long. They are separate counters, each
    /// starting at 0.
    /// </summary>
    public int Version { get; set; }
    public long CompletionGeneration { get; set; }
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
}
