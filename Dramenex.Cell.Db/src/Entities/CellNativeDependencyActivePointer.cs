namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of native_dependency_active_pointers.</summary>
public sealed class CellNativeDependencyActivePointer
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string ApplicationId { get; set; } = string.Empty;
    /// <summary>
    /// ActiveGenerationId and PendingGenerationId are independently nullable, each with its own
    /// generation reference below.
    /// </summary>
    public string? ActiveGenerationId { get; set; }
    public string? PendingGenerationId { get; set; }
    public string Phase { get; set; } = string.Empty;
    /// <summary>
    /// Revision is an int that starts at zero on a new instance.
    /// </summary>
    public int Revision { get; set; }
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }

    public CellAccount? Account { get; set; }
    public CellNativeDependencyGraphGeneration? ActiveGeneration { get; set; }
    public CellNativeDependencyGraphGeneration? PendingGeneration { get; set; }
}
