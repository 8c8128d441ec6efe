using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Auth;

/// <summary>
/// Native-work grants of workflow runs: rows of workflow_run_execution_grants with Purpose
/// "native-work", one execution each. The generation is derived from the stored token and nonce
/// hashes, so a reissued grant never matches an older one.
/// </summary>
public sealed partial class DeviceAuthDatabase
{
    private const string NativeWorkPurpose = "native-work";

    public sealed record WorkflowRunNativeWorkExecutionGrantRecord(
        string Id, string AccountId, string WorkflowPrincipalId, string WorkflowId, string RunId, string InstanceId,
        string ExecutionSourceKind, string ExecutionSourceId, string VersionId, string DraftExecutionSourceId, string ProjectId,
        string WorkspaceId, string MachineId, string TargetId, string ExecutionEnvironmentId, string NodeId, int AttemptNumber,
        string AttemptId, string OperationKey, string ExecutionOwner, string WorkspaceRoot, string DeclaredWorkspaceRoot,
        long WriterFencingToken, string ExecutionId, string WorkId, string ResultId, string InvocationDigest, string WorkIdentityDigest,
        string PlanDigest, string AllowedOperationsJson, string AllowedRootsJson, string TokenHash, string NonceHash, string GrantGeneration,
        DateTimeOffset IssuedAt, DateTimeOffset ExpiresAt, int GrantAccountSecurityVersion, int GrantPolicyVersion, int GrantMachineCredentialVersion);

    /// <summary>
    /// The generation is recomputed from the stored hashes rather than read from a column. Nullable
    /// columns are asserted non-null because native-work rows are created with them set.
    /// </summary>
    private static WorkflowRunNativeWorkExecutionGrantRecord ToNativeRecord(CellWorkflowRunExecutionGrant g) => new(
        g.Id, g.AccountId, g.WorkflowPrincipalId, g.WorkflowId, g.RunId, g.InstanceId!, g.ExecutionSourceKind, g.ExecutionSourceId,
        g.VersionId!, g.DraftExecutionSourceId!, g.ProjectId, g.WorkspaceId, g.MachineId, g.TargetId!, g.ExecutionEnvironmentId, g.NodeId,
        g.AttemptNumber, g.AttemptId!, g.OperationKey, g.ExecutionOwner, g.WorkspaceRoot, g.DeclaredWorkspaceRoot!, g.WriterFencingToken,
        g.ExecutionId!, g.WorkId!, g.ResultId!, g.InvocationDigest!, g.WorkIdentityDigest!, g.PlanDigest!, g.AllowedOperationsJson,
        g.AllowedRootsJson, g.TokenHash, g.NonceHash, WorkflowRunNativeWorkGrantGeneration.Compute(g.TokenHash, g.NonceHash),
        g.IssuedAt, g.ExpiresAt, g.AccountSecurityVersion, g.PolicyVersion, g.MachineCredentialVersion);

    public async Task<string> CreateWorkflowRunNativeWorkExecutionGrantAsync(
        AuthorizedAccountContext workflowCaller, WorkflowRunNativeWorkCapabilityBinding b, IEnumerable<string> operations, IEnumerable<string> roots,
        string tokenHash, string nonceHash, DateTimeOffset issuedAt, DateTimeOffset expiresAt, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        // The issuer is checked before the row is built. The account's security and policy
        // versions and the machine credential version are recorded as they are at issue time.
        var (account, machineVersion) = await RequireWorkflowIssuerAsync(db, workflowCaller, b.AccountId, b.ExecutionEnvironmentId, b.MachineId, cancellationToken);
        // Each grant starts with an empty provider lease list and gets a fresh "wnw_" id.
        var grant = new CellWorkflowRunExecutionGrant
        {
            Id = NewId("wnw_"), Purpose = NativeWorkPurpose, AccountId = b.AccountId, WorkflowPrincipalId = b.WorkflowPrincipalId,
            WorkflowId = b.WorkflowId, RunId = b.RunId, InstanceId = b.InstanceId, ExecutionSourceKind = b.ExecutionSourceKind,
            ExecutionSourceId = b.ExecutionSourceId, VersionId = b.VersionId, DraftExecutionSourceId = b.DraftExecutionSourceId,
            ProjectId = b.ProjectId, WorkspaceId = b.WorkspaceId, MachineId = b.MachineId, TargetId = b.TargetId,
            ExecutionEnvironmentId = b.ExecutionEnvironmentId, NodeId = b.NodeId, AttemptNumber = b.AttemptNumber, AttemptId = b.AttemptId,
            OperationKey = b.OperationKey, ExecutionOwner = b.ExecutionOwner, WorkspaceRoot = b.WorkspaceRoot,
            DeclaredWorkspaceRoot = b.DeclaredWorkspaceRoot, WriterFencingToken = b.WriterFencingToken, ExecutionId = b.ExecutionId,
            WorkId = b.WorkId, ResultId = b.ResultId, InvocationDigest = b.InvocationDigest, WorkIdentityDigest = b.WorkIdentityDigest,
            PlanDigest = b.PlanDigest, AllowedOperationsJson = Json(operations), AllowedRootsJson = Json(roots), ProviderLeaseIdsJson = "[]",
            TokenHash = tokenHash, NonceHash = nonceHash, AccountSecurityVersion = account.SecurityVersion, PolicyVersion = account.PolicyVersion,
            MachineCredentialVersion = machineVersion, IssuedAt = issuedAt, ExpiresAt = expiresAt,
        };
        db.WorkflowRunExecutionGrants.Add(grant);
        await db.SaveChangesAsync(cancellationToken);
        // The id is set before saving, so it can be returned without reading the row back.
        return grant.Id;
    }

    /// <summary>The newest active native-work grant among the selected rows of the account.</summary>
    private async Task<WorkflowRunNativeWorkExecutionGrantRecord?> FindNativeWorkAsync(
        string accountId, Func<IQueryable<CellWorkflowRunExecutionGrant>, IQueryable<CellWorkflowRunExecutionGrant>> select, string? operation,
        DateTimeOffset now, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        // The account, purpose and not-revoked filters are applied before the caller's selector
        // runs, so a selector can only narrow them. The operation and activity checks run in
        // memory after loading.
        var candidates = await select(db.WorkflowRunExecutionGrants.Where(g =>
            g.AccountId == accountId && g.Purpose == NativeWorkPurpose && g.RevokedAt == null)).ToListAsync(cancellationToken);
        // Candidates are tried newest first, and the first one that allows the operation and
        // passes the activity check wins. So when several unrevoked grants match, an older grant
        // is returned only if every newer one fails those checks.
        foreach (var grant in candidates.OrderByDescending(g => g.IssuedAt))
            if ((operation is null || Allows(grant, operation)) && await IsActiveWorkflowGrantAsync(db, grant, NativeWorkPurpose, now, cancellationToken))
                return ToNativeRecord(grant);
        return null;
    }

    public Task<WorkflowRunNativeWorkExecutionGrantRecord?> GetActiveWorkflowRunNativeWorkExecutionGrantForMachineAsync(AuthorizedAccountContext machine, string executionId, string operation, DateTimeOffset now, CancellationToken cancellationToken) =>
        FindNativeWorkAsync(machine.AccountId, q => q.Where(g => g.MachineId == machine.MachineId && g.ExecutionId == executionId), operation, now, cancellationToken);

    /// <summary>
    /// The writer fencing token must match exactly. A grant issued under a different fencing token
    /// is not returned even if its id matches.
    /// </summary>
    public Task<WorkflowRunNativeWorkExecutionGrantRecord?> GetActiveWorkflowRunNativeWorkExecutionGrantByIdAsync(AuthorizedAccountContext machine, string grantId, string operation, long writerFencingToken, DateTimeOffset now, CancellationToken cancellationToken) =>
        FindNativeWorkAsync(machine.AccountId, q => q.Where(g => g.MachineId == machine.MachineId && g.Id == grantId && g.WriterFencingToken == writerFencingToken), operation, now, cancellationToken);

    /// <summary>
    /// The lookup is by token hash, and it still requires the same machine and fencing token as the
    /// id lookup.
    /// </summary>
    public Task<WorkflowRunNativeWorkExecutionGrantRecord?> GetActiveWorkflowRunNativeWorkExecutionGrantByTokenAsync(AuthorizedAccountContext machine, string tokenHash, string operation, long writerFencingToken, DateTimeOffset now, CancellationToken cancellationToken) =>
        FindNativeWorkAsync(machine.AccountId, q => q.Where(g => g.MachineId == machine.MachineId && g.TokenHash == tokenHash && g.WriterFencingToken == writerFencingToken), operation, now, cancellationToken);

    /// <summary>
    /// Workflow-side lookups pass a null operation, so they skip the allowed-operations check and
    /// test only activity.
    /// </summary>
    public Task<WorkflowRunNativeWorkExecutionGrantRecord?> GetActiveWorkflowRunNativeWorkExecutionGrantForWorkflowAsync(AuthorizedAccountContext workflowCaller, string executionId, DateTimeOffset now, CancellationToken cancellationToken) =>
        FindNativeWorkAsync(workflowCaller.AccountId, q => q.Where(g => g.WorkflowPrincipalId == workflowCaller.PrincipalId && g.ExecutionId == executionId), null, now, cancellationToken);

    public Task<WorkflowRunNativeWorkExecutionGrantRecord?> GetActiveWorkflowRunNativeWorkExecutionGrantByIdForWorkflowAsync(AuthorizedAccountContext workflowCaller, string grantId, DateTimeOffset now, CancellationToken cancellationToken) =>
        FindNativeWorkAsync(workflowCaller.AccountId, q => q.Where(g => g.WorkflowPrincipalId == workflowCaller.PrincipalId && g.Id == grantId), null, now, cancellationToken);

    /// <summary>
    /// Moves a live grant's expiry forward when it still has the caller's generation. The claim and
    /// controller are checked by the caller against the workflow authority; they are not stored here.
    /// </summary>
    public async Task<bool> RenewWorkflowRunNativeWorkExecutionGrantAsync(
        AuthorizedAccountContext workflowCaller, WorkflowRunNativeWorkExecutionGrantRecord record, DateTimeOffset now, DateTimeOffset expiresAt,
        CancellationToken cancellationToken, string? controllerOwner = null, string? expectedClaimId = null)
    {
        await using var db = await OpenAsync(cancellationToken);
        var grant = await db.WorkflowRunExecutionGrants.SingleOrDefaultAsync(g =>
            g.AccountId == workflowCaller.AccountId && g.WorkflowPrincipalId == workflowCaller.PrincipalId && g.Id == record.Id && g.RevokedAt == null, cancellationToken);
        // Renewal is refused unless the row is active and still has the caller's generation. A
        // reissued token or nonce changes the generation, so a stale record cannot extend the
        // newer grant.
        if (!await IsActiveWorkflowGrantAsync(db, grant, NativeWorkPurpose, now, cancellationToken) ||
            WorkflowRunNativeWorkGrantGeneration.Compute(grant!.TokenHash, grant.NonceHash) != record.GrantGeneration || expiresAt <= grant.ExpiresAt)
            return false;
        // Only the expiry changes. The token and nonce hashes stay the same, so the generation the
        // caller holds stays valid after renewal.
        grant.ExpiresAt = expiresAt;
        await db.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// Revocation is keyed by generation as well as id, so a revoke aimed at an older issue of the
    /// grant does not touch a reissued one.
    /// </summary>
    public Task<bool> RevokeWorkflowRunNativeWorkExecutionGrantAsync(string accountId, string runId, string grantId, string grantGeneration, string reason, DateTimeOffset now, CancellationToken cancellationToken) =>
        RevokeByGenerationAsync(NativeWorkPurpose, accountId, runId, grantId, grantGeneration, reason, now, cancellationToken);
}
