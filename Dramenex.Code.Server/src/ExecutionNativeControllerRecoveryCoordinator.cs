/*
 * Decides whether a caller may take over control of one run's native execution, through gated
 * stages run in order. It first selects the single eligible running effect attempt and its command
 * execution from the database, then asks the store for an adoption challenge and checks that it
 * echoes those facts. Next it asks the live-scope observer for proof against that challenge, and
 * finally asks the store to adopt. A stage that throws, other than by the caller's own
 * cancellation, or that yields a missing or mismatched result, stops with a non-adopted outcome.
 * Only a successful adoption returns the owner and an attach ticket built from the challenge
 * request.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.Cell.Db;
using Dramenex.Contracts.Execution;
using Dramenex.Contracts.Workflow;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Text.Json.Serialization;

namespace Dramenex.Code.Server;

// Ineligibility and unavailable facts fail closed.
internal sealed class ExecutionNativeControllerRecoveryCoordinator : IExecutionNativeControllerRecovery
{
    /// <summary>
    /// Each candidate selection creates its own short-lived context from this factory and disposes
    /// it afterwards.
    /// </summary>
    private IDbContextFactory<CellDbContext> _contextFactory;
    private WorkflowVNextStore _store;
    private IExecutionNativeLiveScopeObserver _liveScope;
    private ILogger<ExecutionNativeControllerRecoveryCoordinator>? _logger;

    public ExecutionNativeControllerRecoveryCoordinator(
        IDbContextFactory<CellDbContext> contextFactory,
        WorkflowVNextStore store,
        IExecutionNativeLiveScopeObserver liveScope,
        ILogger<ExecutionNativeControllerRecoveryCoordinator>? logger = null)
    {
        _contextFactory = contextFactory;
        _store = store;
        _liveScope = liveScope;
        _logger = logger;
    }

    /// <summary>
    /// Outcomes follow the stage reached: NotEligible for selection or challenge problems,
    /// ProofUnavailable for the live-scope stage, AdoptionDenied for the store's adoption, and
    /// Adopted only when every stage passes.
    /// </summary>
    public async Task<ExecutionNativeControllerRecoveryResult> TryAdoptAsync(
        string accountId,
        string runId,
        string proposedOwner,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(runId);
        ArgumentException.ThrowIfNullOrWhiteSpace(proposedOwner);
        // A cancelled token stops the call here, before any database or store work.
        cancellationToken.ThrowIfCancellationRequested();
        NativeControllerRecoveryChallenge? challenge = null;
        Candidate? candidate;
        try
        {
            candidate = await SelectCandidateAsync(accountId, runId, cancellationToken).ConfigureAwait(false);
            if (candidate is not null)
            {
                challenge = await _store
                    .PrepareNativeControllerAdoptionChallengeAsync(
                        accountId, runId, candidate.ExecutionId,
                        proposedOwner, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception exception) when (!IsRequestedCancellation(exception, cancellationToken))
        {
            // Database and store failures from selection or challenge preparation end as
            // NotEligible with a warning. A requested cancellation is not caught and propagates to
            // the caller.
            return Failed(
                ExecutionNativeControllerRecoveryOutcome.NotEligible,
                "challenge_unavailable", runId, exception);
        }
        // No candidate, no challenge or any mismatched challenge field all give a plain
        // NotEligible with nothing logged.
        if (candidate is null || challenge is null ||
            !IsExpectedChallenge(challenge, candidate, accountId, runId, proposedOwner))
        {
            return new ExecutionNativeControllerRecoveryResult(
                ExecutionNativeControllerRecoveryOutcome.NotEligible);
        }
        ExecutionNativeLiveScopeResponse? proof;
        try
        {
            // The observer is given the route and request taken from the challenge that was
            // checked, so the proof can be compared against that same request.
            proof = await _liveScope.ObserveAsync(
                    challenge.Route, challenge.Request, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (!IsRequestedCancellation(exception, cancellationToken))
        {
            return Failed(
                ExecutionNativeControllerRecoveryOutcome.ProofUnavailable,
                "live_scope_unavailable", runId, exception);
        }
        // A proof with any wrong field counts as unavailable, the same as no proof at all.
        if (proof is null || !IsAffirmativeLiveProof(challenge.Request, proof))
        {
            return new ExecutionNativeControllerRecoveryResult(
                ExecutionNativeControllerRecoveryOutcome.ProofUnavailable);
        }
        bool adopted;
        try
        {
            // Adoption is asked for with the same request and the proof that passed the check.
            adopted = await _store.TryAdoptExpiredNativeControllerAsync(
                    accountId, challenge.Request, proof, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (!IsRequestedCancellation(exception, cancellationToken))
        {
            return Failed(
                ExecutionNativeControllerRecoveryOutcome.AdoptionDenied,
                "adoption_failed", runId, exception);
        }
        if (!adopted)
        {
            return new ExecutionNativeControllerRecoveryResult(
                ExecutionNativeControllerRecoveryOutcome.AdoptionDenied);
        }
        // The ticket's facts come from the challenge request, whose fence was already parsed by
        // IsExpectedChallenge, so ToAttachFacts should not throw here.
        return new ExecutionNativeControllerRecoveryResult(
            ExecutionNativeControllerRecoveryOutcome.Adopted,
            challenge.ProposedControllerOwner,
            new WorkflowVNextNativeAttachTicket(
                ToAttachFacts(accountId, runId, challenge.Request)));
    }

    private async Task<Candidate?> SelectCandidateAsync(
        string accountId, string runId, CancellationToken cancellationToken)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        // Taking two rows is enough to tell exactly one running attempt from several. The ordering
        // makes the fetched rows the same on every call.
        var attempts = await context.WorkflowVNextNodeAttempts
            .AsNoTracking()
            .Where(attempt => attempt.AccountId == accountId &&
                              attempt.RunId == runId &&
                              attempt.State == "running")
            .OrderBy(attempt => attempt.NodeId)
            .ThenBy(attempt => attempt.AttemptNumber)
            .Take(2)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Eligibility needs exactly one running attempt whose effect has started and which is
        // neither finished nor scheduled for retry. For example, two running attempts, or one
        // whose outcome is anything other than "effect-started", give null.
        if (attempts.Count != 1 ||
            attempts[0].Outcome != "effect-started" ||
            attempts[0].FinishedAt is not null ||
            attempts[0].RetryScheduleId is not null)
        {
            return null;
        }
        var attempt = attempts[0];
        // The checked cast throws OverflowException for an attempt number beyond int range.
        // TryAdoptAsync catches that and reports NotEligible with "challenge_unavailable".
        var operationKey = WorkflowVNextReceipts.OperationKey(
            runId, attempt.NodeId, checked((int)attempt.AttemptNumber), "effect");
        // SingleOrDefaultAsync throws if two rows share this key, which also ends as NotEligible
        // in TryAdoptAsync.
        var execution = await context.CommandExecutions
            .AsNoTracking()
            .SingleOrDefaultAsync(
                row => row.AccountId == accountId &&
                       row.IdempotencyKey == operationKey,
                cancellationToken)
            .ConfigureAwait(false);
        // The execution must still be running under the "durable-v1" profile, be unfinished and
        // have no cancel request. A missing row or any failed condition gives null.
        return execution is null ||
               execution.State != "running" ||
               execution.ExecutionProfile != "durable-v1" ||
               execution.FinishedAt is not null ||
               execution.CancelRequested
            ? null
            : new Candidate(attempt.NodeId, attempt.AttemptNumber, execution.Id);
    }

    /// <summary>
    /// Every field is compared ordinally against the caller's inputs and the selected candidate, so
    /// a challenge prepared for another owner, account, run, node, attempt or execution is
    /// rejected. The fence must also parse to a valid writer token.
    /// </summary>
    private static bool IsExpectedChallenge(
        NativeControllerRecoveryChallenge challenge,
        Candidate candidate,
        string accountId,
        string runId,
        string proposedOwner)
    {
        return string.Equals(
                   challenge.ProposedControllerOwner, proposedOwner, StringComparison.Ordinal) &&
               string.Equals(
                   challenge.Route.AccountId, accountId, StringComparison.Ordinal) &&
               string.Equals(
                   challenge.Route.ExecutionId, candidate.ExecutionId, StringComparison.Ordinal) &&
               string.Equals(
                   challenge.Request.Purpose, "controller_adoption.v1", StringComparison.Ordinal) &&
               string.Equals(
                   challenge.Request.NodeId, candidate.NodeId, StringComparison.Ordinal) &&
               challenge.Request.AttemptNumber == candidate.AttemptNumber &&
               string.Equals(
                   challenge.Request.Pin.AccountId, accountId, StringComparison.Ordinal) &&
               string.Equals(
                   challenge.Request.Pin.RunId, runId, StringComparison.Ordinal) &&
               string.Equals(
                   challenge.Request.Pin.ExecutionId, candidate.ExecutionId, StringComparison.Ordinal) &&
               TryReadWriterFencingToken(
                   challenge.Request.Pin.Fence, out _);
    }

    /// <summary>
    /// The proof must be a live kernel scope with at least one process, and must echo this
    /// request's pin digest, nonce and purpose. A proof meant for a different request therefore
    /// fails.
    /// </summary>
    internal static bool IsAffirmativeLiveProof(
        ExecutionNativeLiveScopeRequest request,
        ExecutionNativeLiveScopeResponse proof)
    {
        return string.Equals(
                   proof.ProofKind, "live_kernel_scope.v1", StringComparison.Ordinal) &&
               string.Equals(proof.State, "live", StringComparison.Ordinal) &&
               proof.KernelScopeProcessCount > 0 &&
               string.Equals(proof.PinDigest, request.PinDigest, StringComparison.Ordinal) &&
               proof.RequestEcho is not null &&
               string.Equals(
                   proof.RequestEcho.Nonce, request.Nonce, StringComparison.Ordinal) &&
               string.Equals(
                   proof.RequestEcho.Purpose, request.Purpose, StringComparison.Ordinal);
    }

    /// <summary>
    /// Copies the pin facts from the request and adds the writer token parsed from the fence,
    /// throwing InvalidOperationException when the fence does not parse.
    /// </summary>
    internal static WorkflowVNextNativeAttachFacts ToAttachFacts(
        string accountId,
        string runId,
        ExecutionNativeLiveScopeRequest request)
    {
        if (!TryReadWriterFencingToken(
                request.Pin.Fence,
                out var writerToken))
            throw new InvalidOperationException(
                "native_pin_fence_invalid");
        return new WorkflowVNextNativeAttachFacts(
            accountId,
            runId,
            request.NodeId,
            request.AttemptNumber,
            request.Pin.ExecutionId,
            request.Pin.ClaimId,
            request.Pin.CanonicalWorkPlanDigest,
            request.Pin.InvocationDigest,
            request.Pin.GrantId,
            request.Pin.GrantGeneration,
            writerToken,
            request.Pin.Fence,
            request.PinDigest,
            request.Pin.StartedAtUnixMilliseconds);
    }

    /// <summary>
    /// Accepts only a fence of exactly four colon-separated parts shaped
    /// "native-v1:&lt;token&gt;:sha256:&lt;value&gt;", whose fourth part is not examined. For
    /// example, "native-v1:42:sha256:ab" yields 42. NumberStyles.None rejects signs and whitespace,
    /// so "-5" or " 5" fail, and "0" fails the final check.
    /// </summary>
    internal static bool TryReadWriterFencingToken(
        string fence,
        out long writerToken)
    {
        // The out value must be assigned on every path, and short-circuiting can skip TryParse.
        writerToken = 0;
        var parts = fence.Split(':');
        return parts.Length == 4 &&
               string.Equals(
                   parts[0], "native-v1", StringComparison.Ordinal) &&
               string.Equals(
                   parts[2], "sha256", StringComparison.Ordinal) &&
               long.TryParse(
                   parts[1],
                   NumberStyles.None,
                   System.Globalization.CultureInfo.InvariantCulture,
                   out writerToken) &&
               writerToken >= 1;
    }

    /// <summary>
    /// Only an OperationCanceledException while the caller's token is cancelled counts as
    /// requested. A cancellation from any other source is handled as an ordinary failure.
    /// </summary>
    private static bool IsRequestedCancellation(
        Exception exception,
        CancellationToken cancellationToken) =>
        exception is OperationCanceledException && cancellationToken.IsCancellationRequested;

    private ExecutionNativeControllerRecoveryResult Failed(
        ExecutionNativeControllerRecoveryOutcome outcome,
        string code,
        string runId,
        Exception exception)
    {
        // Only the exception's type name is logged, not its message.
        _logger?.LogWarning(
            "Native controller recovery {Code} for run {RunId} ({ExceptionType}); continuing fail-closed.",
            code,
            runId,
            exception.GetType().Name);
        return new ExecutionNativeControllerRecoveryResult(outcome);
    }

    /// <summary>
    /// Identifies the selected attempt and its command execution, which the challenge must match.
    /// </summary>
    private sealed record Candidate(
        string NodeId,
        long AttemptNumber,
        string ExecutionId);
}
