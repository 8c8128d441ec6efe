/*
 * Immutable record reporting a maintenance submission's status, identifiers, operation receipts
 * and applied targets; Truncated is false unless given.
 */
namespace Dramenex.Contracts.ProjectIntelligence;

public sealed record ProjectIntelligenceMaintenanceSubmission(
    string Status,
    string SessionId,
    string LocalId,
    string MessageId,
    IReadOnlyList<ProjectIntelligenceMaintenanceOperationReceipt> Operations,
    IReadOnlyList<ProjectIntelligenceMaintenanceTarget> AppliedTargets,
    bool Truncated = false);
