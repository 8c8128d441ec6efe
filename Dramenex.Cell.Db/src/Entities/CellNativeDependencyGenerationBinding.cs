namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of native_dependency_generation_bindings.</summary>
public sealed class CellNativeDependencyGenerationBinding
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    public string ApplicationId { get; set; } = string.Empty;
    public string GenerationId { get; set; } = string.Empty;
    /// <summary>
    /// PreviousGenerationId is nullable, so a binding can have no prior generation.
    /// </summary>
    public string? PreviousGenerationId { get; set; }
    public string BindingKind { get; set; } = string.Empty;
    public long BoundAt { get; set; }

    public CellNativeDependencyGraphGeneration? Generation { get; set; }
    /// <summary>
    /// Pointer has no matching id member on this type.
    /// </summary>
    public CellNativeDependencyActivePointer? Pointer { get; set; }
}
