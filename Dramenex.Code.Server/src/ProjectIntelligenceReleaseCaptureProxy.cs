/*
 * Records for a release-capture request and its outcome: the request carries message and tool-call
 * ids, release details and the work items to include, while the result pairs a status code with
 * optional ids, revisions and relation receipts.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;

namespace Dramenex.Code.Server;
/// <summary>
/// Each included work item is paired with the revision number the caller expects it to be at.
/// </summary>
internal sealed record ProjectIntelligenceReleaseCaptureIncludedWorkItem(string WorkItemId, long ExpectedRevision);
internal sealed record ProjectIntelligenceReleaseCaptureRequest(string SourceMessageId, string ToolCallId, string Version, string Stream, string Platform, string Channel, string IntendedScope, string ArtifactReference, IReadOnlyList<ProjectIntelligenceReleaseCaptureIncludedWorkItem> IncludedWorkItems);
internal sealed record ProjectIntelligenceReleaseCaptureRelationReceipt(string WorkItemId, long WorkItemRevision, string RelationId, long RelationRevision);
internal sealed record ProjectIntelligenceReleaseCaptureResult(string Code, string? AccountId = null, string? ProjectId = null, string? SessionId = null, string? WorkspaceId = null, string? WorkItemId = null, long? WorkItemRevision = null, string? ReleaseId = null, long? ReleaseRevision = null, IReadOnlyList<ProjectIntelligenceReleaseCaptureRelationReceipt>? Relations = null, string? SourceId = null, long? SourceRevision = null, string? EvidenceId = null, long? EvidenceRevision = null)
{
    /// <summary>
    /// The comparison is ordinal and case-sensitive, so any code other than exactly "accepted"
    /// reads as not ok.
    /// </summary>
    public bool Ok => Code == "accepted";
}
