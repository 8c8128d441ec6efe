using System.Security.Cryptography;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Releases a finished native command's admission once its daemon proves the at-start process scope
/// is empty: one receipt per cleanup pin (keyed by its evidence digest) is challenged, proven,
/// then the lease's resource occupancy is released and the proof acknowledged to the daemon.
/// Each step is recorded, so a later pass resumes where an earlier one stopped.
/// </summary>
internal sealed class ExecutionNativeAtStartCleanupCoordinator(
    IDbContextFactory<CellDbContext> contextFactory,
    IExecutionNativeAtStartCleanupDaemonClient daemon) : IExecutionNativeAtStartCleanupCoordinator
{
    private const string Pending = "pending";
    private const string Proven = ExecutionNativeAtStartCleanupProtocol.OutcomeProven;

    public async Task<bool> TryReleaseTerminalAdmissionAsync(string accountId, string executionId, CancellationToken cancellationToken)
    {
        // Blank ids return false before any database work.
        if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(executionId)) return false;
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var row = await context.CommandExecutions.AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.Id == executionId && item.ExecutionProfile == "durable-v1", cancellationToken)
            .ConfigureAwait(false);
        // Only an unclaimed, finished durable-v1 command in a cleanup-eligible state, with a
        // stored pin, pin digest and admission lease, can be released.
        if (row is null || !ExecutionNativeAtStartCleanupSnapshot.IsCleanupEligibleState(row)
            || row.ClaimId is not null || row.FinishedAt is not { } finishedAt
            || row.AtStartCleanupPinJson is null || row.AtStartCleanupPinDigest is null || row.NativeAdmissionLeaseId is null)
            return false;
        ExecutionNativeAtStartCleanupPin pin;
        try { pin = ExecutionNativeAtStartCleanupPinProtocol.ParseCanonicalPin(row.AtStartCleanupPinJson, row.AccountId, row.MachineId, row.TargetId); }
        catch (ExecutionNativeAtStartCleanupContractException) { return false; }
        // The stored pin must still hash to its stored digest and name the row's own lease and
        // claim. Any mismatch returns false rather than releasing.
        if (ExecutionNativeAtStartCleanupPinProtocol.ComputePinDigest(pin) != row.AtStartCleanupPinDigest
            || pin.AdmissionLeaseId != row.NativeAdmissionLeaseId
            || pin.ClaimId != row.NativeAdmissionClaimId
            || !ExecutionNativeAtStartCleanupSnapshot.TryReadCommand(row, pin, out var facts) || facts is null)
            return false;
        var route = new ExecutionNativeWorkRouteBinding(pin.AccountId, pin.MachineId, pin.TargetId, pin.ExecutionId);
        // Receipts are keyed by evidence digest, so every pass for the same pin finds the same
        // receipt and resumes it.
        var evidenceDigest = ExecutionNativeAtStartCleanupProtocol.ComputeEvidenceDigest(pin);
        var receipt = await context.ExecutionNativeAtStartCleanupReceipts
            .SingleOrDefaultAsync(item => item.EvidenceDigest == evidenceDigest, cancellationToken).ConfigureAwait(false);

        // A missing or pending receipt gets a new challenge on each pass, which overwrites the
        // previous nonce.
        if (receipt is null || receipt.State == Pending)
        {
            receipt = await ProveAsync(context, row, finishedAt, pin, evidenceDigest, receipt, route, cancellationToken).ConfigureAwait(false);
            if (receipt is null) return false;
        }
        // A receipt proven for a different pin digest never releases this row.
        if (receipt.State != Proven || receipt.PinDigest != row.AtStartCleanupPinDigest) return false;

        var released = false;
        // If the release is already recorded, this pass skips to the acknowledgement and leaves
        // released false. Only the pass that commits the release reports true.
        if (receipt.AdmissionReleasedAtUnixMilliseconds is null)
        {
            var occupancies = await context.ExecutionResourceOccupancies
                .Where(item => item.HolderLeaseId == pin.AdmissionLeaseId && item.HolderAccountId == accountId)
                .ToListAsync(cancellationToken).ConfigureAwait(false);
            // What is still held must be exactly what the pin reserved.
            if (occupancies.Count > 0 && !ExecutionNativeAtStartCleanupSnapshot.MatchesOccupancy(occupancies, pin, facts)) return false;
            // An empty list still records the release, so occupancy that is already gone counts as
            // released.
            context.ExecutionResourceOccupancies.RemoveRange(occupancies);
            // Max keeps the release time from falling before consumption if the clock steps back:
            // now 1000 and consumed 1005 give 1005. ConsumedAt is set together with Proven.
            receipt.AdmissionReleasedAtUnixMilliseconds = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), receipt.ConsumedAtUnixMilliseconds!.Value);
            // The release and its record commit together.
            try { await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false); }
            catch (DbUpdateConcurrencyException) { return false; }
            released = true;
        }

        if (receipt.AcknowledgedAtUnixMilliseconds is null)
        {
            var acknowledgement = new ExecutionNativeAtStartCleanupAcknowledgementRequest
            {
                ContractVersion = ExecutionNativeAtStartCleanupProtocol.ContractVersion,
                RequestNonce = receipt.RequestNonce,
                RequestDigest = receipt.RequestDigest,
                PinDigest = receipt.PinDigest,
                AccountId = pin.AccountId,
                MachineId = pin.MachineId,
                TargetId = pin.TargetId,
                ExecutionId = pin.ExecutionId,
                ClaimId = pin.ClaimId,
                OwnerGeneration = receipt.OwnerGeneration!
            };
            // If the daemon does not answer or refuses, the receipt stays unacknowledged and a
            // later pass resends the same nonce and digests.
            var answer = await daemon.AcknowledgeAsync(route, acknowledgement, cancellationToken).ConfigureAwait(false);
            var accepted = false;
            if (answer is not null)
            {
                try { accepted = ExecutionNativeAtStartCleanupProtocol.RequireAcknowledgementResponse(answer, acknowledgement, route).Accepted; }
                catch (ExecutionNativeAtStartCleanupContractException) { accepted = false; }
            }
            if (accepted)
            {
                // Same ordering rule: acknowledgement is never stamped before release.
                receipt.AcknowledgedAtUnixMilliseconds = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), receipt.AdmissionReleasedAtUnixMilliseconds!.Value);
                try { await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false); }
                catch (DbUpdateConcurrencyException) { }
            }
        }
        // The acknowledgement outcome never affects this result.
        return released;
    }

    /// <summary>
    /// Records a fresh challenge on the pending receipt, asks the daemon, and keeps the receipt
    /// proven only when the answer is a valid proof that arrived inside the challenge window.
    /// </summary>
    private async Task<CellExecutionNativeAtStartCleanupReceipt?> ProveAsync(
        CellDbContext context,
        CellCommandExecution row,
        long finishedAt,
        ExecutionNativeAtStartCleanupPin pin,
        string evidenceDigest,
        CellExecutionNativeAtStartCleanupReceipt? receipt,
        ExecutionNativeWorkRouteBinding route,
        CancellationToken cancellationToken)
    {
        var machine = await context.MachineMemberships.AsNoTracking()
            .SingleOrDefaultAsync(item => item.Id == pin.MachineId && item.AccountId == pin.AccountId, cancellationToken).ConfigureAwait(false);
        // A principal is looked up only when the machine membership exists, and a revoked
        // principal counts as absent.
        var principal = machine is null ? null : await context.AuthPrincipals.AsNoTracking()
            .SingleOrDefaultAsync(item => item.Id == machine.PrincipalId && item.AccountId == pin.AccountId && item.RevokedAt == null, cancellationToken).ConfigureAwait(false);
        var account = await context.Accounts.AsNoTracking()
            .SingleOrDefaultAsync(item => item.Id == pin.AccountId, cancellationToken).ConfigureAwait(false);
        // Returning null leaves any existing receipt untouched, and the caller returns false.
        if (principal is null || account is null) return null;
        var issuedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The nonce is 32 random bytes, written as 64 lowercase hex characters. Proofs are
        // accepted only until issue time plus the maximum challenge lifetime.
        var challenge = new ExecutionNativeAtStartCleanupChallengeRequest
        {
            ContractVersion = ExecutionNativeAtStartCleanupProtocol.ContractVersion,
            RequestNonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)),
            IssuedAtUnixMilliseconds = issuedAt,
            ExpiresAtUnixMilliseconds = issuedAt + ExecutionNativeAtStartCleanupProtocol.MaximumChallengeLifetimeMilliseconds,
            Pin = pin,
            PinDigest = row.AtStartCleanupPinDigest!
        };
        string requestDigest;
        try { requestDigest = ExecutionNativeAtStartCleanupProtocol.ComputeRequestDigest(challenge); }
        catch (ExecutionNativeAtStartCleanupContractException) { return null; }
        // A new receipt always starts pending and is inserted by the save below.
        if (receipt is null)
        {
            receipt = new CellExecutionNativeAtStartCleanupReceipt
            {
                EvidenceDigest = evidenceDigest,
                AccountId = pin.AccountId,
                MachineId = pin.MachineId,
                TargetId = pin.TargetId,
                ExecutionId = pin.ExecutionId,
                ClaimId = pin.ClaimId,
                AdmissionLeaseId = pin.AdmissionLeaseId,
                AdmissionReservationDigest = pin.AdmissionReservationDigest,
                PinDigest = challenge.PinDigest,
                PinJson = row.AtStartCleanupPinJson!,
                CreatedAtUnixMilliseconds = issuedAt,
                State = Pending
            };
            context.ExecutionNativeAtStartCleanupReceipts.Add(receipt);
        }
        // The command and credential snapshot is refreshed with every challenge, so it describes
        // the state the latest challenge was issued against.
        receipt.CommandState = row.State;
        receipt.CommandFinishedAtUnixMilliseconds = finishedAt;
        receipt.CommandUpdatedAtUnixMilliseconds = row.UpdatedAt;
        receipt.MachinePrincipalId = principal.Id;
        receipt.MachineCredentialVersion = principal.CredentialVersion;
        receipt.MachineAccountSecurityVersion = account.SecurityVersion;
        receipt.RequestNonce = challenge.RequestNonce;
        receipt.RequestDigest = requestDigest;
        receipt.IssuedAtUnixMilliseconds = challenge.IssuedAtUnixMilliseconds;
        receipt.ExpiresAtUnixMilliseconds = challenge.ExpiresAtUnixMilliseconds;
        // The challenge is committed before the daemon is asked, so the nonce the daemon answers
        // is already on record. A failed save returns null before the daemon is contacted.
        try { await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false); }
        catch (DbUpdateException) { return null; }

        var answer = await daemon.ObserveAsync(route, challenge, cancellationToken).ConfigureAwait(false);
        if (answer is null) return null;
        try { answer = ExecutionNativeAtStartCleanupProtocol.RequireResponse(answer, challenge, route); }
        catch (ExecutionNativeAtStartCleanupContractException) { return null; }
        var consumedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The window is half-open. Issued at 1000 with lifetime L, an answer consumed at 1000+L is
        // already too late.
        if (answer.Outcome != ExecutionNativeAtStartCleanupProtocol.OutcomeProven
            || answer.ClaimId != pin.ClaimId
            || consumedAt < challenge.IssuedAtUnixMilliseconds || consumedAt >= challenge.ExpiresAtUnixMilliseconds)
            return null;
        receipt.State = Proven;
        receipt.ProofKind = answer.ProofKind;
        receipt.ObservedAtUnixMilliseconds = answer.ObservedAtUnixMilliseconds;
        receipt.ConsumedAtUnixMilliseconds = consumedAt;
        receipt.OwnerGeneration = answer.OwnerGeneration;
        // A concurrency conflict drops this proof, and the receipt keeps whatever the other writer
        // saved.
        try { await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false); }
        catch (DbUpdateConcurrencyException) { return null; }
        return receipt;
    }
}
