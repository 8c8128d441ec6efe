/*
 * Immutable records describing a migration plan of per-file actions, each with source and
 * destination relative paths and SHA-256 strings, plus the result reported for an operation.
 */
namespace Dramenex.ServiceCatalog;

internal sealed record ExtensionStateMigrationPlan(
    string OperationId,
    string BackupOperationId,
    string SourceRoot,
    string BackupRoot,
    string BackupManifestPath,
    string CandidateRoot,
    string JournalRoot,
    string CodeRevision,
    IReadOnlyList<ExtensionStateMigrationAction> Actions);

/// <summary>
/// ConvertedContent defaults to null, so an action can be built without converted bytes.
/// </summary>
internal sealed record ExtensionStateMigrationAction(
    string ActionId,
    string SourceRelativePath,
    string SourceSha256,
    string DestinationRelativePath,
    string DestinationSha256,
    byte[]? ConvertedContent = null);

internal sealed record ExtensionStateMigrationResult(
    string OperationId,
    string Status,
    int CompletedActionCount,
    string PlanSha256);
