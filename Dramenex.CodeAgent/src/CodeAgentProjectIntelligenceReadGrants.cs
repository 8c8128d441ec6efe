namespace Dramenex.CodeAgent;

/// <summary>A work item included in a Project Intelligence release, with the revision it is expected to have.</summary>
public sealed record CodeAgentProjectIntelligenceReleaseIncludedWorkItem(
    string WorkItemId,
    long ExpectedRevision);

/// <summary>A time-limited token grant for Project Intelligence reads, scoped to a project, session and workspace.</summary>
public sealed record CodeAgentProjectIntelligenceReadGrant(
    string GrantId,
    string Token,
    long ExpiresAtUnixMs,
    string ProjectId,
    string SessionId,
    string WorkspaceId,
    bool AllowsChildSessions = false);
