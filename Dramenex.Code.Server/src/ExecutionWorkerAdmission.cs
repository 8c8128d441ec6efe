/*
 * Decides whether a worker may hold or keep using units of shared execution resources by combining
 * evidence from an authority with occupancy rows stored in the cell database. Each lease check
 * follows the same order. It derives a request from the lease, resolves evidence (either current
 * or retained), confirms the identity still matches, then loads every occupancy row whose holder
 * lease id equals the lease's id and compares those rows to the lease. Every method opens its own
 * short-lived context from the factory and reads rows without tracking. A holder listing reports
 * who occupies each unit of one resource and hides holder details unless the viewer owns the row
 * or the authority allows disclosure. A static check accepts an at-start cleanup receipt only when
 * it matches, field by field, the command and pin it claims to prove.
 */
using Microsoft.EntityFrameworkCore;

using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;

namespace Dramenex.Code.Server;

internal sealed partial class ExecutionWorkerAdmission
{
    public const int MaximumResourceReferencesPerAdmission = 32;
    public const int MaximumUnitsPerAdmission = 256;
    public const int MaximumCapacityPerResource = 512;

    private readonly IDbContextFactory<CellDbContext> _contextFactory;
    private readonly IExecutionWorkerAdmissionAuthority _authority;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Both durations must be positive. The constructor throws otherwise, so later arithmetic on
    /// them never sees zero or a negative value.
    /// </summary>
    private readonly TimeSpan _snapshotFreshness;
    private readonly TimeSpan _leaseDuration;

    /// <summary>
    /// Returns true only when the receipt was stored in the "proven" state for this exact command
    /// and pin and has been consumed but neither released nor acknowledged. The request is then
    /// rebuilt from the receipt and its digest recomputed through the protocol. A contract
    /// exception from that protocol becomes false, so callers never see it.
    /// </summary>
    private static bool ReceiptProvesExactCommand(
        CellExecutionNativeAtStartCleanupReceipt receipt,
        CellCommandExecution command,
        ExecutionNativeAtStartCleanupPin pin,
        string pinDigest,
        string evidenceDigest)
    {
        // String comparisons here are ordinal. A pattern like "is not > 0" also rejects null, so a
        // receipt with no observation time fails.
        if (receipt.State != "proven"
            || receipt.EvidenceDigest != evidenceDigest
            || receipt.PinDigest != pinDigest
            || receipt.PinJson != command.AtStartCleanupPinJson
            || receipt.AccountId != command.AccountId
            || receipt.MachineId != command.MachineId
            || receipt.TargetId != command.TargetId
            || receipt.ExecutionId != command.Id
            || receipt.ClaimId != pin.ClaimId
            || receipt.AdmissionLeaseId != pin.AdmissionLeaseId
            || receipt.AdmissionReservationDigest != pin.AdmissionReservationDigest
            || receipt.CommandState != command.State
            || receipt.CommandFinishedAtUnixMilliseconds != command.FinishedAt
            || receipt.CommandUpdatedAtUnixMilliseconds != command.UpdatedAt
            || !ExecutionNativeAtStartCleanupSnapshot.IsCleanupEligibleState(command)
            || receipt.ProofKind != "retained_kernel_scope_empty.v1"
            || receipt.ObservedAtUnixMilliseconds is not > 0
            || receipt.ConsumedAtUnixMilliseconds is null
            || string.IsNullOrWhiteSpace(receipt.OwnerGeneration)
            || receipt.AdmissionReleasedAtUnixMilliseconds is not null
            || receipt.AcknowledgedAtUnixMilliseconds is not null
            || receipt.MachineCredentialVersion <= 0
            || receipt.MachineAccountSecurityVersion <= 0)
        {
            return false;
        }

        try
        {
            // The request is rebuilt from the stored receipt fields plus the pin, so changing any
            // stored nonce or timestamp changes the recomputed digest and fails the comparison
            // below.
            var request = new ExecutionNativeAtStartCleanupChallengeRequest
            {
                ContractVersion = "dramenex.native-at-start-cleanup.v1",
                RequestNonce = receipt.RequestNonce,
                IssuedAtUnixMilliseconds = receipt.IssuedAtUnixMilliseconds,
                ExpiresAtUnixMilliseconds = receipt.ExpiresAtUnixMilliseconds,
                Pin = pin,
                PinDigest = pinDigest
            };
            // The route binding comes from the pin's ids, and RequireRequest checks the rebuilt
            // request against it. A mismatch throws the contract exception that is caught below.
            var binding = new ExecutionNativeWorkRouteBinding(
                pin.AccountId, pin.MachineId, pin.TargetId, pin.ExecutionId);
            var validated = ExecutionNativeAtStartCleanupProtocol.RequireRequest(request, binding);
            // Null was already rejected above, so the default value is never the one used here.
            var consumedAt = receipt.ConsumedAtUnixMilliseconds.GetValueOrDefault();
            // The issue window must be positive and at most 60000 ms, and consumption must fall in
            // [issued, expires). For example, issued 1000 and expires 61000 passes, while expires
            // 61001 fails. With that window, consumed 61000 fails because the upper bound is
            // exclusive.
            return receipt.RequestDigest
                   == ExecutionNativeAtStartCleanupProtocol.ComputeRequestDigest(validated)
                   && receipt.IssuedAtUnixMilliseconds > 0
                   && receipt.ExpiresAtUnixMilliseconds
                   > receipt.IssuedAtUnixMilliseconds
                   && receipt.ExpiresAtUnixMilliseconds
                   - receipt.IssuedAtUnixMilliseconds
                   <= 60000
                   && consumedAt >= receipt.IssuedAtUnixMilliseconds
                   && consumedAt < receipt.ExpiresAtUnixMilliseconds
                   && !string.IsNullOrWhiteSpace(receipt.MachinePrincipalId);
        }
        catch (ExecutionNativeAtStartCleanupContractException)
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts non-blank values of at most 200 characters with no control characters, so "abc\n" or
    /// a 201-character id is rejected.
    /// </summary>
    private static bool IsCleanupId(string value) =>
        !string.IsNullOrWhiteSpace(value)
        && value.Length <= 200
        && !value.Any(char.IsControl);

    public ExecutionWorkerAdmission(
        IDbContextFactory<CellDbContext> contextFactory,
        IExecutionWorkerAdmissionAuthority authority,
        TimeProvider? timeProvider = null,
        TimeSpan? snapshotFreshness = null,
        TimeSpan? leaseDuration = null)
    {
        _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
        _authority = authority ?? throw new ArgumentNullException(nameof(authority));
        _timeProvider = timeProvider ?? TimeProvider.System;
        _snapshotFreshness = snapshotFreshness ?? DefaultSnapshotFreshness;
        _leaseDuration = leaseDuration ?? DefaultLeaseDuration;
        // The exception names snapshotFreshness whichever of the two durations is not positive.
        if (_snapshotFreshness <= TimeSpan.Zero || _leaseDuration <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(snapshotFreshness), "Freshness and lease durations must be positive.");
        }
    }

    /// <summary>
    /// Passes null for the middle argument of the internal overload.
    /// </summary>
    public async Task<ExecutionWorkerAdmissionResult> TryAcquireAsync(
        ExecutionWorkerAdmissionRequest request,
        CancellationToken cancellationToken = default) =>
        await TryAcquireAsync(request, null, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Passing null expected requirements skips the work-requirements comparison in the overload
    /// below.
    /// </summary>
    public async Task<ExecutionWorkerLeaseUseResult> AuthorizeUseAsync(
        ExecutionWorkerAdmissionLease lease,
        CancellationToken cancellationToken = default) =>
        await AuthorizeUseAsync(lease, null, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// The checks run in this order: evidence resolution, optional requirements match
    /// (Incompatible), identity (Unauthorized), snapshot freshness (Offline), then row match
    /// (Unauthorized). The first failure decides the reason returned.
    /// </summary>
    internal async Task<ExecutionWorkerLeaseUseResult> AuthorizeUseAsync(
        ExecutionWorkerAdmissionLease lease,
        ExecutionWorkerWorkRequirements? expectedRequirements,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(lease);
        var request = RequestFromLease(lease);
        var (evidence, denial) = await ResolveEligibleAsync(request, cancellationToken).ConfigureAwait(false);
        if (denial is not null)
        {
            return ExecutionWorkerLeaseUseResult.Denied(denial.Value);
        }
        // Requirements are compared only when a caller supplies them. A mismatch is reported as
        // Incompatible rather than Unauthorized.
        if (expectedRequirements is not null
            && !WorkRequirementsMatch(evidence!.Requirements, expectedRequirements))
        {
            return ExecutionWorkerLeaseUseResult.Denied(
                ExecutionWorkerAdmissionQueueReason.Incompatible);
        }
        // Evidence is taken as non-null whenever no denial came back from the resolver.
        if (!IdentityStillMatches(lease, request, evidence!))
        {
            return ExecutionWorkerLeaseUseResult.Denied(ExecutionWorkerAdmissionQueueReason.Unauthorized);
        }

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var rows = await context.ExecutionResourceOccupancies
            .AsNoTracking()
            .Where(row => row.HolderLeaseId == lease.LeaseId)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Freshness is judged at the moment the rows have been loaded, and that same instant is
        // passed to the row comparison.
        var now = _timeProvider.GetUtcNow();
        if (!IsSnapshotFresh(evidence!.Capabilities, now))
        {
            return ExecutionWorkerLeaseUseResult.Denied(ExecutionWorkerAdmissionQueueReason.Offline);
        }
        return LeaseRowsMatch(lease, rows, now, evidence)
            ? ExecutionWorkerLeaseUseResult.Granted()
            : ExecutionWorkerLeaseUseResult.Denied(ExecutionWorkerAdmissionQueueReason.Unauthorized);
    }

    /// <summary>
    /// Unlike AuthorizeUseAsync, expected requirements are mandatory and go to the retained
    /// resolver together with the candidate plan binding, and no snapshot freshness check follows.
    /// </summary>
    internal async Task<ExecutionWorkerLeaseUseResult> AuthorizeRetainedAsync(
        ExecutionWorkerAdmissionLease lease,
        ExecutionWorkerWorkRequirements expectedRequirements,
        ExecutionNativeWorkPlanBinding retainedCandidate,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(expectedRequirements);
        ArgumentNullException.ThrowIfNull(retainedCandidate);
        var request = RequestFromLease(lease);
        var (evidence, denial) = await ResolveEligibleRetainedAsync(
            lease, request, expectedRequirements, retainedCandidate, cancellationToken)
            .ConfigureAwait(false);
        if (denial is not null)
        {
            return ExecutionWorkerLeaseUseResult.Denied(denial.Value);
        }
        if (!IdentityStillMatches(lease, request, evidence!))
        {
            return ExecutionWorkerLeaseUseResult.Denied(ExecutionWorkerAdmissionQueueReason.Unauthorized);
        }

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var rows = await context.ExecutionResourceOccupancies
            .AsNoTracking()
            .Where(row => row.HolderLeaseId == lease.LeaseId)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // The time is read after the rows load, just as the rows are compared in
        // AuthorizeUseAsync.
        return LeaseRowsMatch(lease, rows, _timeProvider.GetUtcNow(), evidence)
            ? ExecutionWorkerLeaseUseResult.Granted()
            : ExecutionWorkerLeaseUseResult.Denied(ExecutionWorkerAdmissionQueueReason.Unauthorized);
    }

    // Ownership-only fence recheck. Unlike AuthorizeUseAsync it does not
    // re-resolve authority and does not require snapshot freshness; the
    // persisted occupancy rows must still match the lease exactly, and
    // absence or drift maps to Unauthorized.
    internal async Task<ExecutionWorkerLeaseUseResult> VerifyHeldFenceAsync(
        ExecutionWorkerAdmissionLease lease,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(lease);
        // A lease with no id, no reservations, a default acquisition time, or an expiry not after
        // acquisition is denied without touching the database.
        if (string.IsNullOrWhiteSpace(lease.LeaseId) || lease.Reservations is not { Count: > 0 }
            || lease.AcquiredAt == default || lease.ExpiresAt <= lease.AcquiredAt)
        {
            return ExecutionWorkerLeaseUseResult.Denied(ExecutionWorkerAdmissionQueueReason.Unauthorized);
        }
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var rows = await context.ExecutionResourceOccupancies
            .AsNoTracking()
            .Where(row => row.HolderLeaseId == lease.LeaseId)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Rows store times as Unix milliseconds, so the lease times are converted before the exact
        // equality checks.
        var acquiredAt = lease.AcquiredAt.ToUnixTimeMilliseconds();
        var expiresAt = lease.ExpiresAt.ToUnixTimeMilliseconds();
        // All returns true for an empty list, so a lease with no rows passes this step and the
        // outcome is left to LeaseRowsMatch.
        var live = rows.All(row =>
            row.AcquiredAt == acquiredAt && row.ExpiresAt == expiresAt && row.ReleasedAt == null);
        // No authority evidence is resolved on this path, so only fence, holder and expiry are
        // compared.
        return live && LeaseRowsMatch(lease, rows, _timeProvider.GetUtcNow(),
                evidence: null)
            ? ExecutionWorkerLeaseUseResult.Granted()
            : ExecutionWorkerLeaseUseResult.Denied(ExecutionWorkerAdmissionQueueReason.Unauthorized);
    }

    /// <summary>
    /// Passes null for the middle argument of RenewLeaseAsync.
    /// </summary>
    public async Task<ExecutionWorkerLeaseRenewalResult> RenewAsync(
        ExecutionWorkerAdmissionLease lease,
        CancellationToken cancellationToken = default) =>
        await RenewLeaseAsync(lease, null, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Returns an empty list, not an error, when the evidence does not bind the request or does not
    /// list the resource.
    /// </summary>
    public async Task<IReadOnlyList<ExecutionResourceHolder>> GetHoldersAsync(
        ExecutionWorkerAdmissionRequest request,
        string resourceReferenceId,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(resourceReferenceId);
        // The request is replaced with a single demand of one unit for the queried resource, so
        // evidence is resolved only for that reference.
        var normalized = NormalizeRequest(request with
        {
            Resources = new[] { new ExecutionWorkerResourceDemand(resourceReferenceId, 1) }
        });
        var evidence = await _authority.ResolveAsync(normalized, cancellationToken).ConfigureAwait(false);
        if (!EvidenceBindsRequest(normalized, evidence))
        {
            return Array.Empty<ExecutionResourceHolder>();
        }
        // SingleOrDefault throws if the evidence lists the same reference more than once.
        var resource = evidence.Resources.SingleOrDefault(item =>
            string.Equals(item.ResourceReferenceId, resourceReferenceId, StringComparison.Ordinal));
        if (resource is null)
        {
            return Array.Empty<ExecutionResourceHolder>();
        }

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Only rows with a holder are returned, matched on both the reference id and the resource
        // key taken from the evidence, ordered by unit index.
        var rows = await context.ExecutionResourceOccupancies
            .AsNoTracking()
            .Where(row => row.ResourceReferenceId == resourceReferenceId
                && row.ResourceKey == resource.ResourceKey
                && row.HolderLeaseId != null)
            .OrderBy(row => row.UnitIndex)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var viewer = normalized.AccountId;
        // Rows are compared against this value in milliseconds, the same unit in which expiry is
        // stored.
        var now = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds();
        var holders = new List<ExecutionResourceHolder>(rows.Count);
        foreach (var row in rows)
        {
            var owner = row.HolderAccountId;
            // Rows owned by the viewer are always disclosed without a call to the authority. Every
            // other row costs one authority call.
            var own = string.Equals(owner, viewer, StringComparison.Ordinal);
            var disclose = own || await _authority.CanDiscloseHolderAccountAsync(viewer, owner, resourceReferenceId, cancellationToken)
                .ConfigureAwait(false);
            // The hidden flag is the inverse of disclose. Expiry is reported even for hidden rows.
            // A row counts as expired when ExpiresAt is not after now, so ExpiresAt 5000 with now
            // 5000 is expired, while a null ExpiresAt gives no expiry time and is not expired.
            holders.Add(new ExecutionResourceHolder(
                resourceReferenceId,
                row.UnitIndex,
                own,
                !disclose,
                disclose ? owner : null,
                disclose ? row.HolderWorkId : null,
                disclose ? row.HolderAttemptId : null,
                disclose ? row.HolderTargetId : null,
                row.ExpiresAt is null ? null : DateTimeOffset.FromUnixTimeMilliseconds(row.ExpiresAt.Value),
                row.ExpiresAt.HasValue && row.ExpiresAt.Value <= now));
        }
        return holders;
    }
}
