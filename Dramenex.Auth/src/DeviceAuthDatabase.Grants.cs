using System.Text.Json;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Auth;

/// <summary>
/// Execution grants: client session grants (execution_grants) and workflow-run grants
/// (workflow_run_execution_grants, one row per grant, told apart by Purpose). Only token and nonce
/// hashes are stored. A grant is active while unrevoked, unexpired, issued under the account's
/// current security and policy versions, and held by live principals.
/// </summary>
public sealed partial class DeviceAuthDatabase
{
    /// <summary>
    /// Both purposes share workflow_run_execution_grants. The active checks compare Purpose, so a
    /// token of one kind is not accepted as the other.
    /// </summary>
    private const string WorkflowBootstrapPurpose = "bootstrap";
    private const string ResultConsumerPurpose = "result-consumer";

    public sealed record ExecutionGrantRecord(
        string Id, string AccountId, string ClientPrincipalId, string ExecutionEnvironmentId, string MachineId, string ProjectId,
        string WorkspaceId, string SessionId, string AllowedOperationsJson, string AllowedRootsJson, string ProviderLeaseIdsJson,
        long WriterFencingToken, DateTimeOffset IssuedAt, DateTimeOffset ExpiresAt);

    public sealed record ExecutionGrantRenewal(ExecutionGrantRecord Grant, long WriterLeaseExpiresAtMs);

    public sealed record WorkflowRunExecutionGrantRecord(
        string Id, string AccountId, string WorkflowPrincipalId, string WorkflowId, string RunId, string InstanceId,
        string ExecutionSourceKind, string ExecutionSourceId, string VersionId, string ProjectId, string WorkspaceId, string MachineId,
        string ExecutionEnvironmentId, string SessionId, string NodeId, int AttemptNumber, string OperationKey, string ExecutionOwner,
        string WorkspaceRoot, string AllowedOperationsJson, string AllowedRootsJson, string ProviderLeaseIdsJson,
        long WriterFencingToken, DateTimeOffset ExpiresAt);

    public sealed record WorkflowRunResultConsumerExecutionGrantRecord(
        string Id, string Purpose, string TokenHash, string NonceHash, string GrantGeneration,
        WorkflowRunResultConsumerCapabilityBinding Binding, DateTimeOffset IssuedAt, DateTimeOffset ExpiresAt,
        int AccountSecurityVersion, int PolicyVersion, int MachineCredentialVersion);

    /// <summary>
    /// Stored as a JSON array, for example ["a","b"] for two operations.
    /// </summary>
    private static string Json(IEnumerable<string> values) => JsonSerializer.Serialize(values.ToArray());

    private static ExecutionGrantRecord ToRecord(CellExecutionGrant grant, string machineId) => new(
        grant.Id, grant.AccountId, grant.ClientPrincipalId, grant.ExecutionEnvironmentId, machineId, grant.ProjectId, grant.WorkspaceId,
        grant.SessionId, grant.AllowedOperationsJson, grant.AllowedRootsJson, grant.ProviderLeaseIdsJson, grant.WriterFencingToken,
        grant.IssuedAt, grant.ExpiresAt);

    private static WorkflowRunExecutionGrantRecord ToRecord(CellWorkflowRunExecutionGrant grant) => new(
        grant.Id, grant.AccountId, grant.WorkflowPrincipalId, grant.WorkflowId, grant.RunId, grant.InstanceId!, grant.ExecutionSourceKind,
        grant.ExecutionSourceId, grant.VersionId!, grant.ProjectId, grant.WorkspaceId, grant.MachineId, grant.ExecutionEnvironmentId,
        grant.SessionId!, grant.NodeId, grant.AttemptNumber, grant.OperationKey, grant.ExecutionOwner, grant.WorkspaceRoot,
        grant.AllowedOperationsJson, grant.AllowedRootsJson, grant.ProviderLeaseIdsJson, grant.WriterFencingToken, grant.ExpiresAt);

    /// <summary>
    /// GrantGeneration is recomputed from the stored hashes rather than read from a column.
    /// </summary>
    private static WorkflowRunResultConsumerExecutionGrantRecord ToResultConsumerRecord(CellWorkflowRunExecutionGrant g) => new(
        g.Id, g.Purpose, g.TokenHash, g.NonceHash, WorkflowRunNativeWorkGrantGeneration.Compute(g.TokenHash, g.NonceHash),
        new WorkflowRunResultConsumerCapabilityBinding(g.AccountId, g.WorkflowPrincipalId, g.WorkflowId, g.RunId, g.InstanceId!, g.VersionId!,
            g.ProjectId, g.WorkspaceId, g.MachineId, g.TargetId!, g.ExecutionEnvironmentId, g.NodeId, g.AttemptNumber, g.AttemptId!,
            g.OperationKey, g.ExecutionOwner, g.WorkspaceRoot, g.WriterFencingToken, g.ExecutionId!, g.WorkId!, g.ResultId!,
            g.InvocationDigest!, g.WorkIdentityDigest!, g.PlanDigest!, g.ResultOperationIntentId!, g.ResultOperation!, g.ProducerIntentId!,
            g.ProducerExecutionId!, g.ProducerResultId!, g.ProducerAttemptId!, g.ProducerManifestDigest!, g.ResultConsumptionPolicyDigest!,
            g.PublishedResultIntentDigest!, g.PublishedPermissionsDigest!, g.ReferenceKind!, g.ReferenceId!, g.ReferenceIntentId!),
        g.IssuedAt, g.ExpiresAt, g.AccountSecurityVersion, g.PolicyVersion, g.MachineCredentialVersion);

    /// <summary>The live machine behind an account's execution environment, with its credential version.</summary>
    private static async Task<(string MachineId, int CredentialVersion)?> FindEnvironmentMachineAsync(CellDbContext db, string accountId, string executionEnvironmentId, CancellationToken cancellationToken)
    {
        // The environment names the machine, then the machine's membership must have an unrevoked
        // principal. Either one missing gives null. SingleOrDefault throws on more than one match.
        var machineId = await db.ExecutionEnvironments
            .Where(e => e.AccountId == accountId && e.Id == executionEnvironmentId)
            .Select(e => e.MachineId).SingleOrDefaultAsync(cancellationToken);
        if (machineId is null) return null;
        var version = await db.MachineMemberships
            .Where(m => m.AccountId == accountId && m.Id == machineId && m.Principal!.RevokedAt == null)
            .Select(m => (int?)m.Principal!.CredentialVersion).SingleOrDefaultAsync(cancellationToken);
        // The credential version lets callers tell a re-credentialed machine from the one a grant
        // was issued to.
        return version is null ? null : (machineId, version.Value);
    }

    private static async Task<CellAccount?> FindAccountAsync(CellDbContext db, string accountId, CancellationToken cancellationToken) =>
        await db.Accounts.SingleOrDefaultAsync(a => a.Id == accountId, cancellationToken);

    /// <summary>The caller's token versions must still be the account's and its own.</summary>
    private static bool IsCurrent(AuthorizedAccountContext caller, CellAccount? account, int grantSecurityVersion, int grantPolicyVersion) =>
        account is not null &&
        account.SecurityVersion == caller.AccountSecurityVersion && account.PolicyVersion == caller.PolicyVersion &&
        grantSecurityVersion == account.SecurityVersion && grantPolicyVersion == account.PolicyVersion;

    /// <summary>A writable grant holds only while its fence is the project's current writer lease.</summary>
    private static async Task<CellProjectWriterLease?> FindWriterLeaseAsync(CellDbContext db, string accountId, string projectId, string executionEnvironmentId, long fence, DateTimeOffset now, CancellationToken cancellationToken)
    {
        // Lease expiries are Unix milliseconds. The compare is strict, so a lease ending exactly
        // at now is already stale.
        var nowMs = now.ToUnixTimeMilliseconds();
        return await db.ProjectWriterLeases.SingleOrDefaultAsync(l =>
            l.AccountId == accountId && l.ProjectId == projectId && l.ExecutionEnvironmentId == executionEnvironmentId &&
            l.FencingToken == fence && l.ExpiresAt > nowMs, cancellationToken);
    }

    // ---- client execution grants -------------------------------------------------------------

    public async Task<string> CreateExecutionGrantAsync(
        AuthorizedAccountContext client, IssueExecutionGrantRequest request, IEnumerable<string> operations, IEnumerable<string> roots,
        IEnumerable<string> providerLeaseIds, string tokenHash, string nonceHash, bool writable, DateTimeOffset issuedAt,
        DateTimeOffset expiresAt, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var account = await FindAccountAsync(db, client.AccountId, cancellationToken);
        var principal = await db.AuthPrincipals.SingleOrDefaultAsync(p => p.AccountId == client.AccountId && p.Id == client.PrincipalId && p.RevokedAt == null, cancellationToken);
        // A missing or revoked principal gives a null credential version, which never equals the
        // caller's, so it also fails here.
        if (!IsCurrent(client, account, client.AccountSecurityVersion, client.PolicyVersion) || principal?.CredentialVersion != client.CredentialVersion)
            throw new ExecutionGrantException("execution_authority_lost", "The issuing client is no longer current.");
        // The machine's credential version found here is frozen into the grant.
        var machine = await FindEnvironmentMachineAsync(db, client.AccountId, request.ExecutionEnvironmentId, cancellationToken)
            ?? throw new ExecutionGrantException("execution_target_not_found", "The execution environment has no live machine in this account.");
        // Only writable grants need the project's current writer lease at issue time.
        if (writable && await FindWriterLeaseAsync(db, client.AccountId, request.ProjectId, request.ExecutionEnvironmentId, request.WriterFencingToken, issuedAt, cancellationToken) is null)
            throw new ExecutionGrantException("writer_fence_stale", "The writer fencing token is not the project's current writer lease.");
        // Versions are copied from the rows just checked. A later bump of any of them makes
        // FindActiveExecutionGrantAsync reject the grant. A fence of 0 marks a read-only grant.
        var grant = new CellExecutionGrant
        {
            Id = NewId("egr_"),
            AccountId = client.AccountId,
            ClientPrincipalId = client.PrincipalId,
            ExecutionEnvironmentId = request.ExecutionEnvironmentId,
            ProjectId = request.ProjectId,
            WorkspaceId = request.WorkspaceId,
            SessionId = request.SessionId,
            TokenHash = tokenHash,
            NonceHash = nonceHash,
            WriterFencingToken = writable ? request.WriterFencingToken : 0,
            AccountSecurityVersion = account!.SecurityVersion,
            PolicyVersion = account.PolicyVersion,
            ClientCredentialVersion = principal.CredentialVersion,
            MachineCredentialVersion = machine.CredentialVersion,
            AllowedOperationsJson = Json(operations),
            AllowedRootsJson = Json(roots),
            ProviderLeaseIdsJson = Json(providerLeaseIds),
            IssuedAt = issuedAt,
            ExpiresAt = expiresAt,
        };
        db.ExecutionGrants.Add(grant);
        try
        {
            await db.SaveChangesAsync(cancellationToken);
        }
        catch (DbUpdateException)
        {
            // Any failed save, including a project, workspace or session outside the account,
            // surfaces as execution_target_not_found.
            throw new ExecutionGrantException("execution_target_not_found", "The project, workspace or session is not part of this account.");
        }
        return grant.Id;
    }

    /// <summary>
    /// The grant behind a token hash when it is still active for <paramref name="machineId"/>: its
    /// versions current, its client live, and for a writable grant the supplied fence current.
    /// </summary>
    private static async Task<(CellExecutionGrant Grant, string MachineId)?> FindActiveExecutionGrantAsync(
        CellDbContext db, string accountId, string? machineId, string tokenHash, string operation, long writerFencingToken, DateTimeOffset now, CancellationToken cancellationToken)
    {
        // At most one grant per account and token hash. SingleOrDefault throws on two.
        var grant = await db.ExecutionGrants.SingleOrDefaultAsync(g => g.AccountId == accountId && g.TokenHash == tokenHash, cancellationToken);
        // Expiry is exclusive, so a grant expiring exactly at now is inactive.
        if (grant is null || grant.RevokedAt is not null || grant.ExpiresAt <= now) return null;
        var machine = await FindEnvironmentMachineAsync(db, accountId, grant.ExecutionEnvironmentId, cancellationToken);
        if (machine is null || machine.Value.CredentialVersion != grant.MachineCredentialVersion) return null;
        // A null machineId skips this check and accepts whichever live machine runs the
        // environment.
        if (machineId is not null && machine.Value.MachineId != machineId) return null;
        var account = await FindAccountAsync(db, accountId, cancellationToken);
        if (account is null || account.SecurityVersion != grant.AccountSecurityVersion || account.PolicyVersion != grant.PolicyVersion) return null;
        // The issuing client must still be unrevoked and at the credential version it had when
        // issuing.
        if (!await db.AuthPrincipals.AnyAsync(p => p.AccountId == accountId && p.Id == grant.ClientPrincipalId && p.RevokedAt == null && p.CredentialVersion == grant.ClientCredentialVersion, cancellationToken)) return null;
        // Read-only grants (fence 0) skip this check. A writable grant needs the caller to present
        // its exact fence, and that fence must still be the project's unexpired lease.
        if (grant.WriterFencingToken > 0 && (writerFencingToken != grant.WriterFencingToken ||
            await FindWriterLeaseAsync(db, accountId, grant.ProjectId, grant.ExecutionEnvironmentId, grant.WriterFencingToken, now, cancellationToken) is null))
            return null;
        return (grant, machine.Value.MachineId);
    }

    public async Task<ExecutionGrantRecord?> GetActiveExecutionGrantAsync(AuthorizedAccountContext machine, string tokenHash, string operation, long writerFencingToken, DateTimeOffset now, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var found = await FindActiveExecutionGrantAsync(db, machine.AccountId, machine.MachineId, tokenHash, operation, writerFencingToken, now, cancellationToken);
        return found is null ? null : ToRecord(found.Value.Grant, found.Value.MachineId);
    }

    /// <summary>The issuing client presents its own grant for an operation it brokers to <paramref name="machineId"/>.</summary>
    public async Task<ExecutionGrantRecord?> GetActiveBrokerExecutionGrantAsync(AuthorizedAccountContext client, string machineId, string tokenHash, string operation, long writerFencingToken, DateTimeOffset now, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var found = await FindActiveExecutionGrantAsync(db, client.AccountId, machineId, tokenHash, operation, writerFencingToken, now, cancellationToken);
        // Beyond being active, the grant must have been issued by this same client principal.
        return found is { } value && value.Grant.ClientPrincipalId == client.PrincipalId ? ToRecord(value.Grant, value.MachineId) : null;
    }

    public async Task<bool> RevokeExecutionGrantAsync(AuthorizedAccountContext client, string grantId, DateTimeOffset now, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        // Only the issuing principal's unrevoked grant matches. An already revoked or foreign
        // grant gives false.
        var revoked = await db.ExecutionGrants
            .Where(g => g.AccountId == client.AccountId && g.Id == grantId && g.ClientPrincipalId == client.PrincipalId && g.RevokedAt == null)
            .ToListAsync(cancellationToken);
        foreach (var grant in revoked)
        {
            grant.RevokedAt = now;
            grant.RevocationReason = "client-revoked";
        }
        await db.SaveChangesAsync(cancellationToken);
        // True only when this call revoked exactly this one grant.
        return revoked.Count == 1;
    }

    /// <summary>
    /// Extends a live session grant, and a writable grant's writer lease with it. Returns the
    /// renewed grant and the writer lease expiry; null when the grant is no longer active.
    /// </summary>
    public async Task<ExecutionGrantRenewal?> RenewActiveSessionExecutionGrantAsync(AuthorizedAccountContext machine, ExecutionGrantRecord record, string tokenHash, DateTimeOffset now, DateTimeOffset expiresAt, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        // Re-runs the full active check with the record's own fence.
        var found = await FindActiveExecutionGrantAsync(db, machine.AccountId, machine.MachineId, tokenHash, "session.accept", record.WriterFencingToken, now, cancellationToken);
        // The token must belong to the grant the caller holds, not just to any active grant.
        if (found is not { } value || value.Grant.Id != record.Id) return null;
        value.Grant.ExpiresAt = expiresAt;
        // For a read-only grant, the returned lease expiry is just the new grant expiry.
        var leaseExpiry = expiresAt.ToUnixTimeMilliseconds();
        if (value.Grant.WriterFencingToken > 0)
        {
            // The active check just above found this lease in the same context.
            var lease = await FindWriterLeaseAsync(db, machine.AccountId, value.Grant.ProjectId, value.Grant.ExecutionEnvironmentId, value.Grant.WriterFencingToken, now, cancellationToken);
            // The lease only ever grows. A lease ending at 9000 ms with a new expiry of 7000 ms
            // stays at 9000, and 9000 is returned.
            lease!.ExpiresAt = Math.Max(lease.ExpiresAt, leaseExpiry);
            lease.UpdatedAt = now.ToUnixTimeMilliseconds();
            leaseExpiry = lease.ExpiresAt;
        }
        // Grant and lease are saved together.
        await db.SaveChangesAsync(cancellationToken);
        return new ExecutionGrantRenewal(ToRecord(value.Grant, value.MachineId), leaseExpiry);
    }

    // ---- workflow-run bootstrap grants -------------------------------------------------------

    public async Task<string> CreateWorkflowRunExecutionGrantAsync(
        AuthorizedAccountContext workflowCaller, WorkflowRunCapabilityBinding binding, IEnumerable<string> operations, IEnumerable<string> roots,
        IEnumerable<string> providerLeaseIds, string tokenHash, string nonceHash, DateTimeOffset issuedAt, DateTimeOffset expiresAt, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        // Throws unless the caller is current in the binding's account and the environment runs on
        // the bound machine.
        var (account, machineVersion) = await RequireWorkflowIssuerAsync(db, workflowCaller, binding.AccountId, binding.ExecutionEnvironmentId, binding.MachineId, cancellationToken);
        // The fence is taken from the binding as is. GetActiveWorkflowRunExecutionGrantAsync later
        // requires an exact match on it.
        var grant = new CellWorkflowRunExecutionGrant
        {
            Id = NewId("wgr_"),
            Purpose = WorkflowBootstrapPurpose,
            AccountId = binding.AccountId,
            WorkflowPrincipalId = binding.WorkflowPrincipalId,
            WorkflowId = binding.WorkflowId,
            RunId = binding.RunId,
            InstanceId = binding.InstanceId,
            ExecutionSourceKind = binding.ExecutionSourceKind,
            ExecutionSourceId = binding.ExecutionSourceId,
            VersionId = binding.VersionId,
            ProjectId = binding.ProjectId,
            WorkspaceId = binding.WorkspaceId,
            MachineId = binding.MachineId,
            ExecutionEnvironmentId = binding.ExecutionEnvironmentId,
            SessionId = binding.SessionId,
            NodeId = binding.NodeId,
            AttemptNumber = binding.AttemptNumber,
            OperationKey = binding.OperationKey,
            ExecutionOwner = binding.ExecutionOwner,
            WorkspaceRoot = binding.WorkspaceRoot,
            WriterFencingToken = binding.WriterFencingToken,
            AllowedOperationsJson = Json(operations),
            AllowedRootsJson = Json(roots),
            ProviderLeaseIdsJson = Json(providerLeaseIds),
            TokenHash = tokenHash,
            NonceHash = nonceHash,
            AccountSecurityVersion = account.SecurityVersion,
            PolicyVersion = account.PolicyVersion,
            MachineCredentialVersion = machineVersion,
            IssuedAt = issuedAt,
            ExpiresAt = expiresAt,
        };
        db.WorkflowRunExecutionGrants.Add(grant);
        await db.SaveChangesAsync(cancellationToken);
        return grant.Id;
    }

    /// <summary>The workflow caller must be current and its binding's environment must run on the bound machine.</summary>
    private static async Task<(CellAccount Account, int MachineCredentialVersion)> RequireWorkflowIssuerAsync(
        CellDbContext db, AuthorizedAccountContext workflowCaller, string accountId, string executionEnvironmentId, string machineId, CancellationToken cancellationToken)
    {
        var account = await FindAccountAsync(db, accountId, cancellationToken);
        // The binding's account must be the caller's own. IsCurrent also rejects a missing
        // account, which the ! below relies on.
        if (accountId != workflowCaller.AccountId || !IsCurrent(workflowCaller, account, workflowCaller.AccountSecurityVersion, workflowCaller.PolicyVersion))
            throw new ExecutionGrantException("workflow_run_authority_invalid", "The workflow caller is no longer current.");
        var machine = await FindEnvironmentMachineAsync(db, accountId, executionEnvironmentId, cancellationToken);
        if (machine is not { } value || value.MachineId != machineId)
            throw new ExecutionGrantException("execution_target_not_found", "The execution environment does not run on the bound machine.");
        return (account!, value.CredentialVersion);
    }

    /// <summary>An unrevoked, unexpired workflow grant of <paramref name="purpose"/> still issued under current versions.</summary>
    private static async Task<bool> IsActiveWorkflowGrantAsync(CellDbContext db, CellWorkflowRunExecutionGrant? grant, string purpose, DateTimeOffset now, CancellationToken cancellationToken)
    {
        // The purpose check keeps bootstrap and result-consumer tokens from standing in for each
        // other.
        if (grant is null || grant.Purpose != purpose || grant.RevokedAt is not null || grant.ExpiresAt <= now) return false;
        var account = await FindAccountAsync(db, grant.AccountId, cancellationToken);
        if (account is null || account.SecurityVersion != grant.AccountSecurityVersion || account.PolicyVersion != grant.PolicyVersion) return false;
        var machine = await FindEnvironmentMachineAsync(db, grant.AccountId, grant.ExecutionEnvironmentId, cancellationToken);
        // The machine must be the one bound at issue and still at the same credential version.
        return machine is { } value && value.MachineId == grant.MachineId && value.CredentialVersion == grant.MachineCredentialVersion;
    }

    /// <summary>
    /// Exact ordinal match. A null JSON value allows nothing.
    /// </summary>
    private static bool Allows(CellWorkflowRunExecutionGrant grant, string operation) =>
        (JsonSerializer.Deserialize<string[]>(grant.AllowedOperationsJson) ?? []).Contains(operation, StringComparer.Ordinal);

    public async Task<WorkflowRunExecutionGrantRecord?> GetActiveWorkflowRunExecutionGrantAsync(AuthorizedAccountContext machine, string tokenHash, string operation, long writerFencingToken, DateTimeOffset now, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var grant = await db.WorkflowRunExecutionGrants.SingleOrDefaultAsync(g => g.AccountId == machine.AccountId && g.TokenHash == tokenHash, cancellationToken);
        // Beyond being active, the presenting machine must be the bound one and the fence must
        // match exactly, 0 included.
        if (!await IsActiveWorkflowGrantAsync(db, grant, WorkflowBootstrapPurpose, now, cancellationToken) ||
            grant!.MachineId != machine.MachineId || grant.WriterFencingToken != writerFencingToken || !Allows(grant, operation)) return null;
        return ToRecord(grant);
    }

    /// <summary>Extends a live workflow session grant; returns the new expiry in Unix milliseconds, or null.</summary>
    public async Task<long?> RenewActiveWorkflowSessionExecutionGrantAsync(AuthorizedAccountContext machine, WorkflowRunExecutionGrantContext workflowGrant, string tokenHash, DateTimeOffset renewedAt, DateTimeOffset expiresAt, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var grant = await db.WorkflowRunExecutionGrants.SingleOrDefaultAsync(g => g.AccountId == machine.AccountId && g.Id == workflowGrant.GrantId && g.TokenHash == tokenHash, cancellationToken);
        if (!await IsActiveWorkflowGrantAsync(db, grant, WorkflowBootstrapPurpose, renewedAt, cancellationToken) ||
            grant!.MachineId != machine.MachineId || grant.WriterFencingToken != workflowGrant.WriterFencingToken) return null;
        // The new expiry is written as given.
        grant.ExpiresAt = expiresAt;
        await db.SaveChangesAsync(cancellationToken);
        return expiresAt.ToUnixTimeMilliseconds();
    }

    private static void Revoke(CellWorkflowRunExecutionGrant grant, string reason, DateTimeOffset now)
    {
        // RevokedAt never precedes IssuedAt, even when now is earlier.
        grant.RevokedAt = now < grant.IssuedAt ? grant.IssuedAt : now;
        // Reasons longer than 200 characters are cut to the first 200.
        grant.RevocationReason = reason.Length > 200 ? reason[..200] : reason;
    }

    public async Task<bool> RevokeWorkflowRunExecutionGrantAsync(WorkflowRunCapabilityBinding binding, string grantId, string tokenHash, string reason, DateTimeOffset now, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var grant = await db.WorkflowRunExecutionGrants.SingleOrDefaultAsync(g =>
            g.AccountId == binding.AccountId && g.RunId == binding.RunId && g.Id == grantId && g.TokenHash == tokenHash && g.RevokedAt == null, cancellationToken);
        if (grant is null) return false;
        Revoke(grant, reason, now);
        await db.SaveChangesAsync(cancellationToken);
        return true;
    }

    /// <summary>Revokes every live grant and provider credential lease of a run; returns how many grants ended.</summary>
    public async Task<int> RevokeWorkflowRunGrantsAsync(string accountId, string runId, string reason, DateTimeOffset now, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var grants = await db.WorkflowRunExecutionGrants.Where(g => g.AccountId == accountId && g.RunId == runId && g.RevokedAt == null).ToListAsync(cancellationToken);
        foreach (var grant in grants) Revoke(grant, reason, now);
        // Leases are revoked in the same save as the grants. The return value counts grants only.
        foreach (var lease in await db.WorkflowRunProviderCredentialLeases.Where(l => l.AccountId == accountId && l.RunId == runId && l.RevokedAt == null).ToListAsync(cancellationToken))
        {
            lease.RevokedAt = now < lease.IssuedAt ? lease.IssuedAt : now;
            lease.RevocationReason = reason;
        }
        await db.SaveChangesAsync(cancellationToken);
        return grants.Count;
    }

    public async Task<bool> RevokeWorkflowRunProviderCredentialLeaseAsync(WorkflowRunCapabilityBinding binding, string leaseId, string tokenHash, string reason, DateTimeOffset now, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var lease = await db.WorkflowRunProviderCredentialLeases.SingleOrDefaultAsync(l =>
            l.AccountId == binding.AccountId && l.RunId == binding.RunId && l.Id == leaseId && l.TokenHash == tokenHash && l.RevokedAt == null, cancellationToken);
        if (lease is null) return false;
        lease.RevokedAt = now < lease.IssuedAt ? lease.IssuedAt : now;
        lease.RevocationReason = reason;
        await db.SaveChangesAsync(cancellationToken);
        return true;
    }

    // ---- workflow result-consumer grants -----------------------------------------------------

    public async Task<string> CreateWorkflowRunResultConsumerExecutionGrantAsync(
        AuthorizedAccountContext workflowCaller, WorkflowRunResultConsumerCapabilityBinding b, string tokenHash, string nonceHash,
        DateTimeOffset issuedAt, DateTimeOffset expiresAt, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var (account, machineVersion) = await RequireWorkflowIssuerAsync(db, workflowCaller, b.AccountId, b.ExecutionEnvironmentId, b.MachineId, cancellationToken);
        // Allowed operations are exactly the bound ResultOperation, with no roots and no provider
        // leases.
        var grant = new CellWorkflowRunExecutionGrant
        {
            Id = NewId("wrc_"), Purpose = ResultConsumerPurpose, AccountId = b.AccountId, WorkflowPrincipalId = b.WorkflowPrincipalId,
            WorkflowId = b.WorkflowId, RunId = b.RunId, InstanceId = b.InstanceId, VersionId = b.VersionId, ProjectId = b.ProjectId,
            WorkspaceId = b.WorkspaceId, MachineId = b.MachineId, TargetId = b.TargetId, ExecutionEnvironmentId = b.ExecutionEnvironmentId,
            NodeId = b.NodeId, AttemptNumber = b.AttemptNumber, AttemptId = b.AttemptId, OperationKey = b.OperationKey,
            ExecutionOwner = b.ExecutionOwner, WorkspaceRoot = b.WorkspaceRoot, WriterFencingToken = b.WriterFencingToken,
            ExecutionId = b.ExecutionId, WorkId = b.WorkId, ResultId = b.ResultId, InvocationDigest = b.InvocationDigest,
            WorkIdentityDigest = b.WorkIdentityDigest, PlanDigest = b.PlanDigest, ResultOperationIntentId = b.ResultOperationIntentId,
            ResultOperation = b.ResultOperation, ProducerIntentId = b.ProducerIntentId, ProducerExecutionId = b.ProducerExecutionId,
            ProducerResultId = b.ProducerResultId, ProducerAttemptId = b.ProducerAttemptId, ProducerManifestDigest = b.ProducerManifestDigest,
            ResultConsumptionPolicyDigest = b.ResultConsumptionPolicyDigest, PublishedResultIntentDigest = b.PublishedResultIntentDigest,
            PublishedPermissionsDigest = b.PublishedPermissionsDigest, ReferenceKind = b.ReferenceKind, ReferenceId = b.ReferenceId,
            ReferenceIntentId = b.ReferenceIntentId, ExecutionSourceKind = string.Empty, ExecutionSourceId = string.Empty,
            AllowedOperationsJson = Json([b.ResultOperation]), AllowedRootsJson = "[]", ProviderLeaseIdsJson = "[]",
            TokenHash = tokenHash, NonceHash = nonceHash, AccountSecurityVersion = account.SecurityVersion, PolicyVersion = account.PolicyVersion,
            MachineCredentialVersion = machineVersion, IssuedAt = issuedAt, ExpiresAt = expiresAt,
        };
        db.WorkflowRunExecutionGrants.Add(grant);
        await db.SaveChangesAsync(cancellationToken);
        return grant.Id;
    }

    private async Task<WorkflowRunResultConsumerExecutionGrantRecord?> FindResultConsumerAsync(
        AuthorizedAccountContext workflowCaller, Func<IQueryable<CellWorkflowRunExecutionGrant>, IQueryable<CellWorkflowRunExecutionGrant>> select,
        DateTimeOffset now, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        // Only the calling workflow principal's own unrevoked result-consumer grants in its
        // account are candidates.
        var candidates = await select(db.WorkflowRunExecutionGrants.Where(g =>
            g.AccountId == workflowCaller.AccountId && g.WorkflowPrincipalId == workflowCaller.PrincipalId &&
            g.Purpose == ResultConsumerPurpose && g.RevokedAt == null)).ToListAsync(cancellationToken);
        // Newest first. Candidates that fail the active check are skipped, so an older grant that
        // is still active can be returned.
        foreach (var grant in candidates.OrderByDescending(g => g.IssuedAt))
            if (await IsActiveWorkflowGrantAsync(db, grant, ResultConsumerPurpose, now, cancellationToken)) return ToResultConsumerRecord(grant);
        return null;
    }

    /// <summary>
    /// Matches on token hash, operation and exact fence.
    /// </summary>
    public Task<WorkflowRunResultConsumerExecutionGrantRecord?> GetActiveWorkflowRunResultConsumerExecutionGrantByTokenAsync(AuthorizedAccountContext workflowCaller, string tokenHash, string operation, long writerFencingToken, DateTimeOffset now, CancellationToken cancellationToken) =>
        FindResultConsumerAsync(workflowCaller, q => q.Where(g => g.TokenHash == tokenHash && g.ResultOperation == operation && g.WriterFencingToken == writerFencingToken), now, cancellationToken);

    public Task<WorkflowRunResultConsumerExecutionGrantRecord?> GetActiveWorkflowRunResultConsumerExecutionGrantForOperationAsync(AuthorizedAccountContext workflowCaller, string consumerExecutionId, string resultOperationIntentId, string operation, DateTimeOffset now, CancellationToken cancellationToken) =>
        FindResultConsumerAsync(workflowCaller, q => q.Where(g => g.ExecutionId == consumerExecutionId && g.ResultOperationIntentId == resultOperationIntentId && g.ResultOperation == operation), now, cancellationToken);

    public Task<WorkflowRunResultConsumerExecutionGrantRecord?> GetActiveWorkflowRunResultConsumerExecutionGrantByIdAsync(AuthorizedAccountContext workflowCaller, string grantId, DateTimeOffset now, CancellationToken cancellationToken) =>
        FindResultConsumerAsync(workflowCaller, q => q.Where(g => g.Id == grantId), now, cancellationToken);

    /// <summary>Revokes one grant of a run when its generation still matches.</summary>
    private async Task<bool> RevokeByGenerationAsync(string purpose, string accountId, string runId, string grantId, string grantGeneration, string reason, DateTimeOffset now, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var grant = await db.WorkflowRunExecutionGrants.SingleOrDefaultAsync(g =>
            g.AccountId == accountId && g.RunId == runId && g.Id == grantId && g.Purpose == purpose && g.RevokedAt == null, cancellationToken);
        // The caller's generation must equal the one derived from this row's hashes. Otherwise
        // nothing is revoked.
        if (grant is null || WorkflowRunNativeWorkGrantGeneration.Compute(grant.TokenHash, grant.NonceHash) != grantGeneration) return false;
        Revoke(grant, reason, now);
        await db.SaveChangesAsync(cancellationToken);
        return true;
    }

    public Task<bool> RevokeWorkflowRunResultConsumerExecutionGrantAsync(string accountId, string runId, string grantId, string grantGeneration, string reason, DateTimeOffset now, CancellationToken cancellationToken) =>
        RevokeByGenerationAsync(ResultConsumerPurpose, accountId, runId, grantId, grantGeneration, reason, now, cancellationToken);

    /// <summary>Revokes a result-consumer grant whose token never reached the caller, found by its hashes.</summary>
    public async Task<bool> RevokeUnreturnedWorkflowRunResultConsumerExecutionGrantAsync(string accountId, string runId, string tokenHash, string nonceHash, string reason, DateTimeOffset now, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        // Matched on both hashes and the purpose, not on the grant id.
        var grant = await db.WorkflowRunExecutionGrants.SingleOrDefaultAsync(g =>
            g.AccountId == accountId && g.RunId == runId && g.TokenHash == tokenHash && g.NonceHash == nonceHash &&
            g.Purpose == ResultConsumerPurpose && g.RevokedAt == null, cancellationToken);
        if (grant is null) return false;
        Revoke(grant, reason, now);
        await db.SaveChangesAsync(cancellationToken);
        return true;
    }

    // ---- execution targets -------------------------------------------------------------------

    public sealed record ExecutionGrantIssueTarget(
        string ProjectId, string WorkspaceId, string SessionId, string ExecutionEnvironmentId, string MachineId, string WorkspaceRoot, long WriterFencingToken);

    /// <summary>
    /// Where a client's session executes on <paramref name="machineId"/>: its project, workspace
    /// root and environment, with the project's current writer fence there (0 when none is held).
    /// </summary>
    public async Task<ExecutionGrantIssueTarget?> GetExecutionGrantIssueTargetAsync(AuthorizedAccountContext client, string machineId, string sessionId, DateTimeOffset now, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var session = await db.Sessions.SingleOrDefaultAsync(s => s.AccountId == client.AccountId && s.Id == sessionId, cancellationToken);
        // A session without a project, workspace or environment has no target.
        if (session is not { ProjectId: { } projectId, WorkspaceId: { } workspaceId, ExecutionEnvironmentId: { } environmentId }) return null;
        var machine = await FindEnvironmentMachineAsync(db, client.AccountId, environmentId, cancellationToken);
        // Also null when the environment has no live machine.
        if (machine?.MachineId != machineId) return null;
        // The workspace must belong to the session's project. Its Cwd becomes the workspace root.
        var root = await db.Workspaces.Where(w => w.AccountId == client.AccountId && w.Id == workspaceId && w.ProjectId == projectId)
            .Select(w => w.Cwd).SingleOrDefaultAsync(cancellationToken);
        if (root is null) return null;
        var nowMs = now.ToUnixTimeMilliseconds();
        // SingleOrDefault throws if more than one unexpired lease exists for the project and
        // environment. With none, the fence is 0.
        var fence = await db.ProjectWriterLeases
            .Where(l => l.AccountId == client.AccountId && l.ProjectId == projectId && l.ExecutionEnvironmentId == environmentId && l.ExpiresAt > nowMs)
            .Select(l => (long?)l.FencingToken).SingleOrDefaultAsync(cancellationToken);
        return new ExecutionGrantIssueTarget(projectId, workspaceId, session.Id, environmentId, machineId, root, fence ?? 0);
    }

    public async Task<string?> GetMachineProjectRootAsync(string accountId, string machineId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        // Null for an unknown machine or one whose principal is revoked.
        return await db.MachineMemberships
            .Where(m => m.AccountId == accountId && m.Id == machineId && m.Principal!.RevokedAt == null)
            .Select(m => m.ProjectRoot).SingleOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// The exchange key a git transport credential is sealed to: the machine behind the account's
    /// environment, when the connection is the account's and not pinned to another machine.
    /// </summary>
    public async Task<string?> GetGitTransportMachineKeyAsync(AuthorizedAccountContext client, string machineId, string executionEnvironmentId, string connectionId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var connection = await db.IntegrationAccounts.SingleOrDefaultAsync(c => c.AccountId == client.AccountId && c.Id == connectionId, cancellationToken);
        // A connection with an empty or null MachineId is unpinned. One pinned to another machine
        // gives null.
        if (connection is null || (connection.MachineId is { Length: > 0 } pinned && pinned != machineId)) return null;
        var machine = await FindEnvironmentMachineAsync(db, client.AccountId, executionEnvironmentId, cancellationToken);
        // The key is looked up only when the environment's live machine is the requested one.
        return machine?.MachineId == machineId ? await MachineExchangeKeyAsync(db, client.AccountId, machineId, cancellationToken) : null;
    }
}
