using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class DurableExecutionStore
{
    /// <summary>
    /// Claim -> stable-pin revalidation -> launch guard -> running is one
    /// atomic unit. The prelaunch enforcement decision and the mandatory
    /// running transition share one transaction, so process spawn is
    /// unreachable on persistence failure.
    /// </summary>
    public async Task<DurableExecutionPinnedStartResult> TryBeginWithPinAsync(
        string accountId,
        string executionId,
        string claimId,
        ExecutionNativeAtStartCleanupPin pin,
        CancellationToken cancellationToken = default)
    {
        await using CellDbContext context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        await using var transaction = await context.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, cancellationToken);
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        CellCommandExecution? prelaunch = await context.CommandExecutions.SingleOrDefaultAsync(
            item => item.AccountId == accountId
                && item.Id == executionId
                && item.State == "dispatched"
                && item.ClaimId == claimId
                && item.ClaimLeaseExpiresAt != null
                && item.ClaimLeaseExpiresAt > now,
            cancellationToken).ConfigureAwait(false);
        // Any mismatch between the row, the caller and the stored pin is reported as contention,
        // and nothing is written.
        if (prelaunch is null
            || !MatchesPinnedStartCommand(prelaunch, accountId, executionId, claimId, pin)
            || !TryReadExactStoredPin(prelaunch, pin, out _))
        {
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return DurableExecutionPinnedStartResult.Contention();
        }

        // Prelaunch enforcement runs inside this transaction before the
        // running write.
        ExternalEnforcementAuthority enforcement = DefaultExternalEnforcementAuthority.Instance;
        ExternalEnforcementLaunchGuardStatus prelaunchStatus =
            ExternalEnforcementLaunchGuardStatus.MetadataUnavailable;
        bool forwardedLaunchGuardConfigured = false;
        IExecutionLaunchGuardEnforcementAuthority? forwardedAuthority =
            enforcement as IExecutionLaunchGuardEnforcementAuthority;
        if (forwardedAuthority is not null)
        {
            (ExternalEnforcementLaunchGuardConfigurationStatus configuration,
                    ExternalEnforcementLaunchGuardStatus forwarded) =
                forwardedAuthority.GetLaunchGuardConfigurationAndExternalEnforcementLaunchGuardStatus();
            forwardedLaunchGuardConfigured =
                configuration == ExternalEnforcementLaunchGuardConfigurationStatus.Configured;
            prelaunchStatus = forwarded;
        }

        var approval = new ExecutionNativeCleanupApproval(
            CredentialScope: 1,
            RetentionWindow: 1,
            RetentionContinuity: 1,
            AtStartCleanup: 1,
            GrantDigest: "prelaunch-before-ownership-claim");
        var admission = new ExecutionNativeAdmission(
            prelaunch.AccountId,
            prelaunch.MachineId,
            prelaunch.TargetId,
            prelaunch.Id,
            prelaunch.RootPrincipalId,
            prelaunch.NativeAdmissionClaimId ?? claimId,
            prelaunch.RequiredResourceSlotCount,
            prelaunch.PayloadHash,
            prelaunch.CanonicalWorkPlanDigest ?? string.Empty,
            prelaunch.InvocationDigest ?? string.Empty,
            approval);
        bool denied;
        // A forwarded authority that is present but not configured denies the launch as
        // Unavailable, without asking for quote or evidence.
        if (!ReferenceEquals(forwardedAuthority, null) && !forwardedLaunchGuardConfigured)
        {
            denied = true;
            prelaunchStatus = ExternalEnforcementLaunchGuardStatus.Unavailable;
        }
        else
        {
            ExternalEnforcementQuoteStatus quoteStatus =
                DefaultExternalEnforcementAuthority.GetExternalEnforcementQuoteStatus(enforcement, admission);
            ExternalEnforcementPrelaunchEvidenceStatus evidenceStatus =
                DefaultExternalEnforcementAuthority.GetExternalEnforcementPrelaunchEvidenceStatus(enforcement, admission);
            // The launch guard is asked directly only when no configured forwarded guard supplied
            // a status.
            if (!forwardedLaunchGuardConfigured)
            {
                prelaunchStatus =
                    DefaultExternalEnforcementAuthority.GetExternalEnforcementLaunchGuardStatus(enforcement, admission);
            }

            // Launch needs quote, evidence and launch guard all Available. Any other value denies.
            denied = quoteStatus != ExternalEnforcementQuoteStatus.Available
                || evidenceStatus != ExternalEnforcementPrelaunchEvidenceStatus.Available
                || prelaunchStatus != ExternalEnforcementLaunchGuardStatus.Available;
        }

        // MetadataUnavailable gets its own error code. Every other denial uses the
        // launch-guard-unavailable code.
        string? prelaunchTerminalCode = denied
            ? prelaunchStatus == ExternalEnforcementLaunchGuardStatus.MetadataUnavailable
                ? ExecutionResourceAdmissionService.ExternalEnforcementMetadataUnavailableErrorCode
                : ExecutionResourceAdmissionService.ExternalEnforcementLaunchGuardUnavailableErrorCode
            : null;
        if (denied)
        {
            // A denial becomes a cancelled terminal row. Claim and lock owner are cleared and
            // StartResourceDispositionVersion goes up by one, so the row cannot be claimed or
            // started again. The claim and !CancelRequested checks leave a row that was reclaimed
            // or cancelled in the meantime untouched, and that case is reported as contention.
            int changedDeniedToCancelled = await context.CommandExecutions
                .Where(item => item.AccountId == accountId
                    && item.Id == executionId
                    && item.State == "dispatched"
                    && item.ClaimId == claimId
                    && item.ClaimLeaseExpiresAt != null
                    && item.ClaimLeaseExpiresAt > now
                    && !item.CancelRequested)
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(item => item.State, ExecutionResourceAdmissionService.CancelledTerminalState)
                    .SetProperty(item => item.ErrorCode, prelaunchTerminalCode)
                    .SetProperty(item => item.RemoteDispatchTerminalCode, LocalExecutionProtocol.CancelledCode)
                    .SetProperty(item => item.StartResourceDisposition, StartResourceDisposition.Denied)
                    .SetProperty(item => item.StartResourceDispositionVersion, item => item.StartResourceDispositionVersion + 1)
                    .SetProperty(item => item.StartResourceTransitionAt, now)
                    .SetProperty(item => item.ClaimId, (string?)null)
                    .SetProperty(item => item.ClaimLeaseExpiresAt, (long?)null)
                    .SetProperty(item => item.ExecutionLockOwner, (string?)null)
                    .SetProperty(item => item.ExecutionLockOwnerExpiresAt, (long?)null)
                    .SetProperty(item => item.UpdatedAt, now)
                    .SetProperty(item => item.FinishedAt, (long?)now),
                    cancellationToken).ConfigureAwait(false);
            if (changedDeniedToCancelled == 1)
            {
                // SingleAsync throws unless the row shows exactly the denial just written.
                CellCommandExecution? deniedTerminal = await context.CommandExecutions.SingleAsync(
                    item => item.AccountId == accountId
                        && item.Id == executionId
                        && item.State == ExecutionResourceAdmissionService.CancelledTerminalState
                        && item.ClaimId == null
                        && item.ErrorCode == prelaunchTerminalCode
                        && item.StartResourceDisposition == StartResourceDisposition.Denied,
                    cancellationToken).ConfigureAwait(false);
                CellDomainEvent committedDenial = await DomainEventStore.StageAsync(
                    context,
                    ExecutionEvent(deniedTerminal),
                    ExecutionStateTransitionEvent(prelaunch.Clone(), deniedTerminal),
                    cancellationToken).ConfigureAwait(false);
                await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                await PublishCommittedAsync(committedDenial, cancellationToken).ConfigureAwait(false);
                return DurableExecutionPinnedStartResult.DeniedBeforeOperatingSystemLaunch();
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return DurableExecutionPinnedStartResult.Contention();
        }

        // The running write re-checks the claim and also requires the stored pin JSON, digest,
        // machine, target and StartedAt to equal the pin. AdmissionHeldAtStart must not be true;
        // null passes. StartedAt is not written here, so it must already equal the pin's start
        // time. An existing lock owner is kept, and its expiry follows the claim lease.
        int changed = await context.CommandExecutions
            .Where(item => item.AccountId == accountId && item.Id == executionId
                && item.State == "dispatched" && item.ClaimId == claimId && item.ClaimLeaseExpiresAt != null
                && item.ClaimLeaseExpiresAt > now
                && !item.CancelRequested
                && item.MachineId == pin.MachineId && item.TargetId == pin.TargetId
                && item.AtStartCleanupPinJson == pin.CanonicalPinJson
                && item.AtStartCleanupPinDigest == pin.PinDigest
                && item.StartedAt == pin.StartedAtUnixMilliseconds
                && item.AdmissionHeldAtStart != true)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(item => item.State, "running")
                .SetProperty(item => item.UpdatedAt, now)
                .SetProperty(item => item.ExecutionLockOwner, item => item.ExecutionLockOwner ?? claimId)
                .SetProperty(item => item.ExecutionLockOwnerExpiresAt, item => item.ClaimLeaseExpiresAt),
                cancellationToken).ConfigureAwait(false);
        // Zero rows means the claim, lease, pin or admission flag changed after the prelaunch
        // read.
        if (changed == 0)
        {
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return DurableExecutionPinnedStartResult.Contention();
        }

        context.ChangeTracker.Clear();
        CellCommandExecution? row = await context.CommandExecutions.SingleOrDefaultAsync(
            item => item.AccountId == accountId && item.Id == executionId,
            cancellationToken).ConfigureAwait(false);
        // If the reloaded row lacks the running state, this claim, an unexpired lease or the exact
        // pin, the rollback undoes the running write and the result is a pin conflict.
        if (row is null
            || row.State != "running"
            || row.ClaimId != claimId
            || row.ClaimLeaseExpiresAt is null
            || row.ClaimLeaseExpiresAt.Value <= now
            || !TryReadExactStoredPin(row, pin, out _)
            || !ExecutionNativeAtStartCleanupPinProtocol.DurableStatusAllowsStart(
                AtStartCleanupOutcome.Committed))
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            return DurableExecutionPinnedStartResult.Failed(
                ExecutionNativeAtStartCleanupPinProtocol.AtStartCleanupPinConflictCode);
        }

        CellDomainEvent committed = await DomainEventStore.StageAsync(
            context,
            ExecutionEvent(row),
            ExecutionStateTransitionEvent(prelaunch.Clone(), row),
            cancellationToken).ConfigureAwait(false);
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        await PublishCommittedAsync(committed, cancellationToken).ConfigureAwait(false);
        return DurableExecutionPinnedStartResult.OnPrelaunchDenialWouldHaveRunning(new DurableExecutionStartResult(Map(row), true));
    }

    private static bool MatchesPinnedStartCommand(
        CellCommandExecution row,
        string accountId,
        string executionId,
        string claimId,
        ExecutionNativeAtStartCleanupPin pin)
    {
        try
        {
            // RequirePin signals a pin that does not fit the row's account, machine and target by
            // throwing ArgumentException, which counts as a mismatch.
            ExecutionNativeAtStartCleanupPinProtocol.RequirePin(
                pin, row.AccountId, row.MachineId, row.TargetId);
        }
        catch (ArgumentException)
        {
            return false;
        }

        // All comparisons are ordinal. The pin must name this account, execution and claim, and
        // the row's native admission claim must be the same claim. The work identity digest is
        // recomputed from the stored JSON, so a missing or empty WorkIdentityJson or admission
        // lease id never matches.
        return string.Equals(row.AccountId, accountId, StringComparison.Ordinal)
            && string.Equals(row.Id, executionId, StringComparison.Ordinal)
            && string.Equals(pin.AccountId, row.AccountId, StringComparison.Ordinal)
            && string.Equals(pin.ExecutionId, row.Id, StringComparison.Ordinal)
            && string.Equals(pin.ClaimId, claimId, StringComparison.Ordinal)
            && string.Equals(row.ClaimId, claimId, StringComparison.Ordinal)
            && string.Equals(row.NativeAdmissionClaimId, claimId, StringComparison.Ordinal)
            && string.Equals(pin.AdmissionLeaseId, row.NativeAdmissionLeaseId, StringComparison.Ordinal)
            && string.Equals(pin.PayloadHash, row.PayloadHash, StringComparison.Ordinal)
            && string.Equals(pin.CanonicalWorkPlanDigest, row.CanonicalWorkPlanDigest, StringComparison.Ordinal)
            && string.Equals(pin.InvocationDigest, row.InvocationDigest, StringComparison.Ordinal)
            && row.WorkIdentityJson is not null
            && row.WorkIdentityJson.Length > 0
            && string.Equals(pin.WorkIdentityDigest, HashUtf8(row.WorkIdentityJson), StringComparison.Ordinal)
            && row.NativeAdmissionLeaseId is not null
            && row.NativeAdmissionLeaseId.Length > 0
            && pin.StartedAtUnixMilliseconds > 0;
    }

    /// <remarks>The stored pin must parse for the row's account, machine and
    /// target, match the row's start time, and produce both the stored and
    /// the expected digest. Missing or tampered pins fail closed.</remarks>
    private static bool TryReadExactStoredPin(
        CellCommandExecution row,
        ExecutionNativeAtStartCleanupPin expected,
        out ExecutionNativeAtStartCleanupPin persisted)
    {
        // On failure persisted is null despite its non-nullable type, so read it only after a true
        // return.
        persisted = null!;
        string? stored = row.AtStartCleanupPinJson;
        string? digest = row.AtStartCleanupPinDigest;
        // 71 characters is a "sha256:" prefix plus 64 hex characters, the form HashUtf8 produces.
        // A row without a start time never matches a pin.
        if (stored is null || stored.Length == 0 || digest is null || digest.Length != 71
            || row.StartedAt is not { } startedAt)
        {
            return false;
        }

        try
        {
            ExecutionNativeAtStartCleanupPin topology =
                ExecutionNativeAtStartCleanupPinProtocol.ParseCanonicalPin(
                    stored, row.AccountId, row.MachineId, row.TargetId);
            // The stored digest must equal both the digest of the parsed stored pin and that of
            // the caller's pin. This way the stored JSON and the expected pin describe the same
            // pin.
            if (topology.StartedAtUnixMilliseconds != startedAt
                || !string.Equals(digest, ExecutionNativeAtStartCleanupPinProtocol.ComputePinDigest(topology), StringComparison.Ordinal)
                || !string.Equals(digest, ExecutionNativeAtStartCleanupPinProtocol.ComputePinDigest(expected), StringComparison.Ordinal))
            {
                return false;
            }
            persisted = topology;
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// The result is always 7 + 64 = 71 characters of lowercase hex after the prefix.
    /// </summary>
    private static string HashUtf8(string value)
        => "sha256:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}
