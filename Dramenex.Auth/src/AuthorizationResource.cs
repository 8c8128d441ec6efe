/*
 * Names the kinds of resource that authorization deals with and groups them into ordinal sets for
 * each client category. It also provides factory methods that build an AuthorizationResource with
 * the scoping ids filled in for each kind. ExecutionGrantConstraints reads AccountId, ProjectId,
 * WorkspaceId and TargetId from these records.
 */
namespace Dramenex.Auth;

public static class AuthorizationResourceKinds
{
    public const string Account = "account";
    public const string Project = "project";
    public const string Workspace = "workspace";
    public const string Target = "target";
    public const string Workflow = "workflow";
    public const string Execution = "execution";
    public const string Device = "device";
    public const string Session = "session";

    /// <summary>
    /// Every set compares ordinally, so "Project" does not match "project".
    /// </summary>
    public static IReadOnlySet<string> All { get; } = new HashSet<string>(StringComparer.Ordinal) { Account, Project, Workspace, Target, Workflow, Execution, Device, Session };
    /// <summary>
    /// The same instance as All, so it holds every kind.
    /// </summary>
    public static IReadOnlySet<string> LegacyClient { get; } = All;
    public static IReadOnlySet<string> WorkflowDesigner { get; } = new HashSet<string>(StringComparer.Ordinal) { Account, Project, Workspace, Workflow, Execution, Session };
    public static IReadOnlySet<string> Daemon { get; } = new HashSet<string>(StringComparer.Ordinal) { Account, Target, Session };
    public static IReadOnlySet<string> Platform { get; } = new HashSet<string>(StringComparer.Ordinal) { Account, Session, Execution };
    public static IReadOnlySet<string> ExtensionHost { get; } = new HashSet<string>(StringComparer.Ordinal) { Account, Session, Execution, Workflow };
    public static IReadOnlySet<string> WorkflowRuntime { get; } = new HashSet<string>(StringComparer.Ordinal) { Account, Project, Workspace, Target, Workflow, Execution, Session };
}

/// <summary>
/// Kind is a plain string that the record never checks against All. ResourceId is the value hashed
/// for audit records; the other ids scope the resource for grant checks.
/// </summary>
public sealed record AuthorizationResource(
    string Kind,
    string AccountId,
    string? ResourceId = null,
    string? ProjectId = null,
    string? WorkspaceId = null,
    string? TargetId = null,
    string? WorkflowId = null,
    string? ExecutionId = null)
{
    /// <summary>
    /// For an account, the account id also serves as the resource id.
    /// </summary>
    public static AuthorizationResource ForAccount(string accountId) => new(AuthorizationResourceKinds.Account, accountId, accountId);
    public static AuthorizationResource ForProject(string accountId, string projectId) => new(AuthorizationResourceKinds.Project, accountId, projectId, projectId);
    /// <summary>
    /// Positional order is ResourceId, ProjectId, WorkspaceId, so the workspace id fills both
    /// ResourceId and WorkspaceId.
    /// </summary>
    public static AuthorizationResource ForWorkspace(string accountId, string workspaceId, string? projectId = null) => new(AuthorizationResourceKinds.Workspace, accountId, workspaceId, projectId, workspaceId);
    /// <summary>
    /// Project and workspace stay null, so a grant check on this resource compares only the account
    /// and the target.
    /// </summary>
    public static AuthorizationResource ForTarget(string accountId, string targetId) => new(AuthorizationResourceKinds.Target, accountId, targetId, TargetId: targetId);
    public static AuthorizationResource ForWorkflow(string accountId, string workflowId, string? projectId = null, string? workspaceId = null) => new(AuthorizationResourceKinds.Workflow, accountId, workflowId, projectId, workspaceId, WorkflowId: workflowId);
    /// <summary>
    /// When targetId is given, a grant check requires it to equal the grant's MachineId; when it is
    /// omitted, no target check runs.
    /// </summary>
    public static AuthorizationResource ForExecution(string accountId, string executionId, string? targetId = null) => new(AuthorizationResourceKinds.Execution, accountId, executionId, TargetId: targetId, ExecutionId: executionId);
    /// <summary>
    /// Only ResourceId is set, so a grant check on a device compares nothing beyond the account.
    /// </summary>
    public static AuthorizationResource ForDevice(string accountId, string deviceId) => new(AuthorizationResourceKinds.Device, accountId, deviceId);
    /// <summary>
    /// Carries the optional project and workspace but no target id.
    /// </summary>
    public static AuthorizationResource ForSession(string accountId, string sessionId, string? projectId = null, string? workspaceId = null) => new(AuthorizationResourceKinds.Session, accountId, sessionId, projectId, workspaceId);
}
