namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of projects.</summary>
public sealed class CellProject
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// Title and AccountId are the only required strings; all default and import settings are
    /// optional.
    /// </summary>
    public string AccountId { get; set; } = string.Empty;
    public long CreatedAt { get; set; }
    public string? DefaultModel { get; set; }
    public string? DefaultPermissionMode { get; set; }
    public string? DefaultReasoningEffort { get; set; }
    public string? Description { get; set; }
    public string? ImportMetadataJson { get; set; }
    /// <summary>
    /// ImportSourceKey and ImportMetadataJson are separate nullable columns.
    /// </summary>
    public string? ImportSourceKey { get; set; }
    public string? McpDefaultsJson { get; set; }
    public string? MemoryRoot { get; set; }
    public string? Origin { get; set; }
    public string? RulesMd { get; set; }
    public string? SystemPrompt { get; set; }
    public string? SystemPromptMode { get; set; }
    public string Title { get; set; } = string.Empty;
    public long UpdatedAt { get; set; }
    public string? RepositoryDefaultBranch { get; set; }
    public string? GitConnectionId { get; set; }
    /// <summary>
    /// ProjectIntelligenceEnabled starts false on a new instance.
    /// </summary>
    public bool ProjectIntelligenceEnabled { get; set; }
    public string? RepositoryUrl { get; set; }

    public CellAccount? Account { get; set; }
    /// <summary>
    /// Sessions and Workspaces start as empty collections, so they are never null on a new
    /// instance.
    /// </summary>
    public ICollection<CellSession> Sessions { get; set; } = [];
    public ICollection<CellWorkspace> Workspaces { get; set; } = [];
}
