namespace Dramenex.Code.Server;

/// <summary>
/// Read-grant issuance request for a session connection.
/// </summary>
public sealed record IssueProjectIntelligenceReadGrantRequest(
    string WorkspaceId,
    string SessionId,
    bool AllowChildSessions = false);

/// <summary>
/// Read-grant response carrying the grant id, token and expiry.
/// </summary>
public sealed record IssueProjectIntelligenceReadGrantResponse(
    string GrantId,
    string GrantToken,
    long ExpiresAtMs,
    bool AllowsChildSessions = false);

/// <summary>Scope covered by a read grant.</summary>
internal sealed record ProjectIntelligenceReadGrantScope(
    string AccountId,
    string ProjectId,
    string WorkspaceId,
    string SessionId,
    string ExecutionEnvironmentId);
