namespace Dramenex.Contracts.Workflow;

/// <summary>
/// One RBAC policy grant.
/// </summary>
public sealed record RbacPolicy(
    string PolicyId,
    string PrincipalId,
    string PrincipalKind,
    string Role,
    string AccountId,
    string ProjectId,
    string ApplicationId,
    string Status,
    long CreatedAt,
    long? RevokedAt,
    long? TightenedAt,
    string RecordKind = "workflow-rbac-policy"
);
