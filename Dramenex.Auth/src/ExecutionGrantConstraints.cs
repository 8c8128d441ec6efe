/*
 * Checks that an execution grant is still valid for an authorized account. When a resource is
 * given, it also checks that the resource lies within the grant's account, project, workspace and
 * target. The first failure throws ExecutionGrantException with a code.
 */
namespace Dramenex.Auth;

public static class ExecutionGrantConstraints
{
    public static void Demand(AuthorizedAccountContext context, ExecutionGrantContext grant, AuthorizationResource? resource = null, DateTimeOffset? now = null)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(grant);
        // A caller can pass now to fix the clock; otherwise the current UTC time is used.
        var effectiveNow = now ?? DateTimeOffset.UtcNow;
        // A grant whose expiry equals now already counts as expired.
        if (grant.ExpiresAt <= effectiveNow)
            throw new ExecutionGrantException("expired_grant", "The execution grant has expired.");
        if (!string.Equals(grant.AccountId, context.AccountId, StringComparison.Ordinal))
            throw new ExecutionGrantException("account_mismatch", "The execution grant belongs to a different account.");
        if (resource is null) return;
        if (!string.Equals(resource.AccountId, grant.AccountId, StringComparison.Ordinal))
            throw new ExecutionGrantException("account_mismatch", "The requested resource belongs to a different account than the grant.");
        // A blank resource field skips its check: ProjectId "p1" against a grant for "p2" throws
        // project_mismatch, while a null ProjectId passes whatever the grant holds.
        if (!string.IsNullOrWhiteSpace(resource.ProjectId) && !string.Equals(resource.ProjectId, grant.ProjectId, StringComparison.Ordinal))
            throw new ExecutionGrantException("project_mismatch", "The execution grant is bound to a different project.");
        if (!string.IsNullOrWhiteSpace(resource.WorkspaceId) && !string.Equals(resource.WorkspaceId, grant.WorkspaceId, StringComparison.Ordinal))
            throw new ExecutionGrantException("workspace_mismatch", "The execution grant is bound to a different workspace.");
        // The resource's TargetId is compared with the grant's MachineId.
        if (!string.IsNullOrWhiteSpace(resource.TargetId) && !string.Equals(resource.TargetId, grant.MachineId, StringComparison.Ordinal))
            throw new ExecutionGrantException("wrong_target", "The execution grant is bound to a different target.");
    }
}
