/*
 * TryCollectAsync decides whether a running native execution may collect its declared output
 * artifacts, and returns the checked output declarations or null. It first checks the caller's
 * authenticated scope against the ambient machine operation context and the execution identity. It
 * then resolves the retained continuation plan, the isolation start evidence, authorization and
 * the output grant. Next it reads the command row from the database and asks again for
 * authorization and the grant, so a change between the early checks and that read leads to
 * refusal. Refusals are signalled by null; only null arguments and cancellation throw here
 * directly.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using Dramenex.Contracts.Execution;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Daemon.Sessions.Isolation;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class ExecutionNativeArtifactCollector : IExecutionFoundationArtifactAttestor
{
    public async Task<IReadOnlyList<ExecutionNativeArtifactOutputDeclaration>?> TryCollectAsync(
        DurableNativeExecutionIdentity identity,
        ExecutionNativeMachineAuthenticatedScope authenticatedScope,
        string? claimId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authenticatedScope);
        ArgumentNullException.ThrowIfNull(identity);
        cancellationToken.ThrowIfCancellationRequested();
        // The clock is read once, before any await, so the lease check further down compares
        // against the time of entry and not the time of the database read.
        var now = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds();
        // The passed scope must be the very scope of the ambient context, and the claim id must be
        // a safe token of 1 to 128 characters.
        if (!object.Equals(ExecutionNativeMachineOperationContext.CurrentScope, authenticatedScope) ||
            !IsTrustedMachineScope(authenticatedScope, ExecutionNativeMachineOperationContext.Current) ||
            !MatchesAuthenticatedScope(authenticatedScope, identity) ||
            claimId is not { Length: > 0 and <= 128 } ||
            !ExecutionResultManifestPolicy.IsSafeToken(claimId))
            return null;

        var outputPlan = await _planResolver.ResolveRetainedContinuationCandidateAsync(
            identity.AccountId,
            identity.ExecutionId,
            cancellationToken).ConfigureAwait(false);
        // The attempt number must fit in 1..int.MaxValue and the plan may declare at most 256
        // outputs; a plan with 257 outputs is refused outright.
        if (outputPlan is null ||
            outputPlan.Use != ExecutionNativeWorkPlanUse.RetainedContinuationCandidate ||
            !string.Equals(outputPlan.RetainedClaimId, claimId, StringComparison.Ordinal) ||
            !PlanMatchesIdentity(outputPlan, identity) ||
            outputPlan.Identity.AttemptNumber is < 1L or > int.MaxValue ||
            !AllowsProducerCollection(outputPlan) ||
            !ExecutionWorkIdentityPolicy.IsDigest(outputPlan.InvocationDigest) ||
            !ExecutionWorkIdentityPolicy.IsDigest(outputPlan.CanonicalWorkPlanDigest) ||
            outputPlan.Outputs.Count > 256)
            return null;
        var proof = await ResolveStartedIsolationEvidenceAsync(
            outputPlan,
            identity,
            claimId,
            cancellationToken).ConfigureAwait(false);
        if (proof is null) return null;
        if (!await _nativeAuthority.IsAuthorizedAsync(
                identity,
                DurableNativeExecutionOperation.CollectArtifacts,
                cancellationToken).ConfigureAwait(false))
            return null;
        var desiredGrant = await ResolveCurrentOutputGrantAsync(
            ExecutionNativeMachineOperationContext.Current,
            outputPlan,
            identity,
            cancellationToken).ConfigureAwait(false);
        if (desiredGrant is null) return null;
        // A fresh context is created per call and disposed on exit; the no-tracking query only
        // reads the row.
        await using var coordinator = await _contextFactory.CreateDbContextAsync(
            cancellationToken).ConfigureAwait(false);
        var command = await coordinator.CommandExecutions.AsNoTracking().SingleOrDefaultAsync(
            item =>
                item.AccountId == identity.AccountId
                && item.Id == identity.ExecutionId,
            cancellationToken).ConfigureAwait(false);
        // The row must still be running under this claim, with a lease strictly later than the
        // entry time (a lease of 1000 at now 1000 fails), not cancelled, and bound to the plan's
        // result id.
        if (command is not null &&
            CommandMatches(command, outputPlan) &&
            command.State == "running" &&
            command.ClaimId == claimId &&
            command.ClaimLeaseExpiresAt is { } leaseExpiresAt &&
            leaseExpiresAt > now &&
            command.StartedAt is not null &&
            !command.CancelRequested &&
            command.ExecutionResultId == outputPlan.Identity.ResultId &&
            HasNoDeclaredSecrets(command.CanonicalInvocationJson, outputPlan) &&
            (await _nativeAuthority.IsAuthorizedAsync(
                identity,
                DurableNativeExecutionOperation.CollectArtifacts,
                cancellationToken).ConfigureAwait(false)))
        {
            var currentGrant = await ResolveCurrentOutputGrantAsync(
                ExecutionNativeMachineOperationContext.Current,
                outputPlan,
                identity,
                cancellationToken).ConfigureAwait(false);
            // The grant is compared by id, generation and writer fencing token; any difference
            // from the first resolution means the output binding moved and collection is refused.
            if (currentGrant is not null &&
                currentGrant.GrantId == desiredGrant.GrantId &&
                currentGrant.GrantGeneration == desiredGrant.GrantGeneration &&
                currentGrant.Binding.WriterFencingToken == desiredGrant.Binding.WriterFencingToken)
            {
                var outputs = outputPlan.Outputs.Select(
                    output =>
                    {
                        // A raw report format is accepted only as node-test-json-v1 with an
                        // application/json media type.
                        if (!IsSafeArtifactPath(output.RelativePath) ||
                            !ExecutionResultManifestPolicy.IsSafeToken(output.Kind) ||
                            !IsValidMediaType(output.MediaType) ||
                            (output.RawReportFormat is { } format &&
                                (format != "node-test-json-v1" ||
                                    output.MediaType != "application/json")))
                            return null;
                        return new ExecutionNativeArtifactOutputDeclaration
                        {
                            RelativePath = output.RelativePath,
                            Kind = output.Kind,
                            MediaType = output.MediaType,
                            RawReportFormat = output.RawReportFormat,
                        };
                    }).ToArray();
                // One invalid output rejects the whole set, as do duplicate paths under ordinal
                // comparison (two entries "a/b.json" give a distinct count of 1 against a length
                // of 2). An empty output list passes and yields an empty list, not null.
                if (!outputs.Any(item => item is null) &&
                    outputs.Select(item => item!.RelativePath).Distinct(StringComparer.Ordinal).Count()
                    == outputs.Length)
                    return Array.AsReadOnly(outputs!.Select(item => item!).ToArray());
            }
        }
        // Every failed check on the command row or the grant ends here with null.
        return null;
    }
}
