
/*
 * Declares the value types returned by native dependency compare-and-swap and recovery operations,
 * and the exception used for an unresolved first insert.
 */
namespace Dramenex.Cell.Db;

public readonly record struct NativeDependencyCasResult(
    NativeDependencyCasOutcome Outcome,
    string? ActiveGenerationId,
    string? Phase,
    int Revision,
    string? Message);

public readonly record struct NativeDependencyRecoveryResult(
    NativeDependencyRecoveryOutcome Outcome,
    string? ActiveGenerationId,
    string? Phase);

public sealed class NativeDependencyFirstInsertException : InvalidOperationException
{
    public const string Code = "native_dependency_first_insert_unresolved";
    public string Entity { get; }

    /// <summary>
    /// The message is the Code constant, a colon, then the entity name.
    /// </summary>
    public NativeDependencyFirstInsertException(string entity, Exception innerException)
        : base($"{Code}: {entity}", innerException)
    {
        Entity = entity;
    }
}
