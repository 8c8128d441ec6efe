/*
 * Declares three immutable positional records, compared by value, that carry the identifiers and
 * revision numbers for a project intelligence grant and two kinds of receipt.
 */
namespace Dramenex.CodeAgent;

/// <summary>
/// The expiry is a Unix timestamp in milliseconds, not seconds.
/// </summary>
public sealed record CodeAgentProjectIntelligenceExecutionGrant(
    string GrantId,
    string Token,
    long ExpiresAtUnixMs,
    string ProjectId,
    string SessionId,
    string WorkspaceId,
    string ExecutionEnvironmentId,
    string WorkItemId);

public sealed record CodeAgentProjectIntelligenceMarkdownArtifactReceipt(
    string AccountId,
    string ProjectId,
    string SessionId,
    string WorkspaceId,
    string WorkItemId,
    long WorkItemRevision,
    string SourceId,
    long SourceRevision,
    string EvidenceId,
    long EvidenceRevision);

/// <summary>
/// Unlike the markdown artifact receipt, the work item revision is nullable here and comes last.
/// </summary>
public sealed record CodeAgentProjectIntelligenceDecisionReceipt(
    string AccountId,
    string ProjectId,
    string SessionId,
    string WorkspaceId,
    string WorkItemId,
    string DecisionId,
    long DecisionRevision,
    string SourceId,
    long SourceRevision,
    string EvidenceId,
    long EvidenceRevision,
    long? WorkItemRevision);
