/*
 * Decides whether a daemon's evidence that an owned native process ended is still current, and
 * keeps a durable receipt row per evidence digest that moves from "pending" to "proven".
 * IsCurrentAsync checks the ambient machine scope and the binding generation, then gets a receipt
 * from GetOrCreatePendingAsync. That method inserts a row or, once its 60-second challenge window
 * has passed, swaps in a new nonce and window. For a pending row the daemon is asked to observe
 * the exact stored challenge, and PersistProofAsync records a valid proof with one conditional
 * update. Concurrent callers coordinate only through these compare-and-swap updates and re-reads,
 * and TryAcknowledgeAsync then reports the proof back to the daemon on a best-effort basis.
 */
using System.Linq.Expressions;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Owns receipt persistence for the retained-scope empty-proof protocol.
/// It does not retain a token, session, PTY handle, process handle or retry loop.
/// </summary>
internal sealed class ExecutionNativeProcessTerminationReceiptAuthority
    : IExecutionNativeOwnedProcessTerminationReceiptAuthority
{
    /// <summary>
    /// Each database operation creates and disposes its own context from this factory, so no
    /// context is shared across calls or threads.
    /// </summary>
    private readonly IDbContextFactory<CellDbContext> _contextFactory;
    private readonly IExecutionNativeMachineBindingQualificationResolver _bindingResolver;
    private readonly IExecutionNativeProcessTerminationDaemonClient _daemon;
    private const int PendingChallengeReadAttempts = 4;
    /// <summary>
    /// Every nonce window, consumption time and acknowledgement time is read from this provider.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    /// <summary>
    /// When no time provider is given, the system clock is used.
    /// </summary>
    public ExecutionNativeProcessTerminationReceiptAuthority(
        IDbContextFactory<CellDbContext> contextFactory,
        IExecutionNativeMachineBindingQualificationResolver bindingResolver,
        IExecutionNativeProcessTerminationDaemonClient daemon,
        TimeProvider? timeProvider = null)
    {
        _contextFactory = contextFactory;
        _bindingResolver = bindingResolver;
        _daemon = daemon;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }


    /// <summary>
    /// Returns true only when the evidence matches the caller's machine scope and current binding
    /// generation, and a stored receipt for it is proven, consumed inside its own window and
    /// matched field for field. Any mismatch, protocol rejection or missing daemon reply gives
    /// false instead of throwing.
    /// </summary>
    public async Task<bool> IsCurrentAsync(
        ExecutionNativeOwnedProcessTerminationEvidence evidence,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // Both values come from an ambient operation context, so this must run inside a
        // machine-authenticated operation.
        var machine = ExecutionNativeMachineOperationContext.Current;
        var scope = ExecutionNativeMachineOperationContext.CurrentScope;
        if (!MachineScopeMatches(machine, scope, evidence))
        {
            return false;
        }
        // MachineScopeMatches has already rejected a null scope, so the null-forgiving operator
        // here is backed by that check.
        var resolution = await _bindingResolver.ResolveAsync(
                scope!,
                cancellationToken)
            .ConfigureAwait(false);
        // A binding that is not ready, or whose generation differs from the one recorded in the
        // evidence, makes the evidence stale.
        if (!resolution.Ready || resolution.Qualification is null ||
            !string.Equals(
                resolution.Qualification.BindingGeneration,
                evidence.MachineBindingGeneration,
                StringComparison.Ordinal))
        {
            return false;
        }
        // The proposal gets a 32-byte random nonce, which is 64 lowercase hex characters, and a
        // window that starts now. If a receipt already exists, its stored nonce and window replace
        // these at the next step.
        var proposed = ToRequest(
            evidence,
            Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)),
            _timeProvider.GetUtcNow().ToUnixTimeMilliseconds());
        try
        {
            proposed = ExecutionNativeProcessTerminationProtocol.RequireRequest(
                proposed,
                evidence.Identity.AccountId,
                evidence.Identity.MachineId,
                evidence.Identity.TargetId);
        }
        catch (ExecutionNativeProcessTerminationProtocolException)
        {
            return false;
        }
        // Receipt rows are looked up by this digest, so it links this call to any earlier pending
        // or proven row for the same evidence.
        var evidenceDigest = ExecutionNativeProcessTerminationProtocol
            .ComputeEvidenceDigest(proposed);
        var receipt = await GetOrCreatePendingAsync(
                proposed,
                evidenceDigest,
                cancellationToken)
            .ConfigureAwait(false);
        if (receipt is null || !ReceiptMatches(receipt, proposed, evidenceDigest))
        {
            return false;
        }
        // Rebuilding the request from the stored challenge lets the daemon see, and the digest
        // cover, the nonce and window that were persisted, not this call's discarded proposal.
        var request = proposed with
        {
            RequestNonce = receipt.RequestNonce,
            IssuedAtUnixMilliseconds = receipt.IssuedAtUnixMilliseconds,
            ExpiresAtUnixMilliseconds = receipt.ExpiresAtUnixMilliseconds
        };
        request = ExecutionNativeProcessTerminationProtocol.RequireRequest(
            request,
            evidence.Identity.AccountId,
            evidence.Identity.MachineId,
            evidence.Identity.TargetId);
        var requestDigest = ExecutionNativeProcessTerminationProtocol
            .ComputeRequestDigest(request);
        // The stored request digest must equal the digest of the rebuilt request, which ties the
        // row's nonce and window to this evidence.
        if (!string.Equals(receipt.RequestDigest, requestDigest, StringComparison.Ordinal))
        {
            return false;
        }
        // Only a pending receipt reaches the daemon. A proven receipt skips straight to the final
        // checks.
        if (!string.Equals(receipt.State,
                "proven",
                StringComparison.Ordinal))
        {
            var response = await _daemon.ObserveAsync(
                    Route(request),
                    request,
                    cancellationToken)
                .ConfigureAwait(false);
            if (response is null)
            {
                return false;
            }
            try
            {
                response = ExecutionNativeProcessTerminationProtocol.RequireResponse(
                    response,
                    request,
                    Route(request));
            }
            catch (ExecutionNativeProcessTerminationProtocolException)
            {
                return false;
            }
            var observedAt = response.ObservedAtUnixMilliseconds;
            // A usable reply must say "proven" with the retained_kernel_scope_empty.v1 proof kind,
            // carry a positive observation time and name an owner generation.
            if (!string.Equals(response.Outcome,
                    "proven",
                    StringComparison.Ordinal) ||
                !string.Equals(response.ProofKind,
                    "retained_kernel_scope_empty.v1",
                    StringComparison.Ordinal) ||
                observedAt is not > 0 ||
                string.IsNullOrWhiteSpace(response.OwnerGeneration))
            {
                return false;
            }
            // The result may be a proof written at the same moment by a concurrent caller, and it
            // is accepted only when it matches this response exactly.
            receipt = await PersistProofAsync(
                    request,
                    evidenceDigest,
                    requestDigest,
                    response,
                    cancellationToken)
                .ConfigureAwait(false);
            if (receipt is null || !string.Equals(receipt.State,
                    "proven",
                    StringComparison.Ordinal))
            {
                return false;
            }
        }
        // These checks run on both paths. For a row that was already proven they compare the
        // stored consumption time with the stored window rather than with the current clock.
        var observed = receipt.ObservedAtUnixMilliseconds;
        var consumedAt = receipt.ConsumedAtUnixMilliseconds;
        if (!ReceiptMatches(receipt, request, evidenceDigest) ||
            receipt.State != "proven" ||
            receipt.ProofKind !=
                "retained_kernel_scope_empty.v1" ||
            observed is not > 0 ||
            consumedAt is not { } authorityAt ||
            authorityAt < request.IssuedAtUnixMilliseconds ||
            authorityAt >= request.ExpiresAtUnixMilliseconds ||
            string.IsNullOrWhiteSpace(receipt.OwnerGeneration))
        {
            return false;
        }
        // Acknowledgement never changes the result, because the proof is already durable and any
        // failure inside it is swallowed.
        await TryAcknowledgeAsync(receipt, request, cancellationToken)
            .ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Returns a proven receipt, a pending receipt whose window still holds, or a pending receipt
    /// with a freshly rotated challenge. It returns null when the row cannot be found, has another
    /// state, has different identity fields or fails validation.
    /// </summary>
    private async Task<CellExecutionNativeProcessTerminationReceipt?> GetOrCreatePendingAsync(
        ExecutionNativeProcessTerminationRequest request,
        string evidenceDigest,
        CancellationToken cancellationToken)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        var found = await context.ExecutionNativeProcessTerminationReceipts
            .AsNoTracking()
            .SingleOrDefaultAsync(
                row => row.EvidenceDigest == evidenceDigest,
                cancellationToken)
            .ConfigureAwait(false);
        // With no row yet, a pending row is inserted whose digest covers the proposed nonce and
        // window.
        if (found is null)
        {
            var pendingDigest = ExecutionNativeProcessTerminationProtocol
                .ComputeRequestDigest(request);
            context.ExecutionNativeProcessTerminationReceipts.Add(ToReceipt(
                request,
                evidenceDigest,
                pendingDigest,
                _timeProvider.GetUtcNow().ToUnixTimeMilliseconds()));
            // Two callers can insert the same evidence digest at once. The loser's
            // unique-constraint error is ignored, and both then read whichever row was stored.
            try
            {
                await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (DbUpdateException exception) when (IsUniqueConstraint(exception))
            {
                // A concurrent caller created the row first; the re-read below uses it.
            }
            found = await context.ExecutionNativeProcessTerminationReceipts
                .AsNoTracking()
                .SingleOrDefaultAsync(
                    row => row.EvidenceDigest == evidenceDigest,
                    cancellationToken)
                .ConfigureAwait(false);
            if (found is null)
            {
                return null;
            }
        }
        // A proven row is returned as it is, provided its identity fields match. Its nonce is no
        // longer rotated.
        if (found.State == "proven")
        {
            return ReceiptMatches(found, request, evidenceDigest) ? found : null;
        }
        // Any state other than "pending" or "proven" is treated as unusable.
        if (found.State != "pending" ||
            !ReceiptMatches(found, request, evidenceDigest))
        {
            return null;
        }
        long now;
        try
        {
            now = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds();
            // The window is half-open: a challenge issued at 1,000,000 stays usable up to
            // 1,059,999 and expires at 1,060,000. A clock reading before the issue time also falls
            // through to rotation.
            if (now >= found.IssuedAtUnixMilliseconds &&
                now < found.ExpiresAtUnixMilliseconds)
            {
                return found;
            }
        }
        catch (OverflowException)
        {
            return null;
        }
        // The new challenge keeps every identity field and gets a new nonce and a 60-second window
        // starting at now.
        var replacement = NewChallenge(request, now);
        try
        {
            replacement = ExecutionNativeProcessTerminationProtocol.RequireRequest(
                replacement,
                request.AccountId,
                request.MachineId,
                request.TargetId);
        }
        catch (ExecutionNativeProcessTerminationProtocolException)
        {
            return null;
        }
        var replacementDigest = ExecutionNativeProcessTerminationProtocol
            .ComputeRequestDigest(replacement);
        // This compare-and-swap only rewrites the row if it still holds exactly the challenge that
        // was read. If another caller rotated it or proved it first, the update touches no rows.
        var transitioned = await context.ExecutionNativeProcessTerminationReceipts
            .Where(row =>
                row.EvidenceDigest == evidenceDigest &&
                row.State ==
                    "pending" &&
                row.RequestNonce == found.RequestNonce &&
                row.RequestDigest == found.RequestDigest &&
                row.IssuedAtUnixMilliseconds == found.IssuedAtUnixMilliseconds &&
                row.ExpiresAtUnixMilliseconds == found.ExpiresAtUnixMilliseconds)
            .ExecuteUpdateAsync(update => update
                .SetProperty(row => row.RequestNonce,
                    replacement.RequestNonce)
                .SetProperty(row => row.RequestDigest, replacementDigest)
                .SetProperty(row => row.IssuedAtUnixMilliseconds,
                    replacement.IssuedAtUnixMilliseconds)
                .SetProperty(row => row.ExpiresAtUnixMilliseconds,
                    replacement.ExpiresAtUnixMilliseconds),
                cancellationToken)
            .ConfigureAwait(false);
        // The row is re-read because the update result alone cannot say what the row now contains.
        var confirmed = await context.ExecutionNativeProcessTerminationReceipts
            .AsNoTracking()
            .SingleOrDefaultAsync(
                row => row.EvidenceDigest == evidenceDigest,
                cancellationToken)
            .ConfigureAwait(false);
        // ReceiptMatches compares identity fields only, so the confirmed row may hold a concurrent
        // caller's nonce or be proven already.
        if (confirmed is null ||
            !ReceiptMatches(confirmed, replacement, evidenceDigest))
        {
            return null;
        }
        // If this update changed the row but a different nonce is now stored, the row was
        // overwritten again in between, and it is rejected. When the update changed nothing, the
        // concurrent winner's row is accepted.
        if (transitioned == 1 &&
            confirmed.RequestNonce != replacement.RequestNonce)
        {
            return null;
        }
        return confirmed;
    }

    /// <summary>
    /// Turns a pending receipt into "proven" only if it still holds exactly this request's nonce,
    /// digest and window and the local clock is inside that window. Otherwise it returns an equal
    /// proof already stored, or null.
    /// </summary>
    private async Task<CellExecutionNativeProcessTerminationReceipt?> PersistProofAsync(
        ExecutionNativeProcessTerminationRequest request,
        string evidenceDigest,
        string requestDigest,
        ExecutionNativeProcessTerminationResponse response,
        CancellationToken cancellationToken)
    {
        // A missing or non-positive observation time is rejected before the database is opened.
        if (response.ObservedAtUnixMilliseconds is not > 0)
        {
            return null;
        }

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        var found = await context.ExecutionNativeProcessTerminationReceipts
            .AsNoTracking()
            .SingleOrDefaultAsync(
                row => row.EvidenceDigest == evidenceDigest,
                cancellationToken)
            .ConfigureAwait(false);
        if (found is null)
        {
            return null;
        }
        // A row that is already proven is accepted only if it records this same request and
        // response, which makes a repeated persist of one proof idempotent.
        if (found.State == "proven")
        {
            return StoredProofMatches(found, request, requestDigest, response)
                ? found
                : null;
        }
        if (found.State != "pending")
        {
            return null;
        }
        var consumedAt = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds();
        // The consuming persistence is the monotonic local boundary for this
        // bounded request's evidence. Even if daemon observation raced expiry,
        // its returned proof may only cross the boundary atomically with the
        // exact request that is known to have survived locally.
        if (consumedAt < request.IssuedAtUnixMilliseconds ||
            consumedAt >= request.ExpiresAtUnixMilliseconds)
        {
            return null;
        }
        // The predicate pins the row to the exact challenge. If the nonce was rotated after the
        // daemon call, nothing is updated and the re-read below fails StoredProofMatches because
        // the nonce differs.
        var updated = await context.ExecutionNativeProcessTerminationReceipts
            .Where(row => row.EvidenceDigest == evidenceDigest)
            .Where(row =>
                row.State == "pending" &&
                row.RequestNonce == request.RequestNonce &&
                row.RequestDigest == requestDigest &&
                row.IssuedAtUnixMilliseconds == request.IssuedAtUnixMilliseconds &&
                row.ExpiresAtUnixMilliseconds == request.ExpiresAtUnixMilliseconds)
            .ExecuteUpdateAsync(update => update
                .SetProperty(row => row.State,
                    "proven")
                .SetProperty(row => row.ProofKind, response.ProofKind)
                .SetProperty(row => row.ObservedAtUnixMilliseconds,
                    response.ObservedAtUnixMilliseconds)
                .SetProperty(row => row.ConsumedAtUnixMilliseconds, consumedAt)
                .SetProperty(row => row.OwnerGeneration, response.OwnerGeneration),
                cancellationToken)
            .ConfigureAwait(false);
        var confirmed = await context.ExecutionNativeProcessTerminationReceipts
            .AsNoTracking()
            .SingleOrDefaultAsync(
                row => row.EvidenceDigest == evidenceDigest,
                cancellationToken)
            .ConfigureAwait(false);
        if (confirmed is null ||
            !StoredProofMatches(confirmed, request, requestDigest, response))
        {
            return null;
        }
        // A compare-and-swap has one writer. If this transition did not win,
        // accept only the identical durable proof left by that concurrent winner.
        if (updated == 1 && confirmed.ConsumedAtUnixMilliseconds != consumedAt)
        {
            return null;
        }
        return confirmed;
    }

    /// <summary>
    /// Checks that a stored row is proven for exactly this request and response, with a positive
    /// observation time and a consumption time inside the half-open request window.
    /// </summary>
    private static bool StoredProofMatches(
        CellExecutionNativeProcessTerminationReceipt row,
        ExecutionNativeProcessTerminationRequest request,
        string requestDigest,
        ExecutionNativeProcessTerminationResponse response)
        => row.State == "proven" &&
           row.RequestNonce == request.RequestNonce &&
           row.RequestDigest == requestDigest &&
           row.IssuedAtUnixMilliseconds == request.IssuedAtUnixMilliseconds &&
           row.ExpiresAtUnixMilliseconds == request.ExpiresAtUnixMilliseconds &&
           row.ProofKind == response.ProofKind &&
           row.OwnerGeneration == response.OwnerGeneration &&
           row.ObservedAtUnixMilliseconds is > 0 &&
           row.ConsumedAtUnixMilliseconds is { } consumedAt &&
           consumedAt >= request.IssuedAtUnixMilliseconds &&
           consumedAt < request.ExpiresAtUnixMilliseconds;

    /// <summary>
    /// Tells the daemon the proof was recorded, then stamps the acknowledgement time once. Any
    /// exception, including a protocol rejection or a database failure, ends the method without an
    /// error.
    /// </summary>
    private async Task TryAcknowledgeAsync(
        CellExecutionNativeProcessTerminationReceipt receipt,
        ExecutionNativeProcessTerminationRequest request,
        CancellationToken cancellationToken)
    {
        // A row that is already acknowledged needs no second daemon call.
        if (receipt.AcknowledgedAtUnixMilliseconds is not null)
        {
            return;
        }
        // OwnerGeneration was checked as non-blank before this method is called, which backs the
        // null-forgiving operator.
        var acknowledgement = new ExecutionNativeProcessTerminationAcknowledgementRequest
        {
            ContractVersion = "dramenex.native-process-termination.v1",
            RequestNonce = receipt.RequestNonce,
            RequestDigest = receipt.RequestDigest,
            AccountId = receipt.AccountId,
            MachineId = receipt.MachineId,
            TargetId = receipt.TargetId,
            ExecutionId = receipt.ExecutionId,
            ClaimId = receipt.ClaimId,
            OwnerGeneration = receipt.OwnerGeneration!
        };
        try
        {
            var response = await _daemon.AcknowledgeAsync(
                    Route(request),
                    acknowledgement,
                    cancellationToken)
                .ConfigureAwait(false);
            if (response is not null)
            {
                response = ExecutionNativeProcessTerminationProtocol
                    .RequireAcknowledgementResponse(
                        response,
                        acknowledgement,
                        Route(request));
            }
            // This is cleanup, not the transition: an absent or mismatched reply
            // intentionally leaves nonterminal evidence for the next fresh check.
            if (response is not { Accepted: true })
            {
                return;
            }
            await using var context = await _contextFactory.CreateDbContextAsync(
                    cancellationToken)
                .ConfigureAwait(false);
            // The null check on the acknowledgement time makes this update apply at most once, so
            // a later acknowledgement never overwrites the first timestamp.
            await context.ExecutionNativeProcessTerminationReceipts
                .Where(row =>
                    row.EvidenceDigest == receipt.EvidenceDigest &&
                    row.State == "proven" &&
                    row.RequestNonce == receipt.RequestNonce &&
                    row.RequestDigest == receipt.RequestDigest &&
                    row.AcknowledgedAtUnixMilliseconds == null)
                .ExecuteUpdateAsync(update => update
                    .SetProperty(
                        row => row.AcknowledgedAtUnixMilliseconds,
                        _timeProvider.GetUtcNow().ToUnixTimeMilliseconds()),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
            return;
        }
    }

    /// <summary>
    /// Copies the evidence identity into a request whose window is 60,000 ms long. The checked
    /// addition throws OverflowException instead of wrapping for issue times near long.MaxValue.
    /// </summary>
    private static ExecutionNativeProcessTerminationRequest ToRequest(
        ExecutionNativeOwnedProcessTerminationEvidence evidence,
        string nonce,
        long issuedAtUnixMilliseconds)
        => new()
        {
            ContractVersion = "dramenex.native-process-termination.v1",
            RequestNonce = nonce,
            IssuedAtUnixMilliseconds = issuedAtUnixMilliseconds,
            ExpiresAtUnixMilliseconds = checked(
                issuedAtUnixMilliseconds +
                60000L),
            AccountId = evidence.Identity.AccountId,
            MachineId = evidence.Identity.MachineId,
            TargetId = evidence.Identity.TargetId,
            ExecutionId = evidence.Identity.ExecutionId,
            RunId = evidence.Identity.RunId,
            AttemptId = evidence.Identity.AttemptId,
            OperationId = evidence.Identity.OperationId,
            Fence = evidence.Identity.Fence,
            ClaimId = evidence.ClaimId,
            AdmissionLeaseId = evidence.AdmissionLeaseId,
            AdmissionReservationDigest = evidence.AdmissionReservationDigest,
            GrantId = evidence.GrantId,
            PayloadHash = evidence.PayloadHash,
            CanonicalWorkPlanDigest = evidence.CanonicalWorkPlanDigest,
            InvocationDigest = evidence.InvocationDigest,
            TerminalState = evidence.TerminalState,
            FinishedAtUnixMilliseconds = evidence.FinishedAt,
            CurrentGrantGeneration = evidence.CurrentGrantGeneration,
            MachineBindingGeneration = evidence.MachineBindingGeneration
        };

    /// <summary>
    /// New rows always start as "pending", with the proof, consumption and acknowledgement fields
    /// left unset.
    /// </summary>
    private static CellExecutionNativeProcessTerminationReceipt ToReceipt(
        ExecutionNativeProcessTerminationRequest request,
        string evidenceDigest,
        string requestDigest,
        long createdAt)
        => new()
        {
            EvidenceDigest = evidenceDigest,
            RequestNonce = request.RequestNonce,
            IssuedAtUnixMilliseconds = request.IssuedAtUnixMilliseconds,
            ExpiresAtUnixMilliseconds = request.ExpiresAtUnixMilliseconds,
            RequestDigest = requestDigest,
            AccountId = request.AccountId,
            MachineId = request.MachineId,
            TargetId = request.TargetId,
            ExecutionId = request.ExecutionId,
            RunId = request.RunId,
            AttemptId = request.AttemptId,
            OperationId = request.OperationId,
            Fence = request.Fence,
            ClaimId = request.ClaimId,
            AdmissionLeaseId = request.AdmissionLeaseId,
            AdmissionReservationDigest = request.AdmissionReservationDigest,
            GrantId = request.GrantId,
            PayloadHash = request.PayloadHash,
            CanonicalWorkPlanDigest = request.CanonicalWorkPlanDigest,
            InvocationDigest = request.InvocationDigest,
            TerminalState = request.TerminalState,
            FinishedAtUnixMilliseconds = request.FinishedAtUnixMilliseconds,
            CurrentGrantGeneration = request.CurrentGrantGeneration,
            MachineBindingGeneration = request.MachineBindingGeneration,
            State = "pending",
            CreatedAtUnixMilliseconds = createdAt
        };

    /// <summary>
    /// Compares the evidence digest and every identity field, but not the nonce, request digest,
    /// window or state, so a rotated or proven row still matches its evidence.
    /// </summary>
    private static bool ReceiptMatches(
        CellExecutionNativeProcessTerminationReceipt receipt,
        ExecutionNativeProcessTerminationRequest request,
        string evidenceDigest)
        => receipt.EvidenceDigest == evidenceDigest &&
           receipt.AccountId == request.AccountId &&
           receipt.MachineId == request.MachineId &&
           receipt.TargetId == request.TargetId &&
           receipt.ExecutionId == request.ExecutionId &&
           receipt.RunId == request.RunId &&
           receipt.AttemptId == request.AttemptId &&
           receipt.OperationId == request.OperationId &&
           receipt.Fence == request.Fence &&
           receipt.ClaimId == request.ClaimId &&
           receipt.AdmissionLeaseId == request.AdmissionLeaseId &&
           receipt.AdmissionReservationDigest == request.AdmissionReservationDigest &&
           receipt.GrantId == request.GrantId &&
           receipt.PayloadHash == request.PayloadHash &&
           receipt.CanonicalWorkPlanDigest == request.CanonicalWorkPlanDigest &&
           receipt.InvocationDigest == request.InvocationDigest &&
           receipt.TerminalState == request.TerminalState &&
           receipt.FinishedAtUnixMilliseconds == request.FinishedAtUnixMilliseconds &&
           receipt.CurrentGrantGeneration == request.CurrentGrantGeneration &&
           receipt.MachineBindingGeneration == request.MachineBindingGeneration;

    /// <summary>
    /// The daemon call is routed by account, machine, target and execution taken from the request.
    /// </summary>
    private static ExecutionNativeWorkRouteBinding Route(
        ExecutionNativeProcessTerminationRequest request)
        => new(request.AccountId, request.MachineId, request.TargetId,
            request.ExecutionId);

    /// <summary>
    /// Requires an authenticated machine principal of the daemon application whose account and
    /// machine match the evidence. The scope must also agree on account, machine, target and
    /// principal, and its authorization must resolve to the same application.
    /// </summary>
    private static bool MachineScopeMatches(
        AuthorizedAccountContext? machine,
        ExecutionNativeMachineAuthenticatedScope? scope,
        ExecutionNativeOwnedProcessTerminationEvidence evidence)
        => machine is not null &&
           machine.IsMachine &&
           string.Equals(machine.ApplicationId,
               "app.dramenex-daemon",
               StringComparison.Ordinal) &&
           scope is not null &&
           machine.AccountId == evidence.Identity.AccountId &&
           machine.MachineId == evidence.Identity.MachineId &&
           scope.AccountId == evidence.Identity.AccountId &&
           scope.PrincipalId == machine.PrincipalId &&
           scope.MachineId == evidence.Identity.MachineId &&
           scope.TargetId == evidence.Identity.TargetId &&
           scope.MachineAuthorization.MachineId == machine.MachineId &&
           scope.MachineAuthorization.PrincipalId == machine.PrincipalId &&
           string.Equals(
               scope.MachineAuthorization.ResolvedApplicationId,
               "app.dramenex-daemon",
               StringComparison.Ordinal);

    /// <summary>
    /// SQLite result code 19 is a constraint violation, and the extended codes 1555 and 2067 are
    /// the primary-key and unique variants. Other failures such as not-null or foreign-key errors
    /// are not treated as an insert race.
    /// </summary>
    private static bool IsUniqueConstraint(DbUpdateException exception)
        => exception.GetBaseException() is SqliteException
        {
            SqliteErrorCode: 19,
            SqliteExtendedErrorCode: 1555 or 2067
        };

    /// <summary>
    /// Only the nonce and window change. Because ReceiptMatches ignores those fields, the
    /// replacement still matches the original row.
    /// </summary>
    private static ExecutionNativeProcessTerminationRequest NewChallenge(
        ExecutionNativeProcessTerminationRequest request,
        long issuedAtUnixMilliseconds)
        => request with
        {
            RequestNonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32)),
            IssuedAtUnixMilliseconds = issuedAtUnixMilliseconds,
            ExpiresAtUnixMilliseconds = checked(
                issuedAtUnixMilliseconds +
                60000L)
        };
}
