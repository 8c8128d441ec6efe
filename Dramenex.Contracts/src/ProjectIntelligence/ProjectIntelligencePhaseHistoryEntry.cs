/*
 * Immutable record of one phase change, with its reason, author and time.
 */
namespace Dramenex.Contracts.ProjectIntelligence;

public sealed record ProjectIntelligencePhaseHistoryEntry(
    long Revision,
    string Phase,
    string Reason,
    string ChangedBy,
    DateTimeOffset ChangedAtUtc);
