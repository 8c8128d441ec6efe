/*
 * Seals the result of one finished native command once its stored row, terminal-evidence work
 * plan, isolation evidence, output grant and every selected collection receipt agree with each
 * other and with the caller's authenticated machine scope. The command row is read twice. The
 * first read decides whether a verified result already exists and can be recovered. The second,
 * inside a new context, confirms that nothing changed while the plan, isolation evidence and grant
 * were being resolved. Each receipt's blob is fetched and re-hashed before it becomes an artifact
 * or raw test report, and the grant and authority are checked again before sealing, after reading
 * the result back, and before the receipts are linked.
 */
using System.Security.Cryptography;
using System.Text;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Auth;
using Dramenex.Contracts.Execution;
using Dramenex.Daemon.Sessions.Isolation;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>Durably collects and atomically seals one finished native command from the exact retained authority.</summary>
internal sealed partial class ExecutionNativeArtifactCollector : IExecutionFoundationArtifactAttestor
{
    /// <summary>
    /// Returns the newly sealed receipt, or the recovered one when a verified result is already
    /// current; null means some precondition or consistency check failed.
    /// </summary>
    public async Task<ExecutionResultReceipt?> CollectAndSealAsync(
        ExecutionNativeMachineScope authenticatedScope,
        DurableNativeExecutionIdentity identity,
        IReadOnlyList<string> receiptIds,
        IExecutionResultStore resultStore,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authenticatedScope);
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(receiptIds);
        ArgumentNullException.ThrowIfNull(resultStore);
        cancellationToken.ThrowIfCancellationRequested();
        // Rejects when the blob store is absent, when the ambient scope differs from the
        // authenticated one or is not trusted, when the identity falls outside that scope, or when
        // there are more than 256 receipt ids, an unsafe token, or a repeat under ordinal
        // comparison; for example ["a","a"] gives one distinct id against a count of two.
        if (_blobs is null || !Equals(
                ExecutionNativeMachineOperationContext.CurrentScope,
                authenticatedScope) || !IsTrustedMachineScope(
                    authenticatedScope,
                    ExecutionNativeMachineOperationContext.Current) ||
            !MatchesAuthenticatedScope(authenticatedScope, identity) || receiptIds.Count > 256 ||
            receiptIds.Any(id => !ExecutionResultManifestPolicy.IsSafeToken(id)) ||
            receiptIds.Distinct(StringComparer.Ordinal).Count() != receiptIds.Count)
        {
            return null;
        }
        // This single timestamp is the upper bound for FinishedAt, the receipt resolution time,
        // the seal time and the link time, so every check sees the same instant.
        var observedAt = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds();
        CellCommandExecution? command;
        // The context is disposed straight after the read, so the later asynchronous plan and
        // grant lookups do not keep it open.
        await using (var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false))
        {
            command = await context.CommandExecutions.AsNoTracking().SingleOrDefaultAsync(
                row => row.AccountId == identity.AccountId && row.Id == identity.ExecutionId,
                cancellationToken).ConfigureAwait(false);
        }
        // Only terminal states qualify. The row must carry a finish time in (0, observedAt], a
        // non-empty retained admission claim, and no live claim or lease. The finishedAt and
        // retainedClaimId captured here are compared later against the re-read row and the
        // receipts.
        if (command is null || !TryReadPersistedIdentity(command, out var request) ||
            !PersistedIdentityMatchesRequest(command, request, identity) ||
            (command.State is not ("succeeded" or "failed" or "timed_out" or "cancelled" or "transport_lost") ||
             command.FinishedAt is not { } finishedAt || finishedAt <= 0 || finishedAt > observedAt ||
             command.NativeAdmissionClaimId is not { Length: > 0 } retainedClaimId ||
             command.ClaimId is not null ||
             command.ClaimLeaseExpiresAt is not null))
        {
            return null;
        }
        // Uses the persisted request as the identity, because the plan has not been resolved at
        // this point.
        var current = await TryResolveCurrentVerifiedAsync(
            resultStore,
            command.AccountId,
            request,
            cancellationToken).ConfigureAwait(false);
        // When the store reports the result as not current, nothing is sealed or recovered.
        if (!current.Current)
        {
            return null;
        }
        // An already verified result goes to the recovery path instead of being sealed a second
        // time.
        if (current.Verified is { } verified)
        {
            return await RecoverVerifiedSealAsync(
                authenticatedScope,
                identity,
                receiptIds,
                command,
                request,
                verified,
                observedAt,
                cancellationToken).ConfigureAwait(false);
        }
        // Only a resolver that implements the terminal-evidence interface can supply the plan; any
        // other resolver yields null, and the call then returns null.
        var plan = _planResolver is IExecutionNativeTerminalEvidenceWorkPlanResolver
            ? await ((IExecutionNativeTerminalEvidenceWorkPlanResolver)_planResolver)
                .ResolveTerminalEvidenceAsync(identity.AccountId, identity.ExecutionId, cancellationToken)
                .ConfigureAwait(false)
            : null;
        // The plan must be a terminal-evidence plan for this identity, with an attempt number of
        // at least 1 and well-formed digests. It must also have the same retained claim as the
        // row, allow producer collection, and find no declared secrets in the persisted
        // invocation.
        if (plan is null || plan.Use != ExecutionNativeWorkPlanUse.TerminalEvidence ||
            !PlanMatchesIdentity(plan, identity) ||
            plan.Identity.AttemptNumber is < 1 or > int.MaxValue ||
            !ExecutionWorkIdentityPolicy.IsDigest(plan.InvocationDigest) ||
            !ExecutionWorkIdentityPolicy.IsDigest(plan.CanonicalWorkPlanDigest) ||
            !string.Equals(plan.RetainedClaimId, retainedClaimId, StringComparison.Ordinal) ||
            !AllowsProducerCollection(plan) ||
            !CommandMatches(command, plan) || !HasNoDeclaredSecrets(command.CanonicalInvocationJson, plan))
        {
            return null;
        }
        // The isolation evidence resolved here is what every receipt must echo and what the seal
        // request carries.
        var startedIsolation = await ResolveStartedIsolationEvidenceAsync(
            plan,
            identity,
            retainedClaimId,
            cancellationToken).ConfigureAwait(false);
        if (startedIsolation is null)
        {
            return null;
        }
        // This grant is the reference for every later grant comparison and for each receipt's
        // grant id, generation and writer fencing token.
        var output = await ResolveCurrentOutputGrantAsync(
            ExecutionNativeMachineOperationContext.Current,
            plan,
            identity,
            cancellationToken).ConfigureAwait(false);
        if (output is null || !await _nativeAuthority.IsAuthorizedAsync(
                identity,
                DurableNativeExecutionOperation.RecordResult,
                cancellationToken).ConfigureAwait(false))
        {
            return null;
        }
        await using (var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false))
        {
            // Re-reading the row after the slower lookups catches a command that was reclaimed or
            // refinished in the meantime: its finish time must equal the first one seen and its
            // retained claim must be unchanged.
            command = await context.CommandExecutions.AsNoTracking().SingleOrDefaultAsync(
                row => row.AccountId == identity.AccountId && row.Id == identity.ExecutionId,
                cancellationToken).ConfigureAwait(false);
            if (command is null || !CommandMatches(command, plan) ||
                (command.State is not ("succeeded" or "failed" or "timed_out" or "cancelled" or "transport_lost") ||
                 command.FinishedAt is not { } currentFinishedAt || currentFinishedAt != finishedAt ||
                 command.NativeAdmissionClaimId != retainedClaimId || command.ClaimId is not null ||
                 command.ClaimLeaseExpiresAt is not null ||
                 !HasNoDeclaredSecrets(command.CanonicalInvocationJson, plan)))
            {
                return null;
            }
            // Maps stored states to outcome words, with timed_out becoming timed-out.
            // transport_lost falls to the default arm, which reports outcome-unknown with no exit
            // code.
            var (outcome, exitCode) = command.State switch
            {
                "succeeded" => ("succeeded", command.ExitCode),
                "failed" => ("failed", command.ExitCode),
                "timed_out" => ("timed-out", command.ExitCode),
                "cancelled" => ("cancelled", command.ExitCode),
                _ => ("outcome-unknown", (int?)null)
            };
            // A succeeded row whose exit code is non-zero or missing is refused rather than sealed
            // as a success.
            if (command.State == "succeeded" && exitCode != 0)
            {
                return null;
            }
            // Every receipt must carry this digest of the UTF-8 bytes of the stored work identity
            // JSON.
            var workDigest = Digest(
                Encoding.UTF8.GetBytes(command.WorkIdentityJson));
            // With no ids the resolver is skipped and an empty list is used, so a result with no
            // artifacts can still be sealed.
            IReadOnlyList<CellExecutionArtifactCollectionReceipt>? storedRows = receiptIds.Count == 0
                ? Array.Empty<CellExecutionArtifactCollectionReceipt>()
                : await _receipts.ResolveSelectedAsync(
                    plan.AccountId,
                    plan.ExecutionId,
                    receiptIds,
                    observedAt,
                    cancellationToken).ConfigureAwait(false);
            var collected = storedRows;
            // A null result, or fewer rows than requested ids (for example two rows for three
            // ids), rejects the call.
            if (collected is null || collected.Count != receiptIds.Count)
            {
                return null;
            }
            var artifacts = new List<ExecutionResultArtifactInput>();
            var reports = new List<ExecutionRawTestReportInput>();
            var expectations = new List<ExecutionArtifactCollectionReceiptExpectation>();
            // Tracks relative paths, so two receipts that name the same path cause rejection.
            var seenPaths = new HashSet<string>(StringComparer.Ordinal);
            foreach (var receipt in collected)
            {
                // Each receipt must match on principal, collector, account, execution, machine,
                // target, claim, work, run, node, attempt, operation, both digests, output grant,
                // writer fence and native fence. It must also be issued no later than the finish
                // time and carry the same isolation evidence JSON as the third element of the
                // resolved evidence.
                if (receipt.AuthenticatedPrincipalId != authenticatedScope.PrincipalId ||
                    receipt.CollectorId != CollectorId ||
                    receipt.CollectorVersion != CollectorVersion ||
                    receipt.AccountId != plan.AccountId ||
                    receipt.ExecutionId != plan.ExecutionId ||
                    receipt.MachineId != plan.Identity.WorkerMachineId ||
                    receipt.TargetId != plan.Identity.WorkerTargetId || receipt.ClaimId != retainedClaimId ||
                    receipt.WorkId != plan.Identity.WorkId || receipt.RunId != plan.Identity.RunId ||
                    receipt.NodeId != plan.Identity.NodeId ||
                    receipt.AttemptId != plan.Identity.AttemptId ||
                    receipt.AttemptNumber != plan.Identity.AttemptNumber ||
                    receipt.OperationKey != plan.Identity.OperationKey ||
                    receipt.WorkIdentityDigest != workDigest ||
                    receipt.InvocationDigest != plan.InvocationDigest ||
                    receipt.GrantId != output.GrantId ||
                    receipt.GrantGeneration != output.GrantGeneration ||
                    receipt.WriterFencingToken != output.Binding.WriterFencingToken ||
                    receipt.NativeFence != identity.Fence ||
                    receipt.IssuedAtUnixMilliseconds > finishedAt ||
                    receipt.NativeIsolationEvidenceJson != startedIsolation.Value.Item3 ||
                    !seenPaths.Add(receipt.RelativePath))
                {
                    return null;
                }
                var declaration = ResolveDeclaration(
                    plan,
                    receipt.Kind,
                    receipt.RelativePath,
                    receipt.MediaType);
                // A declaration with no raw report format must pair with the unscanned
                // disposition, and one with a format must not; a mismatch either way is rejected.
                if (declaration is null || (declaration.RawReportFormat is null) != (receipt.Disposition == UnscannedDisposition))
                {
                    return null;
                }
                // The digest must be "sha256:" followed by exactly 64 lowercase hex characters.
                // Uppercase hex or any other prefix leaves an empty or invalid raw value, which
                // leads to rejection.
                var raw = receipt.ContentDigest.StartsWith("sha256:", StringComparison.Ordinal)
                    ? receipt.ContentDigest["sha256:".Length..]
                    : string.Empty;
                if (raw.Length != 64 || raw.Any(character => character is not ((>= '0' and <= '9') or
                        (>= 'a' and <= 'f'))))
                {
                    return null;
                }
                var bytes = await _blobs.ResolveVerifiedAsync(
                    plan.AccountId,
                    raw,
                    cancellationToken).ConfigureAwait(false);
                // The fetched bytes are checked against both the recorded size and the recorded
                // digest, which is recomputed with the same Digest helper.
                if (bytes.Length != receipt.ContentSizeBytes ||
                    Digest(bytes) != receipt.ContentDigest)
                {
                    return null;
                }
                // An expectation is recorded for every accepted receipt; these are later used to
                // link the rows to the sealed result.
                expectations.Add(ToExpectation(
                    receipt,
                    workDigest,
                    plan.InvocationDigest,
                    receipt.Id));
                if (declaration.RawReportFormat is null)
                {
                    // Plain artifacts are stored as collected, so their input digest and size must
                    // equal the content digest and size.
                    if (receipt.Disposition != UnscannedDisposition || receipt.InputDigest != receipt.ContentDigest ||
                        receipt.InputSizeBytes != receipt.ContentSizeBytes)
                    {
                        return null;
                    }
                    artifacts.Add(new ExecutionResultArtifactInput(
                        receipt.Kind,
                        receipt.RelativePath,
                        receipt.MediaType,
                        bytes,
                        receipt.Id));
                }
                else
                {
                    // Raw test reports must be redacted JSON of kind raw-test-report, with a
                    // well-formed input digest and a positive input size.
                    if (receipt.Kind != "raw-test-report" || receipt.MediaType != "application/json" ||
                        !ExecutionResultManifestPolicy.IsDigest(receipt.InputDigest) ||
                        receipt.InputSizeBytes <= 0 || receipt.Disposition != "redacted")
                    {
                        return null;
                    }
                    reports.Add(new ExecutionRawTestReportInput(
                        declaration.RawReportFormat,
                        receipt.RelativePath,
                        bytes,
                        receipt.Id));
                }
            }
            // Grant and authority are checked again after the blob reads; a changed grant id,
            // generation or writer fencing token abandons the seal.
            var recheckedOutput = await ResolveCurrentOutputGrantAsync(
                ExecutionNativeMachineOperationContext.Current,
                plan,
                identity,
                cancellationToken).ConfigureAwait(false);
            if (recheckedOutput is null ||
                recheckedOutput.GrantId != output.GrantId ||
                recheckedOutput.GrantGeneration != output.GrantGeneration ||
                recheckedOutput.Binding.WriterFencingToken != output.Binding.WriterFencingToken ||
                !await _nativeAuthority.IsAuthorizedAsync(
                    identity,
                    DurableNativeExecutionOperation.RecordResult,
                    cancellationToken).ConfigureAwait(false))
            {
                return null;
            }
            // The seal carries the mapped outcome, the exit code, the accepted artifacts and
            // reports, observedAt, and the started isolation evidence.
            var sealedReceipt = await resultStore.SealAsync(
                new ExecutionResultSealRequest(
                    ExecutionNativeWorkPlanner.ToIdentityDto(plan.Identity),
                    outcome,
                    exitCode,
                    artifacts,
                    reports,
                    null,
                    observedAt,
                    startedIsolation.Value.Evidence),
                cancellationToken).ConfigureAwait(false);
            // Reading back the current verified result confirms that the store now holds exactly
            // the receipt just sealed, with matching isolation evidence, exactly the requested
            // receipt ids, and bindings to the collected rows.
            var resolved = await TryResolveCurrentVerifiedAsync(
                resultStore,
                plan.AccountId,
                plan.Identity,
                cancellationToken).ConfigureAwait(false);
            if (!resolved.Current ||
                resolved.Verified is null ||
                resolved.Verified.Receipt != sealedReceipt ||
                resolved.Verified.Manifest.NativeIsolationEvidence !=
                    startedIsolation.Value.Evidence ||
                !ManifestNamesExactReceiptIds(
                    resolved.Verified,
                    receiptIds) ||
                !ManifestBindsReceiptRows(
                    resolved.Verified,
                    collected,
                    plan))
            {
                return null;
            }
            // One last grant and authority check comes before linking, so the rows are linked only
            // while the grant is still the one the receipts were validated against.
            var finalOutput = await ResolveCurrentOutputGrantAsync(
                ExecutionNativeMachineOperationContext.Current,
                plan,
                identity,
                cancellationToken).ConfigureAwait(false);
            if (!SameGrant(output, finalOutput) ||
                !await _nativeAuthority.IsAuthorizedAsync(
                    identity,
                    DurableNativeExecutionOperation.RecordResult,
                    cancellationToken).ConfigureAwait(false) ||
                !await _receipts.LinkSelectedToVerifiedResultAsync(
                    plan.AccountId,
                    plan.ExecutionId,
                    expectations,
                    resolved.Verified.Receipt,
                    resolved.Verified.Manifest.SealedAtUnixMilliseconds,
                    observedAt,
                    cancellationToken).ConfigureAwait(false))
            {
                return null;
            }
            // The returned receipt is the one read back from the store, which the checks above
            // showed equals the sealed receipt.
            return resolved.Verified.Receipt;
        }
    }
}
