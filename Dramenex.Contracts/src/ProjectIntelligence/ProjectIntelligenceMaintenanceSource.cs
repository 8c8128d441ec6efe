/*
 * Holds session and message IDs, a Kind defaulting to "message", and optional workflow and finding
 * references.
 */
namespace Dramenex.Contracts.ProjectIntelligence;

public sealed record ProjectIntelligenceMaintenanceSource(
    string SessionId,
    string MessageId,
    string Kind = "message",
    ProjectIntelligenceWorkflowReference? Workflow = null,
    string? FindingId = null,
    long? FindingRevision = null);
