/*
 * Declares three positional records for workflow RBAC data: a grant passed between principals, an
 * audit entry recording a decision, and a principal's authorization snapshot; each has a default
 * RecordKind string that tells the three apart.
 */
namespace Dramenex.Contracts.Workflow;

/// <summary>
/// ExpiresAt and RevokedAt are nullable, so a grant may carry neither timestamp.
/// </summary>
public sealed record RbacGrant(
    string GrantId,
    string Token,
    string FromPrincipalId,
    string ToPrincipalId,
    string Command,
    string AccountId,
    string ProjectId,
    string InstanceId,
    string HumanTaskId,
    string ParentGrantId,
    string Status,
    long CreatedAt,
    long? ExpiresAt,
    long? RevokedAt,
    string RecordKind = "workflow-rbac-grant");

/// <summary>
/// Immutable is true unless the creator passes false.
/// </summary>
public sealed record RbacAuditEvent(
    string AuditId,
    string Actor,
    string Command,
    string AccountId,
    string ProjectId,
    string InstanceId,
    string HumanTaskId,
    string ApplicationId,
    string Decision,
    string Reason,
    long OccurredAt,
    bool Immutable = true,
    string RecordKind = "workflow-rbac-audit");

/// <summary>
/// Authoritative is false unless the creator sets it explicitly.
/// </summary>
public sealed record RbacAuthSnapshot(
    string PrincipalId,
    string Command,
    string AccountId,
    string ProjectId,
    long IssuedAt,
    bool Authoritative = false,
    string RecordKind = "workflow-rbac-snapshot");
