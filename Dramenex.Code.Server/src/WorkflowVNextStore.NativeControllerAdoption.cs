using System.Globalization;
using System.Security.Cryptography;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;
using Dramenex.Contracts.Workflow;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Adoption of a native run whose controller lease lapsed: a live-scope challenge is recorded for
/// the run's single started native execution, and a later proof that its kernel scope is still
/// live hands the run to the proposed owner, as the challenge observed it.
/// </summary>
internal sealed partial class WorkflowVNextStore
{
    /// <summary>
    /// 7 × 60 × 1000 = 420,000 ms for the adopted owner's lease.
    /// </summary>
    private const long NativeControllerAdoptionLeaseMilliseconds = 7L * 60L * 1000L;
    private const string LiveScopeChallengePending = "pending";

    /// <summary>
    /// Records a pending controller_adoption.v1 challenge for the execution, or null when the run's
    /// lease has not lapsed or the execution, its pin, attempt, machine or account no longer match.
    /// </summary>
    public async Task<NativeControllerRecoveryChallenge?> PrepareNativeControllerAdoptionChallengeAsync(
        string accountId, string runId, string executionId, string proposedOwner, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var run = await db.WorkflowVNextRuns.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == runId && row.State == "running", cancellationToken);
        var execution = await db.CommandExecutions.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == executionId && row.State == "running"
                && row.ExecutionProfile == "durable-v1" && row.FinishedAt == null, cancellationToken);
        // A challenge needs the run's lease to have lapsed (expiry at or before now) while the
        // execution's claim lease is still live (after now). Either condition failing yields null.
        if (run is not { ExecutionOwner: { } owner, ExecutionLeaseExpiresAt: { } leaseExpiresAt } || leaseExpiresAt > now
            || execution is not { ClaimId: not null, ClaimLeaseExpiresAt: { } claimLeaseExpiresAt, AtStartCleanupPinJson: { } pinJson }
            || claimLeaseExpiresAt <= now)
            return null;
        var pin = ExecutionNativeAtStartCleanupPinProtocol.ParseCanonicalPin(pinJson, accountId, execution.MachineId, execution.TargetId);
        var pinDigest = ExecutionNativeAtStartCleanupPinProtocol.ComputePinDigest(pin);
        // The digest is recomputed from the stored pin and must equal the stored digest. The pin
        // must also name this run and this execution.
        if (pinDigest != execution.AtStartCleanupPinDigest || pin.RunId != runId || pin.ExecutionId != executionId)
            return null;
        var attempt = await db.WorkflowVNextNodeAttempts.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.RunId == runId && row.Id == pin.AttemptId && row.State == "running", cancellationToken);
        var machine = await db.MachineMemberships.AsNoTracking()
            .SingleOrDefaultAsync(row => row.Id == pin.MachineId && row.AccountId == accountId, cancellationToken);
        // The machine's principal must not be revoked. A missing machine or principal yields null.
        var principal = machine is null ? null : await db.AuthPrincipals.AsNoTracking()
            .SingleOrDefaultAsync(row => row.Id == machine.PrincipalId && row.AccountId == accountId && row.RevokedAt == null, cancellationToken);
        var account = await db.Accounts.AsNoTracking().SingleOrDefaultAsync(row => row.Id == accountId, cancellationToken);
        if (attempt is null || principal is null || account is null)
            return null;
        var route = new ExecutionNativeWorkRouteBinding(accountId, pin.MachineId, pin.TargetId, executionId);
        var request = ExecutionNativeLiveScopeProtocol.RequireRequest(new ExecutionNativeLiveScopeRequest
        {
            ContractVersion = ExecutionNativeLiveScopeProtocol.ContractVersion,
            Purpose = ExecutionNativeLiveScopeProtocol.PurposeControllerAdoption,
            Nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)),
            IssuedAtUnixMilliseconds = now,
            ExpiresAtUnixMilliseconds = now + ExecutionNativeLiveScopeProtocol.MaximumChallengeLifetimeMilliseconds,
            NodeId = attempt.NodeId,
            AttemptNumber = checked((int)attempt.AttemptNumber),
            ObservedRunOwner = owner,
            ObservedRunLeaseExpiresAtUnixMilliseconds = leaseExpiresAt,
            ObservedRunRevision = run.Revision,
            ClaimLeaseExpiresAtUnixMilliseconds = claimLeaseExpiresAt,
            MachineCredentialVersion = principal.CredentialVersion,
            ExpectedMachineBindingGeneration = pin.MachineBindingGeneration,
            Pin = pin,
            PinDigest = pinDigest,
        }, route, now);
        // The observed owner, lease expiry and revision are stored here because adoption later
        // requires all three to be unchanged.
        db.ExecutionNativeLiveScopeChallenges.Add(new CellExecutionNativeLiveScopeChallenge
        {
            AccountId = accountId, Nonce = request.Nonce, Purpose = request.Purpose,
            RequestDigest = ExecutionNativeLiveScopeProtocol.ComputeRequestDigest(request),
            MachineId = pin.MachineId, TargetId = pin.TargetId, ExecutionId = executionId, RunId = runId,
            NodeId = request.NodeId, AttemptNumber = request.AttemptNumber, AttemptId = pin.AttemptId,
            OperationKey = WorkflowVNextReceipts.OperationKey(runId, attempt.NodeId, request.AttemptNumber, "effect"),
            ObservedRunOwner = owner, ObservedRunLeaseExpiresAtUnixMilliseconds = leaseExpiresAt,
            ObservedRunRevision = checked((int)run.Revision), ClaimLeaseExpiresAtUnixMilliseconds = claimLeaseExpiresAt,
            ClaimId = pin.ClaimId, AdmissionLeaseId = pin.AdmissionLeaseId, AdmissionClaimId = execution.NativeAdmissionClaimId ?? pin.ClaimId,
            AdmissionReservationDigest = pin.AdmissionReservationDigest, MachinePrincipalId = principal.Id,
            MachineCredentialVersion = principal.CredentialVersion, AccountSecurityVersion = account.SecurityVersion,
            PolicyVersion = account.PolicyVersion, MachineBindingGeneration = pin.MachineBindingGeneration,
            GrantId = pin.GrantId, GrantGeneration = pin.GrantGeneration,
            WriterFencingToken = long.Parse(pin.Fence.Split(':')[1], CultureInfo.InvariantCulture),
            WorkIdentityDigest = pin.WorkIdentityDigest, PayloadHash = pin.PayloadHash,
            CanonicalWorkPlanDigest = pin.CanonicalWorkPlanDigest, InvocationDigest = pin.InvocationDigest,
            PlanVersion = 4, NativeOperationId = executionId, PinJson = pinJson, PinDigest = pinDigest,
            ProposedControllerOwner = proposedOwner, IssuedAtUnixMilliseconds = request.IssuedAtUnixMilliseconds,
            ExpiresAtUnixMilliseconds = request.ExpiresAtUnixMilliseconds, State = LiveScopeChallengePending,
            CreatedAtUnixMilliseconds = now,
        });
        await db.SaveChangesAsync(cancellationToken);
        return new NativeControllerRecoveryChallenge(request, route, proposedOwner);
    }

    /// <summary>
    /// Consumes the pending challenge with a valid live proof and hands the run to the challenge's
    /// proposed owner with a fresh lease. False when the proof is invalid, the challenge expired or
    /// was consumed, or the run's owner, lease or revision moved since the challenge was issued.
    /// </summary>
    public async Task<bool> TryAdoptExpiredNativeControllerAsync(
        string accountId, ExecutionNativeLiveScopeRequest request, ExecutionNativeLiveScopeResponse proof, CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        string requestDigest;
        try
        {
            // The proof is checked against the request before any database access. Any protocol
            // error is reported as false, not thrown.
            proof = ExecutionNativeLiveScopeProtocol.RequireResponse(proof, request, now);
            requestDigest = ExecutionNativeLiveScopeProtocol.ComputeRequestDigest(request);
        }
        catch (ExecutionNativeLiveScopeProtocolException)
        {
            return false;
        }
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // The transaction makes the run handover and the challenge consumption commit together or
        // not at all.
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken);
        // The challenge is matched on the digest of the request as presented, so a request altered
        // since issue finds nothing.
        var challenge = await db.ExecutionNativeLiveScopeChallenges
            .SingleOrDefaultAsync(row => row.Nonce == request.Nonce && row.AccountId == accountId
                && row.Purpose == ExecutionNativeLiveScopeProtocol.PurposeControllerAdoption
                && row.State == LiveScopeChallengePending && row.RequestDigest == requestDigest, cancellationToken);
        // A challenge counts as expired at exactly its expiry time. The execution must still be
        // running under the same claim.
        if (challenge?.ProposedControllerOwner is not { } proposedOwner || now >= challenge.ExpiresAtUnixMilliseconds
            || !await db.CommandExecutions.AnyAsync(row => row.AccountId == accountId && row.Id == challenge.ExecutionId
                && row.ClaimId == challenge.ClaimId && row.State == "running" && row.FinishedAt == null, cancellationToken))
            return false;
        // This conditional update succeeds only if the owner, lease and revision still equal what
        // the challenge observed and the lease has lapsed. A competing adopter or a lease renewal
        // makes it match no row.
        var adopted = await db.WorkflowVNextRuns
            .Where(row => row.AccountId == accountId && row.Id == challenge.RunId && row.State == "running"
                && row.ExecutionOwner == challenge.ObservedRunOwner
                && row.ExecutionLeaseExpiresAt == challenge.ObservedRunLeaseExpiresAtUnixMilliseconds
                && row.Revision == challenge.ObservedRunRevision && row.ExecutionLeaseExpiresAt <= now)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(row => row.ExecutionOwner, proposedOwner)
                .SetProperty(row => row.ExecutionLeaseExpiresAt, now + NativeControllerAdoptionLeaseMilliseconds)
                .SetProperty(row => row.Revision, row => row.Revision + 1)
                .SetProperty(row => row.UpdatedAt, now), cancellationToken);
        // On a failed handover the challenge stays pending and can be tried again until it
        // expires.
        if (adopted != 1)
        {
            await transaction.RollbackAsync(cancellationToken);
            return false;
        }
        // Marking the challenge consumed makes the pending filter above reject any second use of
        // the nonce.
        challenge.State = "consumed";
        challenge.ProofKind = proof.ProofKind;
        challenge.ObservedAtUnixMilliseconds = proof.ObservedAtUnixMilliseconds;
        challenge.KernelScopeProcessCount = proof.KernelScopeProcessCount;
        challenge.OwnerGeneration = proof.OwnerGeneration;
        challenge.ConsumedAtUnixMilliseconds = now;
        await db.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return true;
    }
}
