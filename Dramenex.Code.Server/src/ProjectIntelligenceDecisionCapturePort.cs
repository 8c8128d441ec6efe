/*
 * Defines the request and result records for capturing a decision from a tool call; the result
 * carries a status code plus optional ids and revisions of the records it touched.
 */
namespace Dramenex.Code.Server;

internal sealed record ProjectIntelligenceDecisionCaptureRequest(
    string SourceMessageId,
    string ToolCallId,
    string Title,
    string Summary);

internal sealed record ProjectIntelligenceDecisionCaptureResult(
    string Code,
    string? AccountId = null,
    string? ProjectId = null,
    string? SessionId = null,
    string? WorkspaceId = null,
    string? WorkItemId = null,
    string? DecisionId = null,
    long? DecisionRevision = null,
    string? SourceId = null,
    long? SourceRevision = null,
    string? EvidenceId = null,
    long? EvidenceRevision = null,
    long? WorkItemRevision = null)
{
    /// <summary>
    /// Only the exact, case-sensitive code "accepted" counts as success.
    /// </summary>
    public bool Ok => Code == "accepted";
}
