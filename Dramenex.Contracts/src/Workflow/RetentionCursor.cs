/*
 * Immutable record holding a retention job's position and its processed count.
 */
namespace Dramenex.Contracts.Workflow;

public sealed record RetentionCursor(
    string AccountId,
    string ClassName,
    string RecordId,
    long? CreatedAt,
    int Processed);
