/*
 * Nested private records give the store immutable, value-equal carriers for display-code lookups
 * and parsed revisions.
 */
using Dramenex.Contracts.ProjectIntelligence;

namespace Dramenex.Code.Server;

internal sealed partial class ProjectIntelligenceStore
{
    private sealed record WorkDisplayCodeIndex(string DisplayCode, string WorkItemId);
    /// <summary>
    /// PredecessorRevision may be null, and Value is typed only as object.
    /// </summary>
    private sealed record ParsedRevision(
        string RecordId,
        long Revision,
        long? PredecessorRevision,
        ProjectIntelligenceScope Scope,
        object Value,
        IReadOnlyList<ProjectIntelligenceValidationIssue> Issues);
}
