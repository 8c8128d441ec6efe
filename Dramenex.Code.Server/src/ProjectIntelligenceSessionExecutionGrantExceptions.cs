/*
 * Declares the error type and the request and response records for issuing and reading session
 * execution grants, reporting execution status, and completing work items.
 */
namespace Dramenex.Code.Server;

/// <summary>
/// The Code value is kept separately from the message, and only the message is passed to the base
/// exception.
/// </summary>
internal sealed class ProjectIntelligenceSessionExecutionGrantException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

/// <summary>
/// WorkItemId and SupersedesGrantId default to null, so callers may leave them out.
/// </summary>
internal sealed record IssueProjectIntelligenceSessionExecutionGrantRequest(
    string WorkspaceId,
    string SessionId,
    string ExecutionEnvironmentId,
    string? WorkItemId = null,
    string? SupersedesGrantId = null);

internal sealed record IssueProjectIntelligenceSessionExecutionGrantResponse(
    string GrantId,
    string GrantToken,
    long ExpiresAtMs,
    string ProjectId,
    string SessionId,
    string WorkspaceId,
    string ExecutionEnvironmentId,
    string? WorkItemId);

/// <summary>
/// Has the same fields as the issue response except GrantToken.
/// </summary>
internal sealed record ProjectIntelligenceSessionExecutionGrantCurrentResponse(
    string GrantId,
    long ExpiresAtMs,
    string ProjectId,
    string SessionId,
    string WorkspaceId,
    string ExecutionEnvironmentId,
    string? WorkItemId);

internal sealed record ProjectIntelligenceSessionExecutionStatusRequest(
    string WorkItemId,
    string ExecutionStatus,
    string? Blocker = null);

internal sealed record ProjectIntelligenceCompleteWorkItemRequest(
    string WorkItemId,
    long ExpectedWorkRevision,
    IReadOnlyList<ProjectIntelligenceCompletedWorkStepRequest> Steps);
