using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Auth;

/// <summary>
/// Provider credential leases: a provider credential sealed to one machine's exchange key, handed
/// to that machine once against an execution grant that lists the lease. Interactive leases are
/// issued by a client for a session; workflow leases for one run attempt.
/// </summary>
public sealed partial class DeviceAuthDatabase
{
    /// <summary>
    /// What a machine receives when it claims a lease. Model and Capability are never null here:
    /// missing values arrive as empty strings.
    /// </summary>
    public sealed record ClaimedProviderCredentialLease(
        string Id, string ProviderAccountId, string SessionId, string SealedCredential, string Model, string Capability, DateTimeOffset ExpiresAt);

    /// <summary>
    /// Returns null when the machine is unknown, belongs to another account, or its principal is
    /// revoked. A revoked machine therefore never gets a credential sealed to it.
    /// </summary>
    private static async Task<string?> MachineExchangeKeyAsync(CellDbContext db, string accountId, string machineId, CancellationToken cancellationToken) =>
        await db.MachineMemberships
            .Where(m => m.AccountId == accountId && m.Id == machineId && m.Principal!.RevokedAt == null)
            .Select(m => m.Principal!.KeyExchangePublicKey).SingleOrDefaultAsync(cancellationToken);

    /// <summary>
    /// The machine a new interactive lease is sealed to: the session's environment, which must be
    /// the requested one, hold the project's current writer lease and run on a live machine.
    /// </summary>
    public async Task<ProviderCredentialLeaseTarget?> GetProviderCredentialLeaseTargetAsync(AuthorizedAccountContext client, IssueProviderCredentialLeaseRequest request, DateTimeOffset now, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        // A provider account of another account is treated the same as a missing one. Both return
        // null, so a caller cannot tell them apart.
        if (!await db.IntegrationAccounts.AnyAsync(p => p.AccountId == client.AccountId && p.Id == request.ProviderAccountId, cancellationToken)) return null;
        var session = await db.Sessions.SingleOrDefaultAsync(s => s.AccountId == client.AccountId && s.Id == request.SessionId, cancellationToken);
        // A session without a project cannot hold a writer lease. The session must also already
        // run in the requested environment.
        if (session?.ProjectId is null || session.ExecutionEnvironmentId != request.ExecutionEnvironmentId) return null;
        // The requested fencing token must match a writer lease that is current at now. Otherwise
        // no target is returned.
        if (await FindWriterLeaseAsync(db, client.AccountId, session.ProjectId, request.ExecutionEnvironmentId, request.WriterFencingToken, now, cancellationToken) is null) return null;
        var machine = await FindEnvironmentMachineAsync(db, client.AccountId, request.ExecutionEnvironmentId, cancellationToken);
        if (machine is null) return null;
        var key = await MachineExchangeKeyAsync(db, client.AccountId, machine.Value.MachineId, cancellationToken);
        // The credential is sealed to this key, so only the named machine can open it.
        return key is null ? null : new ProviderCredentialLeaseTarget(key, machine.Value.MachineId, request.ExecutionEnvironmentId);
    }

    /// <summary>
    /// Stores only the token and nonce hashes, never the raw values. Throws
    /// ProviderCredentialLeaseException rather than returning null, because the target was checked
    /// earlier and may have changed since.
    /// </summary>
    public async Task<string> CreateProviderCredentialLeaseAsync(
        AuthorizedAccountContext client, IssueProviderCredentialLeaseRequest request, string tokenHash, string nonceHash, string sealedCredential,
        DateTimeOffset issuedAt, DateTimeOffset expiresAt, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var account = await FindAccountAsync(db, client.AccountId, cancellationToken);
        var machine = await FindEnvironmentMachineAsync(db, client.AccountId, request.ExecutionEnvironmentId, cancellationToken);
        // Rechecks the client's security and policy versions, because the client may have been
        // revoked or re-versioned since the target lookup.
        if (!IsCurrent(client, account, client.AccountSecurityVersion, client.PolicyVersion) || machine is null)
            throw new ProviderCredentialLeaseException("provider_lease_target_not_found", "The issuing client or target machine is no longer current.");
        var lease = new CellProviderCredentialLease
        {
            Id = NewId("pcl_"), AccountId = client.AccountId, ClientPrincipalId = client.PrincipalId, ClientPrincipalKind = client.PrincipalKind,
            ProviderAccountId = request.ProviderAccountId, SessionId = request.SessionId, ExecutionEnvironmentId = request.ExecutionEnvironmentId,
            Model = request.Model, Capability = request.Capability, WriterFencingToken = request.WriterFencingToken, TokenHash = tokenHash,
            NonceHash = nonceHash, SealedCredential = sealedCredential, AccountSecurityVersion = account!.SecurityVersion,
            PolicyVersion = account.PolicyVersion, ClientCredentialVersion = client.CredentialVersion,
            MachineCredentialVersion = machine.Value.CredentialVersion, IssuedAt = issuedAt, ExpiresAt = expiresAt,
        };
        db.ProviderCredentialLeases.Add(lease);
        await db.SaveChangesAsync(cancellationToken);
        return lease.Id;
    }

    /// <summary>Hands a live, unclaimed lease to its machine once; the presenting grant must list it and share its fence.</summary>
    public async Task<ClaimedProviderCredentialLease?> ClaimProviderCredentialLeaseAsync(AuthorizedAccountContext machine, string tokenHash, IReadOnlySet<string> allowedLeaseIds, long writerFencingToken, DateTimeOffset now, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        // Looks the lease up by token hash within the presenting machine's account only.
        var lease = await db.ProviderCredentialLeases.SingleOrDefaultAsync(l => l.AccountId == machine.AccountId && l.TokenHash == tokenHash, cancellationToken);
        // Every refusal returns null. A lease is claimable once; an ExpiresAt equal to now already
        // counts as expired. The grant must list the lease and carry the same fencing token.
        if (lease is null || lease.RevokedAt is not null || lease.ClaimedAt is not null || lease.ExpiresAt <= now ||
            !allowedLeaseIds.Contains(lease.Id) || lease.WriterFencingToken != writerFencingToken) return null;
        var target = await FindEnvironmentMachineAsync(db, machine.AccountId, lease.ExecutionEnvironmentId, cancellationToken);
        // The presenting machine must still be the environment's machine, with the credential
        // version the lease was issued under. A machine whose credential version moved on cannot
        // claim.
        if (target is not { } value || value.MachineId != machine.MachineId || value.CredentialVersion != lease.MachineCredentialVersion) return null;
        // Setting ClaimedAt makes the lease single use. Renewal later requires it to be set.
        lease.ClaimedAt = now;
        await db.SaveChangesAsync(cancellationToken);
        return new ClaimedProviderCredentialLease(lease.Id, lease.ProviderAccountId, lease.SessionId, lease.SealedCredential, lease.Model ?? string.Empty, lease.Capability ?? string.Empty, lease.ExpiresAt);
    }

    public async Task<ProviderCredentialLeaseRenewalTarget?> GetProviderCredentialLeaseRenewalTargetAsync(AuthorizedAccountContext machine, ExecutionGrantContext grant, string leaseId, DateTimeOffset now, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var lease = await db.ProviderCredentialLeases.SingleOrDefaultAsync(l => l.AccountId == machine.AccountId && l.Id == leaseId, cancellationToken);
        // Renewal needs a claimed, unrevoked, unexpired lease. Its environment and issuing client
        // must match the grant.
        if (lease is null || lease.RevokedAt is not null || lease.ClaimedAt is null || lease.ExpiresAt <= now ||
            lease.ExecutionEnvironmentId != grant.ExecutionEnvironmentId || lease.ClientPrincipalId != grant.ClientPrincipalId) return null;
        var key = await MachineExchangeKeyAsync(db, machine.AccountId, machine.MachineId, cancellationToken);
        // The application id comes from the issuing client's device product. No device row means
        // no renewal.
        var product = await db.ClientDevices.Where(d => d.AccountId == machine.AccountId && d.PrincipalId == lease.ClientPrincipalId).Select(d => d.Product).SingleOrDefaultAsync(cancellationToken);
        if (key is null || product is null) return null;
        return new ProviderCredentialLeaseRenewalTarget(key, grant.MachineId, lease.ExecutionEnvironmentId, lease.ProviderAccountId,
            lease.SessionId, lease.Model, lease.Capability ?? string.Empty, RegisteredApplications.ResolveId(product));
    }

    /// <summary>
    /// Returns false when the lease is unknown, belongs to another account, or is already revoked.
    /// </summary>
    public async Task<bool> RevokeProviderCredentialLeaseAsync(AuthorizedAccountContext client, string leaseId, DateTimeOffset now, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var lease = await db.ProviderCredentialLeases.SingleOrDefaultAsync(l => l.AccountId == client.AccountId && l.Id == leaseId && l.RevokedAt == null, cancellationToken);
        if (lease is null) return false;
        // Keeps RevokedAt no earlier than IssuedAt. Example: a clock 2 s behind the issue time
        // stores IssuedAt instead.
        lease.RevokedAt = now < lease.IssuedAt ? lease.IssuedAt : now;
        await db.SaveChangesAsync(cancellationToken);
        return true;
    }

    // ---- workflow-run provider leases ---------------------------------------------------------

    /// <summary>The bound machine of a workflow run's environment, for a provider account of the run's account.</summary>
    public async Task<ProviderCredentialLeaseTarget?> GetWorkflowRunProviderCredentialLeaseTargetAsync(WorkflowRunCapabilityBinding binding, string providerAccountId, DateTimeOffset now, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        if (!await db.IntegrationAccounts.AnyAsync(p => p.AccountId == binding.AccountId && p.Id == providerAccountId, cancellationToken)) return null;
        var machine = await FindEnvironmentMachineAsync(db, binding.AccountId, binding.ExecutionEnvironmentId, cancellationToken);
        if (machine is null) return null;
        var key = await MachineExchangeKeyAsync(db, binding.AccountId, machine.Value.MachineId, cancellationToken);
        return key is null ? null : new ProviderCredentialLeaseTarget(key, machine.Value.MachineId, binding.ExecutionEnvironmentId);
    }

    public async Task<string> CreateWorkflowRunProviderCredentialLeaseAsync(
        WorkflowRunCapabilityBinding b, WorkflowRunProviderCredentialLeaseRequest request, string tokenHash, string nonceHash, string sealedCredential,
        DateTimeOffset issuedAt, DateTimeOffset expiresAt, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var account = await FindAccountAsync(db, b.AccountId, cancellationToken);
        var machine = await FindEnvironmentMachineAsync(db, b.AccountId, b.ExecutionEnvironmentId, cancellationToken);
        // The environment's machine must still be the machine bound into the run. Otherwise the
        // lease is refused with an exception.
        if (account is null || machine is not { } value || value.MachineId != b.MachineId)
            throw new ProviderCredentialLeaseException("provider_lease_target_not_found", "The workflow target machine is no longer current.");
        var lease = new CellWorkflowRunProviderCredentialLease
        {
            Id = NewId("wpl_"), AccountId = b.AccountId, WorkflowPrincipalId = b.WorkflowPrincipalId, WorkflowId = b.WorkflowId, RunId = b.RunId,
            InstanceId = b.InstanceId, ExecutionSourceKind = b.ExecutionSourceKind, ExecutionSourceId = b.ExecutionSourceId, VersionId = b.VersionId,
            ProjectId = b.ProjectId, WorkspaceId = b.WorkspaceId, MachineId = b.MachineId, ExecutionEnvironmentId = b.ExecutionEnvironmentId,
            SessionId = b.SessionId, NodeId = b.NodeId, AttemptNumber = b.AttemptNumber, OperationKey = b.OperationKey, ExecutionOwner = b.ExecutionOwner,
            WriterFencingToken = b.WriterFencingToken, ProviderAccountId = request.ProviderAccountId, BootstrapApplicationId = request.BootstrapApplicationId,
            ProviderAccountCredentialFingerprint = request.ProviderAccountCredentialFingerprint, Model = request.Model, Capability = request.Capability,
            TokenHash = tokenHash, NonceHash = nonceHash, SealedCredential = sealedCredential, AccountSecurityVersion = account.SecurityVersion,
            PolicyVersion = account.PolicyVersion, MachineCredentialVersion = value.CredentialVersion, IssuedAt = issuedAt, ExpiresAt = expiresAt,
        };
        db.WorkflowRunProviderCredentialLeases.Add(lease);
        await db.SaveChangesAsync(cancellationToken);
        return lease.Id;
    }

    public async Task<ClaimedProviderCredentialLease?> ClaimWorkflowRunProviderCredentialLeaseAsync(AuthorizedAccountContext machine, string tokenHash, IReadOnlySet<string> allowedLeaseIds, long writerFencingToken, DateTimeOffset now, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var lease = await db.WorkflowRunProviderCredentialLeases.SingleOrDefaultAsync(l => l.AccountId == machine.AccountId && l.TokenHash == tokenHash, cancellationToken);
        // The lease names its machine directly, so no environment lookup is needed. Only that
        // machine can claim it, once, under a listed id and matching fence.
        if (lease is null || lease.RevokedAt is not null || lease.ClaimedAt is not null || lease.ExpiresAt <= now || lease.MachineId != machine.MachineId ||
            !allowedLeaseIds.Contains(lease.Id) || lease.WriterFencingToken != writerFencingToken) return null;
        lease.ClaimedAt = now;
        await db.SaveChangesAsync(cancellationToken);
        return new ClaimedProviderCredentialLease(lease.Id, lease.ProviderAccountId, lease.SessionId, lease.SealedCredential, lease.Model ?? string.Empty, lease.Capability ?? string.Empty, lease.ExpiresAt);
    }

    public async Task<ProviderCredentialLeaseRenewalTarget?> GetWorkflowRunProviderCredentialLeaseRenewalTargetAsync(AuthorizedAccountContext machine, WorkflowRunExecutionGrantContext grant, string leaseId, DateTimeOffset now, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(cancellationToken);
        var lease = await db.WorkflowRunProviderCredentialLeases.SingleOrDefaultAsync(l => l.AccountId == machine.AccountId && l.Id == leaseId, cancellationToken);
        // Besides being claimed and live, the lease must belong to the grant's run. It must also
        // appear in the grant's lease ids, compared ordinally.
        if (lease is null || lease.RevokedAt is not null || lease.ClaimedAt is null || lease.ExpiresAt <= now || lease.MachineId != machine.MachineId ||
            lease.RunId != grant.RunId || !grant.ProviderLeaseIds.Contains(lease.Id, StringComparer.Ordinal)) return null;
        var key = await MachineExchangeKeyAsync(db, machine.AccountId, lease.MachineId, cancellationToken);
        // Unlike interactive leases, the application id is the one stored on the lease at issue.
        return key is null ? null : new ProviderCredentialLeaseRenewalTarget(key, lease.MachineId, lease.ExecutionEnvironmentId, lease.ProviderAccountId,
            lease.SessionId, lease.Model, lease.Capability ?? string.Empty, lease.BootstrapApplicationId);
    }
}
